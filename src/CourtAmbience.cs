/*
 * Builds the court's ambience in code. Start first runs LeafFall, which makes a leaf mesh, a
 * material and a world-space mesh particle system. It then synthesises a twelve-second mono wind
 * clip and loops it on an added AudioSource, and OnDestroy frees those three runtime assets.
 * CourtPlume builds three particle systems in Bind, and its Update rescales their emission
 * whenever CourtSettings.LeafRate changes.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    /// <summary>The court's looping wind and its falling autumn leaves, drawn as mesh particles.</summary>
    public sealed class CourtAmbience : MonoBehaviour
    {
        private Mesh leaf;
        private Material leafMat;
        private AudioClip wind;

        private void Start()
        {
            LeafFall();
            // Twelve seconds of wind: two filtered noise layers, a slow swell on the low one,
            // faded in and out so the loop joins without a click.
            const int rate = 22050;
            // 22050 × 12 = 264,600 samples; the noise seed is fixed, so every run produces the
            // same clip.
            float[] sound = new float[rate * 12];
            System.Random rng = new System.Random(378);
            float low = 0f, high = 0f;
            for (int i = 0; i < sound.Length; i++)
            {
                float t = i / (float)rate;
                // A half sine over the whole clip: 0 at the first and last samples, 1 at the
                // six-second midpoint.
                float phase = Mathf.Sin(i / (float)sound.Length * Mathf.PI);
                float noise = (float)rng.NextDouble() * 2f - 1f;
                // One-pole low-pass filters of the same white noise: the 0.013 step keeps only a
                // slow rumble, the 0.085 step a brighter hiss that is mixed in at 0.073.
                low += (noise - low) * 0.013f;
                high += (noise - high) * 0.085f;
                // Two slow partials, counterphase and loudest asynchronously, so no level plateaus.
                float swell = 0.5f + 0.26f * Mathf.Sin(t * 0.91f) + 0.16f * Mathf.Sin(t * 2.17f);
                // swell stays within 0.08 to 0.92, so the rumble never fully drops out.
                sound[i] = (low * swell + high * 0.073f) * phase;
            }
            wind = AudioClip.Create("Wind in the cloister", sound.Length, 1, rate, false);
            wind.SetData(sound, 0);
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.clip = wind;
            source.loop = true;
            source.volume = 0.13f;
            source.Play();
        }

        private void LeafFall()
        {
            // A leaf silhouette: six triangles fanned around its centre.
            leaf = new Mesh { name = "Autumn leaf" };
            // Tip vertices sit at z = ±0.5, the side vertices have small y offsets for a slight
            // curl, and the centre comes last at index 6, which every triangle shares.
            leaf.vertices = new[]
            {
                new Vector3(0.00f, 0f,  -0.50f), new Vector3(-0.26f, 0.07f, -0.12f),
                new Vector3(-0.23f, 0f,  0.22f), new Vector3( 0.00f,-0.035f, 0.50f),
                new Vector3( 0.23f, 0f,  0.21f), new Vector3( 0.24f, 0.06f, -0.10f),
                Vector3.zero
            };
            leaf.triangles = new[] { 0,1,6, 1,2,6, 2,3,6, 3,4,6, 4,5,6, 5,0,6 };
            leaf.RecalculateNormals();
            leafMat = new Material(Resources.Load<Material>("Metal")) { color = Forge.Hex("BDA16A") };
            // The fan is single-sided, so culling is switched off to keep both faces visible as
            // the leaves tumble.
            leafMat.SetFloat("_Cull", (float)CullMode.Off);
            Transform leaves = Forge.Node("Courtyard leaves", transform);
            leaves.localPosition = new Vector3(-2.0f, 2.8f, 2.4f);
            ParticleSystem rain = leaves.gameObject.AddComponent<ParticleSystem>();
            // The system starts playing when added; it is stopped and cleared so the settings
            // below are all in place before the explicit Play at the end.
            rain.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = rain.main;
            main.loop = true;
            main.startLifetime = 4f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.13f);
            main.startSpeed = 0f;
            // With a 4 s lifetime the live count is about four times the emission rate, capped
            // here at 36.
            main.maxParticles = 36;
            main.prewarm = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.ShapeModule volume = rain.shape;
            volume.shapeType = ParticleSystemShapeType.Box;
            volume.scale = new Vector3(17f, 0.3f, 7f);
            ParticleSystem.EmissionModule emission = rain.emission;
            emission.rateOverTime = CourtSettings.LeafRate;
            ParticleSystem.VelocityOverLifetimeModule drift = rain.velocityOverLifetime;
            drift.enabled = true;
            // Over its 4 s life each leaf also drifts 2.4 m along x and 0.72 m back along z.
            drift.x = 0.6f; drift.y = -0.71f; drift.z = -0.18f;     // one consistent wind; ~2.8 m fall over 4 s
            ParticleSystem.RotationOverLifetimeModule turning = rain.rotationOverLifetime;
            turning.enabled = true; turning.separateAxes = true;
            turning.x = 1.8f; turning.y = 1.05f; turning.z = 1.3f;  // tumbling, never a spin in place
            ParticleSystem.NoiseModule flutter = rain.noise;
            flutter.enabled = true; flutter.strength = 0.2f; flutter.frequency = 0.62f;
            ParticleSystemRenderer look = rain.GetComponent<ParticleSystemRenderer>();
            look.renderMode = ParticleSystemRenderMode.Mesh;
            look.mesh = leaf;
            look.sharedMaterial = leafMat;
            // Battlefields.Layout() is mapped letter by letter, C to R and both A and T to I, and
            // the whole result is compared with the prefix attached.
            string layout = "-court=" + Battlefields.Layout().Replace("C", "R");
            layout = layout.Replace("A", "I").Replace("T", "I");
            // For II the emitter is disabled and Play is skipped, so no leaves fall at all.
            if (layout == "-court=II") { emission.enabled = false; return; }
            if (layout == "-court=IR" || layout == "-court=RI")
            {
                // For IR or RI the box narrows to 6 m and moves to x = 7 or x = -8 respectively,
                // keeping its height and depth.
                leaves.localPosition = new Vector3(layout == "-court=IR" ? 7f : -8f, 2.8f, 2.4f);
                volume.scale = new Vector3(6f, 0.3f, 7f);
            }
            rain.Play();
        }

        private void OnDestroy()
        {
            // Runtime-made assets are not freed with the GameObject; each one is checked because
            // Start may not have run.
            if (leaf) Destroy(leaf);
            if (leafMat) Destroy(leafMat);
            if (wind) Destroy(wind);
        }
    }


    /// <summary>Molten droplets, smoke and drifting ash over a hit miniature. Their emission follows
    /// the current rate, and the heat object shows only while that rate is above 0.2.</summary>
    public sealed class CourtPlume : MonoBehaviour
    {
        private ParticleSystem drops, mist, ash;
        private GameObject air;
        private float last = -1f;

        /// <summary>
        /// Creates the three emitters as children and keeps heat as the object that Update toggles;
        /// hit places the droplets and ash, nose the smoke.
        /// </summary>
        public void Bind(Vector3 hit, Vector3 nose, Material hot, Material smoke, GameObject heat)
        {
            ParticleSystem Make(string label, Vector3 at, Material m, int kind)
            {
                Transform node = Forge.Node(label, transform);
                node.position = at;
                // Cones emit along local +Z; this rotation points them straight up.
                node.rotation = Quaternion.Euler(-90f, 0f, 0f);
                ParticleSystem system = node.gameObject.AddComponent<ParticleSystem>();
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                // kind 0 is cast (droplets), 1 smoke, 2 veil (ash); every setting below branches
                // on these two flags.
                bool cast = kind == 0, veil = kind == 2;
                ParticleSystem.MainModule main = system.main;
                main.prewarm = true; main.maxParticles = 48;
                // Only droplets fall under gravity and skip noise; they shrink from 1 to 0 over
                // life, while smoke and ash grow from 0.28 to 1.45 of their start size.
                main.gravityModifier = cast ? 0.94f : 0f;
                main.startLifetime = cast ? 0.62f : veil ? 3.4f : 1.64f;
                main.startSpeed = new ParticleSystem.MinMaxCurve(cast ? 1.1f : 0.19f, cast ? 2.83f : 0.62f);
                main.startSize = new ParticleSystem.MinMaxCurve(
                    cast ? 0.021f : veil ? 0.012f : 0.36f, cast ? 0.086f : veil ? 0.038f : 0.89f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                ParticleSystem.ShapeModule emit = system.shape;
                emit.shapeType = ParticleSystemShapeType.Cone;
                emit.radius = cast ? 0.23f : veil ? 1.35f : 0.18f;
                emit.angle = cast ? 49f : 19f;
                ParticleSystem.NoiseModule turbulence = system.noise;
                turbulence.enabled = !cast; turbulence.strength = 0.23f; turbulence.frequency = 0.58f;
                turbulence.quality = ParticleSystemNoiseQuality.Low;
                ParticleSystem.SizeOverLifetimeModule swell = system.sizeOverLifetime;
                swell.enabled = true;
                swell.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f,
                    cast ? 1f : 0.28f, 1f, cast ? 0f : 1.45f));
                ParticleSystem.ColorOverLifetimeModule fade = system.colorOverLifetime;
                fade.enabled = true;
                Gradient level = new Gradient();
                // Alpha rises from 0 to a peak at 22% of life, 0.7 for ash and 0.26 otherwise,
                // then fades back to 0, so particles neither pop in nor pop out.
                level.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(veil ? 0.7f : 0.26f, 0.22f), new GradientAlphaKey(0f, 1f) });
                fade.color = level;
                ParticleSystemRenderer look = system.GetComponent<ParticleSystemRenderer>();
                look.sharedMaterial = m;
                look.shadowCastingMode = ShadowCastingMode.Off; look.receiveShadows = false;
                if (cast)                                            // cast drops render as the gem mesh
                {
                    look.renderMode = ParticleSystemRenderMode.Mesh;
                    look.mesh = Forge.Gem;
                }
                system.Play();
                return system;
            }

            air = heat;
            drops = Make("Molten droplets", hit, hot, 0);
            mist = Make("Smoke", nose, smoke, 1);
            ash = Make("Drifting ash", hit, smoke, 2);
            // Applies the current rate at once, so the heat object and emission are right before
            // the first frame.
            Update();
        }

        private void Update()
        {
            float level = CourtSettings.LeafRate;
            // last starts at -1, which lets the first call through for any other rate; after that
            // the modules are touched only when the rate changes.
            if (last == level) return;
            last = level;
            air.SetActive(level > 0.2f);
            // At rate 1 that is 41, 8 and 12 per second, about 25, 13 and 41 live particles given
            // the 0.62, 1.64 and 3.4 s lifetimes, all under the 48 cap.
            ParticleSystem.EmissionModule a = drops.emission; a.rateOverTime = level * 41f;
            ParticleSystem.EmissionModule b = mist.emission; b.rateOverTime = level * 8f;
            ParticleSystem.EmissionModule c = ash.emission; c.rateOverTime = level * 12f;
        }
    }
}

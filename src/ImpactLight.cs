/*
 * Spawns short-lived glowing ribbons and point lights for a unit's arrival, a line of sight and a
 * strike, and makes accent lights and spark pools flicker. Each public method builds a list of
 * local path points and widths and passes them to the Strip coroutine, which meshes the ribbon,
 * fades it and destroys it; Flash does the same with a point light. Every ribbon uses the material
 * made in Awake and destroyed in OnDestroy. KeepAtmosphere needs Bind before its first Update,
 * because Update reads the light and particle system that Bind sets.
 */
using UnityEngine;

namespace Valrerex {
    public sealed class ImpactLight : MonoBehaviour {
        static readonly int Tint = Shader.PropertyToID("_Tint");
        Material lightMaterial;
        /// <summary>
        /// Every ribbon shares this one material, and each ribbon's fading tint goes through its
        /// own MaterialPropertyBlock.
        /// </summary>
        void Awake() { lightMaterial = new Material(Resources.Load<Shader>("ArcLight")); }
        public void Arrival(Vector3 point, int side) {
            Color hue = Forge.Hex(Arena.Team(side));
            // Draws two rings: r=0 has radius .45 and width .032, and r=1 has radius .34 and width
            // .016, sits .012 higher and starts 1.7 rad further round. Dividing by n-1 makes i=48
            // land on a=2π, so the last point meets the first and the loop closes.
            for (int r = 0; r < 2; r++) {
                int n = 49;
                var path = new Vector3[n]; var width = new float[n];
                for (int i = 0; i < n; i++) {
                    float a = i / (n - 1f) * Mathf.PI * 2 + r * 1.7f;
                    float rad = r == 0 ? 0.45f : 0.34f;
                    path[i] = new Vector3(Mathf.Cos(a) * rad, 0.012f + r * 0.012f, Mathf.Sin(a) * rad);
                    width[i] = r == 0 ? 0.032f : 0.016f;
                }
                StartCoroutine(Strip(point, path, width, hue, 0.49f, true, true));
            }
            // Places six spokes 60° apart. Each twists 1.48 rad as it climbs to .94, and its
            // radius shrinks from .36 to .108, since 1-.7 leaves .3.
            for (int spoke = 0; spoke < 6; spoke++) {
                var path = new Vector3[19]; var width = new float[19];
                for (int i = 0; i < 19; i++) {
                    float u = i / 18f, a = spoke * Mathf.PI / 3 + u * 1.48f, rad = 0.36f * (1 - u * .7f);
                    path[i] = new Vector3(Mathf.Cos(a) * rad, u * 0.94f, Mathf.Sin(a) * rad);
                    width[i] = Mathf.Lerp(0.044f, 0.006f, u);
                }
                StartCoroutine(Strip(point, path, width, hue, 0.43f, false, false));
            }
            StartCoroutine(Flash(point + Vector3.up * .25f, hue, 4.1f, .31f));
        }

        public void Sightline(Vector3 from, Vector3 to, bool crimson, int distance) {
            Color hue = Forge.Hex(crimson ? "F47C73" : "AFCA75");
            Vector3 d = to - from;
            // Widens by .001 per tile and stops growing at 8 tiles, so distance 3 gives .007 and
            // distance 20 gives .012. The far end is drawn at half width.
            float w = .004f + .001f * Mathf.Min(8, distance);
            // Points are relative to from, so d is the end point.
            StartCoroutine(Strip(from, new[] { Vector3.zero, d * .5f, d }, new[] { w, w, w * .5f }, hue, .25f, false, false));
            // If d is vertical or zero the cross product is zero, so this tick collapses to a
            // point.
            Vector3 ax = Vector3.Cross(d.normalized, Vector3.up).normalized * .075f;
            // These two strips form a .15-long horizontal and vertical cross at the target.
            StartCoroutine(Strip(to, new[] { -ax, ax }, new[] { .009f, .009f }, hue, .21f, false, false));
            StartCoroutine(Strip(to, new[] { Vector3.down * .075f, Vector3.up * .075f }, new[] { .009f, .009f }, hue, .21f, false, false));
        }

        public void Strike(Fighter fighter, Vector3 from, Vector3 to) {
            Vector3 axis = (to - from).normalized, side = Vector3.Cross(Vector3.up, axis).normalized;
            string id = fighter.Card.name;
            // Picks one of three hues by card name, and any other name gets the third.
            Color hue = Forge.Hex(id == "Thunder Ram" || id == "Spark Hare" ? "94CBFF" : id == "Tidal Ray" || id == "Tide Otter" ? "71EAE5" : "FFDB9A");
            var path = new Vector3[23]; var width = new float[path.Length];
            for (int i = 0; i < path.Length; i++) {
                float u = i / (path.Length - 1f);
                // Points are relative to the target. At u=0 the point is .6 back along the axis at
                // height .73. At u=1 it is .19 past the target at height .27, swayed sideways by
                // .24·sin(1.2π)≈-.14. The width peaks at .11 midway.
                path[i] = axis * (u * .79f - .6f) + side * (.24f * Mathf.Sin(u * Mathf.PI * 1.2f))
                    + Vector3.up * (.27f + .46f * (1 - u) + .15f * Mathf.Sin(u * Mathf.PI));
                width[i] = .01f + .1f * Mathf.Sin(u * Mathf.PI);
                // For these two names each point is pushed sideways by up to .053, and sin(i·3.27)
                // flips sign irregularly, which gives a jagged bolt.
                if (id == "Spark Hare" || id == "Thunder Ram") path[i] += side * Mathf.Sin(i * 3.27f) * .053f;
            }
            StartCoroutine(Strip(to, path, width, hue, .19f, false, false));
            // Steps of 2.4 rad scatter eight sparks around the plane formed by the side and up
            // directions, with the vertical squashed to .68. Reach cycles through .18, .28 and
            // .38, and lifetimes run from .12 to .183.
            for (int i = 0; i < 8; i++) {
                float angle = i * 2.4f;
                Vector3 spoke = side * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle) * .68f;
                float reach = .18f + .1f * (i % 3);
                StartCoroutine(Strip(to + Vector3.up * .39f,
                    new[] { spoke * .035f, spoke * reach, spoke * (reach + .08f) },
                    new[] { .026f, .019f, .001f }, hue, .12f + i * .009f, false, true));
            }
            StartCoroutine(Flash(to + Vector3.up * .47f, hue, fighter.Card.attack >= 15 ? 4 : 2.8f, .12f));
        }

        System.Collections.IEnumerator Strip(Vector3 origin, Vector3[] path, float[] widths, Color hue, float duration, bool flat, bool expand) {
            int n = path.Length;
            var vertices = new Vector3[n * 2]; var uvs = new Vector2[n * 2];
            var triangles = new System.Collections.Generic.List<int>();
            var cam = Camera.main;
            for (int i = 0; i < n; i++) {
                // Takes the tangent from the neighbouring points, clamped at the two ends, so
                // every point has a direction. All callers pass at least two points, which the
                // i/(n-1) UVs need.
                Vector3 tangent = (path[Mathf.Min(i + 1, n - 1)] - path[Mathf.Max(i - 1, 0)]).normalized;
                // When flat is set, the width runs along the cross of the tangent and up, so the
                // ribbon lies flat. Otherwise each point's width turns to face Camera.main, which
                // must exist.
                Vector3 normal = flat ? Vector3.up : (cam.transform.position - origin - path[i]).normalized;
                Vector3 cross = Vector3.Cross(tangent, normal).normalized * widths[i];
                int j = i * 2; vertices[j] = path[i] - cross; vertices[j + 1] = path[i] + cross;
                uvs[j] = new Vector2(i / (n - 1f), 0); uvs[j + 1] = uvs[j] + Vector2.up;
                // Each segment joins four vertices in two triangles, and the last point has no
                // segment after it.
                if (i < n - 1) triangles.AddRange(new[] { j, j + 1, j + 2, j + 2, j + 1, j + 3 });
            }
            var strip = new GameObject("Light ribbon");
            strip.transform.SetParent(transform, false); strip.transform.position = origin;
            var mesh = new Mesh { name = "Pulse" }; mesh.vertices = vertices; mesh.uv = uvs; mesh.triangles = triangles.ToArray(); mesh.RecalculateBounds();
            strip.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = strip.AddComponent<MeshRenderer>(); renderer.sharedMaterial = lightMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            var props = new MaterialPropertyBlock();
            // Age runs from 0 to 1 over duration, and the loop runs at least one frame. Alpha
            // falls quadratically, so age .5 gives .25, and doubling the linear colour makes the
            // ribbon brighter.
            for (float age = 0; age < 1; age += Time.deltaTime / duration) {
                Color c = hue.linear * 2; c.a = (1 - age) * (1 - age);
                props.SetColor(Tint, c); renderer.SetPropertyBlock(props);
                // The square root makes growth fast early: age .25 gives √=.5, which scales to
                // .84.
                if (expand) strip.transform.localScale = Vector3.one * Mathf.Lerp(.53f, 1.15f, Mathf.Sqrt(age));
                yield return null;
            }
            // A mesh made with new Mesh is not freed by destroying its GameObject, so it is
            // destroyed separately.
            Destroy(mesh); Destroy(strip);
        }

        System.Collections.IEnumerator Flash(Vector3 p, Color c, float intensity, float duration) {
            var light = Forge.Node("Contact light", transform).gameObject.AddComponent<Light>();
            light.transform.position = p; light.type = LightType.Point; light.color = c; light.range = 2.5f;
            // Intensity falls quadratically from the given peak to zero over duration.
            for (float t = 0; t < 1; t += Time.deltaTime / duration) { light.intensity = intensity * (1 - t) * (1 - t); yield return null; }
            Destroy(light.gameObject);
        }
        void OnDestroy() { if (lightMaterial) Destroy(lightMaterial); }
    }

    public sealed class KeepAccent : MonoBehaviour {
        Light source; float initial;
        /// <summary>
        /// Reads the base intensity once and needs a Light on the same object. Update overwrites
        /// any later change made elsewhere.
        /// </summary>
        void Awake() { source = GetComponent<Light>(); initial = source.intensity; }
        void Update() {
            source.enabled = CourtSettings.KeepAccents > 0;
            // The multiplier stays between .86 and 1.08. Using the position as phase keeps
            // neighbouring lights out of step.
            source.intensity = initial * (0.97f + 0.07f * Mathf.Sin(Time.time * 4.3f + transform.position.x)
                                                + 0.04f * Mathf.Sin(Time.time * 12.1f + transform.position.z));
        }
    }

    public sealed class KeepAtmosphere : MonoBehaviour {
        Light bounce; ParticleSystem sparks; float strength, phase;

        public void Bind(Light light, Material hot) {
            bounce = light; strength = light.intensity; phase = transform.position.x;
            sparks = gameObject.AddComponent<ParticleSystem>();
            // Stops and clears the system before configuring it, so no particle is emitted with
            // default settings.
            sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = sparks.main;
            main.loop = true; main.prewarm = true; main.maxParticles = 42;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.42f, 1.85f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.40f, 1.60f);
            main.startSize3D = true;
            main.startSizeX = 0.018f; main.startSizeY = 0.043f; main.startSizeZ = 0.016f;
            var shape = sparks.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // A cone emits along its local Z axis, and rotating -90° about X points it up.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            shape.radius = 0.31f; shape.angle = 19f;
            var noise = sparks.noise;
            noise.enabled = true; noise.strength = 0.19f; noise.frequency = 0.7f;
            noise.quality = ParticleSystemNoiseQuality.Low;
            var fade = sparks.sizeOverLifetime;
            fade.enabled = true;
            // Sparks shrink from full size to nothing over their lifetime.
            fade.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0f));
            var particle = sparks.GetComponent<ParticleSystemRenderer>();
            particle.renderMode = ParticleSystemRenderMode.Mesh; particle.mesh = Forge.Gem;
            particle.sharedMaterial = hot;
            particle.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            particle.receiveShadows = false;
            // Sets the emission rate and the light before Play, so prewarm uses the current
            // setting.
            Update();
            sparks.Play();
        }

        void Update() {
            float t = Time.time;
            bounce.intensity = strength * (0.94f + 0.08f * Mathf.Sin(6.1f * t + phase)
                                                + 0.04f * Mathf.Sin(14.7f * t - phase));
            // Lights with a base strength of 5 or more stay on even when accents are turned off.
            bounce.enabled = CourtSettings.KeepAccents > 0 || strength >= 5f;
            // The rate is LeafRate times 23 per second, and the emission module is only written
            // when this value changes.
            float rate = CourtSettings.LeafRate * 23f;
            if (rate != this.rate) {
                this.rate = rate;
                var emission = sparks.emission;
                emission.rateOverTime = rate;
            }
        }
        /// <summary>
        /// Starts at -1, so the first Update writes the emission rate unless the computed rate is
        /// itself -1.
        /// </summary>
        float rate = -1;
    }
}

/*
 * Stages the finale's lighting. Prepare captures the scene sun, the arena volume's bloom and, for
 * the Mastermind ending, the camera's colour option, then builds a spill light, a per-tile texture
 * and a floor quad drawn with the inlay shader. Expose is then driven with the finale clock to
 * blend the sun, bloom, spill light and inlay values, VictoryWave feeds one more inlay value, and
 * Seal adds crystal clusters. OnDestroy puts the captured values back and destroys the material
 * and texture instances made here.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Valrerex
{
    internal sealed class FinaleLighting : MonoBehaviour
    {
        private static readonly Mesh Prism = Forge.Profile(7,
            new(.005f, -.57f), new(.31f, -.27f), new(.44f, .14f), new(.37f, .32f), new(.015f, .58f));
        private Material inlay, crystal;
        private Texture2D territory;
        private Light sun, spill;
        private UniversalAdditionalCameraData crystalView;
        private CameraOverrideOption previousColour;
        private float daylight, originalBloom;
        private Color sunlight, accent;
        private UnityEngine.Rendering.Universal.Bloom bloom;
        private Vector3 origin;
        private Ending ending;

        /// <summary>
        /// Must run before the other members, since each of them reads the sun, bloom, spill, inlay
        /// or crystal set up here.
        /// </summary>
        public void Prepare(Arena arena, Battle battle, Ending kind, Vector3 focus, int[] order)
        {
            ending = kind;
            origin = focus;
            accent = Forge.Hex(kind == Ending.Mastermind ? "BA79FF" : battle.Winner == 0 ? "77CDFF" : "FF9867");
            sun = RenderSettings.sun;
            daylight = sun.intensity;
            sunlight = sun.color;
            arena.GetComponent<UnityEngine.Rendering.Volume>().profile.TryGet(out bloom);
            originalBloom = bloom.intensity.value;
            spill = Forge.Node("Light on the winning ground", transform).gameObject.AddComponent<Light>();
            spill.type = LightType.Point; spill.color = accent; spill.range = 7; spill.intensity = 0;
            spill.transform.position = focus + Vector3.up * 1.9f;

            // One texel per tile on the 14 by 7 grid that the quad below is scaled to; point
            // filtering keeps tiles from blending, and linear=true keeps the bytes free of sRGB
            // conversion.
            territory = new(Battle.Width, Battle.Height, TextureFormat.RGBA32, false, true) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var colours = new Color32[Battle.Area];
            float reach = 0;
            // Red holds the tile's owner times 255, and green holds its rank in order spread over
            // 0..255 by integer division: with five tiles, step 2 gives 255*2/4 = 127. Tiles
            // missing from order keep zero colour and zero alpha. reach ends as the distance from
            // focus to the farthest listed tile.
            for (int step = 0; step < order.Length; step++)
            {
                int tile = order[step];
                colours[tile] = new((byte)(battle.Owner[tile] * 255), (byte)(255 * step / (order.Length - 1)), 0, 255);
                reach = Mathf.Max(reach, Vector3.Distance(focus, Arena.Point(tile)));
            }
            territory.SetPixels32(colours);
            territory.Apply();
            inlay = new(Resources.Load<Shader>("FinaleInlay"));
            inlay.SetTexture("_Territory", territory);
            inlay.SetVector("_Focus", new Vector4(focus.x, focus.z, reach, 0));
            inlay.SetFloat("_VictoryWave", -1);
            inlay.SetFloat("_Mode", (float)kind);
            inlay.SetFloat("_Side", battle.Winner);
            var floor = GameObject.CreatePrimitive(PrimitiveType.Quad);
            floor.name = "Illuminated stone inlay";
            floor.transform.SetParent(transform, false);
            floor.transform.position = Vector3.up * .14f;
            floor.transform.rotation = Quaternion.Euler(90, 0, 0);
            floor.transform.localScale = new(14, 7, 1);
            var collider = floor.GetComponent<Collider>();
            // Destroy only takes effect at the end of the frame, so the collider is disabled first
            // to keep it out of physics and raycasts until then.
            collider.enabled = false;
            Destroy(collider);
            var floorRenderer = floor.GetComponent<MeshRenderer>();
            floorRenderer.sharedMaterial = inlay;
            floorRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            floorRenderer.receiveShadows = false;

            if (kind == Ending.Mastermind)
            {
                crystalView = arena.View.GetUniversalAdditionalCameraData();
                previousColour = crystalView.requiresColorOption;
                crystalView.requiresColorOption = CameraOverrideOption.On;
                crystal = new(Resources.Load<Shader>("DominionCrystal"));
            }
        }

        /// <summary>
        /// Builds one three-shard cluster with the crystal material, which Prepare creates only for
        /// the Mastermind ending. index varies the shard rotations and the shared _Seed (index *
        /// 1.75).
        /// </summary>
        public Transform Seal(int index)
        {
            var cluster = Forge.Node("Dominion crystal cluster", transform);
            var physics = new MaterialPropertyBlock();
            physics.SetFloat("_Seed", index * 1.75f);
            for (int shard = 0; shard < 3; shard++)
            {
                // lean runs -1, 0, 1. The middle shard stays full size at the centre, while the
                // outer two are shrunk and set .37 to each side, .16 lower and .11 along z.
                float lean = shard - 1;
                var stone = Forge.Part(cluster, "Amethyst", Prism,
                    new(lean * .37f, -Mathf.Abs(lean) * .16f, Mathf.Abs(lean) * .11f),
                    shard == 1 ? Vector3.one : new(.53f, .66f, .55f), crystal);
                stone.localRotation = Quaternion.Euler(8 * lean + 6 * Mathf.Sin(index), 33 * shard + 11 * index,
                    -lean * (24 + 4 * index) + 7 * Mathf.Cos(index * 2));
                stone.GetComponent<Renderer>().SetPropertyBlock(physics);
            }
            return cluster;
        }

        public void VictoryWave(float progress) => inlay.SetFloat("_VictoryWave", progress);

        public void Expose(float t, float sweep, float plantAt, Vector3 standard)
        {
            // reveal ramps in over the first .8 s of t and crescendo over .82 s from plantAt.
            // trail is 1 at zero sweep and falls to about .14 at sweep ±.25. With reveal 1 and
            // crescendo 0, the sun sits at 55% (Mastermind) or 78% of daylight, rising to 92% as
            // crescendo completes.
            float reveal = Mathf.SmoothStep(0, 1, t / .8f);
            float crescendo = Mathf.SmoothStep(0, 1, (t - plantAt) / .82f);
            float trail = Mathf.Exp(-Mathf.Abs(sweep) * 8);
            float sombre = ending == Ending.Mastermind ? .55f : .78f;
            sun.intensity = daylight * Mathf.Lerp(1, Mathf.Lerp(sombre, .92f, crescendo), reveal);
            sun.color = Color.Lerp(sunlight, Color.Lerp(sunlight, accent, .32f), reveal * (1 - crescendo * .6f));
            bloom.intensity.value = originalBloom + reveal * (.16f + .17f * trail);
            spill.color = Color.Lerp(accent, Forge.Hex("FFE1A2"), crescendo * .57f);
            spill.intensity = reveal * (3.5f + 4 * trail + 3 * crescendo);
            spill.transform.position = Vector3.Lerp(origin + Vector3.up * 1.55f, standard + Vector3.up * 2.3f + Vector3.back, crescendo);
            inlay.SetFloat("_Sweep", sweep);
            inlay.SetFloat("_Clock", t);
            inlay.SetFloat("_Fade", reveal * (1 - crescendo));
        }

        private void OnDestroy()
        {
            // Each restore is guarded, because the objects may already be gone. crystalView is
            // only set for the Mastermind ending.
            if (crystalView) crystalView.requiresColorOption = previousColour;
            if (sun)
            {
                sun.intensity = daylight;
                sun.color = sunlight;
            }
            if (bloom) bloom.intensity.value = originalBloom;
            if (inlay) Destroy(inlay);
            if (crystal) Destroy(crystal);
            if (territory) Destroy(territory);
        }
    }
}

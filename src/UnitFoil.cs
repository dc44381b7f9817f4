/*
 * Overlays one shared foil material on a duplicate of every eligible renderer under the unit, so
 * the shimmer follows its pose. Bind must run first: it stores the owner and director, builds the
 * material and creates the twins. LateUpdate then updates that single material each frame with a
 * tint cycling through active grants, a magma strength from the countdown and the piece's opacity,
 * and switches the twins on or off. Because every twin shares the material, one update reaches all
 * of them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    // The edition mark: one shader (Resources/UnitFoil) on a twin of every mesh
    // the unit already shows, at its own pose — the limbs travel stage-local and
    // would not follow a child of the root. Normal edition shows its grant
    // palette; Secret and Promo show their own finish. The flourish draws the
    // twin only while the counter rides the piece, the piece's grant cycles,
    // or the card carries foil.
    public sealed class UnitFoil : MonoBehaviour
    {
        /// <summary>
        /// Pairs each source renderer with its twin so the twin's visibility can mirror the source.
        /// </summary>
        readonly List<(Renderer body, Renderer foil)> surfaces = new List<(Renderer, Renderer)>();
        /// <summary>
        /// Scratch buffer refilled from the front each frame; only the first lit entries are
        /// meaningful.
        /// </summary>
        readonly Color[] palette = new Color[grants.Length];
        Material foil;
        Miniature piece;
        BattleDirector director;

        static readonly string[] grants = { "Vanguard", "Brawler", "Mage", "Marksman", "Hive Mind", "Earth" };
        /// <summary>
        /// One linear ink per grant, in the same order; Earth uses a fixed colour.
        /// </summary>
        static readonly Color[] inks = grants.Select(key => Forge.Hex(key == "Earth" ? "39ED83" : TraitStage.Ink(key)).linear).ToArray();

        public void Bind(Miniature owner)
        {
            piece = owner;
            director = owner.GetComponentInParent<BattleDirector>();
            var unique = owner.Unit.Card.IsSecret || owner.Unit.Card.IsPromo;
            foil = new Material(Resources.Load<Shader>("UnitFoil"));
            // The Secret and Promo finish is stronger and faster.
            foil.SetFloat("_Power", unique ? 0.85f : 0.22f);
            foil.SetFloat("_Speed", unique ? 0.52f : 0.18f);
            // The per-unit phase keeps neighbouring units from shimmering in step.
            foil.SetFloat("_Phase", owner.Unit.Id * 0.38197f);
            foreach (var surface in GetComponentsInChildren<Renderer>(true))
            {
                var skinned = surface as SkinnedMeshRenderer;
                var mesh = skinned != null ? skinned.sharedMesh : (surface as MeshRenderer)?.GetComponent<MeshFilter>()?.sharedMesh;
                // Skips effect surfaces, renderers without a usable mesh and shadow-only
                // renderers.
                if (surface.name == "Living flame" || surface.TryGetComponent<ArchmageDisplay>(out _)
                    || CompanyMotion.IsSpellSurface(surface.sharedMaterial)
                    || ElementalStatus.IsVeil(surface.sharedMaterial)
                    || !mesh || mesh.subMeshCount == 0 || surface.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
                var twin = new GameObject("Edition foil") { layer = surface.gameObject.layer };
                // Parenting with an identity local transform keeps the twin aligned with its
                // source.
                twin.transform.SetParent(surface.transform, false);
                Renderer drawn;
                if (skinned)
                {
                    var copy = twin.AddComponent<SkinnedMeshRenderer>();
                    copy.sharedMesh = mesh;
                    // Shared bones make the twin deform with the same pose, and copied bounds make
                    // it cull together with the source.
                    copy.bones = skinned.bones;
                    copy.rootBone = skinned.rootBone;
                    copy.localBounds = skinned.localBounds;
                    copy.quality = skinned.quality;
                    drawn = copy;
                }
                else
                {
                    twin.AddComponent<MeshFilter>().sharedMesh = mesh;
                    drawn = twin.AddComponent<MeshRenderer>();
                }
                // One copy of the material per submesh, so every submesh is covered.
                drawn.sharedMaterials = Enumerable.Repeat(foil, mesh.subMeshCount).ToArray();
                drawn.shadowCastingMode = ShadowCastingMode.Off;
                drawn.receiveShadows = false;
                surfaces.Add((surface, drawn));
            }
        }

        void LateUpdate()
        {
            var fighting = piece.Unit;
            var lit = 0;
            for (var i = 0; i < grants.Length; i++)
                if (grants[i] == "Earth" ? fighting.TitanBlessed : fighting.Blessings.Contains(grants[i]))
                    palette[lit++] = inks[i];
            if (lit > 0)
            {
                // Each colour holds until 73% of its slot, then blends to the next. For example,
                // cycle 3.9 with two lit grants gives slot 3 and a blend of .63 from palette[1] to
                // palette[0].
                var cycle = Time.time * 0.54f;
                var slot = Mathf.FloorToInt(cycle);
                var tint = Color.Lerp(palette[slot % lit], palette[(slot + 1) % lit],
                    Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.73f, 1f, cycle - slot)));
                foil.SetVector("_Grant", new Vector4(tint.r, tint.g, tint.b, 1f));
            }
            else foil.SetVector("_Grant", Vector4.zero);

            var counter = fighting.EvolveAfter > 0 && director && director.Match != null;
            // With EvolveAfter 5 on turn 2, two turns remain, which gives 1 − 2/3 and a magma of
            // about .55; none remaining gives 1.
            var magma = counter ? Mathf.Lerp(0.32f, 1f, Mathf.Clamp01(1f - (fighting.EvolveAfter - director.Match.Turn - 1) / 3f)) : 0f;
            if (!fighting.Card.HasFoil) foil.SetFloat("_Power", 0f);
            foil.SetFloat("_Magma", magma);
            foil.SetFloat("_Opacity", piece.SurfaceOpacity);
            foreach (var (body, drawn) in surfaces)
                drawn.enabled = (counter || lit > 0 || fighting.Card.HasFoil) && body && body.enabled && !body.forceRenderingOff;
        }

        void OnDestroy()
        {
            if (foil) Destroy(foil);
        }
    }
}

/*
 * Generates part of the courtyard's geometry and textures. It bakes grouped meshes with optional
 * re-projected UVs, sweeps a molten tube with a pool of heat discs, a refraction pillar and a
 * plume, and builds one four-material compass-rose mesh. It also makes mipmapped cloth textures
 * cached per style, and places arch crests and gallery ornaments. Every mesh created here goes
 * into owned and every material into finishes; OnDestroy destroys those lists and the cached
 * textures, so anything new that is created must be registered the same way or it outlives the
 * component. BakeGroups consumes groups and empties it, so the groups must be filled before it
 * runs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    public sealed partial class Cloister : MonoBehaviour
    {
        void BakeGroups()
        {
            foreach (var group in groups)
            {
                // UInt32 indices let a merged group exceed 65,535 vertices, which a 16-bit index
                // buffer cannot address.
                var mesh = new Mesh { name = group.Key.name + " masonry", indexFormat = IndexFormat.UInt32 };
                // Merging into one submesh with each instance's matrix applied puts every piece
                // into a shared space, so the projection below works on the combined positions
                // rather than on each source mesh's local coordinates.
                mesh.CombineMeshes(group.Value.ToArray(), true, true);
                if (wetStone.Contains(group.Key)) BounceOnStone(group.Value);
                if (finishes.Contains(group.Key))
                {
                    // Recreate continuous coordinates from the baked world-space surface:
                    // a planar projection chosen by each vertex's dominant normal, with
                    // runners mapped along their length instead.
                    var verts = mesh.vertices;
                    var norms = mesh.normals;
                    var uv = new Vector2[verts.Length];
                    for (int vi = 0; vi < verts.Length; vi++)
                    {
                        var p = verts[vi];
                        var n = norms[vi];
                        // A vertex whose normal has |y| above 0.62 (tilted less than about 52°
                        // from horizontal) is projected from above; otherwise the larger of |x|
                        // and |z| picks the wall plane. For example, normal (0,1,0) at (2,0,3)
                        // gives (2,3)*0.57 = (1.14,1.71), and normal (1,0,0) at (2,1,3) gives
                        // (3,1)*0.57.
                        uv[vi] = (Mathf.Abs(n.y) > 0.62f ? new Vector2(p.x, p.z)
                                 : Mathf.Abs(n.x) > Mathf.Abs(n.z) ? new Vector2(p.z, p.y)
                                 : new Vector2(p.x, p.y)) * 0.57f;
                    }
                    // Runners discard the planar result entirely, so their coordinates come only
                    // from this second pass.
                    if (runners.Contains(group.Key))
                    {
                        for (int vi = 0; vi < verts.Length; vi++)
                        {
                            var p = verts[vi];
                            // Using |p.x| maps both mirrored sides the same way. u is 0.5 at |x| =
                            // 3.5 and moves by 1 every 2.22 units, and v advances once per 0.65
                            // units of z+y. For example, (4.61, 0, 1.3) gives u = 0.5 + 1.11/2.22
                            // = 1.0 and v = 2.0.
                            uv[vi] = new Vector2(.5f + (Mathf.Abs(p.x) - 3.5f) / 2.22f, (p.z + p.y) / .65f);
                        }
                    }
                    mesh.uv = uv;
                }
                // Tangents are derived from normals and UVs, so this must follow the UV rewrite or
                // normal maps would follow the old coordinates.
                mesh.RecalculateTangents();
                owned.Add(mesh);
                var node = Forge.Node(mesh.name, transform);
                node.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                node.gameObject.AddComponent<MeshRenderer>().sharedMaterial = group.Key;
            }
            // Emptying the dictionary means a second call builds nothing new instead of
            // duplicating every group.
            groups.Clear();
        }

        /// <summary>
        /// Runtime-created meshes, textures and materials are not freed with their GameObjects, so
        /// each list is destroyed explicitly; the Unity null test skips entries already destroyed
        /// elsewhere.
        /// </summary>
        void OnDestroy()
        {
            foreach (var silk in silks) if (silk) Destroy(silk);
            if (seaFlag) Destroy(seaFlag);
            if (seams) Destroy(seams);
            if (standard) Destroy(standard);
            if (marble) Destroy(marble);
            foreach (var mesh in owned) if (mesh) Destroy(mesh);
            foreach (var material in finishes) if (material) Destroy(material);
        }

        /// <summary>The court centrepiece: a molten spillway tube with a pool of
        /// heat discs at its foot, a refracting heat pillar and a vapour plume.</summary>
        void Cascade(int side, System.Func<float, float, float, Vector3> p)
        {
            // Spillway parameter runs from 0 to 1 along a falling, reaching curve.
            System.Func<float, Vector3> Center = a =>
                p(0f, 1.86f - 1.97f * a * a, 1.28f + 1.07f * (1f - Mathf.Exp(-3.6f * a)));

            // Three lists are grown in step: each ring of the sweep appends profile+1 positions
            // and UVs, and the triangle indices refer back into them.
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // The vector (0.83·side, 0, 0.56) has length about 1.001, so the tube's width axis is
            // effectively unit length, and side mirrors it across x.
            var outward = V(0.83f * side, 0f, 0.56f);

            // A continuous tube swept along the curve, with a rippled cross-section.
            const int arcSegments = 56, profile = 64;
            for (int a = 0; a <= arcSegments; a++)
            {
                // Traced through Center, t = 0 gives p(0, 1.86, 1.28) and t = 1 gives p(0, -0.11,
                // 2.321), which lands just above the pool centre placed below at p(0, -0.022,
                // 2.32).
                float t = a / (float)arcSegments;
                Vector3 centre = Center(t);
                // Tube direction follows the curve's tangent.
                Vector3 tangent = (Center(t + .003f) - Center(t - .003f)).normalized;
                Vector3 rib = Vector3.Cross(outward, tangent) * side;
                // The section swells sharply near the end of the curve.
                float liquid = Mathf.Pow(t, 29f);
                // Because t^29 is about 0.047 at t = 0.9 and reaches 1 only at t = 1, width runs
                // from 0.31 at the top to 0.716 at the foot, and lift from 0.147 to 0.637, almost
                // all of it in the last tenth.
                float width = .31f - .154f * t + .56f * liquid;
                float lift = .147f + .49f * liquid;
                for (int row = 0; row <= profile; row++)
                {
                    float angle = 2 * Mathf.PI * row / profile;
                    // The three ripple amplitudes sum to 0.162, so the section radius stays
                    // between 0.838 and 1.162 of the ellipse; the t terms shift the ripples' phase
                    // so they twist along the tube.
                    float ridge = 1 + .09f * Mathf.Sin(7 * angle + t * 3) + .043f * Mathf.Cos(13 * angle - t * 8)
                        + .029f * Mathf.Sin(23 * angle + t * 6);
                    verts.Add(centre + ridge * (outward * (width * Mathf.Cos(angle))
                        + rib * (lift * Mathf.Sin(angle))));
                    // Each ring keeps a duplicate vertex at row = profile (angle 2π) so u can run
                    // 0..1 without wrapping back to 0 across the last quad.
                    uvs.Add(new Vector2(row / (float)profile, t));
                    // With profile+1 vertices per ring, v0 + profile + 1 is the same row on the
                    // next ring; the guard stops quads at the last row and last ring, giving
                    // 56·64·2 = 7168 triangles over 57·65 = 3705 vertices.
                    int v0 = a * (profile + 1) + row;
                    if (row < profile && a < arcSegments)
                        tris.AddRange(new[] { v0, v0 + 1, v0 + profile + 1, v0 + 1, v0 + profile + 2, v0 + profile + 1 });
                }
            }
            var spill = new Mesh { name = "Molten spillway" };
            // Normals are computed only after the triangles are set, because RecalculateNormals
            // averages over the faces that use each vertex.
            owned.Add(spill); spill.SetVertices(verts); spill.SetUVs(0, uvs); spill.SetTriangles(tris, 0); spill.RecalculateNormals();
            Forge.Part(transform, "Dragon cascade", spill, Vector3.zero, Vector3.one, Heat(3));

            // A cluster of overlapping heat discs forms the pool at the foot.
            var oculus = p(0f, -.022f, 2.32f);
            var water = Heat(4);
            const int eyeSpokes = 11;
            for (int i = 0; i < eyeSpokes; i++)
            {
                // Steps of 2.4 radians (about 137.5°) scatter the ten outer discs around the
                // centre without lining them up. For example, i = 1 sits at angle 2.4 with radius
                // 0.39 + 0.12·sin 5 ≈ 0.275.
                float angle = i * 2.4f;
                float wobble = i == 0 ? 0f : .39f + .12f * Mathf.Sin(i * 5f);
                // Each disc is lowered by a further 0.002 per index so no two overlapping discs
                // share a height; disc 0 sits at the centre and is the largest.
                Round(Forge.Disc, water, oculus.x + wobble * Mathf.Cos(angle), oculus.y - .012f
                    - i * .002f, oculus.z + wobble * Mathf.Sin(angle), i == 0 ? 1.04f : .62f, .052f, i == 0 ? 1.04f : .51f);
            }
            var urgency = new Material(Resources.Load<Shader>("LocalRefraction"));
            // Registering the shader-built material in finishes makes OnDestroy free it.
            finishes.Add(urgency);
            var pillar = Forge.Part(transform, "Rising heat", Forge.Gem, p(0f, 1.15f, 2.28f),
                new Vector3(.87f, 1.84f, .86f), urgency);
            pillar.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;

            // Hot vapour is a plume bound to the pool and the heat pillar.
            var heat = new Material(Resources.Load<Shader>("CourtVapour"));
            finishes.Add(heat);
            Forge.Node("Spatter and cinders", transform).gameObject.AddComponent<CourtPlume>()
                .Bind(oculus, p(0f, 2.42f, 1.93f), ember, heat, pillar.gameObject);
        }

        /// <summary>
        /// The angle is measured from +z toward +x: a = 0 gives (0, y, r) and a = π/2 gives (r, y,
        /// 0).
        /// </summary>
        static Vector3 Rad(float a, float r, float y) => V(Mathf.Sin(a) * r, y, Mathf.Cos(a) * r);

        /// <summary>Inlaid metal compass rose around the court centre: rings,
        /// ticks, curved spokes, gear teeth, chain links, braided frame rails and
        /// corner finials, baked into one mesh with four chased metals.</summary>
        void Dial()
        {
            // The first argument of every Quad, Wire, Ring and Face call picks one of the four
            // materials assigned at the end, by their position in that array. The slightly
            // different heights (0.1271, 0.1282, 0.1291…) keep overlapping layers apart.
            var m = new InlaidMetal();
            void Rail(Vector3 from, Vector3 dir, int repeats)
            {
                // across = up × dir, so for dir = right it is (0,0,-1); At places a point pw along
                // the rail, ra across it and rb above the ground.
                var across = Vector3.Cross(Vector3.up, dir);
                Vector3 At(float pw, float ra, float rb) => from + dir * pw + across * ra + Vector3.up * rb;
                float half = repeats * .5f;
                m.Quad(0, At(0, -.09f, .146f), At(half, -.09f, .146f), At(half, .09f, .146f), At(0, .09f, .146f));
                foreach (int side in new[] { -1, 1 })
                {
                    Vector3 Braid(float rx) => At(rx, side * .049f * Mathf.Sin(rx * 4 * Mathf.PI),
                        .148f + side * .0012f * Mathf.Cos(rx * 4 * Mathf.PI));
                    m.Wire(1, At(0, side * .089f, .147f), At(half, side * .089f, .147f), .026f);
                    m.Wire(2, At(0, side * .078f, .148f), At(half, side * .078f, .148f), .008f);
                    // repeats·20 segments of 0.025 cover exactly half = repeats·0.5. The sine's
                    // period is 0.5, so a rail with 28 repeats carries 28 waves over 14 units, and
                    // the two strands run in opposite phase via side.
                    for (int seg = 0; seg < repeats * 20; seg++)
                        m.Wire(1, Braid(seg * .025f), Braid((seg + 1) * .025f), .016f);
                }
            }
            // One shared weathered texture set is tinted and scaled per metal.
            var alloy = Resources.Load<Texture2D>("Surfaces/WeatheredColor");
            var relief = Resources.Load<Texture2D>("Surfaces/WeatheredNormal");
            var wear = Resources.Load<Texture2D>("Surfaces/WeatheredMask");
            Material Chased(string tint, float smooth, float up, float scale)
            {
                // The tint, smoothness and metal value go through CourtMetal, which also registers
                // the material for destruction; the three textures are loaded assets and are
                // shared by all four metals, not copied.
                var x = CourtMetal(tint, smooth, up);
                x.SetTexture("_BaseMap", alloy); x.SetTextureScale("_BaseMap", Vector2.one * scale);
                x.SetTexture("_BumpMap", relief); x.SetFloat("_BumpScale", .28f);
                x.SetTexture("_OcclusionMap", wear);
                x.SetFloat("_OcclusionStrength", .76f);
                // The URP Lit shader only samples the normal and occlusion maps when these
                // keywords are on, so setting the textures alone would not show at runtime.
                x.EnableKeyword("_NORMALMAP"); x.EnableKeyword("_OCCLUSIONMAP");
                return x;
            }
            foreach (float r in new[] { .48f, 1.24f, 1.91f, 2.32f })
            {
                m.Ring(0, r, .081f, .1271f, 160);
                m.Ring(1, r, .046f, .1282f, 160);
                m.Ring(2, r + .024f, .009f, .1291f, 160);
            }
            for (int i = 0; i < 96; i++)
            {
                float a = i * Mathf.PI / 48f;
                // There are 96 ticks every 3.75°; every fourth tick (every 15°) reaches in to 1.77
                // instead of 1.82 and uses material 2 instead of 3.
                m.Wire(i % 4 == 0 ? 2 : 3, Rad(a, 1.87f, .128f), Rad(a, i % 4 == 0 ? 1.77f : 1.82f, .128f), .014f);
            }
            // A broad ring bed, then curved and straight spokes with small hubs.
            m.Ring(0, 2.112f, .38f, .12755f, 160);
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI / 8f;
                // inward runs 0..1 across one 22.5° gap. The radius is 1.27 + 0.29·|2f−1|^2.6, so
                // it is 1.56 at both ends and 1.27 in the middle, giving an arc that dips toward
                // the centre and meets the hubs at radius 1.56.
                Vector3 Curve(float inward, float iy) => Rad(a + inward * Mathf.PI / 8f,
                    1.27f + .29f * Mathf.Pow(Mathf.Abs(2 * inward - 1f), 2.6f), iy);
                for (int seg = 0; seg < 16; seg++)
                {
                    float inward = seg / 16f, outward = (seg + 1) / 16f;
                    m.Wire(0, Curve(inward, .127f), Curve(outward, .127f), .054f);
                    m.Wire(1, Curve(inward, .1285f), Curve(outward, .1285f), .024f);
                }
                m.Wire(0, Rad(a, 1.24f, .127f), Rad(a, 1.91f, .127f), .043f);
                m.Wire(1, Rad(a, 1.24f, .1284f), Rad(a, 1.91f, .1284f), .019f);
                for (int seg = 0; seg < 12; seg++)
                {
                    float da = seg * Mathf.PI / 6f;
                    var hub = Rad(a, 1.56f, .131f);
                    // Each hub is a 12-triangle fan of radius 0.046, with its centre raised 0.001;
                    // the first six wedges use material 1 and the last six material 2.
                    m.Face(seg < 6 ? 1 : 2, hub + Vector3.up * .001f,
                        hub + Rad(da, .046f, 0f), hub + Rad(da + Mathf.PI / 6, .046f, 0f));
                }
            }
            // Raised gear teeth around the outer ring, leaning in alternating runs.
            m.Ring(3, 2.112f, .024f, .128f, 160);
            for (int i = 0; i < 64; i++)
            {
                // There are 64 teeth, one every 5.625°, and len flips sign every eight teeth (i %
                // 16 < 8), so the lean alternates in runs of eight.
                float a = i * Mathf.PI / 32f, len = i % 16 < 8 ? 1 : -1;
                foreach (int off in new[] { -1, 1 })
                {
                    var root = Rad(a, 2.112f, .1284f);
                    var end = Rad(a + len * .081f, 2.112f + off * .157f, .1286f);
                    var tip = Rad(a + len * .034f, 2.112f + off * .081f, .1311f);
                    // This horizontal vector is perpendicular to the radius, so its two signs give
                    // the two flanks of each tooth, lit with materials 1 and 3.
                    var side = Rad(a + Mathf.PI / 2f, .059f, 0f);
                    m.Face(1, root, tip, tip - side - Vector3.up * .002f);
                    m.Face(1, end, tip, tip - side - Vector3.up * .002f);
                    m.Face(3, root, tip, tip + side - Vector3.up * .002f);
                    m.Face(3, end, tip, tip + side - Vector3.up * .002f);
                }
            }
            for (int i = 0; i < 16; i++) // chain links from the centre out to the rings
            {
                // Links every 90° reach 2.38, the other even ones 1.9 and the odd ones 1.18; even
                // links also spread wider (span 0.145 against 0.078).
                float a = i * Mathf.PI / 8f, r = i % 4 == 0 ? 2.38f : (i % 2 == 0 ? 1.9f : 1.18f),
                    span = i % 2 == 0 ? .145f : .078f;
                Vector3 link = Rad(a, r, .132f), center = Rad(a, .115f, .132f), hub = Rad(a, .385f, .1353f);
                foreach (int sx in new[] { -1, 1 })
                {
                    var through = Rad(a, .385f, .131f) + Rad(a + sx * Mathf.PI / 2f, span, 0f);
                    var far = through + Rad(a + sx * Mathf.PI / 2f, .027f, 0f);
                    m.Face(0, Rad(a, .11f, .1303f), far, Rad(a, r + .055f, .1303f));
                    m.Face(sx == 1 ? 1 : 3, center, through, hub);
                    m.Face(sx == 1 ? 1 : 3, link, through, hub);
                    m.Wire(2, through, link, .014f);
                    m.Wire(0, through + Rad(a + sx * Mathf.PI / 2f, .016f, 0f), link, .019f);
                }
            }
            m.Ring(0, .154f, .30f, .1355f, 48); m.Ring(2, .28f, .031f, .136f, 48);
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                // Eight two-tone star points meet at a centre raised to 0.1379, each split into a
                // material-2 half and a material-1 half.
                m.Face(2, V(0, .1379f, 0), Rad(a - .39f, .074f, .136f), Rad(a, .238f, .136f));
                m.Face(1, V(0, .1379f, 0), Rad(a + .39f, .074f, .136f), Rad(a, .238f, .136f));
            }
            for (int i = 0; i < 24; i++)
            {
                float a = i * Mathf.PI / 12f;
                m.Face(i < 12 ? 1 : 2, V(0, .1381f, 0), Rad(a, .052f, .1379f), Rad(a + Mathf.PI / 12f, .052f, .1379f));
            }
            m.split = false;
            // Braided frame rails along the long and short sides, on iron beds.
            foreach (int cc in new[] { -1, 1 })
            {
                Rail(V(-7, 0, cc * 3.6f), Vector3.right, 28);
                Rail(V(cc * 7.1f, 0, -3.5f), Vector3.forward, 14);
                Box(iron, cc * 7.1f, .075f, 0, .204f, .14f, 7, 0);
                // The beds are 14 units long and 7 units deep, matching the rails: the long rails
                // start at x = -7 with 28 repeats (0.5 each) and the short ones start at z = -3.5
                // with 14.
                Box(iron, 0, .075f, cc * 3.6f, 7 * 2, .14f, .204f, 0);
                // Corner finials: an iron block, a brass plate and a brass gem.
                foreach (int cz in new[] { -1, 1 })
                {
                    float bx = cc * 7.1f, bz = cz * 3.6f;
                    Box(iron, bx, .096f, bz, .21f, .106f, .21f, 0);
                    Box(brass, bx, .15f, bz, .145f, .017f, .145f, 45);
                    Round(Forge.Gem, brass, bx, .166f, bz, .105f, .037f, .105f);
                }
            }
            var mesh = m.Finish(); owned.Add(mesh);
            var node = Forge.Node("Compass rose and braided frame", transform).gameObject;
            node.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The four chased metals are assigned in the index order used by the calls above.
            // Casting shadows is turned off here, as it is for the heat pillar.
            var render = node.AddComponent<MeshRenderer>(); render.shadowCastingMode = ShadowCastingMode.Off;
            render.sharedMaterials = new[] { Chased("172339", .48f, .21f, .55f), Chased("DDA856", .615f, .53f, .79f),
                Chased("FFEBB9", .69f, .49f, 1.28f), Chased("A56A3A", .58f, .59f, .91f) };
        }

        Material CourtMetal(string tint, float gloss, float metal)
        {
            // new Material copies the one Forge.Metal returns, so the smoothness change below
            // applies to this copy only, and the copy is added to finishes for OnDestroy.
            var material = new Material(Forge.Metal(tint, metal, 0f));
            finishes.Add(material);
            material.SetFloat("_Smoothness", gloss);
            return material;
        }

        /// <summary>Generated, mipmapped banner cloth in one of four colours, with
        /// an embroidered lozenge-and-lace band near each edge over a lightly
        /// noisy weave.  Cached per style.</summary>
        Texture2D Brocade(int style)
        {
            // The Unity null test also treats a destroyed texture as missing, so that style is
            // regenerated.
            if (silks[style]) return silks[style];

            var cloth = Forge.Hex(style == 3 ? "007577" : style == 2 ? "612090" : style == 1 ? "B01C22" : "174899");
            var embroidery = Forge.Hex(style == 2 ? "F0D9AA" : "F2BB62");
            const int w = 768, h = 224;
            // The texture is mipmapped with anisotropic filtering, and it is stored in silks
            // before it is filled so later calls reuse it.
            var tex = silks[style] = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "Processional silk", anisoLevel = 8 };
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + .5f) / w, v = (y + .5f) / h;
                    // side is 0 at the horizontal centre and 1.11 at either edge, and along makes
                    // four full sine periods from bottom to top.
                    float side = Mathf.Abs(u - .5f) * 2.22f, along = v * Mathf.PI * 8f;
                    // An embroidered band inset from each edge: lozenges plus one lace line.
                    float band = (side - .976f) / .067f;
                    float lozenges = Mathf.Abs(Mathf.Abs(band) - .58f * Mathf.Abs(Mathf.Sin(along)));
                    float lace = Mathf.Abs(band - .72f * Mathf.Cos(along));
                    // The lozenge outline is about 1/9 of a band unit thick and the lace line
                    // about 1/12; outside |band| < 1 the cloth shows no embroidery.
                    float emblem = Mathf.Abs(band) < 1 ? Mathf.Max(Mathf.Clamp01(1 - lozenges * 9), Mathf.Clamp01(1 - lace * 12)) : 0f;
                    // The Perlin term samples sin(2πv), which is equal at v = 0 and v = 1, so the
                    // noise meets itself across the top and bottom edges; the cosine in x adds
                    // fine column stripes.
                    float weave = .76f + .035f * Mathf.Sin(u * 14) + .095f * Mathf.PerlinNoise(u * 64, Mathf.Sin(v * Mathf.PI * 2) * 3 + 5f) + .023f * Mathf.Cos(x * Mathf.PI * .7f);
                    // Color.Lerp yields a Color, and storing it into Color32 clamps each channel
                    // to 0..255.
                    px[y * w + x] = Color.Lerp(cloth * weave,
                        embroidery * (.91f + .09f * Mathf.Sin(along * 5f)), emblem);
                }
            // Apply(true) rebuilds the mip levels from the filled base level before uploading.
            tex.SetPixels32(px); tex.Apply(true);
            return tex;
        }

        /// <summary>Adds a coloured courtyard point light marked with KeepAccent.</summary>
        void AccentAt(Vector3 p, string color, float power, float range)
        {
            // One light object is created per call, placed directly at p, with its colour parsed
            // from the hex string.
            var node = Forge.Node("Reflected courtyard light", transform); node.position = p;
            var rose = node.gameObject.AddComponent<Light>(); rose.color = Forge.Hex(color);
            rose.intensity = power; rose.range = range;
            node.gameObject.AddComponent<KeepAccent>();
        }
        /// <summary>Arch crest over a doorway: metal and gilt arch mouldings with
        /// jewel beads, side columns and rails, a tapered gilt keystone drop, a
        /// hanger whose shape depends on the court, and a central gem.</summary>
        void CourtCrest(float x, bool fire)
        {
            // Points lie on a semicircle centred at (x, 1.54) with radius 1.39 + y; a runs from 0
            // to π across the opening.
            Vector3 ArchPt(float a, float y, float z) => V(x + (1.39f + y) * Mathf.Cos(a),
                1.54f + (1.63f + y) * Mathf.Sin(a), z);
            // Q measures from (x, 3.37) on the plane z = 5.052; the hanger and the central gem are
            // built from it.
            Vector3 Q(float i, float d) => V(x + i, 3.37f + d, 5.05f + .002f);
            var metalColor = arcane ? silver : (fire ? edge : cap);
            var metal = Forge.Metal(arcane ? "24133C" : (fire ? "271915" : "10274B"), .33f, 0f);
            var gilt = arcane ? this.gilt : brass;
            for (int i = 0; i < 48; i++)
            {
                float a = i * Mathf.PI / 48f, b = (i + 1) * Mathf.PI / 48f;
                Fillet(ArchPt(a, .055f, 5.3f), ArchPt(b, .055f, 5.3f), .064f, metalColor);
                Fillet(ArchPt(a, .24f, 5.3f), ArchPt(b, .24f, 5.3f), .041f, gilt);
                // Jewels on every other segment leave gaps between them.
                if (i % 2 == 0) { var at = ArchPt(b, .145f, 5.285f); Place(Forge.Gem, fire ? gilt : metalColor, at, V(.081f, .12f, .062f), Quaternion.Euler(0, 0, b * Mathf.Rad2Deg - 90)); }
            }
            foreach (int side in new[] { -1, 1 })
            {
                float bx = x + side * 1.46f;
                // three-shaft column on each side of the opening.
                for (int i = -1; i <= 1; i++) Round(Shaft, metalColor, bx + i * .087f, 1f, 5.32f, .092f, 1.01f, .105f);
                foreach (float rail in new[] { .57f, 1.44f, 1.56f })
                {
                    Dress(metalColor, bx, rail, 5.37f, .44f, .108f, .34f);
                    Box(gilt, bx, rail + .045f, 5.191f, .447f, .021f, .024f, 0);
                }
                // Warm accent light beside the crest, except in arcane and tidal courts.
                if (!arcane && !tidal) AccentAt(V(x + side * 1.72f, 1.99f, 4.99f), "FFAB51", fire ? 2.9f : 1.3f, 2.15f);
            }
            // Tapered gilt keystone drop with a dark metal inlay down its middle.
            for (int step = 0; step < 26; step++)
            {
                float f = step / 25f;
                // span shrinks from 0.62 at the top to 0.62·0.03 ≈ 0.019 at the tip. For example,
                // f = 0.5 gives 0.62·(1 − 0.97·0.125) ≈ 0.545, while the steps descend from y =
                // 3.66 to 2.99.
                float span = .62f * (1 - .97f * Mathf.Pow(f, 3));
                Box(gilt, x, 3.66f - f * .67f, 5.134f, span, .035f, .095f, 0);
                // The inlay leaves out the first two and last two steps, so it does not reach the
                // top edge or the narrow tip.
                if (step > 1 && step < 24) Box(metal, x, 3.66f - f * .67f, 5.077f, span * .83f, .036f, .026f, 0);
            }
            // Mirrored gilt hanger around the central gem.
            foreach (int side in new[] { -1, 1 })
            {
                if (arcane)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        float a = i * Mathf.PI / 4f, reach = i % 2 == 0 ? .21f : .15f;
                        // Four spokes per side at 0°, 45°, 90° and 135°, mirrored by side,
                        // alternate between reach 0.21 and 0.15.
                        Fillet(Q(0, 0), Q(side * reach * Mathf.Cos(a), side * reach * Mathf.Sin(a)), .024f, gilt);
                    }
                }
                else if (fire)
                {
                    Fillet(Q(0, -.16f), Q(side * .14f, .018f), .042f, gilt);
                    Fillet(Q(side * .14f, .018f), Q(side * .098f, .15f), .033f, gilt);
                }
                else
                {
                    Fillet(Q(0, -.025f), Q(side * .14f, .1f), .032f, gilt);
                    Fillet(Q(side * .14f, .1f), Q(side * .15f, .2f), .022f, gilt);
                    Fillet(Q(side * .083f, .053f), Q(side * .064f, .155f), .019f, gilt);
                    Fillet(Q(0, -.02f), Q(side * .105f, .004f), .036f, gilt);
                }
            }
            // The gem's material, height and size depend on the court: ember and tallest for fire,
            // raised to the centre for arcane, lowered for the rest.
            Place(Forge.Gem, fire ? ember : gilt, Q(0, fire ? .015f : arcane ? 0f : -.09f),
                V(.112f, fire ? .32f : arcane ? .12f : .22f, .058f), Quaternion.identity);
        }
        /// <summary>A row of gallery ornaments over a thin brass hairline: diamond
        /// plates with brass gems in fire courts, stacked discs with brass gems
        /// elsewhere.</summary>
        void GalleryDetail(float x, float y, float face, bool fire)
        {
            // The ornaments sit 0.76 in front of face, and the disc stacks are placed 0.11 behind
            // that row.
            var metal = arcane ? silver : (fire ? edge : cap); var z = face - .76f;
            Box(brass, x, y - .095f, z, 6.94f, .023f, .04f, 0); // thin hairline under the row
            // Twenty-one positions spaced 0.32 apart span 6.4 units centred on x, inside the
            // 6.94-unit hairline.
            foreach (int i in new[] { -10, -9, -8, -7, -6, -5, -4, -3, -2, -1, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 })
            {
                float rx = x + i * .32f;
                if (fire)
                {
                    // iron diamond plate with a brass gem.
                    Box(iron, rx, y, z - .021f, .17f, .17f, .03f, 45f);
                    Round(Forge.Gem, brass, rx, y, z - .055f, .063f, .063f, .033f);
                    // The continue keeps fire courts from also getting the disc stack and its gem
                    // below.
                    continue;
                }
                foreach (float v in new[] { .15f, .51f })
                    Round(Forge.Disc, metal, rx, y + v, z + .11f, .19f, .066f, .19f);
                Round(Forge.Gem, brass, rx, y, z - .031f, .063f, .064f, .038f);
            }
        }
    }
}

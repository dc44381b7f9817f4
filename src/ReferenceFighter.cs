/*
 * Builds a skinned, animated mesh for one fighter card from a packed binary surface and moves its
 * joints in code every frame. The first request for a card parses its mesh and material and caches
 * them by card name. That first instance's freshly placed joints supply both the bone weights and
 * the bind poses, and it is returned. Later fighters of the same card build only their own joint
 * tree and share the cached mesh. The constructor places eighteen joints from fractions of the
 * surface extent, Weight binds each vertex to at most two of them, and Pose rewrites joint
 * rotations from stride, strike and recoil plus a per-fighter clock.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    internal sealed class ReferenceFighter
    {
        /// <summary>
        /// Enum values double as indices into joints and as bone indices in the mesh weights, so
        /// this order must match the skin's bones array.
        /// </summary>
        private enum Joint
        {
            Pelvis, Chest, Head, Tail,
            LeftShoulder, LeftElbow, RightShoulder, RightElbow,
            LeftHip, LeftKnee, RightHip, RightKnee,
            LeftFront, LeftWrist, RightFront, RightWrist,
            LeftTip, RightTip,
        }

        /// <summary>
        /// Per-card data shared by every fighter of that card: the mesh, the material, the authored
        /// extent and the mean x of the topmost vertices.
        /// </summary>
        private sealed class Surface
        {
            public Mesh mesh;
            public Material material;
            public Vector3 extent;
            public float center;
        }

        /// <summary>
        /// Keyed by card name and never cleared, so each card's surface file is parsed at most
        /// once.
        /// </summary>
        private static readonly Dictionary<string, Surface> surfaces = new Dictionary<string, Surface>();
        private readonly Transform owner;
        /// <summary>
        /// One slot per Joint value; 18 is the enum's member count.
        /// </summary>
        private readonly Transform[] joints = new Transform[18];
        private readonly string name;
        private readonly bool human, ray, slime;
        private readonly float phase;
        private readonly Vector3 extent, rest;
        private SkinnedMeshRenderer renderer;
        private readonly MaterialPropertyBlock parameters = new MaterialPropertyBlock();
        /// <summary>
        /// Writes opacity through this renderer's own property block, so other fighters sharing the
        /// material are untouched; shadow casting is switched off once opacity drops below 0.5.
        /// </summary>
        public void Fade(float opacity)
        {
            parameters.SetFloat("_Opacity", opacity);
            renderer.SetPropertyBlock(parameters);
            if (opacity < 0.5f) renderer.shadowCastingMode = ShadowCastingMode.Off;
        }

        public float Height { get { return extent.y; } }

        /// <summary>
        /// Returns null when the card has no Surface asset. After the version 2 header the data
        /// holds the vertex and triangle counts, the extent, and four projection rectangles as
        /// offset/scale pairs. Then comes a position and normal for each vertex, then three indices
        /// per triangle.
        /// </summary>
        public static ReferenceFighter Create(Transform owner, Fighter fighter)
        {
            string scene = "Fighters/" + fighter.Card.name + "/";
            Surface surface;
            if (!surfaces.TryGetValue(fighter.Card.name, out surface))
            {
                var data = Resources.Load<TextAsset>(scene + "Surface");
                if (!data) return null;
                surface = new Surface();
                var color = Resources.Load<Texture2D>(scene + "Color");
                surface.material = new Material(Resources.Load<Shader>("FighterSurface")) { name = fighter.Card.name };
                surface.material.SetTexture("_BaseMap", color);
                surface.material.SetFloat("_Metallic", fighter.Card.name == "Soldier" ? 0.23f : 0.035f);
                surface.material.SetFloat("_Smoothness", fighter.Card.name == "Soldier" ? 0.47f : fighter.Card.name == "Muddle" ? 0.68f : 0.24f);
                using (var r = new BinaryReader(new MemoryStream(data.bytes)))
                {
                    if (r.ReadInt32() != 2) throw new InvalidDataException("Unknown fighter surface version");
                    int vertices = r.ReadInt32(), triangles = r.ReadInt32();
                    surface.extent = ReadVector(r);
                    var uv = new Vector4[4];
                    for (int i = 0; i < 4; i++) uv[i] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    var position = new Vector3[vertices];
                    var normal = new Vector3[vertices];
                    int spine = 0;
                    for (int i = 0; i < vertices; i++)
                    {
                        position[i] = ReadVector(r);
                        normal[i] = ReadVector(r);
                        // Vertices in the top tenth of the extent height are averaged for the
                        // body's x center; three such vertices at x 0.1, 0.2 and 0.3 give 0.2.
                        if (position[i].y > surface.extent.y * .9f)
                        {
                            surface.center += position[i].x;
                            spine++;
                        }
                    }
                    // Max keeps a mesh with no qualifying vertex from dividing by zero; the center
                    // then stays 0.
                    surface.center /= Mathf.Max(1, spine);
                    // This instance is built before the mesh exists so its joints, placed with the
                    // computed center, can drive the weights and bind poses below; it is the one
                    // returned.
                    var authored = new ReferenceFighter(owner, fighter, surface);
                    var weights = new BoneWeight[vertices];
                    for (int i = 0; i < vertices; i++) weights[i] = authored.Weight(position[i], surface.center);
                    // 32-bit indices are needed once the vertex count exceeds 65535.
                    var mesh = new Mesh
                    {
                        name = fighter.Card.name + " • skinned surface",
                        indexFormat = vertices > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16,
                    };
                    surface.mesh = mesh;
                    mesh.vertices = position;
                    mesh.normals = normal;
                    mesh.boneWeights = weights;
                    var index = new int[triangles * 3];
                    for (int i = 0; i < index.Length; i++) index[i] = r.ReadInt32();
                    mesh.triangles = index;
                    // Four planar projections go into UV channels 0 to 3, each mapped into its own
                    // quadrant of the color texture: face 0 top-left, 1 top-right, 2 bottom-left,
                    // 3 bottom-right.
                    var tangent = new[] { Vector3.left, Vector3.forward, Vector3.right, Vector3.back };
                    var bitangent = new[] { Vector3.up + Vector3.back, Vector3.up + Vector3.left, Vector3.up + Vector3.forward, Vector3.up + Vector3.right };
                    for (int face = 0; face < 4; face++)
                    {
                        var regional = new Vector2[vertices];
                        var bounds = uv[face];
                        var binormal = bitangent[face].normalized;
                        for (int i = 0; i < vertices; i++)
                        {
                            // Offset, then scale into 0..1, clamped just inside so a sample never
                            // crosses into a neighbouring quadrant; for face 1 with s = t = 0.5
                            // the UV becomes (0.75, 0.75).
                            float s = Mathf.Clamp((Vector3.Dot(position[i], tangent[face]) - bounds.x) * bounds.y, 0.001f, 0.999f);
                            float t = Mathf.Clamp((Vector3.Dot(position[i], binormal) - bounds.z) * bounds.w, 0.001f, 0.999f);
                            regional[i] = new Vector2((face % 2 + s) * .5f, (1 - face / 2 + t) * .5f);
                        }
                        mesh.SetUVs(face, regional);
                    }
                    var bind = new Matrix4x4[authored.joints.Length];
                    // Bind poses are taken while the joints sit at their placed rest positions,
                    // mapping owner-space vertices into each joint's space.
                    for (int j = 0; j < bind.Length; j++) bind[j] = authored.joints[j].worldToLocalMatrix * owner.localToWorldMatrix;
                    surface.mesh.bindposes = bind;
                    surface.mesh.RecalculateBounds();
                    surface.mesh.UploadMeshData(false);
                    // Cached before Attach, so any later fighter of this card takes the clone path
                    // below.
                    surfaces.Add(fighter.Card.name, surface);
                    authored.Attach(surface);
                    return authored;
                }
            }
            // The clone builds its own joints from the cached center and extent and reuses the
            // cached weights and bind poses, so it depends on placement matching the authored
            // instance.
            var clone = new ReferenceFighter(owner, fighter, surface);
            clone.Attach(surface);
            return clone;
        }

        private static Vector3 ReadVector(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

        private ReferenceFighter(Transform parent, Fighter fighter, Surface surface)
        {
            // Id scaled by 1.71 offsets each fighter's idle clock, so fighters with different ids
            // bob out of step.
            owner = parent; name = fighter.Card.name; phase = fighter.Id * 1.71f; extent = surface.extent;
            // Only human bodies use the measured center; other bodies assume x = 0.
            human = name == "Soldier" || name == "Villager" || name == "Recruit" || name.Contains("Fighter");
            ray = name == "Tidal Ray"; slime = name == "Muddle";
            float cx = human ? surface.center : 0;
            // Heights are fractions of extent.y and depths are fractions of extent.z, while x is
            // an absolute offset; with extent.y 2, a human pelvis sits 0.88 above the owner.
            Place(Joint.Pelvis, null, cx, human ? .44f : .48f, 0);
            Place(Joint.Chest, Joint.Pelvis, cx, human ? .63f : .55f, human ? 0 : .10f);
            Place(Joint.Head, Joint.Chest, cx, human ? .83f : .64f, human ? 0 : .26f);
            Place(Joint.Tail, Joint.Pelvis, 0, .41f, -0.21f);
            foreach (int side in new[] { -1, 1 })
            {
                // Human arms sit 0.157 of the height out from the center; other bodies use 0.24 of
                // their width.
                bool left = side < 0; float x = cx + (human ? .157f * extent.y : .24f * extent.x) * side;
                var shoulder = left ? Joint.LeftShoulder : Joint.RightShoulder; var elbow = left ? Joint.LeftElbow : Joint.RightElbow;
                Place(shoulder, Joint.Chest, x, human ? .75f : .48f, .008f);
                Place(elbow, shoulder, x, human ? .57f : .35f, .025f);
                var hip = left ? Joint.LeftHip : Joint.RightHip; var knee = left ? Joint.LeftKnee : Joint.RightKnee;
                Place(hip, Joint.Pelvis, cx + side * .19f * extent.x, .46f, human ? 0 : -.19f);
                Place(knee, hip, cx + side * .19f * extent.x, .245f, human ? .015f : -.21f);
                var front = left ? Joint.LeftFront : Joint.RightFront; var wrist = left ? Joint.LeftWrist : Joint.RightWrist;
                // Front limbs and tips are placed for every body, though Weight binds them only
                // for some.
                Place(front, Joint.Chest, side * .24f * extent.x, .44f, .22f);
                Place(wrist, front, side * .24f * extent.x, .2f, .22f);
                // Rays hang the tips off the shoulders, further out to the side; other bodies hang
                // them off the head.
                Place(left ? Joint.LeftTip : Joint.RightTip, ray ? shoulder : Joint.Head, side * .29f * extent.x, ray ? .55f : .82f, ray ? 0 : .28f);
            }
            // The pelvis rest position, to which Pose adds its bob each frame.
            rest = joints[0].localPosition;
        }

        private void Place(Joint id, Joint? parent, float x, float y, float z)
        {
            // Forge.Node gets the joint name and its parent transform (the owner for the root);
            // the world position is then set from owner space.
            var joint = Forge.Node(id.ToString(), parent.HasValue ? joints[(int)parent.Value] : owner);
            joint.position = owner.TransformPoint(new Vector3(x, extent.y * y, extent.z * z));
            joints[(int)id] = joint;
        }

        private void Attach(Surface surface)
        {
            var skin = owner.gameObject.AddComponent<SkinnedMeshRenderer>();
            renderer = skin;
            skin.sharedMesh = surface.mesh; skin.sharedMaterial = surface.material;
            skin.bones = joints; skin.rootBone = joints[0]; skin.updateWhenOffscreen = true;
            // Fixed bounds around the rest figure, with margin for poses: extent (1, 2, 1) gives a
            // 1.81 × 3.46 × 1.81 box centred 0.9 up.
            skin.localBounds = new Bounds(Vector3.up * extent.y * .45f, extent * 1.65f + Vector3.one * .16f);
        }

        /// <summary>
        /// Smooth ramp that is 0 at or below a and 1 at or above b.
        /// </summary>
        private static float S(float a, float b, float t) { return Mathf.SmoothStep(0, 1, Mathf.InverseLerp(a, b, t)); }
        /// <summary>
        /// Two-bone weight with t on b; t = 0 binds the vertex fully to a.
        /// </summary>
        private static BoneWeight Mix(Joint a, Joint b, float t)
        {
            return new BoneWeight { boneIndex0 = (int)a, boneIndex1 = (int)b, weight0 = 1 - t, weight1 = t };
        }

        /// <summary>
        /// Classifies a vertex by its height, depth and side as fractions of the extent, then picks
        /// a joint pair with a blend across the seam. For example, a human torso vertex at H 0.60
        /// gets S(.49, .68, .6) ≈ 0.62, so 0.38 pelvis and 0.62 chest.
        /// </summary>
        private BoneWeight Weight(Vector3 p, float cx)
        {
            float H = p.y / extent.y, D = p.z / extent.z, A = p.x / extent.x;
            bool left = human ? p.x < cx : A < 0;
            var hip = left ? Joint.LeftHip : Joint.RightHip; var shoulder = left ? Joint.LeftShoulder : Joint.RightShoulder;
            var knee = left ? Joint.LeftKnee : Joint.RightKnee; var elbow = left ? Joint.LeftElbow : Joint.RightElbow;
            if (human)
            {
                float side = Mathf.Abs(p.x - cx) / extent.y;
                // Lateral distance is measured in body heights. Wide points below 0.86 height
                // count as arm, but below 0.36 height only when farther out than 0.192, which
                // keeps the hips out of the arms.
                if (side > .145f && H < .86f && (H > .36f || side > .192f))
                {
                    if (H > .72f) return Mix(shoulder, Joint.Chest, S(.72f, .86f, H));
                    return Mix(elbow, shoulder, S(.51f, .64f, H));
                }
                if (H < .31f) return Mix(knee, hip, S(.19f, .31f, H));
                if (H < .5f) return Mix(hip, Joint.Pelvis, S(.32f, .5f, H));
                if (H > .77f) return Mix(Joint.Chest, Joint.Head, S(.77f, .87f, H));
                return Mix(Joint.Pelvis, Joint.Chest, S(.49f, .68f, H));
            }
            // Slime bodies blend from pelvis to head purely by height.
            if (slime) return Mix(Joint.Pelvis, Joint.Head, S(.38f, .9f, H));
            if (ray)
            {
                float a = Mathf.Abs(A);
                // A narrow rear strip goes to the tail, and anything beyond 0.22 of the width goes
                // to shoulder and tip.
                if (D < -.2f && a < .075f) return Mix(Joint.Pelvis, Joint.Tail, S(.2f, .39f, -D));
                if (a > .22f) return Mix(shoulder, left ? Joint.LeftTip : Joint.RightTip, S(.22f, .46f, a));
                return Mix(Joint.Chest, shoulder, S(.055f, .23f, a));
            }
            // Only these two cards get vertices bound to the tail.
            if (D < -.22f && H > .25f && (name == "Tide Otter" || name == "Pebble Pup"))
                return Mix(Joint.Pelvis, Joint.Tail, S(.23f, .38f, -D));
            if (H < .43f)
            {
                // Below 0.43 height, vertices ahead of 0.02 depth follow the front limbs and the
                // rest follow the hind limbs.
                var p0 = D > .02f ? (left ? Joint.LeftFront : Joint.RightFront) : hip;
                var p1 = D > .02f ? (left ? Joint.LeftWrist : Joint.RightWrist) : knee;
                if (H < .22f) return Mix(p1, p0, S(.105f, .22f, H));
                return Mix(p0, Joint.Pelvis, S(.22f, .43f, H));
            }
            if (name == "Spark Hare" && H > .81f) return Mix(Joint.Head, left ? Joint.LeftTip : Joint.RightTip, S(.81f, .93f, H));
            // The remaining body follows the head only where it is both forward and high, by the
            // product of the two ramps; any vertex with D at or below 0.13 stays fully on the
            // pelvis.
            return Mix(Joint.Pelvis, Joint.Head, S(.13f, .32f, D) * S(.4f, .62f, H));
        }

        /// <summary>
        /// Replaces the joint's local rotation outright rather than adding to it, so each Pose call
        /// fully overwrites the previous frame's angles.
        /// </summary>
        private void Bend(Joint j, float x, float y = 0, float z = 0)
        {
            joints[(int)j].localRotation = Quaternion.Euler(x, y, z);
        }

        /// <summary>
        /// A stride of 1 is one full cycle, while strike and recoil scale forward and backward
        /// pitch. tilt is |sin|, so it peaks twice per stride, once per step.
        /// </summary>
        public void Pose(float stride, float strike, float recoil)
        {
            float t = Time.time * 2.3f + phase;
            float phaseRun = Mathf.Sin(stride * Mathf.PI * 2), tilt = Mathf.Abs(phaseRun);
            // The ray's hover term is added outside the extent scaling, so it is in absolute
            // units.
            joints[0].localPosition = rest + Vector3.up * (extent.y * (.004f * Mathf.Sin(t) + tilt * (name == "Spark Hare" ? .095f : .024f)) + (ray ? .023f * Mathf.Sin(t) : 0));
            Bend(Joint.Pelvis, strike * (human ? 8 : 14) - recoil * 12, phaseRun * 2, phaseRun * 2);
            Bend(Joint.Chest, strike * (human ? 10 : 5), human ? strike * 17 : 0);
            Bend(Joint.Head, -strike * 7 + 2 * Mathf.Sin(t), 2.5f * Mathf.Sin(t * .69f));
            Bend(Joint.Tail, 2 * Mathf.Sin(t * 1.3f), 12 * Mathf.Sin(t + phaseRun));
            for (int side = -1; side <= 1; side += 2)
            {
                // Multiplying by side runs the left and right limbs in antiphase; knees bend only
                // on the positive half.
                bool left = side < 0; float opposite = side * phaseRun;
                var shoulder = left ? Joint.LeftShoulder : Joint.RightShoulder; var hip = left ? Joint.LeftHip : Joint.RightHip;
                if (ray)
                {
                    Bend(shoulder, 0, 0, side * (5 + 15 * Mathf.Sin(t)));
                    Bend(left ? Joint.LeftTip : Joint.RightTip, 0, 0, side * 18 * Mathf.Sin(t - 0.64f));
                    // Rays skip all leg and limb posing.
                    continue;
                }
                Bend(hip, opposite * (human ? 22 : 24) - strike * 5);
                Bend(left ? Joint.LeftKnee : Joint.RightKnee, Mathf.Max(0, opposite) * 25);
                if (human)
                {
                    // Strike swings the right arm about three times further than the left.
                    Bend(shoulder, -opposite * 12 - strike * (left ? 15 : 46), -strike * (left ? 4 : 12));
                    Bend(left ? Joint.LeftElbow : Joint.RightElbow, -strike * (left ? 6 : 17));
                }
                else
                {
                    Bend(left ? Joint.LeftFront : Joint.RightFront, -opposite * 23 + strike * 9);
                    Bend(left ? Joint.LeftWrist : Joint.RightWrist, Mathf.Max(0, -opposite) * 22);
                    if (name == "Spark Hare") Bend(left ? Joint.LeftTip : Joint.RightTip, 4 * Mathf.Sin(t + side * .3f) - tilt * 12);
                }
            }
            // Slime squashes through pelvis scale, widening as it shortens and stretching up on
            // each step.
            if (slime) joints[0].localScale = new Vector3(1 + .023f * Mathf.Sin(t), 1 - .047f * Mathf.Sin(t) + tilt * .11f, 1);
        }
    }
}

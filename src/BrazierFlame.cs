/*
 * Builds and drives procedural visuals for board pieces. A brazier gets a flame cube with its own
 * material and a point light on the same object. A figure's joints are reset and re-posed each
 * call from a handful of 0–1 animation inputs, with legs and arms solved as two-bone chains
 * towards computed targets. Unit idle effects are baked once into a single mesh of anchored quads
 * whose shape, timing and end data travel in UV channels. A per-frame visibility value reaches the
 * shared material through a property block.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    /// <summary>Procedural flame.</summary>
    public sealed class BrazierFlame : MonoBehaviour
    {
        /// <summary>
        /// Created per instance in Awake and destroyed in OnDestroy, because a material made with
        /// new is not freed along with the object.
        /// </summary>
        Material fire;

        void Awake()
        {
            // Phase comes from world x and z, so braziers on different squares animate out of step
            // with one another.
            float phase = transform.position.x * 1.7f + transform.position.z;
            fire = new Material(Resources.Load<Shader>("Hearth"));
            fire.SetFloat("_Phase", phase);
            var volume = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The primitive comes with a collider, so it is removed to keep the flame from
            // blocking clicks or physics.
            Destroy(volume.GetComponent<Collider>());
            volume.name = "Flame volume";
            volume.transform.SetParent(transform, false);
            // Raised by 0.45 and scaled to 0.96 high, the cube's base sits just above the
            // brazier's pivot.
            volume.transform.localPosition = Vector3.up * 0.45f;
            volume.transform.localScale = new Vector3(0.76f, 0.96f, 0.76f);
            var mesh = volume.GetComponent<MeshRenderer>();
            mesh.sharedMaterial = fire;
            // The flame casts no shadows and receives none, so the body stays lit only by its own
            // material.
            mesh.shadowCastingMode = ShadowCastingMode.Off;
            mesh.receiveShadows = false;
            // The light goes on the brazier's own object, not on the cube, so it follows the
            // brazier.
            var warmth = gameObject.AddComponent<Light>();
            warmth.type = LightType.Point;
            warmth.color = Forge.Hex("FFAD62");
            warmth.range = 2.9f;
            warmth.intensity = 2.3f;
        }

        void OnDestroy() { if (fire) Destroy(fire); }
    }

    /// <summary>Animates the hunter rig. Every limb rotation is applied after resetting both position
    /// and rotation to its authored rest, so poses can never drift over time.</summary>
    public sealed class HunterMotion : MonoBehaviour
    {
        /// <summary>
        /// Pose reads up to index 61 (the last lag joint), so this array needs at least 62 entries,
        /// and rest must match it index for index.
        /// </summary>
        public Transform[] joints;
        /// <summary>
        /// Only positions are stored here; Pose resets every rotation to identity instead.
        /// </summary>
        public Vector3[] rest;
        public Transform bow;
        /// <summary>
        /// Every authored offset is multiplied by H, so changing it scales the whole motion
        /// uniformly.
        /// </summary>
        const float H = 1.09f;

        /// <summary>
        /// A fixed point in the bow's local space, moved to world space. It is only valid after
        /// Pose has placed the bow for this frame.
        /// </summary>
        public Vector3 Muzzle => bow.TransformPoint(new Vector3(0f, 0.012f, 0.273f));

        void Turn(int joint, float pitch, float yaw = 0f, float roll = 0f)
        { joints[joint].localRotation = Quaternion.Euler(pitch, yaw, roll); }

        /// <summary>
        /// Apart from clock, the inputs are treated as weights near 0–1. stride, fall and the fall
        /// handoff pass through SmoothStep, which clamps them; the others are used as given.
        /// </summary>
        public void Pose(float clock, float stride, float ready, float kick, float recoil,
                         float arrival, float reload, float fall)
        {
            // Every call starts from the same base, so no pose depends on the previous frame's.
            for (int i = 0; i < joints.Length; i++)
            {
                joints[i].localPosition = rest[i];
                joints[i].localRotation = Quaternion.identity;
            }
            // gait runs 0 to 1 over one stride, so step = sin(gait·2π) completes exactly one
            // left-right cycle per stride.
            float gait = Mathf.SmoothStep(0f, 1f, stride);
            float transfer = BoardStride.Transfer(gait);
            float breath = Mathf.Sin(clock * 1.8f);
            float step = Mathf.Sin(gait * Mathf.PI * 2f);
            // loot is 1 while arrival is 0, sinking the root by 0.084·H and lowering the bow; it
            // reaches 0 once arrival hits 1.
            float loot = 1f - arrival;
            float defeated = Mathf.SmoothStep(0f, 1f, fall);
            // cocked is 0 at reload 0 and 1 and peaks at 1 when reload is 0.5, so a draw rises and
            // returns within one reload cycle.
            float cocked = Mathf.Sin(reload * Mathf.PI);
            // The idle sway only runs when the figure is neither ready nor drawing; either factor
            // at 1 silences it.
            float settle = (1f - ready) * (1f - cocked) * Mathf.Sin(clock * 0.78f);
            // All terms add to the rest position. For example, ready = 1 alone moves the root by
            // −0.014·1.09 ≈ −0.015 in y and +0.026·1.09 ≈ +0.028 in z.
            joints[0].localPosition += H * new Vector3(0.018f * step + 0.007f * settle - 0.045f * defeated,
                -0.036f - 0.071f * transfer + 0.004f * breath - 0.014f * ready - 0.084f * loot -
                0.21f * defeated - 0.036f * recoil, 0.026f * ready - 0.04f * kick);
            Turn(0, 4f + 5f * loot + 7f * defeated, step * 9f - 8f * ready,
                2f * settle + 16f * defeated);
            Turn(1, 5f + 4f * Mathf.Abs(step) + breath - 7f * kick - 9f * recoil + 20f * defeated,
                6f * ready + 5f * settle - 12f * step, 0f);
            Turn(2, 2f + 8f * cocked, -7f * ready, 8f * recoil + 14f * defeated);
            Turn(4, -3f - 4f * ready, -4f * settle, 0f);
            Turn(5, -breath + 6f * cocked + 19f * defeated, 12f * settle + 3f * step, -6f * ready);
            // Side 0 is the negative-x side and side 1 the positive; each side's joints occupy a
            // block 25 indices long.
            for (int side = 0; side < 2; side++)
            {
                int root = 6 + side * 25;
                float direction = side == 0 ? -1 : 1;
                Turn(root, -3f - 4f * ready, direction * 5f * ready, direction * 3f);
                // Leg chain joints sit 6–8 past each side root: 12–14 and 37–39.
                var leg = joints[root + 6]; var knee = joints[root + 7]; var foot = joints[root + 8];
                float z = BoardStride.Foot(gait, side == 0, out float lift);
                // The target is built in the figure's local space. z is divided by H before the H
                // multiply, so BoardStride's foot offset is used unscaled; lift raises the foot by
                // up to 0.063·H.
                var target = transform.TransformPoint(H * new Vector3(direction * (.095f + .038f * defeated), .061f + lift * .063f,
                    -.026f + z / H + direction * .105f * defeated));
                // Using the figure's forward as the pole makes the knees bend forward whatever the
                // target.
                SolveLimb(leg, knee, foot, target, transform.forward);
                // The solver never rotates the tip, so the foot's world rotation is set here,
                // tilting up to 6° with lift and toeing out per side.
                foot.rotation = transform.rotation * Quaternion.Euler(6f * lift, direction * 6f, 0f);
            }
            // These three joint pairs (56–61) lag with offset phases of 0.73 rad, so they sway out
            // of step with each other; kick adds a 12° pitch.
            for (int i = 0; i < 3; i++)
            {
                float lag = Mathf.Sin(clock * 2.2f + i * 0.73f);
                Turn(56 + i * 2, -4f - 10f * Mathf.Abs(step) - 3f * lag - 12f * kick,
                    lag * 2f, 2f * step);
                Turn(57 + i * 2, -3f - 5f * lag + 5f * step, lag * 4f, 4f * step);
            }

            // The bow's resting place in the figure's space. Drawing lowers it by 0.055·H; kick
            // and recoil pull it back.
            var carried = new Vector3(
                .052f, .64f + .12f * ready + .005f * breath - .066f * transfer - .055f * cocked,
                .13f + .012f * ready - .038f * kick - .017f * recoil) * H;
            carried.y -= H * (0.082f * loot + 0.20f * defeated);
            var carriedTilt = Quaternion.Euler(
                14f * (1f - ready) + 10f * cocked - 9f * kick,
                8f * (1f - ready), -5f + 14f * cocked + 12f * recoil);
            // The bow is placed before the arms because each hand's target is read from the bow's
            // transform.
            bow.localPosition = carried;
            bow.localRotation = carriedTilt;
            for (int side = 0; side < 2; side++)
            {
                bool bow_hand = side == 0;
                int arm_root = 6 + side * 25;
                float direction = bow_hand ? -1 : 1;
                // The bow hand's grip slides with cocked; at cocked = 1 it shifts by (−0.022,
                // 0.053, −0.13) in bow space. The other hand keeps a fixed grip.
                var gripLocal = (bow_hand
                    ? new Vector3(-0.026f, -0.022f, 0.047f) +
                      new Vector3(-0.022f * cocked, 0.053f * cocked, -0.13f * cocked)
                    : new Vector3(0.019f, -0.022f, -0.105f));
                var grip = bow.TransformPoint(gripLocal);
                var shoulder = joints[arm_root + 1]; var elbow = joints[arm_root + 2]; var wrist = joints[arm_root + 3];
                // The pole points outward, down and slightly back per side, so elbows bend away
                // from the body.
                SolveLimb(shoulder, elbow, wrist, grip, transform.TransformDirection(new Vector3(direction, -1f, -.36f)));
                // The wrist's world rotation follows the bow, with a different pitch for each
                // hand.
                wrist.rotation = bow.rotation * Quaternion.Euler(bow_hand ? -100 : -76, direction * 12f, direction * 17f);
                // The joint five past the side root takes a quarter of the wrist's local rotation
                // as a blend step.
                joints[arm_root + 5].localRotation = Quaternion.Slerp(Quaternion.identity, wrist.localRotation, .25f);
                // Finger bones start 10 past each side root, three per digit (16–30 and 41–55).
                // The thumb curls 8° with a side-dependent yaw; the other digits curl 20°.
                for (int digit = 0; digit < 5; digit++)
                {
                    for (int bone = 0; bone < 3; bone++)
                        Turn(arm_root + 10 + digit * 3 + bone, digit == 0 ? -8 : -20,
                            digit == 0 ? direction * 15f : 0f, 0f);
                }
            }
            // handoff stays 0 until fall passes 0.18 and reaches 1 at 0.72; at fall = 0.45 it is
            // 0.5.
            float handoff = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.18f, .72f, fall));
            // This runs after the hands are solved, so as the figure falls the bow moves to the
            // dropped pose while the hands stay where the carried bow was.
            bow.localPosition = Vector3.Lerp(carried,
                new Vector3(.26f,.075f,.23f),handoff);
            bow.localRotation = Quaternion.Slerp(carriedTilt,
                Quaternion.Euler(4,47,63),handoff);
        }

        /// <summary>A two-bone limb solve towards a target, with a stable bend direction.</summary>
        static void SolveLimb(Transform upper, Transform joint, Transform tip,
                              Vector3 target, Vector3 pole)
        {
            // A law-of-cosines solve: it finds where the middle joint must sit for the two fixed
            // bone lengths, then rotates each bone onto its new direction.
            var chest = target - upper.position;
            var desired = chest.normalized;
            float first = Vector3.Distance(upper.position, joint.position);
            float second = Vector3.Distance(joint.position, tip.position);
            // Keeping the reach strictly between |first−second| and first+second keeps the
            // square-root argument non-negative and the divisor above zero, even when both bones
            // are equal.
            float clamped = Mathf.Clamp(chest.magnitude,
                Mathf.Abs(first - second) + 0.00001f, first + second - 0.00001f);
            // along is the distance from upper to the middle joint's foot on the line to the
            // target. For bones of 1 and 1 at reach 1, along = 0.5 and the side offset is √0.75 ≈
            // 0.866.
            float along = (first * first + clamped * clamped - second * second) / (2f * clamped);
            // The pole's component at right angles to the reach line decides which way the chain
            // bends.
            var elbow = desired * along + Vector3.ProjectOnPlane(pole, desired).normalized *
                        Mathf.Sqrt(Mathf.Max(0f, first * first - along * along));
            // The upper rotation is applied first. The second rotation is then computed from the
            // joint's and tip's current positions.
            upper.rotation = Quaternion.FromToRotation(joint.position - upper.position, elbow)
                             * upper.rotation;
            joint.rotation = Quaternion.FromToRotation(tip.position - joint.position, target - joint.position)
                             * joint.rotation;
        }
    }

    /// <summary>Idle signs of life in the card's own element. Each shape is generated once
    /// into a single mesh.</summary>
    public sealed class IdleVisual : MonoBehaviour
    {
        /// <summary>
        /// One material is shared by every idle visual and is never destroyed here. Per-unit
        /// variation comes only from the mesh and the property block.
        /// </summary>
        static Material shared;
        /// <summary>
        /// The block carries this renderer's visibility without creating a material copy.
        /// </summary>
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        Mesh mesh;
        Miniature owner;
        MeshRenderer surface;
        /// <summary>
        /// Starting at −1 guarantees the first LateUpdate writes the block, since visibility is
        /// clamped to 0–1.
        /// </summary>
        float previousVisibility = -1;

        /// <summary>Attaches an idle-effect subobject under a unit's ground pivot.</summary>
        public static void Attach(Miniature owner)
        {
            var parent = owner.transform.Find("Ground pivot") ?? owner.transform;
            var go = new GameObject("Idle details");
            go.transform.SetParent(parent, false);
            var visual = go.AddComponent<IdleVisual>();
            visual.owner = owner;
            // Build must run after owner is assigned, because it reads the unit, card and bounds.
            visual.Build();
        }

        /// <summary>
        /// All effects are appended as quads to parallel lists, one entry per vertex, then uploaded
        /// once as a single mesh.
        /// </summary>
        void Build()
        {
            var card = owner.Unit.Card;
            var bounds = owner.InspectionBounds;
            // Clamping keeps effects from shrinking to nothing or sprawling on tiny or huge
            // models; a model 2 tall gives h = 1.55.
            float h = Mathf.Clamp(bounds.size.y, 0.26f, 1.55f);
            float w = Mathf.Clamp(bounds.extents.x, 0.15f, 0.55f);
            float z = Mathf.Clamp(bounds.extents.z, 0.16f, 0.57f);
            var vertices = new System.Collections.Generic.List<Vector3>();
            var shapes = new System.Collections.Generic.List<Vector4>();
            var paramsList = new System.Collections.Generic.List<Vector4>();
            var ends = new System.Collections.Generic.List<Vector3>();
            var colors = new System.Collections.Generic.List<Color>();
            var indices = new System.Collections.Generic.List<int>();
            int id = owner.Unit.Id;

            // P maps normalised coordinates onto the bounds: x and depth are centred and scaled by
            // the clamped extents, and y runs up from the bounds' bottom. So P(1, 0.5, 0) with w =
            // 0.3 and h = 1 lies 0.3 right of centre and 0.5 above the base.
            Vector3 P(float x, float y, float depth) => new Vector3(
                    bounds.center.x + x * w,
                    bounds.min.y + y * h,
                    bounds.center.z + depth * z);
            // Each quad is four vertices sharing the anchor position. Only UV0 (corner and size),
            // UV1 (shape, phase, speed, travel) and UV2 (end) tell them apart.
            void Quad(Shape shape, Vector3 anchor, float width, float height,
                      string hex, float speed, float travel = 0f,
                      float opacity = 1f, Vector3 end = default)
            {
                // Cards for which SpiritBank returns something get quads at 60% size and travel;
                // speed and opacity are unchanged.
                if (CosmicRig.SpiritBank(card.name) != null)
                {
                    width *= .6f; height *= .6f; travel *= .6f;
                }
                // start is also the vertex count before this quad, so it doubles as an index base
                // and a phase seed.
                int start = vertices.Count;
                // Every vertex carries a phase hashed from the unit id rather than a dynamic clock.
                float phase = Mathf.Repeat(id * 0.618034f + start * 0.0987f, 1f) * 7f;
                var colour = Forge.Hex(hex);
                colour.a = opacity;
                // Corners 0–3 get (0,0), (1,0), (1,1), (0,1), walking around the quad.
                for (int corner = 0; corner < 4; corner++)
                {
                    vertices.Add(anchor);
                    ends.Add(end);
                    colors.Add(colour);
                    shapes.Add(new Vector4(corner == 1 || corner == 2 ? 1 : 0,
                        corner < 2 ? 0 : 1, width, height));
                    paramsList.Add(new Vector4((float)shape, phase, speed, travel));
                }
                // Two triangles, (0,1,2) and (0,2,3), cover the quad using the corner order above.
                indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
                indices.Add(start); indices.Add(start + 2); indices.Add(start + 3);
            }
            // Each flame is two quads: a wider outer layer and a narrower, faster inner one nudged
            // 0.008 up.
            void Flame(Vector3 anchor, float scale)
            {
                Quad(Shape.Flame, anchor, .15f * scale, .27f * scale, "FF580F", 1.5f);
                Quad(Shape.Flame, anchor + Vector3.up * .008f, .072f * scale, .17f * scale,
                    "FFB32C", 2.1f);
            }
            // Only arcs pass a real end point; every other quad stores a zero end in UV2.
            void Beam(Vector3 a, Vector3 b, string tint, float rate)
            { Quad(Shape.Arc, a, .12f, .1f, tint, rate, end: b); }
            void Glint(float x, float y, float d, string tint, float size)
            { Quad(Shape.Glint, P(x, y, d), size, size, tint, .92f); }

            // The wild flame check runs first, then the three elemental names, then the theme
            // switch, so a matching earlier branch hides the theme cases. A theme with no case
            // still builds an empty mesh.
            if (owner.Character?.Wild == true && card.idleTheme == "Flame")
            {
                // Ground lights pass height 0; only the width is given.
                Quad(Shape.GroundLight, P(0, .024f, 0), .91f, 0, "FF7024", .86f);
                for (int s = 0; s < 6; s++)
                    Quad(Shape.Spark, P(.27f * Mathf.Sin(s * 2.4f), .43f, -.19f + .08f * s),
                         .012f, .021f, "FFB342", .63f + .06f * s, .28f, .69f);
            }
            else if (card.name == "Fire Elemental")
            {
                Quad(Shape.GroundLight, P(0, .025f, 0), 1.18f, 0, "FF7420", 1.2f);
                for (int i = 0; i < 9; i++)
                    Quad(Shape.Spark,
                         P(.67f * Mathf.Sin(i * 2.4f), .47f + .24f * Mathf.Cos(i), -.28f),
                         .016f, .034f, "FFAC32", .63f + .05f * i, .43f, .85f);
            }
            else if (card.name == "Water Elemental")
            {
                Quad(Shape.GroundLight, P(0, .025f, 0), 1.14f, 0, "33BFFF", .53f);
                for (int i = 0; i < 8; i++)
                {
                    // Sizes cycle through three steps, 0.033, 0.049 and 0.065, with i % 3.
                    float size = .033f + .016f * (i % 3);
                    Quad(Shape.Bubble,
                         P((i % 2 == 0 ? 1 : -1) * (.64f + .09f * (i % 4)), .16f + .04f * i, .04f),
                         size, size, "91FAFF", .36f + i * .047f, .39f, .81f);
                }
            }
            else if (card.name == "Earth Elemental")
            {
                Quad(Shape.GroundLight, P(0, .026f, 0), .91f, 0, "92B44A", .31f, 0, .5f);
                for (int i = 0; i < 6; i++)
                    Quad(Shape.Flake,
                         P(.86f * Mathf.Cos(i * 2.4f), .16f, .44f * Mathf.Sin(i)),
                         .042f, .055f, i % 2 == 0 ? "C4D85F" : "94AD44",
                         .28f + .035f * i, .35f, .73f);
                Glint(-.34f, .83f, .07f, "C4EB87", .073f);
            }
            else
            switch (card.idleTheme)
            {
                case "Flame":
                    if (card.name == "Cinder Fox")
                    {
                        Quad(Shape.GroundLight, P(0, .035f, -.28f), .91f, 0, "FF7322", 1.55f);
                        Flame(P(.06f, .5f, -.83f), 1.25f);
                        Flame(P(.2f, .54f, -.66f), .99f);
                        Flame(P(-.22f, .61f, -.74f), 1.04f);
                        Glint(0, .58f, .83f, "FFBC60", .085f);
                    }
                    else if (card.name == "Ash Phoenix")
                    {
                        Flame(P(-.78f, .63f, -.13f), .85f);
                        Flame(P(.78f, .63f, -.13f), .85f);
                        Flame(P(0, .37f, -.82f), 1.05f);
                    }
                    else
                    {
                        Flame(P(-.48f, .49f, -.3f), .9f);
                        Flame(P(.45f, .63f, -.4f), 1.05f);
                        Flame(P(0, .8f, -.24f), .77f);
                    }
                    break;
                case "Current":
                    // Wild units with this theme get only a ground light and skip the arcs.
                    if (owner.Character?.Wild == true)
                    {
                        Quad(Shape.GroundLight, P(0, .024f, 0), .84f, 0, "408BFF", .54f);
                        break;
                    }
                    string spark = card.name == "Electric Elemental" ? "35ADFF" : "875BFF";
                    if (card.name == "Electric Elemental")
                    {
                        Quad(Shape.GroundLight, P(0, .045f, 0), .94f, 0, "569EFF", 1.2f);
                        for (int i = 0; i < 3; i++)
                        {
                            // 2.0944 is about 2π/3, so the three beams sit a third of a turn apart
                            // around the unit.
                            float angle = i * 2.0944f;
                            var end = P(Mathf.Cos(angle) * .52f, .26f, Mathf.Sin(angle) * .52f);
                            var edge = P(Mathf.Cos(angle) * 1.1f, .1f, Mathf.Sin(angle) * 1.12f);
                            Beam(end, edge, i == 1 ? "FFDB61" : "83CAFF", 1.2f + i * .28f);
                        }
                        Beam(P(-.25f, .73f, .12f), P(-.74f, .39f, .22f), "94CEFF", 1.53f);
                        Beam(P(.21f, .69f, .12f), P(.74f, .39f, .22f), "FFE484", 1.83f);
                        break;
                    }
                    for (int side = 0; side < 2; side++)
                    {
                        float direction = side == 0 ? -1 : 1;
                        var battery = P(direction * .35f, .82f, .1f);
                        var blade = P(direction * .89f, .55f, .3f);
                        var contact = P(direction * .52f, .32f, .67f);
                        Beam(battery, blade, spark, .88f + side * .17f);
                        Beam(blade, contact, "7FCFFF", 1.16f + side * .12f);
                        Beam(blade, P(direction * .7f, .51f, .63f), "497DFF", 1.38f + side * .21f);
                        Glint(direction * .89f, .55f, .3f, "93D9FF", .085f);
                    }
                    break;
                case "Tide":
                    // The bubble ring is added only for wild units other than Coralback; the
                    // ripples below are added for every Tide unit.
                    if (owner.Character?.Wild == true && card.name != "Coralback")
                    {
                        for (int i = 0; i < 12; i++)
                        {
                            float angle = i * 2.4f;
                            Quad(Shape.Bubble, P(.49f * Mathf.Cos(angle), .08f + .043f * i,
                                .42f * Mathf.Sin(angle)), .018f, .021f, "BFFAFF",
                                .39f + .04f * i, .27f, .73f);
                        }
                    }
                    // Ripple width follows the model but never drops below 0.6: w = 0.15 gives
                    // 0.6, and w = 0.55 gives about 1.18.
                    for (int i = 0; i < 2; i++)
                        Quad(Shape.Ripple, P(0, .025f + i * .013f, 0),
                             Mathf.Max(.6f, w * 2.15f), 0, "62DBEA", .44f + i * .07f);
                    break;
                case "Stone":
                case "Prism":
                    bool prism = card.idleTheme == "Prism";
                    Glint(-.63f, .65f, .28f, prism ? "D7A0FF" : "CBFFD0", .14f);
                    Glint(.72f, .74f, -.14f, prism ? "9764FF" : "D7F7A6", .12f);
                    break;
                case "Grace":
                case "Astral":
                    Glint(-.73f, .79f, .06f, "FFE2AE", .15f);
                    Glint(.62f, .61f, .13f, "95CFFF", .1f);
                    break;
                case "Brass":
                    Glint(.58f, .58f, .11f, "7BD9FF", .14f);
                    break;
                case "Ember":
                    Glint(.83f, .52f, .17f, "FFC28E", .12f);
                    break;
                case "Standard":
                    Glint(.56f, .71f, .2f, "FFE1A2", .14f);
                    break;
                case "Steel":
                    Glint(-.8f, .47f, .4f, "E2C690", .16f);
                    Glint(.73f, .59f, .23f, "A4D0ED", .12f);
                    break;
            }

            mesh = new Mesh { name = card.name + " idle details" };
            mesh.SetVertices(vertices); mesh.SetColors(colors);
            mesh.SetUVs(0, shapes); mesh.SetUVs(1, paramsList); mesh.SetUVs(2, ends);
            mesh.SetTriangles(indices, 0);
            // Vertices all sit at anchors, so the bounds from the model are widened by 0.95 in
            // total per axis to keep expanded quads from being culled.
            bounds.Expand(.95f);
            mesh.bounds = bounds;
            // Passing true releases the CPU copy, so the mesh can't be read or edited afterwards.
            mesh.UploadMeshData(true);
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The shared material is created lazily by the first unit built.
            if (!shared) shared = new Material(Resources.Load<Shader>("UnitIdle")) { name = "Idle light and particles" };
            surface = gameObject.AddComponent<MeshRenderer>();
            surface.sharedMaterial = shared;
            surface.shadowCastingMode = ShadowCastingMode.Off;
            surface.receiveShadows = false;
        }

        void LateUpdate()
        {
            // Any zero factor (faded, fully storm-fallen or not yet arrived) hides the effects
            // entirely.
            float visibility = Mathf.Clamp01(owner.Fade * owner.SurfaceOpacity *
                (1 - owner.StormFall) * owner.Arrival);
            // Skipping unchanged values avoids resubmitting the property block every frame.
            if (Mathf.Approximately(visibility, previousVisibility)) return;
            previousVisibility = visibility;
            block.SetFloat("_Visibility", visibility);
            surface.SetPropertyBlock(block);
        }

        void OnDestroy()
        {
            // The shared material survives battles; per-battle meshes do not.
            if (mesh) Destroy(mesh);
        }

        /// <summary>
        /// The value is cast to float into UV1.x for each vertex, so these numbers must stay in
        /// step with whatever reads that channel.
        /// </summary>
        enum Shape
        {
            Flame = 0, Spark = 1, Arc = 2, Ripple = 4, Glint = 5, Bubble = 6, Flake = 7,
            GroundLight = 8
        }
    }
}

/*
 * Fits a card's character prefab under a ground pivot and poses it every frame from normalized
 * walk, strike, hit, fall and arrival inputs. Bind instantiates and sizes the prefab and returns
 * its bounds. Figures that Bank maps to a name keep their clips frozen at speed zero. Sample poses
 * them by sampling chosen clips at set times, then reshapes limbs procedurally in ShapeCourtPose;
 * other prefabs get a shared Surface material and are posed by tilting the pivot. Sample reads the
 * clips, stance, pivot and wisps that Bind creates, so Bind must run first. CosmicFigure builds a
 * separate armoured figure from generated parts and recolours its light pieces when its fighter
 * changes side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    // Binds a movement/attack/hit actor and gives every Conquest model its own shared Surface.
    public sealed class ConquestModel : MonoBehaviour
    {
        /// <summary>
        /// Bone handles for a rig, plus a snapshot of every bone's local rotation and the core's
        /// local position. In each two-element array, index 0 is the left side and index 1 the
        /// right.
        /// </summary>
        sealed class Stance
        {
            public Transform core, chest, head;
            public Vector3 center;
            public readonly Transform[] arm = new Transform[2], elbow = new Transform[2], hand = new Transform[2];
            public readonly Transform[] thigh = new Transform[2], knee = new Transform[2], foot = new Transform[2];
            /// <summary>
            /// Foot positions and rotations at the Breathe pose, stored in this object's local
            /// space. Leg posing aims each heel relative to sole and rebuilds each foot's rotation
            /// from flat.
            /// </summary>
            public readonly Vector3[] sole = new Vector3[2];
            public readonly Quaternion[] flat = new Quaternion[2];
            public Transform[] sampled;
            public Quaternion[] rotations;
            public Vector3 corePosition;

            /// <summary>
            /// Sample calls this right after sampling clips, so the snapshot holds the clip pose
            /// before any procedural turns.
            /// </summary>
            public void Remember()
            {
                corePosition = core.localPosition;
                for (var i = 0; i < sampled.Length; i++) rotations[i] = sampled[i].localRotation;
            }
            /// <summary>
            /// Sample calls this before sampling, so bones the active clips do not drive lose last
            /// frame's procedural turns instead of stacking them.
            /// </summary>
            public void Restore()
            {
                core.localPosition = corePosition;
                for (var i = 0; i < sampled.Length; i++) sampled[i].localRotation = rotations[i];
            }
        }

        /// <summary>
        /// Stays null for figures whose role has no procedural pose; every use is null-checked.
        /// </summary>
        Stance stance;

        bool court; float nextBlink;
        /// <summary>
        /// Seeded with the instance id, so each figure gets its own blink schedule that repeats
        /// identically between runs.
        /// </summary>
        System.Random expression; Renderer skin;

        public Transform ReleasePoint { get; private set; }
        // Creatures grow by scaling their pivot.
        public float GrowthScale
        {
            // Reads only x; the setter always writes a uniform scale.
            get => pivot.localScale.x;
            set => pivot.localScale = Vector3.one * value;
        }

        Animation playback;
        /// <summary>
        /// Keyed by clip name with any prefix up to the last '|' removed.
        /// </summary>
        readonly Dictionary<string, AnimationState> clips = new Dictionary<string, AnimationState>();
        Transform pivot;
        string role, unitName;
        Transform[] wisps;
        /// <summary>
        /// The height passed to MakeWisps, which scales the motes' orbit heights.
        /// </summary>
        float auraHeight;

        /// <summary>
        /// Runs only for five roles and needs the Breathe clip already in clips. It also needs
        /// bones named Core, Chest, Head and L/R Upper, Elbow, Hand, Thigh, Knee and Foot; a
        /// missing name throws, and so do duplicate bone names in ToDictionary.
        /// </summary>
        void BindCourtPose()
        {
            if (role != "HayFork" && role != "Militia" && role != "GuardBlade" && role != "Dispatch" &&
                role != "Mastermind") return;
            var bone = ((SkinnedMeshRenderer)skin).bones.ToDictionary(b => b.name);
            var stand = clips["Breathe"];
            // Samples Breathe at its first frame, then disables it, so the captured positions are
            // that rest pose and no state stays enabled.
            stand.enabled = true; stand.weight = 1; stand.normalizedTime = 0; playback.Sample(); stand.enabled = false;
            stance = new Stance
            {
                core = bone["Core"], chest = bone["Chest"], head = bone["Head"],
            };
            stance.sampled = bone.Values.ToArray();
            stance.rotations = new Quaternion[stance.sampled.Length];
            stance.Remember();
            // The core's rest position in local space; it anchors the body offsets and sets their
            // scale.
            stance.center = transform.InverseTransformPoint(stance.core.position);
            for (var s = 0; s < 2; s++)
            {
                var side = s == 0 ? "L" : "R";
                stance.arm[s] = bone[side + "Upper"];
                stance.elbow[s] = bone[side + "Elbow"];
                stance.hand[s] = bone[side + "Hand"];
                stance.thigh[s] = bone[side + "Thigh"];
                stance.knee[s] = bone[side + "Knee"];
                stance.foot[s] = bone[side + "Foot"];
                stance.sole[s] = transform.InverseTransformPoint(stance.foot[s].position);
                stance.flat[s] = Quaternion.Inverse(transform.rotation) * stance.foot[s].rotation;
            }
        }

        /// <summary>
        /// Reshapes the freshly sampled pose. step is walk progress from 0 to 1, hurt is the hit
        /// amount, and the Strike field supplies attack progress.
        /// </summary>
        void ShapeCourtPose(float time, float step, float hurt)
        {
            var q = stance;
            var dagger = role == "GuardBlade"; var shield = role == "Militia";
            var giveOrders = role == "Dispatch"; var archmage = role == "Mastermind";
            // One full sine per step after easing; step .25 gives travel .15625 and wave about
            // .83.
            var travel = Mathf.SmoothStep(0f, 1f, step);
            var wave = Mathf.Sin(3.14159265f * 2f * travel);
            // weight is a ramp over 0 to .29 times one minus a ramp over .3 to .55; lunge uses
            // later windows, which start earlier for Mastermind.
            var loom = Strike; var weight = BoardStride.Ramp(0f, .29f, loom) * (1 - BoardStride.Ramp(.3f, .55f, loom));
            var lunge = BoardStride.Ramp(archmage ? .13f : .31f, archmage ? .34f : .55f, loom) *
                        (1 - BoardStride.Ramp(.61f, .96f, loom));
            // Full carry pose only when neither strike phase is active, so weight and lunge fade
            // out the resting arm angles.
            var settle = 1 - Mathf.Clamp01(weight + lunge);
            var idle = Mathf.Sin(time * (giveOrders ? 2.8f : dagger ? 1.6f : 2.05f));
            // A rig whose core sits at .45 keeps offsets as written; a core at .36 scales them by
            // .8.
            var scale = q.center.y / .45f;
            var facing = transform.rotation;
            // Conjugating by facing applies the Euler angles about the figure's own axes.
            // Multiplying on the left stacks the turn on the bone's current pose, so core is
            // turned before chest and chest before head, because children inherit.
            void Turn(Transform joint, float pitch, float yaw, float roll)
            {
                joint.rotation = facing * Quaternion.Euler(pitch, yaw, roll) *
                                 Quaternion.Inverse(facing) * joint.rotation;
            }

            var drift = dagger ? -12f : shield ? -7f : giveOrders ? 7f : archmage ? 9f : -5f;
            var plant = BoardStride.Transfer(travel);
            // The warm-up leans back slightly, then the lunge itself opens into a forward rake.
            var core = q.center + scale * new Vector3(
                0.016f * wave + 0.005f * idle,
                -(archmage ? .012f : dagger ? .038f : .024f) - .054f * plant - .012f * hurt -
                .013f * lunge + .003f * idle,
                .016f * lunge - .015f * weight);
            // Mastermind replaces the whole offset, with no scale and no leg dip; the arm branch
            // below also returns before leg posing.
            if (archmage)
            {
                core = q.center + new Vector3(.009f * wave, .018f * Mathf.Sin(3.14159265f * travel) +
                                                            .006f * lunge, .009f * lunge);
            }
            else
            {
                // Lowers the hips just enough that the planted legs can reach: for each leg, the
                // height it can reach is sqrt(length² − contact² − .002). Length .3 and contact .1
                // reach about .279, so a target of .29 dips about .011, scaled by (1 − lift) so a
                // raised foot adds nothing.
                var dip = 0f;
                for (var s = 0; s < 2; s++)
                {
                    var contact = BoardStride.Foot(travel, s == 0, out var lift) * Mathf.Min(1f, scale);
                    var length = (Vector3.Distance(q.thigh[s].position, q.knee[s].position) +
                                  Vector3.Distance(q.knee[s].position, q.foot[s].position)) / transform.lossyScale.y;
                    var target = core.y + .006f - q.sole[s].y;
                    dip = Mathf.Max(dip, (target - Mathf.Sqrt(Mathf.Max(0f, length * length -
                        contact * contact - .002f))) * (1 - lift));
                }
                // The dip is capped at .028 so the body never drops far.
                core.y -= Mathf.Min(.028f, dip);
            }
            q.core.position = transform.TransformPoint(core);
            Turn(q.core, 0f, 6f * wave + drift * .35f * settle, 2f * wave);
            Turn(q.chest, (giveOrders ? 7 : archmage ? -2 : 3) + idle + 6f * lunge - 4f * weight - 6 * hurt,
                drift * settle - 12 * wave + (archmage ? 10 : -12) * lunge, 2 * idle + 4 * hurt);
            Turn(q.head, (giveOrders ? -6 : -2) - idle - 4 * lunge, -drift * settle + 5 * wave +
                                                                           settle * Mathf.Sin(time * 0.97f) *
                                                                           (giveOrders ? 9 : 3), -idle);
            // Mastermind keeps its sampled legs and right forearm; only these three turns apply
            // before returning.
            if (archmage)
            {
                Turn(q.arm[0], -16 - 46 * lunge, 8, 4);
                Turn(q.elbow[0], -21 + 15 * lunge, 0, 0);
                Turn(q.arm[1], -5 - 9 * weight, 0, 0); return;
            }
            Turn(q.arm[0], ((dagger ? -24 : shield ? -15 : giveOrders ? -9 : -7) * settle + 8 * wave),
                0, 4);
            Turn(q.elbow[0], (dagger ? -26 : shield ? -18 : giveOrders ? -37 : -15) * settle, 0, 0);
            if (dagger || shield) Turn(q.hand[0], (dagger ? 46 : 31) * settle - 8 * wave, -drift * settle, 0);
            Turn(q.arm[1], -8 * settle - 7 * wave - 12 * weight, 0, -3);
            Turn(q.elbow[1], (giveOrders ? -40 : dagger ? -27 : -19) * settle - 9 * weight, 0, 0);
            // These names are offset by one bone: forward is the upper arm, upper is the elbow.
            // Each bone swings from its current direction toward dir.
            var forward = q.arm[1]; var upper = q.elbow[1]; var hand = q.hand[1];
            var dir = facing * new Vector3(-.14f, giveOrders ? -.1f : -.16f, 1);
            // Slerping from identity scales the swing by lunge, reaching 65% of the full turn at
            // lunge 1, and 78% for the elbow below.
            forward.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(
                upper.position - forward.position, dir), .65f * lunge) * forward.rotation;
            upper.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(
                hand.position - upper.position, dir), .78f * lunge) * upper.rotation;
            // Two-bone leg solve: aim each heel at its rest sole, moved sideways, lifted by the
            // step and pushed forward by the stride contact.
            for (var s = 0; s < 2; s++)
            {
                var side = s == 0 ? -1f : 1f;
                var contact = BoardStride.Foot(travel, s == 0, out var lift);
                var heel = q.sole[s] + new Vector3(side * (dagger ? .034f : .016f), lift * .057f * scale,
                    contact * Mathf.Min(1f, scale) - side * .028f * lunge);
                var thigh = q.thigh[s]; var knee = q.knee[s]; var foot = q.foot[s];
                var target = transform.TransformPoint(heel) - thigh.position;
                var a = Vector3.Distance(thigh.position, knee.position);
                var b = Vector3.Distance(knee.position, foot.position);
                // Clamping keeps a valid triangle; a heel out of reach leaves the foot short along
                // the same line.
                var gap = Mathf.Clamp(target.magnitude, Mathf.Abs(a - b) + .0001f, a + b - .0001f);
                // Law of cosines gives the knee's distance along the hip-to-heel line. With a = b
                // = .2 and gap .3, across is .15 and the knee sits about .132 off the line.
                var across = (a * a + gap * gap - b * b) / (2 * gap);
                var axis = target.normalized;
                // The knee bends toward the figure's front, splayed slightly outward by side.
                var bulge = Vector3.ProjectOnPlane(facing * new Vector3(side * .24f, 0, 1), axis).normalized;
                var kneeAt = thigh.position + axis * across +
                             bulge * Mathf.Sqrt(Mathf.Max(0f, a * a - across * across));
                thigh.rotation = Quaternion.FromToRotation(knee.position - thigh.position,
                    kneeAt - thigh.position) * thigh.rotation;
                // Uses the knee's new position after the thigh turn, aiming the shin at the
                // clamped heel point.
                knee.rotation = Quaternion.FromToRotation(foot.position - knee.position,
                    thigh.position + axis * gap - knee.position) * knee.rotation;
                // Foot rotation is rebuilt from its rest orientation rather than from the clip,
                // tipped by lift and turned out by side.
                foot.rotation = facing * Quaternion.Euler(6 * lift, side * 6, 0) * q.flat[s];
            }
        }

        /// <summary>
        /// For figures Bank maps to a name, returns bounds in this transform's space from the
        /// skinned mesh. For other prefabs, returns scaled bounds whose bottom sits at the pivot
        /// origin.
        /// </summary>
        public Bounds Bind(GameObject prefab, Card card)
        {
            role = card.ability;
            unitName = card.name;
            // The pivot sits between this object and the body, so growth, tilt and sink affect the
            // whole model.
            pivot = Forge.Node("Ground pivot", transform);
            var bodyObject = Instantiate(prefab, pivot, false);

            // Prefabs carry a ritual socket at the cast point.
            foreach (var mark in bodyObject.GetComponentsInChildren<Transform>(true))
                if (mark.name == "releasePoint") { ReleasePoint = mark; break; }

            playback = bodyObject.GetComponentInChildren<Animation>();
            // Auto play is turned off because Sample sets every pose by hand.
            if (playback) { playback.Stop(); playback.playAutomatically = false; }
            var renderers = bodyObject.GetComponentsInChildren<Renderer>();
            court = Bank(card) != null;
            if (court)
            {
                // Needs a SkinnedMeshRenderer whose name does not start with Gear, and an
                // Animation component; the code below relies on both.
                skin = Array.Find(renderers, r => r is SkinnedMeshRenderer && !r.name.StartsWith("Gear"));
                expression = new System.Random(GetInstanceID());
                nextBlink = Time.time + 1f + 3f * (float)expression.NextDouble();
                foreach (AnimationState state in playback)
                {
                    // "Rig|Walk" becomes "Walk". With no '|', LastIndexOf returns −1, so the whole
                    // name is kept; a repeated suffix overwrites the earlier clip.
                    clips[state.name.Substring(state.name.LastIndexOf('|') + 1)] = state;
                    // Speed zero and ClampForever let Sample hold any normalized time, including
                    // the clip's ends.
                    state.speed = 0f; state.wrapMode = WrapMode.ClampForever;
                }
                var body = skin.localBounds;
                body = ((SkinnedMeshRenderer)skin).sharedMesh.bounds;
                var center = transform.InverseTransformPoint(skin.transform.TransformPoint(body.center));
                var fit = Vector3.zero;
                // Transforms each half-extent axis into this object's space and sums the absolute
                // parts, giving an axis-aligned box around the rotated one. A 90° turn about y
                // swaps the x and z extents.
                foreach (var axis in new[] { Vector3.right, Vector3.up, Vector3.forward })
                {
                    var extent = transform.InverseTransformVector(
                        skin.transform.TransformVector(Vector3.Scale(axis, body.extents)));
                    fit += new Vector3(Mathf.Abs(extent.x), Mathf.Abs(extent.y), Mathf.Abs(extent.z));
                }
                // fit holds half-extents, hence the doubling.
                var bounds = new Bounds(center, fit * 2);
                BindCourtPose();
                MakeWisps(bounds.size.y);
                if (role == "Multiply")
                {
                    var rift = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    // The collider is removed so the quad only draws.
                    Destroy(rift.GetComponent<Collider>()); rift.name = "Portal light";
                    rift.transform.SetParent(pivot, false);
                    rift.transform.localPosition = new Vector3(0, 0.429f, 0);
                    rift.transform.localScale = new Vector3(0.48f, 0.665f, 1);
                    rift.GetComponent<Renderer>().sharedMaterial = PortalMaterial;
                }
                return bounds;
            }

            var material = Resources.Load<Material>("Conquest/" + card.name + "/Surface");
            if (material) foreach (var r in renderers) r.sharedMaterial = material;

            // Starts from the first renderer, so the prefab needs at least one; all bounds are in
            // world space.
            var raw = renderers[0].bounds;
            foreach (var r in renderers) raw.Encapsulate(r.bounds);
            // Scales by whichever limit binds harder. A model 2 tall and 1 wide with the default
            // .94 gets min(.47, .97) = .47. The .001 floor avoids dividing by zero.
            var scale = Mathf.Min((role == "Mastermind" ? 1.12f : role == "Dispatch" ? .82f : role == "Income" ?
                            .82f : .94f) / Mathf.Max(.001f, raw.size.y),
                .97f / Mathf.Max(.001f, Mathf.Max(raw.size.x, raw.size.z)));
            var axialBottom = pivot.InverseTransformPoint(new Vector3(raw.center.x, raw.min.y, raw.center.z));
            // Moves the bounds' bottom centre to the pivot origin, then scales the offset to match
            // the new size.
            bodyObject.transform.localPosition = (bodyObject.transform.localPosition - axialBottom) * scale;
            bodyObject.transform.localScale *= scale;
            MakeWisps(raw.size.y * scale);
            return new Bounds(Vector3.up * raw.size.y * scale * .5f, raw.size * scale);
        }

        /// <summary>
        /// Created once on first use and shared; it is rebuilt if the cached material has been
        /// destroyed.
        /// </summary>
        static Material PortalMaterial => portal
            ? portal : portal = new Material(Shader.Find("Valrerex/Portal"));
        static Material portal;

        /// <summary>
        /// A non-null result is what marks a figure for clip sampling and procedural posing.
        /// </summary>
        internal static string Bank(Card card)
        {
            switch (card.ability)
            {
                case "HayFork": return "CourtFarmhand";
                case "GuardBlade": return "CourtGuardsman";
                case "Mastermind": return "CourtMalachar";
                case "Income": return "CourtMana";
                case "Militia": return "CourtMilitia";
                case "Multiply": return "CourtMultiplier";
                case "Dispatch": return "CourtPip";
                case "LinkedWall": return "CourtStone";
                default: return null;
            }
        }

        /// <summary>
        /// Set by callers: a negative value means no strike, otherwise attack progress from 0 to 1.
        /// </summary>
        internal float Strike = -1f;
        /// <summary>
        /// The default makes the pulse term start already finished.
        /// </summary>
        internal float PulseAt = -10f;
        float blinkStart = -1f;
        /// <summary>
        /// Reused every frame. Reading the block first keeps values set elsewhere.
        /// </summary>
        readonly MaterialPropertyBlock props = new MaterialPropertyBlock();
        /// <summary>
        /// Adds one mote for Income and Multiply and two for Mastermind, alternating two colours,
        /// each with a short trail; other roles get none.
        /// </summary>
        void MakeWisps(float height)
        {
            if (role != "Income" && role != "Multiply" && role != "Mastermind") return;
            auraHeight = height;
            wisps = new Transform[role == "Mastermind" ? 2 : 1];
            for (var i = 0; i < wisps.Length; i++)
            {
                var color = role == "Income" ? (i % 2 == 0 ? "4CBCFF" : "96E9FF") : (i % 2 == 0 ? "8562FF" : "DC9BFF");
                var wisp = Forge.Part(pivot, "Arcane mote", Forge.Gem, Vector3.up * height * .55f,
                    Vector3.one * .014f, Forge.Metal(color, .16f, 2));
                var glow = wisp.gameObject.AddComponent<TrailRenderer>();
                glow.time = .16f; glow.startWidth = .043f; glow.endWidth = 0; glow.minVertexDistance = .008f;
                glow.sharedMaterial = EnergySurface.Get(color, false);
                wisps[i] = wisp;
            }
        }

        /// <summary>
        /// Non-court clips are chosen in this priority: hit above .05, then any swing, then any
        /// step, then Idle.
        /// </summary>
        public void Sample(float time, float step, float swing, float hit, float fall, float arrival)
        {
            var aura = role == "Income" || role == "Multiply" || role == "LinkedWall";
            var clip = hit > .05f ? "HitReact" : Mathf.Abs(swing) > .01f ? "Attack" : step > .001f ? "Walk" : "Idle";
            if (court)
            {
                // Runs from 0 to 1 over .56 s after PulseAt.
                var pulse = Mathf.Clamp01((Time.time - PulseAt) / .56f);
                // Court priority: falling, striking, walking, landing, pulsing, then breathing.
                var action = fall > 0 ? "Fall" : Strike >= 0 ? "Attack" : step > 0 ? "Walk" :
                             arrival < 1 ? "Land" : pulse < 1 ? "Pulse" : "Breathe";
                // A hit barely dents a strike (.18 weight) but dominates otherwise (.82); it is
                // ignored while falling. HitReact is held at its midpoint.
                var flinch = fall > 0 ? 0 : Mathf.Clamp01(hit) * (Strike >= 0 ? .18f : .82f);
                var flinch1 = clips["HitReact"];
                flinch1.enabled = flinch > 0; flinch1.normalizedTime = .5f; flinch1.weight = flinch;
                var state = clips[action];
                state.enabled = true; state.weight = 1 - flinch;
                // Each action maps its own 0 to 1 input onto the clip; Breathe loops with real
                // time.
                state.normalizedTime = action == "Fall" ? fall : action == "Attack" ? Strike :
                                       action == "Walk" ? step : action == "Land" ? arrival :
                                       action == "Pulse" ? pulse : Mathf.Repeat(time / state.length, 1);
                // Sample the walk or cast on top of the neutral presentation pose, then cross back
                // during the cycle's gathered rest.
                stance?.Restore();
                var idle = clips["Breathe"];
                // For walks and strikes, blends from Breathe into the action over release and back
                // near the clip's end. release is a ramp over 0 to .14 times one minus a ramp over
                // .82 to 1.
                if (stance != null && (action == "Walk" || action == "Attack"))
                {
                    var t = state.normalizedTime;
                    var release = BoardStride.Ramp(0, .14f, t) * (1 - BoardStride.Ramp(.82f, 1, t));
                    idle.enabled = true;
                    idle.normalizedTime = Mathf.Repeat(time / idle.length, 1);
                    idle.weight = (1 - flinch) * (1 - release);
                    state.weight = (1 - flinch) * release;
                }
                // Samples every enabled state once, then disables them all, so the next frame
                // starts from only what it enables.
                playback.Sample();
                state.enabled = false; flinch1.enabled = false; idle.enabled = false;
                stance?.Remember();
                // Death and arrival keep their sampled pose.
                if (stance != null && fall <= 0 && arrival >= 1) ShapeCourtPose(time, step, hit);
                skin.GetPropertyBlock(props);
                // The next blink comes 2.3 to 6.3 s later.
                if (Time.time >= nextBlink) { blinkStart = Time.time; nextBlink = Time.time + 2.3f + 4f * (float)expression.NextDouble(); }
                // Closes over .056 s and opens until .172 s. At .03 s in this gives .54; at .15 s
                // it gives .23; outside the blink it is clamped to 0.
                var eyes = Mathf.Clamp01(Mathf.Min((Time.time - blinkStart) / .056f, (blinkStart + .172f - Time.time) / .095f));
                // Eyes also close with hits, and fully once fall reaches about .33.
                props.SetFloat("_Blink", Mathf.Max(eyes, Mathf.Max(hit, Mathf.Clamp01(fall * 3))));
                // Base glow .59 ± .13, plus up to 1.6 at the pulse's midpoint; Mastermind's is
                // four times brighter.
                props.SetColor("_EmissionColor", Color.white * (role == "Mastermind" ? 4 : 1) *
                    (.59f + .13f * Mathf.Sin(time * 3) + 1.6f * Mathf.Sin(pulse * Mathf.PI)));
                skin.SetPropertyBlock(props);
            }
            else if (playback)
            {
                var state = playback[clip] ?? playback["Idle"];
                if (state != null)
                {
                    state.enabled = true; state.weight = 1;
                    // Wind-up swings from −1 to 0 map to 0 to .3 and forward swings from 0 to 1
                    // map to .38 to .96; swing −.5 gives .15 and swing .5 gives .67.
                    state.normalizedTime = clip == "HitReact" ? Mathf.Lerp(.05f, .65f, hit) :
                                           clip == "Attack" ? Mathf.Clamp01(swing < 0 ? .3f * (1 + swing) : .38f + .58f * swing) :
                                           clip == "Walk" ? Mathf.Repeat(step, 1) : Mathf.Repeat(time / Mathf.Max(.1f, state.length), 1);
                    playback.Sample();
                    state.enabled = false;
                }
            }
            if (wisps != null)
                for (var i = 0; i < wisps.Length; i++)
                {
                    // Each mote gets its own phase offset so several motes never overlap.
                    var phase = time * (role == "Mastermind" ? .9f : 2.1f) + i * 2.39996f;
                    var rise = Mathf.Repeat(time * .35f + i * .382f, 1);
                    var echo = role == "Multiply";
                    // Multiply's mote sways in a loop in front of the body; the others spiral
                    // upward, widening as rise goes from 0 to 1.
                    wisps[i].localPosition = echo ? new Vector3(Mathf.Sin(phase) * .26f, (.52f + .15f *
                                                 Mathf.Cos(phase)) * auraHeight, .065f) : new Vector3(Mathf.Cos(phase) * (.11f +
                        .05f * rise), auraHeight * (.36f + .58f * rise), Mathf.Sin(phase) * (.11f + .05f * rise));
                    // Largest halfway up each rise cycle, and shrinking to nothing as fall nears
                    // 1.
                    wisps[i].localScale = Vector3.one * (.006f + .012f * Mathf.Sin(rise * Mathf.PI)) * (1 - fall);
                }
            // Figures sampled from clips end here; the pivot motion below is only for rescaled
            // prefabs.
            if (court) return;

            // cast is 1 when idle and fades with any action; swing .25 alone gives .5. eased makes
            // the fall start slowly.
            float eased = fall * fall, cast = (1 - Mathf.Clamp01(Mathf.Abs(swing) * 2 + step + hit)) * (1 - eased);
            var drift = Mathf.Sin(time * 2.6f);
            var wing = unitName == "Electric Elemental" ? (.04f + .027f * drift) * cast : 0f;
            var pose = unitName == "Cinder Fox" ? cast * (2.4f * Mathf.Sin(time * 1.4f) + 1.1f * Mathf.Sin(time * 3.3f)) : 0f;
            // At full fall, aura roles tip 9° forward, roll 1° and sink .2; others tip 63°, roll
            // 9° and sink .08.
            pivot.localRotation = Quaternion.Euler(aura ? 3 * hit + 9 * eased :
                8 * hit + 63 * eased + pose * .5f, pose, (aura ? 1 : 9) * eased + wing * 28f);
            pivot.localPosition = Vector3.up * (wing + (aura ? -.2f : -.08f) * eased +
                (role == "Mastermind" ? .025f * (1 + Mathf.Sin(time * 2)) : 0));
        }
    }

    /// <summary>
    /// Builds an armoured figure from scaled generated parts under a root and a body node, and
    /// poses them directly from stride, swing, recoil and fall.
    /// </summary>
    internal sealed class CosmicFigure
    {
        /// <summary>
        /// One shared shape from the listed outline points, spanning y −.5 to .5, reused by many
        /// parts.
        /// </summary>
        static readonly Mesh shell = Forge.Profile(10, new Vector2(0, -.5f), new Vector2(.47f, -.48f),
            new Vector2(.5f, .18f), new Vector2(.36f, .48f), new Vector2(0, .5f));
        static readonly Dictionary<string, Material> palette = new();
        /// <summary>
        /// Cached by colour alone, so the first metal and glow asked for with a colour are what
        /// later callers get; a destroyed entry is rebuilt.
        /// </summary>
        static Material Finish(string color, float metal, float glow = 0)
        {
            if (palette.TryGetValue(color, out var shared) && shared) return shared;
            shared = new Material(Forge.Metal(color, metal, glow)) { enableInstancing = false };
            if (shared.HasProperty("_BaseColor")) shared.SetColor("_BaseColor", Forge.Hex(color));
            return palette[color] = shared;
        }
        internal static Transform Piece(Transform p, string name, Mesh m, float x, float y, float z,
            float w, float h, float d, Material mat)
            => Forge.Part(p, name, m, new Vector3(x, y, z), new Vector3(w, h, d), mat);

        /// <summary>
        /// Found by reference to the team light material, so a side change can swap just these
        /// renderers.
        /// </summary>
        readonly Renderer[] lights;
        int team;
        readonly Transform root, body, left, right, star;
        readonly Fighter unit;
        internal CosmicFigure(Transform parent, Fighter u)
        {
            unit = u; root = Forge.Node("Astral armour", parent); body = Forge.Node("Mantle", root);
            Material steel = Finish("484065", .68f), dark = Finish("16142F", .4f), gold = Finish("E8B35A", .72f);
            var light = Finish(u.Side == 0 ? "54CEFF" : "FF5949", .16f, 2f);
            Piece(body, "Floating core", Forge.Gem, 0, .3f, 0, .28f, .5f, .25f, steel);
            Piece(body, "Cuirass", shell, 0, .53f, 0, .38f, .33f, .29f, steel);
            Piece(body, "Collar", shell, 0, .68f, 0, .43f, .06f, .36f, gold);
            Piece(body, "Helm", shell, 0, .82f, 0, .3f, .31f, .29f, steel);
            Piece(body, "Visor", shell, 0, .82f, .032f, .31f, .088f, .29f, dark);
            Piece(body, "Starlight", shell, 0, .82f, .05f, .25f, .023f, .29f, light);
            Piece(body, "Crest", Forge.Gem, 0, .98f, 0, .1f, .24f, .16f, gold);
            Piece(body, "Setting", Forge.Gem, 0, .54f, .14f, .19f, .24f, .08f, gold);
            Piece(body, "Heart", Forge.Gem, 0, .54f, .17f, .13f, .18f, .06f, light);
            // Each arm hangs below a shoulder node at height .6, so arm rotations swing from the
            // shoulder; sign −1 places it left and 1 right.
            Transform Arm(int sign)
            {
                var arm = Forge.Node("Arm", body); arm.localPosition = new Vector3(sign * .24f, .6f, 0);
                Piece(arm, "Pauldron", shell, 0, 0, 0, .23f, .15f, .25f, gold);
                Piece(arm, "Plate", Forge.Gem, 0, .06f, 0, .24f, .25f, .24f, steel);
                Piece(arm, "Sleeve", shell, 0, -.15f, 0, .12f, .25f, .14f, dark);
                Piece(arm, "Gauntlet", shell, 0, -.26f, .04f, .16f, .18f, .18f, steel);
                Piece(arm, "Cuff", shell, 0, -.2f, .04f, .17f, .04f, .19f, gold);
                return arm;
            }
            left = Arm(-1); right = Arm(1);
            // Its starting scale matches the base scale that Sample multiplies.
            star = Piece(right, "Focus", Forge.Gem, 0, -.37f, .07f, .11f, .19f, .11f, light);
            team = u.Side;
            lights = System.Array.FindAll(root.GetComponentsInChildren<Renderer>(),
                r => r.sharedMaterial == light);
        }
        internal void Sample(float time, float stride, float swing, float recoil, float fall)
        {
            // Swaps the light pieces' material only when the fighter's side differs from the last
            // one applied.
            if (team != unit.Side)
            {
                team = unit.Side;
                var mat = Finish(team == 0 ? "54CEFF" : "FF5949", .16f, 2f);
                foreach (var r in lights) r.sharedMaterial = mat;
            }
            // Fighters with range above 1 raise both arms to cast in place; the others lunge and
            // twist with the swing.
            var ranged = unit.Range > 1; var cast = Mathf.Abs(swing); var eased = fall * fall;
            // At full fall the root tips 76° forward, rolls 19° and sinks .17.
            root.localRotation = Quaternion.Euler(76 * eased, 0, 19 * eased);
            root.localPosition = new Vector3(0, -.17f * eased, ranged ? 0 : .12f * cast);
            // A slow hover plus a bounce that peaks twice per stride cycle.
            body.localPosition = Vector3.up * (.023f * Mathf.Sin(time * 3) + .035f * Mathf.Abs(Mathf.Sin(stride * 6.28f)));
            body.localRotation = Quaternion.Euler((ranged ? -8 : 22) * cast - 18 * recoil, (ranged ? 0 : 32) * swing, 0);
            right.localRotation = Quaternion.Euler(-24f - (ranged ? 75 : 103) * cast, 0, 9 + 32 * fall);
            left.localRotation = Quaternion.Euler(-18f - (ranged ? 82 : 10) * cast, 0, -9 - 32 * fall);
            // The focus grows with cast, up to 2.35 times for ranged fighters and 1.48 times for
            // the others.
            star.localScale = new Vector3(.11f, .19f, .11f) * (1 + (ranged ? 1.35f : .48f) * cast);
        }
    }
}

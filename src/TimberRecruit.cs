/*
 * Poses a rigged figure and its carried timber from scratch every frame. Pose resets each joint to
 * rest and layers sine-driven hip, spine and trim rotations on top. It then solves both legs
 * against a fixed footfall schedule, moves the timber until each grip is within arm's reach, and
 * solves the arms onto it. All pose figures are fractions of Height, and the joint indices follow
 * a fixed layout with the two side chains SideCount slots apart. Fade works separately: on first
 * use it turns every child renderer transparent and keeps those material copies until destruction.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    // The timber follows the march instead of forming a pile: hip forward,
    // yielding at the knee, planting, easing home. While closed, the arm on the
    // free side carries the length level and square across the body, with the
    // loaded arms clearing near it — so the torso barely turns and no sleeve
    // lies along the shaft. The point stays forward, drawn up, armed. On a
    // call-out, the stride stops cleanly and the recruit breaks low.
    // Trim rides the same impulse: skirts float and toss, the scarf and hair
    // trail against it, an arm lifts slack, and the torso leans rather than
    // swings.
    public sealed class TimberRecruit : MonoBehaviour
    {
        /// <summary>
        /// Fixed layout: 0–5 form the trunk, with 0 also taking the hip offset. Each side's chain
        /// starts at 6 + side × SideCount: shoulder, elbow and hand at +1..+3, thigh, shin and foot
        /// at +6..+8, and fifteen digit segments at +10..+24. The trim joints follow at 56–59.
        /// </summary>
        public Transform[] joints;
        public Transform timber;
        public float timberRadius;
        /// <summary>
        /// Rest local positions in the same order as joints. Pose restores them every frame, and
        /// the reach check and arm twist read the elbow and hand offsets as bone lengths and
        /// directions.
        /// </summary>
        public Vector3[] rest;
        /// <summary>
        /// Every pose coordinate is a fraction of this, so a timber center at .743 sits about .81
        /// units up.
        /// </summary>
        public const float Height = 1.09f;
        /// <summary>
        /// Index distance between the side chains: side 1 starts at 31, and its last digit segment
        /// is 55, just before the trim joints.
        /// </summary>
        public const int SideCount = 25;
        public const int Scarf = 56;
        public const int Hair = 57;
        public const int HemL = 58;
        public const int HemR = 59;
        /// <summary>
        /// Expected to be 0 or 1; FreeSide and the hip-sway sign both depend on that.
        /// </summary>
        public int LoadedSide { get; set; }
        public int FreeSide => 1 - LoadedSide;
        /// <summary>
        /// Above zero the timber leaves the hands and reaches the ground at .36; the body braces
        /// between .32 and .83.
        /// </summary>
        public float Fall { get; set; }
        /// <summary>
        /// Set by Pose and read by Arm, so it is only current for the frame once Pose has run.
        /// </summary>
        public float FreeHandBlend { get; private set; }
        Renderer[] surfaces;
        Material[] fading;

        /// <summary>
        /// Maps Height-relative coordinates in the unit's own space to world space, where the limb
        /// solvers compare them with joint positions.
        /// </summary>
        Vector3 Point(Vector3 local) => transform.TransformPoint(local * Height);
        void Rotate(int i, float x, float y = 0, float z = 0) =>
            joints[i].localRotation = Quaternion.Euler(x, y, z);

        // `ready` lowers and levels the weapon for the readiness stance; the
        // guard and the call-out both supply it. `travel` trails the weapon
        // behind the run on the runner's own clock — held at the move, zero
        // while marching and in the unit close-up — so the shaft never points
        // at the unit ahead of it.
        public void Pose(float clock, float stride, float swing, float recoil,
            float ready = 0, float travel = 0)
        {
            // Starting from rest makes every rotation below absolute for the frame, so nothing
            // accumulates between frames and the solvers always see a fresh pose.
            for (var i = 0; i < joints.Length; i++)
            {
                joints[i].localPosition = rest[i];
                joints[i].localRotation = Quaternion.identity;
            }

            var walk = Mathf.Sin(clock * 2.35f);
            var drive = Mathf.Sin(stride * Mathf.PI * 2);
            var stampBlow = Mathf.Abs(drive);
            // Negative swing drives the call-out and positive swing the rally, each saturating at
            // half: swing −.25 gives callout .5, swing .5 gives rally .5, and both are 0 at rest.
            var callout = Mathf.Clamp01(-2 * swing);
            var rally = Mathf.Clamp01(swing);
            var shone = Mathf.Sin(clock * 3.1f + 0.7f);
            var load = drive;
            var braking = BoardStride.Transfer(stride);
            var free = LoadedSide == 0 ? -1f : 1f;
            // The pickup: this side's foot delivers the weapon as it punches
            // through the middle, and the back hand relays it at the knee.
            var pickShare = Mathf.Sin(stride * 2 * Mathf.PI - 0.5f)
                * Mathf.Sin(stride * Mathf.PI);
            // Either reaction forces at least its own weight of readiness, overriding a smaller
            // value from the caller.
            ready = Mathf.Max(ready, Mathf.Max(callout, rally));
            // Smoothstep of rally: .5 stays .5 but .25 becomes about .16, so the leaning terms
            // ease in and out.
            var bearing = rally * rally * (3 - 2 * rally);
            var bracing = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.32f, .83f, Fall));
            // The free side of the closed stride stands the timber square to
            // the body; the loaded side still swings toward it by the pickup's
            // blend. A call-out spends the hold, as it spends the evasion.
            var sustaining = (1 - ready)
                * (1 - Mathf.SmoothStep(0, 1, Mathf.Clamp01(recoil * 1.65f)));
            // A spell put the back hand elsewhere; the hold comes loose while
            // that lasts, and the length acts as weight instead of a shield.
            var spellWork = Mathf.Pow(Mathf.Max(0, Mathf.Cos(clock * .87f)), 18);
            // With no readiness or recoil, sustaining is 1, and recoil above about .61 zeroes it.
            // The spell pulse reaches 1 only at the cosine's peak and falls off sharply under the
            // 18th power, which briefly releases the hold once per cycle.
            FreeHandBlend = sustaining * (1 - spellWork);

            // Hips lead, spine counters; head holds to the destination.
            joints[0].localPosition += Height * new Vector3(
                .018f * load + .008f * free * sustaining - .017f * callout + .022f * rally,
                -.037f - .061f * braking + .003f * walk * sustaining
                    - .055f * callout - .064f * rally - .042f * recoil - .255f * bracing,
                .025f * bearing - .033f * callout);
            // Rotate replaces the local rotation rather than composing it, so each joint gets one
            // Euler pose built from all active weights.
            Rotate(0, 4 * callout + 8 * bearing, 8 * load - 21 * callout + 17 * bearing);
            // Bracing adds up to 23 degrees of pitch here, which together with the −.255 drop
            // above folds the body over the fallen timber.
            Rotate(1, 2 + 6 * stampBlow + 23 * bracing + 1.2f * walk - 11 * callout
                + 14 * rally - 8 * recoil, -13 * callout + 9 * bearing - 11 * load);
            Rotate(2, 2 + 5 * rally, 3 * load - 8 * callout + 7 * rally,
                3 * load + 9 * recoil + (LoadedSide == 0 ? 5 : -5) * sustaining);
            Rotate(3, walk, 0, -2 * load);
            Rotate(4, -walk - 7 * rally, 5 * callout - 6 * rally);
            // The idle yaw sway on joint 5 fades out as readiness rises.
            Rotate(5, -1.3f * walk + 4 * recoil, (1 - ready) * 5 * Mathf.Sin(clock * .73f) + 3 * load);

            // Scarf and hair trail behind; the hems counter each stride, so
            // the skirt never finishes the run.
            Rotate(Scarf, 3 * shone + 9 * rally - 9 * stampBlow, 4 * pickShare, 3 * walk);
            Rotate(Hair, 1.3f * shone + 2 * recoil);
            Rotate(HemL, 3 * shone + 9 * pickShare);
            Rotate(HemR, 2 * shone - 9 * pickShare);
            // Both sides share the same terms; sign mirrors the reaction yaw, while the base roll
            // differs by side (8 against 2 degrees).
            for (var s = 0; s < 2; s++)
            {
                var hip = 6 + s * SideCount;
                var sign = s == 0 ? -1f : 1f;
                Leg(s, stride, ready, rally, travel);
                Rotate(hip, -3 - 3 * braking, sign * (5 * callout - 8 * rally),
                    sign * (s == 0 ? 8 : 2) + 2 * load);
            }

            // The shaft grows from the hand, and its angle follows the
            // gauntlets to the last degree; arms end at their grips. The closed
            // stride carries it across a free side's body, level and square.
            var carryHand = LoadedSide == 0 ? -1 : 1;
            // This uses the same .87 clock as the spell pulse at power 14, so the cross-body carry
            // peaks with it. Any stamp above 1/6, full readiness or full recoil cancels it.
            var crossing = (1 - ready) * (1 - Mathf.Clamp01(stampBlow * 6)) * (1 - recoil) * Mathf.Pow(
                Mathf.Max(0, Mathf.Cos(clock * .87f)), 14);
            var center = new Vector3(-.02f + .012f * load - .069f * ready - .028f * callout,
                .743f + .005f * walk - .052f * braking - .075f * ready - .025f * callout + .012f * crossing,
                .143f - .107f * callout + .1f * rally - .02f * recoil);
            var turn = Quaternion.Euler(0, -18 - 54 * ready - 5 * rally,
                15 + 4 * load - 13 * ready + 4 * crossing);
            // the back hand stays with the weapon through the turn: up off its
            // side as the shaft comes level, across to the forehand mid-carry
            var carry = Mathf.Sin((stride - .045f) * Mathf.PI * 4) * Mathf.Sin(stride * Mathf.PI);
            var carriedCenter = new Vector3(carryHand * .148f,
                .855f + .005f * walk - .056f * braking - .012f * carry, -.026f + .011f * carry);
            var carriedTurn = Quaternion.Euler(0, -83, carryHand * 8 + 3 * carry);
            // Blends the guard pose toward the carried pose by sustaining.
            center = Vector3.Lerp(center, carriedCenter, sustaining);
            // The bulge adds .11 forward at sustaining .5 and nothing at either end, so the shaft
            // swings out in front on the way between poses.
            center.z += .11f * Mathf.Sin(sustaining * Mathf.PI);
            turn = Quaternion.Slerp(turn, carriedTurn, sustaining);

            // Each grip is pulled back within its arm's reach from the
            // shoulder; the free hand's pull eases as it lets go.
            // The push is exactly what the arm can still reach.
            for (var pass = 0; pass < 5; pass++)
            for (var side = 0; side < 2; side++)
            {
                // Five alternating passes, because pulling the center in for one grip can push the
                // other out of reach; repeating lets both settle.
                var arm = 6 + side * SideCount;
                var pin = transform.InverseTransformPoint(joints[arm + 1].position) / Height;
                // Reach is the sum of the elbow and hand rest offsets, less a small margin, so the
                // arm solver's clamp stays just short of full extension.
                var reach = (rest[arm + 2].magnitude + rest[arm + 3].magnitude) / Height - .0015f;
                var lifted = center + turn * Grip(side) - pin;
                // An out-of-reach grip is pulled back onto the reach sphere: with reach .5 and
                // distance .6, the center moves .1 toward the shoulder. The free side applies only
                // 1 − FreeHandBlend of that pull, so a released hand barely constrains the timber.
                if (lifted.magnitude > reach)
                    center += (lifted.normalized * reach - lifted)
                        * (side == FreeSide ? 1 - FreeHandBlend : 1);
            }
            timber.localPosition = center * Height;
            timber.localRotation = turn;
            // Arms are solved against the final center and turn. Only the free side receives
            // crossing, which opens its digits and raises the free-hand rest spot.
            for (var side = 0; side < 2; side++)
                Arm(side, center, turn, side == FreeSide ? crossing : 0);
            // The fall overrides the timber placement after the arms are solved; the hands keep
            // their solved pose while shoulders and elbows relax toward hanging.
            if (Fall > 0)
            {
                // Drop reaches 1 at Fall .36. Position eases by drop squared while rotation turns
                // linearly, and the resting height equals timberRadius, so the shaft lies on its
                // own radius above the unit's origin.
                var drop = Mathf.Clamp01(Fall / .36f);
                timber.localPosition = Height * Vector3.Lerp(center,
                    new Vector3(.22f, timberRadius / Height, .19f), drop * drop);
                timber.localRotation = Quaternion.Slerp(turn,
                    Quaternion.Euler(0, -68f + 9 * bracing, 0), drop);
                for (var side = 0; side < 2; side++)
                {
                    var arm = 6 + side * SideCount;
                    // Shoulders settle faster than elbows and arrive fully by drop .625.
                    joints[arm + 1].localRotation = Quaternion.Slerp(
                        joints[arm + 1].localRotation,
                        Quaternion.Euler(-12, 0, side == 0 ? 18f : -18f),
                        Mathf.Clamp01(drop * 1.6f));
                    joints[arm + 2].localRotation = Quaternion.Slerp(
                        joints[arm + 2].localRotation,
                        Quaternion.Euler(-24, 0, 0), drop);
                }
            }
        }

        // Marching reduced to its essentials: each foot lifts, crosses under
        // open, and plants while the other still holds. Thigh and shin are
        // solved to reach each foot's target.
        void Leg(int side, float progress, float ready, float hit, float travel)
        {
            // Both start at 0, so a foot before its first step window stays at the start with no
            // lift.
            float at = 0, up = 0;
            if (side == 0)
            {
                // Side 0 steps over 0–.31 and again over .72–1, covering 0→.48 and then .48→1.
                // Side 1 makes its single step over .31–.72, so one foot is always planted.
                Step(progress, 0, .31f, 0, .48f, ref at, ref up);
                Step(progress, .72f, 1, .48f, 1, ref at, ref up);
            }
            else
                Step(progress, .31f, .72f, 0, 1, ref at, ref up);

            var hip = 6 + side * SideCount;
            var thigh = joints[hip + 6];
            var shin = joints[hip + 7];
            var foot = joints[hip + 8];
            var port = side == 0 ? .22f : -.075f;
            // Readiness shifts the feet apart in depth; side 1 takes only .38 of the travel trail.
            var held = side == 0 ? port * ready - travel : port * ready - travel * .38f;
            // Depth uses at − progress, so a planted foot slides back as the stride advances: at
            // progress .5, side 0 holds at .48, which gives −.02/Height. Bracing also draws side 1
            // back by .25, and a hit lifts it slightly.
            var target = Point(new Vector3((side == 0 ? -1 : 1) * .095f, .061f + up + .025f * hit * (side == 1 ? 1 : 0),
                -.026f + (at - progress + held) / Height
                    - (side == 1 ? .25f : 0) * Mathf.SmoothStep(0, 1,
                        Mathf.InverseLerp(.32f, .83f, Fall))));
            var hipAt = thigh.position;
            var bendPoint = (target - hipAt).normalized;
            var thighLength = Vector3.Distance(hipAt, shin.position);
            var shinLength = Vector3.Distance(shin.position, foot.position);
            // The clamp keeps the triangle solvable: a target too far straightens the leg, one too
            // near folds it, and neither case can produce a NaN.
            var between = Mathf.Clamp(Vector3.Distance(hipAt, target),
                Mathf.Abs(thighLength - shinLength) + .0001f,
                thighLength + shinLength - .0001f);
            // Law of cosines for the knee's projection onto the hip–target line. For example, a
            // thigh and shin of .4 with the target .6 away give along .3 and a knee .26 off the
            // line.
            var along = (thighLength * thighLength + between * between
                - shinLength * shinLength) / (2 * between);
            // The pole is the body's forward direction flattened against the leg line, so knees
            // always bend forward.
            var pole = Vector3.ProjectOnPlane(transform.forward, bendPoint).normalized;
            var kneeAt = hipAt + bendPoint * along
                + pole * Mathf.Sqrt(Mathf.Max(0f, thighLength * thighLength - along * along));

            // Each bone is turned by a delta so its existing twist is kept. The shin is solved
            // after the thigh, using its already-moved position.
            thigh.rotation = Quaternion.FromToRotation(shin.position - hipAt, kneeAt - hipAt)
                * thigh.rotation;
            shin.rotation = Quaternion.FromToRotation(foot.position - shin.position,
                target - shin.position) * shin.rotation;
            // The foot is aligned to the body rather than the leg, so the sole stays level apart
            // from a toe lift of up × 110 degrees, about 7.5 at the peak lift of .068.
            foot.rotation = transform.rotation
                * Quaternion.Euler(up * 110 + (side == 1 ? 12 * hit : 0), 0, 0);
        }

        /// <summary>
        /// Eases along from a to b with a smoothstep across the window and arcs height up and back
        /// down. Before the window it leaves both values untouched; after it, t clamps to 1, so
        /// along holds b and the lift is back to zero.
        /// </summary>
        static void Step(float p, float from, float to, float a, float b,
            ref float along, ref float height)
        {
            if (p < from) return;
            var t = Mathf.InverseLerp(from, to, p);
            along = Mathf.Lerp(a, b, t * t * (3 - 2 * t));
            height = .068f * Mathf.Sin(Mathf.PI * t);
        }

        /// <summary>
        /// Offset from the timber center to each hand in the timber's frame: .172 to either side,
        /// and below and in front of the axis by most of its radius. Both the reach loop and Arm
        /// use it, so a change here moves both.
        /// </summary>
        public Vector3 Grip(int side)
        {
            var reach = timberRadius / Height;
            return new Vector3((side == 0 ? -1 : 1) * .172f, -reach * .86f, reach * .87f);
        }

        void Arm(int side, Vector3 center, Quaternion turn, float adjust)
        {
            var arm = 6 + side * SideCount;
            var arrow = side == 0 ? -1 : 1;
            var shoulder = joints[arm + 1];
            var elbow = joints[arm + 2];
            var hand = joints[arm + 3];
            var grip = center + turn * Grip(side);
            // The free hand slides toward a rest spot at the side by FreeHandBlend. Its depth
            // wobbles with the hip's x offset, so the hand sways with the march.
            if (side == FreeSide) grip = Vector3.Lerp(grip,
                new Vector3(arrow * .19f, .41f + .045f * adjust,
                    .12f + .065f * Mathf.Sin(joints[0].localPosition.x * 32f)),
                FreeHandBlend);
            var shoulderAt = shoulder.position;
            var target = Point(grip);
            var bend = (target - shoulderAt).normalized;
            var upper = Vector3.Distance(shoulderAt, elbow.position);
            var fore = Vector3.Distance(elbow.position, hand.position);
            var between = Mathf.Clamp(Vector3.Distance(shoulderAt, target),
                Mathf.Abs(upper - fore) + .0001f, upper + fore - .0001f);
            var along = (upper * upper + between * between - fore * fore) / (2 * between);
            // The pole points outward, down and back in body space, so elbows drop and flare
            // instead of lifting.
            var pole = Vector3.ProjectOnPlane(transform.TransformDirection(
                new Vector3(arrow * .68f, -1, -.38f)), bend).normalized;
            var elbowAt = shoulderAt + bend * along
                + pole * Mathf.Sqrt(Mathf.Max(0, upper * upper - along * along));

            // Same delta-rotation order as the leg: shoulder first, then the elbow from its moved
            // position.
            shoulder.rotation = Quaternion.FromToRotation(elbow.position - shoulderAt,
                elbowAt - shoulderAt) * shoulder.rotation;
            elbow.rotation = Quaternion.FromToRotation(hand.position - elbow.position,
                target - elbow.position) * elbow.rotation;

            // chest-high; palm forward of the body
            var carry = transform.rotation * turn * Quaternion.Euler(-125, 0, arrow * 12);
            // A released hand turns toward a fixed body-relative orientation instead of following
            // the timber.
            if (side == FreeSide) carry = Quaternion.Slerp(carry,
                transform.rotation * Quaternion.Euler(-12, 8, -8), FreeHandBlend);
            hand.rotation = carry;
            // The hand's roll about the forearm is shared out to the wrist
            // twist, and a little of the elbow's bend to the joint beside it.
            var twist = Quaternion.Inverse(elbow.rotation) * carry;
            var axis = rest[arm + 3].normalized;
            var rolled = Vector3.Project(new Vector3(twist.x, twist.y, twist.z), axis);
            var roll = new Quaternion(rolled.x, rolled.y, rolled.z, twist.w);
            joints[arm + 5].localRotation = Quaternion.Slerp(
                Quaternion.identity, roll.normalized, .52f);
            // Joint +4 takes 12% of the elbow's bend.
            joints[arm + 4].localRotation = Quaternion.Slerp(
                Quaternion.identity, elbow.localRotation, .12f);

            // Five digits of three segments each at +10..+24. The first digit splays sideways and
            // the rest curl 11, 23 and 19 degrees per segment; adjust eases the curls by 14
            // degrees per unit.
            for (var g = 0; g < 5; g++) for (var f = 0; f < 3; f++)
            {
                var seg = arm + 10 + g * 3 + f;
                if (g == 0) Rotate(seg, -6 + 4 * adjust, arrow * (f == 0 ? 24 : 7), arrow * 9);
                else Rotate(seg, -new float[] { 11, 23, 19 }[f] + 14 * adjust);
            }
        }

        /// <summary>
        /// The first call copies each child renderer's material through Renderer.material and
        /// switches it to transparent. The renderer list is cached then, so later-added renderers
        /// are never faded, and the copies stay transparent even at amount 1.
        /// </summary>
        public void Fade(float amount)
        {
            if (fading == null)
            {
                surfaces = GetComponentsInChildren<Renderer>();
                fading = new Material[surfaces.Length];
                for (var i = 0; i < surfaces.Length; i++)
                {
                    var m = fading[i] = surfaces[i].material;
                    // These properties and the keyword put the URP material into alpha-blended
                    // transparent mode; queue 3000 sorts it after opaque geometry.
                    m.SetFloat("_Surface", 1);
                    m.SetFloat("_SrcBlend", 5);
                    m.SetFloat("_DstBlend", 10);
                    m.SetFloat("_ZWrite", 0);
                    m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    m.renderQueue = 3000;
                }
            }
            for (var i = 0; i < fading.Length; i++)
            {
                var m = fading[i];
                var color = m.GetColor("_BaseColor");
                color.a = amount;
                m.SetColor("_BaseColor", color);
                // Shadows are only cast above half opacity, so a fading figure stops darkening the
                // ground once mostly gone.
                surfaces[i].shadowCastingMode = amount > .5f ? ShadowCastingMode.On : ShadowCastingMode.Off;
            }
        }

        void OnDestroy()
        {
            if (fading == null) return;
            // The per-renderer copies made by Renderer.material are owned here and are not freed
            // with the object, so they are destroyed explicitly.
            foreach (var m in fading) if (m) Destroy(m);
        }
    }
}

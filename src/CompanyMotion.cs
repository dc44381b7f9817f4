/*
 * Poses a miniature's bones procedurally: Sample takes a clock, step fraction, swing, recoil,
 * arrival and fall and routes them to one pose method chosen by unitName, or to LivePose once an
 * upgraded Frame rig is active. Pose methods set absolute local rotations through Rotate and solve
 * two-bone chains for legs and arms, then Sample pins held props to the hand grips. Awake must
 * cache the rest pelvis before the first Sample. DressForPlay builds the Frame and spell effect;
 * LightFigure then passes the face and energy state written during posing to property blocks, and
 * shared materials are freed with the last dressed instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    /// <summary>
    /// Every pose method overwrites the bones it touches, so a frame's pose depends only on the
    /// inputs plus a few carried values such as wheelAngle, chargeBrace and the captured mount
    /// feet.
    /// </summary>
    public sealed class CompanyMotion : MonoBehaviour
    {
        /// <summary>
        /// steering is the signed turn in degrees planned by PlanHeading, with zero meaning no turn
        /// in progress; headingClock runs from 0 to 1 across the turn; turnAccent is a signed lean
        /// weight that peaks part way through it.
        /// </summary>
        float steering, headingClock, turnAccent;
        /// <summary>
        /// routeSpace is the planned final rotation expressed relative to the current transform
        /// rotation, rebuilt each frame by ReadHeading; course is that final rotation in world
        /// space.
        /// </summary>
        Quaternion routeSpace, course;
        /// <summary>
        /// Stride fraction over which a turn made while walking is spread: ReadHeading divides the
        /// stride by it, so at stride 0.233 the turn is half done and from 0.466 on it is complete.
        /// </summary>
        internal const float TurnBefore = 0.466f;
        /// <summary>
        /// One material per process, built from the Handlight shader by the first caster that needs
        /// it and shared by every spell effect renderer.
        /// </summary>
        static Material focusInk;
        Miniature focusOwner;
        /// <summary>
        /// Renderer of the spell effect mesh made by MakeFocus; it stays null for roles without an
        /// effect, which turns ProjectFocus into a no-op.
        /// </summary>
        MeshRenderer focusFx;
        MaterialPropertyBlock focusState;
        /// <summary>
        /// Extra forward reach for the current strike, set by MeasureContact and clamped to
        /// -0.24..0.4143; positive values switch the King and mount strike footwork to the
        /// longer-stride timings.
        /// </summary>
        float extraReach;
        /// <summary>
        /// Cadence points at which each foot ends its swing in LivePose: leg 0 swings from 0.235 to
        /// SecondPlant, leg 1 swings from 0 to FirstPlant and again from 0.774 to 1.
        /// </summary>
        internal const float FirstPlant = 0.281f, SecondPlant = 0.799f;
        /// <summary>
        /// Number of live instances holding an upgraded Frame; ReleaseDress decrements it and
        /// destroys the shared materials and meshes only when it drops to zero.
        /// </summary>
        static int countOnStage;
        /// <summary>
        /// body is this figure's upgraded rig and stays null when DressForPlay declines; captain is
        /// the rider's rig, built only for the Warden role.
        /// </summary>
        Frame body, captain;
        /// <summary>
        /// role is the Craft resolved from unitName; previousEdition true keeps a built Frame but
        /// shows the original mesh, which makes Enhanced false.
        /// </summary>
        Craft role; bool previousEdition;
        /// <summary>
        /// previousRod and currentRod are the staff's original and crystal materials, swapped by
        /// Previous; faceState and energyState are written by LivePose each frame and read
        /// afterwards by LightFigure and ProjectFocus.
        /// </summary>
        Material previousRod, currentRod; Renderer focusStone; Vector4 faceState, energyState; MaterialPropertyBlock jewelProps;
        /// <summary>
        /// mountReady records that the mount's rest foot positions have been captured; chargeBrace
        /// eases toward 1 while Charging and back toward 0 otherwise.
        /// </summary>
        bool mountReady; float chargeBrace;
        public string unitName;
        /// <summary>
        /// Indices 5 and 11 serve as the two hands throughout (grips, Palm, shield and weapon
        /// alignment), with 3 to 5 and 9 to 11 as the arm chains and 6 to 8 and 12 to 14 as the
        /// humanoid legs; the mount rig instead uses 6 to 17 as four legs of three bones each.
        /// </summary>
        public Transform[] bones, riderBones, wheels;
        public Transform beam, mace, guard, weapon, muzzle, carriedStaff;
        /// <summary>
        /// Point in the staff's local space that is pinned to the hand: every staff placement moves
        /// the staff so this point lands on the grip centre or palm.
        /// </summary>
        public Vector3 staffShaftCenter;
        /// <summary>
        /// Where that shaft point sits in the staff's parent space at load, captured in Awake and
        /// used by the non-upgraded caster pose to put the staff back after rotating it.
        /// </summary>
        Vector3 staffPalm;
        public FingerGrip[] grips;
        FingerGrip leftGrip, rightGrip;
        /// <summary>
        /// Prop kept on the right hand after posing, and its contact point in its own local space,
        /// which stays zero unless the prop is the staff.
        /// </summary>
        Transform rigidGripProp; Vector3 rigidPropContact;
        /// <summary>
        /// Reloading and Aim are set from outside; MarksmanPose honours Reloading only while the
        /// hold weight is under 0.01, and Aim acts as a floor on that hold weight.
        /// </summary>
        public bool Reloading;
        public float Aim;
        /// <summary>
        /// Bow string, arrow and fletching pieces, made on the first BowDraw call; restingBeam is
        /// the cannon beam's rest local position.
        /// </summary>
        Transform stringTop, stringBottom, shaft, arrowHead, feathers; Vector3 restingBeam;
        public bool Charging;
        /// <summary>
        /// wheelAngle only grows, by 310 degrees per full step, and lastStep holds the previous
        /// step so a wrap from 1 back to 0 adds nothing; pelvis is the root bone's rest local
        /// position, the base for every root offset.
        /// </summary>
        float wheelAngle, lastStep; Vector3 pelvis;
        Transform sword, shield;
        LineRenderer spark; Material sparkMaterial;
        Transform vent; Renderer ventRenderer; MaterialPropertyBlock vapor; float nextIdleCue; BattleEffects siegeAudio;
        Vector3 ventRest, housingRest; SkinnedMeshRenderer glowSkin; MaterialPropertyBlock coreGlow;
        /// <summary>
        /// Last hit direction in local space with vertical removed; its z and x parts scale the
        /// shove and sideways reactions in LivePose and the sideways reaction in Marshal.
        /// </summary>
        Vector3 blow = Vector3.back;
        /// <summary>
        /// Progress through a scripted strike from 0 to 1, or negative when none is playing; every
        /// pose method falls back to the swing input when it is negative.
        /// </summary>
        internal float StrikePhase = -1f;
        /// <summary>
        /// Rest foot positions of the mount's four legs in local space; braceFrame holds the frame
        /// count of the last chargeBrace update so several samples in one frame advance it only
        /// once.
        /// </summary>
        readonly Vector3[] mountFeet = new Vector3[4]; int braceFrame = -1;
        /// <summary>
        /// Time of the last Signal call; starting it well in the past keeps the surge and stand
        /// weights at zero until the first Signal.
        /// </summary>
        float signalAt = -10;

        /// <summary>
        /// The integer values index titles and dressMaterials, so the order must stay in step with
        /// those arrays; Plain maps to the empty title and is never dressed.
        /// </summary>
        internal enum Craft { Plain, Sage, King, Warden, Commander, Ember, Frost, Crystal }

        /// <summary>
        /// Upgraded skinned rig: it keeps the renderer's original bones, mesh and material and
        /// swaps in a richer mesh whose bind poses cover the original bones followed by extra
        /// marker transforms made from a PerformanceSkin asset. Pose code steers those markers by
        /// label, and Show swaps between the two sets.
        /// </summary>
        internal sealed class Frame
        {
            internal readonly Craft kind;
            internal readonly Transform[] all;
            internal readonly SkinnedMeshRenderer skin;
            /// <summary>
            /// rest holds the renderer's original bone array, restored by Show(false); upper holds
            /// the two ear markers and is filled only for the Warden rig.
            /// </summary>
            readonly Transform[] rest, upper;
            /// <summary>
            /// Five fingers per hand, three joints each, in the order thumb, index, middle, ring,
            /// little; slot 3 is the index base, 6 the middle base and 12 the little base.
            /// </summary>
            readonly Transform[,] fingers = new Transform[2, 15];
            /// <summary>
            /// Upper and lower arm twist markers per side; toe holds two toe markers on humanoid
            /// rigs or four pads on the Warden rig.
            /// </summary>
            readonly Transform[] inside = new Transform[2], outside = new Transform[2], toe = new Transform[4];
            readonly Vector3[] palm = new Vector3[2];
            readonly Quaternion[] backOfHand = new Quaternion[2];
            readonly Dictionary<string, Transform> extras;
            readonly Mesh before, after;
            readonly Material plain, tailored;
            readonly Vector4 eyeL, eyeR;
            /// <summary>
            /// Maps a world point into head-bone space, scales it by 1/height and shifts it by the
            /// head's rest position, giving the shader a head frame measured in mesh heights.
            /// </summary>
            readonly Matrix4x4 measure;
            readonly MaterialPropertyBlock props = new();
            /// <summary>
            /// Twist axes per arm: slot 2*side is the upper arm direction (the elbow's offset in
            /// shoulder space) and slot 2*side+1 the forearm direction (the wrist's offset in elbow
            /// space), both normalised.
            /// </summary>
            readonly Vector3[] axes = new Vector3[4];
            readonly float height;
            internal readonly Transform leftCollar, rightCollar, sternum, neck;
            /// <summary>
            /// World position of the palm contact for side 0 (hand bone 5) or side 1 (hand bone
            /// 11), using the offset derived from the finger markers.
            /// </summary>
            internal Vector3 Anchor(int side) => all[5 + 6 * side].TransformPoint(palm[side]);
            /// <summary>
            /// Turns the hand so its back faces normal and its fingers point toward fingersUp:
            /// backOfHand cancels the hand's own rest axes, and amount blends from the current
            /// rotation, so 0 leaves the hand unchanged.
            /// </summary>
            internal void OpenPalm(int side, Vector3 normal, Vector3 fingersUp, float amount)
            { var shoulder = all[5 + side * 6]; var target = Quaternion.LookRotation(normal, fingersUp) * backOfHand[side]; shoulder.rotation = Quaternion.Slerp(shoulder.rotation, target, amount); }
            /// <summary>
            /// Returns null, leaving the plain rig untouched, when the transform has no skinned
            /// mesh, the asset is missing, or the asset does not match: its recorded original
            /// vertex count and bone count must equal the renderer's, its mesh needs at least 1000
            /// vertices and one bind pose per original bone plus one per extra label.
            /// </summary>
            internal static Frame Try(Transform at, Craft kind)
            {
                if (!at) return null;
                var subject = at.GetComponent<SkinnedMeshRenderer>();
                if (!subject || !subject.sharedMesh) return null;
                var data = Resources.Load<PerformanceSkin>("Performances/" + titles[(int)kind]);
                if (!data || !data.geometry || data.originalVertices != subject.sharedMesh.vertexCount || data.geometry.vertexCount < 1000 || data.geometry.bindposeCount != data.count + data.labels.Length || data.count != subject.bones.Length) return null;
                // The Sage keeps its existing material; every other role needs a built Regalia
                // material, and without one the upgrade is abandoned.
                var material = kind == Craft.Sage ? null : Dress(kind);
                if (kind != Craft.Sage && !material) return null;
                return new(subject, data, kind, material);
            }
            Frame(SkinnedMeshRenderer subject, PerformanceSkin data, Craft type, Material material)
            {
                skin = subject; kind = type; rest = skin.bones; before = skin.sharedMesh;
                plain = skin.sharedMaterial; after = data.geometry; tailored = material;
                // Height of the upgraded mesh, floored at 0.01 so the 1/height scale in measure
                // stays finite for a flat mesh.
                const float extent = 0.01f; var b = after.bounds; height = Mathf.Max(extent, b.size.y);
                all = new Transform[data.count + data.labels.Length];
                extras = new(data.labels.Length, StringComparer.Ordinal);
                // Original bones fill the first data.count slots and markers follow in label
                // order, matching the bind-pose layout checked in Try.
                Array.Copy(rest, all, data.count);
                for (int i = 0; i < data.labels.Length; i++)
                {
                    var marker = new GameObject(data.labels[i]) { layer = skin.gameObject.layer }.transform;
                    // Each marker hangs under the bone given by its parent index and is placed at
                    // its rest point, which is stored in the renderer's local space; its layer is
                    // copied from the renderer.
                    marker.SetParent(all[data.parents[i]], false);
                    marker.position = skin.transform.TransformPoint(data.restPoints[i]);
                    all[data.count + i] = marker;
                    extras.Add(data.labels[i], marker);
                }
                // Humanoid rigs build the sternum, neck and collar chain, arm twists, toes and
                // palm data; the Warden rig gets ear and pad markers instead.
                if (kind != Craft.Warden)
                {
                    sternum = Marker("Sternum"); neck = Marker("Neck");
                    leftCollar = Marker("Collar.L"); rightCollar = Marker("Collar.R");
                    // Head bone 2 and arm roots 3 and 9 are reparented under the neck and collar
                    // markers keeping their world pose, so rotating a collar or the neck
                    // afterwards carries the whole arm or head with it.
                    all[2].SetParent(neck, true); all[3].SetParent(leftCollar, true); all[9].SetParent(rightCollar, true);
                    var origin = skin.transform.InverseTransformPoint(all[2].position) / height;
                    measure = Matrix4x4.TRS(origin, Quaternion.identity, Vector3.one / height);
                    for (int side = 0; side < 2; side++)
                    {
                        // arm is the shoulder index; the elbow and wrist offsets from their
                        // parents give the two twist axes used by ResolveTwist.
                        var word = side == 0 ? ".L" : ".R"; int arm = 3 + 6 * side;
                        inside[side] = Marker("Upper twist" + word); outside[side] = Marker("Lower twist" + word);
                        axes[2 * side] = all[arm + 1].localPosition.normalized;
                        axes[2 * side + 1] = all[arm + 2].localPosition.normalized;
                        var hand = all[arm + 2];
                        toe[side] = Marker("Toe" + word);
                        int item = 0;
                        // Fills slots 0 to 14 for this side; a label the asset lacks leaves its
                        // slot null.
                        foreach (var part in new[] { "Thumb ", "Index ", "Middle ", "Ring ", "Little " })
                        for (int bone = 1; bone <= 3; bone++) fingers[side, item++] = Marker(part + bone + word);
                        // The palm is derived only when the middle base marker exists; otherwise
                        // palm and backOfHand keep their default values.
                        if (fingers[side, 6])
                        {
                            // Working in hand space: hub points to the middle base, across runs
                            // from the little base to the index base, and their cross product,
                            // sign-flipped for side 0 so both hands agree, is the back-of-hand
                            // direction.
                            var hub = hand.InverseTransformPoint(fingers[side, 6].position);
                            var across = hand.InverseTransformPoint(fingers[side, 3].position) - hand.InverseTransformPoint(fingers[side, 12].position);
                            float sign = side == 0 ? -1 : 1;
                            var back = sign * Vector3.Cross(hub, across).normalized;
                            // The palm point sits 72% of the way to the middle base, pushed 0.009
                            // out along the back direction.
                            palm[side] = hub * 0.72f + back * 0.009f;
                            // Inverse of the frame built from the back and finger directions, so
                            // OpenPalm can multiply a wanted frame by it to get the hand rotation.
                            backOfHand[side] = Quaternion.Inverse(Quaternion.LookRotation(back, hub));
                        }
                    }
                    (eyeL, eyeR) = kind switch
                    {
                        Craft.Sage => (new Vector4(0.0165f, 0.9347f, 0.0088f, 0.003350f), new Vector4(-0.0152f, 0.9345f, 0.0085f, 0.003300f)),
                        Craft.King => (new Vector4(0.0136f, 0.9373f, 0.0092f, 0.003380f), new Vector4(-0.0188f, 0.9372f, 0.0088f, 0.003180f)),
                        Craft.Commander => (new Vector4(0.0135f, 0.9350f, 0.0093f, 0.003480f), new Vector4(-0.0189f, 0.9346f, 0.0087f, 0.003330f)),
                        Craft.Ember => (new Vector4(0.0161f, 0.9297f, 0.0089f, 0.003400f), new Vector4(-0.0169f, 0.9291f, 0.0087f, 0.003300f)),
                        _ => (new Vector4(0.0177f, 0.9222f, 0.0104f, 0.004380f), new Vector4(-0.0201f, 0.9218f, 0.0105f, 0.004280f)),
                    };
                }
                else
                {
                    // Warden rig: two ear markers and four foot pads.
                    upper = new[] { Marker("Pinna.L"), Marker("Pinna.R") };
                    for (int i = 0; i < 4; i++) toe[i] = Marker("Pad" + (i + 1));
                }
                // A new Frame shows the upgraded mesh at once.
                Show(true);
            }
            /// <summary>
            /// Switches the renderer between upgraded and original bones, mesh and material. Going
            /// back also zeroes every marker's rotation and clears the property block so no
            /// upgraded shader data lingers; a child named Edition foil with its own skinned
            /// renderer follows the same bones and mesh.
            /// </summary>
            internal void Show(bool enhanced)
            {
                if (!skin) return;
                if (!enhanced)
                {
                    foreach (var marker in extras.Values) marker.localRotation = Quaternion.identity;
                    skin.SetPropertyBlock(null);
                }
                skin.bones = enhanced ? all : rest;
                skin.sharedMesh = enhanced ? after : before;
                if (tailored) skin.sharedMaterial = enhanced ? tailored : plain;
                var shell = skin.transform.Find("Edition foil");
                if (shell && shell.TryGetComponent<SkinnedMeshRenderer>(out var overlay))
                { overlay.bones = enhanced ? all : rest; overlay.sharedMesh = skin.sharedMesh; }
            }
            /// <summary>
            /// Sets a marker's local Euler rotation by label; unknown labels are ignored, so shared
            /// pose code can address cloth pieces that only some rigs carry.
            /// </summary>
            internal void Set(string label, float x, float y = 0, float z = 0)
            { if (extras.TryGetValue(label, out var marker)) marker.localRotation = Quaternion.Euler(x, y, z); }
            /// <summary>
            /// index is 0 or 1 for the humanoid toes and 0 to 3 for the Warden pads; angle pitches
            /// about local x.
            /// </summary>
            internal void RollToe(int index, float angle) => toe[index].localRotation = Quaternion.Euler(angle, 0, 0);
            internal void Ear(int index, float x, float z) => upper[index].localRotation = Quaternion.Euler(x, 0, z);
            /// <summary>
            /// Curls one hand from open (curl 0) to a fist (curl 1). The thumb slerps toward three
            /// fixed directions built by FromToRotation, each joint taking the difference from its
            /// parent; the other four fingers bend by curl times a per-joint angle (71, 92 and 58
            /// degrees) scaled up slightly toward the little finger. The middle finger's second
            /// joint at curl 1 gets (0.914+0.068)*92, about 90 degrees. spread fans the fingers,
            /// flex adds roll, and sign mirrors everything for hand 0.
            /// </summary>
            internal void Fingers(int hand, float curl, float spread, float flex)
            {
                // Hands without finger markers are left alone.
                if (!fingers[hand, 0]) return;
                int sign = hand == 0 ? -1 : 1;
                Vector3 bone = new(-sign * 0.51f, -0.81f, 0.329f);
                var first = Quaternion.FromToRotation(bone, new(-sign * 0.746f, -0.665f, 0.028f));
                var second = Quaternion.FromToRotation(bone, new(-sign * 0.318f, -0.678f, -0.659f));
                var third = Quaternion.FromToRotation(bone, new(sign * 0.168f, -0.218f, -0.956f));
                fingers[hand, 0].localRotation = Quaternion.Slerp(Quaternion.Euler(-15 * spread, sign * 6 * spread, 0), first, curl);
                fingers[hand, 1].localRotation = Quaternion.Slerp(Quaternion.identity, Quaternion.Inverse(first) * second, curl);
                fingers[hand, 2].localRotation = Quaternion.Slerp(Quaternion.identity, Quaternion.Inverse(second) * third, curl);
                for (int idx = 3; idx < 15; idx++)
                {
                    // count is the finger from 1 (index) to 4 (little) and bone2 the joint within
                    // it from 0 (base) to 2 (tip).
                    int count = idx / 3, bone2 = idx % 3;
                    float angle = curl * (0.914f + 0.034f * count) * (bone2 == 1 ? 92 : bone2 == 0 ? 71 : 58);
                    float side = (count - 2.55f) * 8; float roll = sign * (-angle + flex * (0.5f + bone2 * 0.25f));
                    fingers[hand, idx].localRotation = Quaternion.Euler(bone2 == 0 ? side * spread : 0f, sign * spread * (count - 2.5f) * 2, roll);
                }
            }
            /// <summary>
            /// Swing-twist split: projecting the quaternion's vector part onto axis, which must be
            /// unit length, and renormalising with its w keeps only the rotation about that axis. A
            /// near-zero result means no twist and gives identity; SlerpUnclamped lets blend leave
            /// the 0..1 range, so a negative value twists the other way.
            /// </summary>
            static Quaternion Axial(Quaternion q, Vector3 axis, float blend)
            {
                float along = Vector3.Dot(new Vector3(q.x, q.y, q.z), axis);
                if (Mathf.Abs(along) + Mathf.Abs(q.w) < 0.001f) return Quaternion.identity;
                var extracted = new Quaternion(axis.x * along, axis.y * along, axis.z * along, q.w).normalized;
                return Quaternion.SlerpUnclamped(Quaternion.identity, extracted, blend);
            }
            /// <summary>
            /// Spreads arm twist onto the twist markers: the upper one takes -18% of the shoulder's
            /// twist about the upper arm and the lower one 39% of the wrist's twist about the
            /// forearm. It reads the posed arm, so it must run after the arms are set for the
            /// frame.
            /// </summary>
            internal void ResolveTwist()
            {
                for (int side = 0; side < 2; side++)
                {
                    int arm = 3 + 6 * side;
                    inside[side].localRotation = Axial(all[arm].localRotation, axes[side * 2], -0.18f);
                    outside[side].localRotation = Axial(all[arm + 2].localRotation, axes[side * 2 + 1], 0.39f);
                }
            }
            /// <summary>
            /// Reads the renderer's current block first so values set elsewhere survive, then
            /// writes the frames, eyes, expression, kinetic state, both hand positions and arrival
            /// data. The Warden body has no head data, so its skull, eye and expression values are
            /// skipped.
            /// </summary>
            internal void Surface(Vector4 state, Vector4 face, Vector3 hand, Vector3 grip, Vector4 arrival)
            {
                skin.GetPropertyBlock(props);
                if (kind != Craft.Warden)
                {
                    props.SetMatrix(SkullFrame, measure * all[2].worldToLocalMatrix);
                    props.SetVector(LeftEye, eyeL); props.SetVector(RightEye, eyeR); props.SetVector(Expression, face);
                }
                props.SetMatrix(ModelFrame, skin.transform.worldToLocalMatrix);
                props.SetVector(Dye, state); props.SetVector(Threshold, arrival);
                props.SetVector(Left, hand); props.SetVector(Right, grip);
                skin.SetPropertyBlock(props);
            }
            /// <summary>
            /// Null when the asset has no marker with this label.
            /// </summary>
            Transform Marker(string label) { return extras.TryGetValue(label, out var marker) ? marker : null; }
        }
        /// <summary>
        /// Shader property ids, looked up once for all instances.
        /// </summary>
        static readonly int ModelFrame = Shader.PropertyToID("_ActorFrame"), SkullFrame = Shader.PropertyToID("_SkullFrame"),
            LeftEye = Shader.PropertyToID("_EyeLeft"), RightEye = Shader.PropertyToID("_EyeRight"), Expression = Shader.PropertyToID("_Expression"), Threshold = Shader.PropertyToID("_ArrivalLight"),
            Dye = Shader.PropertyToID("_Kinetic"), Left = Shader.PropertyToID("_LightLeft"), Right = Shader.PropertyToID("_LightRight");
        /// <summary>
        /// Archer body with the bow held: release and dismount are short windows inside the strike,
        /// peaking near 0.42 and 0.61, and both stay zero while StrikePhase is negative; action is
        /// the aim hold and down the fall weight.
        /// </summary>
        void ArcherBody(float t, float step, float action, float recoil, float down)
        {
            float recovery = StrikePhase, release = recovery < 0 ? 0 : Ramp(0.34f, 0.42f, recovery) * (1 - Ramp(0.42f, 0.74f, recovery)),
                dismount = recovery < 0 ? 0 : Ramp(0.43f, 0.61f, recovery) * (1 - Ramp(0.61f, 1f, recovery));
            // pace is a sine over a smoothstepped step so the sway eases at both ends; the idle
            // breath rest fades out as action rises.
            float phase = 2f * Mathf.PI * Mathf.SmoothStep(0, 1, step), pace = Mathf.Sin(phase), rest = Mathf.Sin(t * 2.35f) * (1f - action);
            bones[0].localPosition = pelvis + new Vector3(0.014f * pace - 0.012f * action, -0.028f + 0.004f * rest + 0.012f * pace * pace - 0.013f * action - 0.240f * down, 0.008f * action - 0.012f * release - 0.016f * recoil);
            Rotate(0, 3 + 2 * pace + 17 * down, -10 + 6 * pace - 4 * action, 1.5f * pace + 10 * down);
            Rotate(1, 2 + rest - 3 * release + 3 * dismount - 6 * recoil + 12 * down, 19 - 10 * pace + 11 * action - 6 * release, 2 * pace + 5 * recoil);
            Rotate(2, -4 - rest + 2 * release + 4 * recoil, -10 + 4 * pace - 7 * action + 5 * release + 3 * Mathf.Sin(t * 0.8f) * (1 - action), -2 * action);
            for (int leg = 0; leg < 2; leg++)
            {
                // thigh here starts at the arm chains 3 or 9, which are zeroed so Reach can pose
                // them from a known start; the leg chain begins three bones further on at 6 or 12.
                int thigh = 3 + 6 * leg, shin = thigh + 3; Rotate(thigh, 0, 0, 0); Rotate(thigh + 1, 0, 0, 0); Rotate(thigh + 2, 0, 0, 0);
                // A foot lifts only on the half of the stride where -side*pace is positive. The
                // offset passed as z swings from 0.063*side at phase 0 to -0.157*side at half
                // stride.
                float side = leg == 0 ? 1 : -1, swing = Mathf.Max(0, -side * pace), lateral = side * (0.063f - 0.110f * (1f - Mathf.Cos(phase)));
                Rotate(shin, -13f - 28f * down, -3f * side, 2f * side);
                Rotate(shin + 1, 24f + 52f * down, 0, 0);
                Rotate(shin + 2, -11 - 24 * down, 0, 0);
                // Foot target in body space: 0.128 out to the side, raised by up to 0.07 while
                // swinging.
                SolveBoot(shin, side, transform.TransformPoint(new Vector3(-side * 0.128f, 0.08112f + 0.07f * swing, lateral)), swing, down);
            }
            Rotate(15, 2 * rest - 4 * pace - 3 * release, 3 * pace - 4 * action, 0); Rotate(16, 3 * Mathf.Sin(t * 2.35f - 0.6f) - 9 * pace * pace - 6 * dismount - 4 * recoil, 5 * Mathf.Sin(phase - 0.45f) * Mathf.Abs(pace) + 4 * dismount, 3 * pace);
        }

        /// <summary>
        /// Heavy guard pose. With no strike, negative swing drives vigil (swing -0.3 gives 0.6) and
        /// positive swing drives raise; during a strike fixed windows apply: cover and vigil up to
        /// about 0.35, raise from 0.34 to 0.55 then falling after 0.6, impact peaking at 0.66.
        /// </summary>
        void BastionPose(float t, float step, float swing, float recoil, float arrival, float fall)
        {
            float phase = StrikePhase, loss = fall * fall;
            float vigil = phase < 0 ? Mathf.Clamp01(-2 * swing) : Ramp(0, 0.34f, phase) * (1 - Ramp(0.35f, 0.55f, phase));
            float raise = phase < 0 ? Mathf.Max(0, swing) : Ramp(0.34f, 0.55f, phase) * (1 - Ramp(0.6f, 1, phase));
            float impact = phase < 0 ? 0 : Ramp(0.54f, 0.66f, phase) * (1 - Ramp(0.66f, 0.96f, phase));
            float cover = phase < 0 ? vigil : Ramp(0, 0.32f, phase) * (1 - Ramp(0.39f, 0.55f, phase));
            float rest = Mathf.Sin(t * 1.85f);
            float phase01 = 2 * Mathf.PI * Mathf.SmoothStep(0, 1, step), pace = Mathf.Sin(phase01);
            // Recoil pushes the body back less while the weapon is raised: at full raise only 30%
            // remains.
            float push = recoil * (1 - 0.70f * raise);
            float reach = Mathf.Clamp01(swing);
            bones[0].localPosition = pelvis + new Vector3(0.016f * pace + 0.017f * vigil - 0.016f * raise, -0.039f + 0.003f * rest + 0.007f * pace * pace - 0.012f * vigil - 0.034f * raise - 0.24f * loss - 0.07f * (1 - arrival), -0.014f * vigil + 0.012f * raise - 0.018f * push);
            Rotate(0, 3 + 5 * raise + 20 * loss, 5 + 6 * pace + 9 * vigil - 12 * raise, 15 * loss);
            Rotate(1, 2 + rest - 7 * vigil + 11 * raise + 4 * impact - 7 * push, 7 - 9 * pace + 18 * vigil - 23 * raise - 6 * impact, 4 * push);
            Rotate(2, -4 - rest + 4 * vigil - 9 * raise, -10 - 24 * vigil + 25 * raise + 4 * impact, 0);
            Rotate(15, -2 - 5 * push, 4 + 4 * raise, 1); Rotate(16, -6 * vigil, -3 - 8 * vigil + 8 * raise, 9 * vigil);
            Rotate(3, -19 - 4 * pace - 13 * push + 14 * raise, -8, 17);
            Rotate(4, -49 + 2 * rest - 9 * push + 5 * raise, 0, 0);
            // Sets hand 5 so the guard reaches the wanted world rotation by dividing out the
            // guard's local rotation, then slides the guard so its handle point lands on the grip
            // centre.
            bones[5].rotation = transform.rotation * Quaternion.Euler(-6 - 10 * push, 14 + 14 * push - 10 * raise, -5) * Quaternion.Inverse(guard.localRotation);
            if (leftGrip) guard.position += leftGrip.GripCenter - guard.TransformPoint(new Vector3(0, 0.024f, -0.039f));
            Rotate(9, -15 + 4 * pace - 59 * vigil - 48 * raise + 16 * impact, -9 + 11 * vigil - 15 * raise, -9 - 14 * vigil);
            Rotate(10, -60 + 2 * rest - 18 * vigil + 39 * raise - 4 * impact, 0, 0);
            var target = transform.rotation * Quaternion.Euler(6 + 2 * rest - 51 * cover + 76 * raise + 24 * impact, -9 + 15 * vigil - 12 * raise - 9 * impact, -28 + 12 * vigil + 26 * raise);
            // Same method for weapon hand 11 and the mace.
            bones[11].rotation = target * Quaternion.Inverse(mace.localRotation);
            for (int leg = 0; leg < 2; leg++)
            {
                int thigh = 6 + 6 * leg; float side = leg == 0 ? 1 : -1, swing1 = Mathf.Max(0, -side * pace);
                // The lead foot adds a lunge step that peaks as reach passes 0.5 and fades after
                // 0.42: at reach 0.5 it adds 0.46*(1-0.14), about 0.40.
                if (side > 0) swing1 += 0.46f * Mathf.Sin(Mathf.PI * reach) * (1 - Ramp(0.42f, 0.76f, reach));
                float lateral = side * (0.052f - 0.095f * (1f - Mathf.Cos(phase01))) + 0.056f * vigil - (side < 0 ? 0.125f : 0.024f) * reach;
                Rotate(thigh, -12f - 24f * loss, -4f * side, 2f * side);
                Rotate(thigh + 1, 21 + 51 * loss, 0, 0);
                Rotate(thigh + 2, -9 - 25 * loss, 0, 0);
                SolveBoot(thigh, side, transform.TransformPoint(new Vector3(-side * 0.139f, 0.0884f + 0.056f * swing1, lateral)), swing1, loss);
            }
        }
        /// <summary>
        /// Names that take the winged pose and count as casters in CastOrigin.
        /// </summary>
        static bool Winged(string n) => n == "Healer" || n == "Seraphine, Guardian Angel";
        /// <summary>
        /// Names routed to FrontPose when no upgraded rig is active.
        /// </summary>
        static bool FrontLine(string n) => n == "Kaelen the Conqueror" || n == "Primal Warrior" || n == "Villager" || n == "Valen the Bezerker" || n == "Shieldbearer";

        /// <summary>
        /// Share of a full corner, reached at 72 degrees: a 36 degree turn gives 0.5.
        /// </summary>
        float CornerLoad => Mathf.Clamp01(Mathf.Abs(steering) / 72);
        /// <summary>
        /// Measures the signed yaw from before to after by taking the halfway rotation and doubling
        /// it, which keeps the sign steady for turns close to 180 degrees: a 170 degree turn
        /// measures 85 and yields 170. Turns under one degree clear all heading state; otherwise
        /// course stores the current rotation carried through the same change.
        /// </summary>
        internal void PlanHeading(Quaternion before, Quaternion after)
        {
            steering = 2f * Vector3.SignedAngle(before * Vector3.forward, Quaternion.Slerp(before, after, 0.5f) * Vector3.forward, Vector3.up);
            if (Mathf.Abs(steering) < 1f) { ClearHeading(); return; }
            course = after * Quaternion.Inverse(before) * transform.rotation;
        }
        internal void ClearHeading() => steering = turnAccent = headingClock = 0;
        void ReadHeading(float stride, float phase)
        {
            // The accent is rebuilt each frame and stays zero when no turn is planned.
            turnAccent = 0;
            if (steering == 0) return;
            // During a strike the turn completes over the first 0.34 of it; otherwise over the
            // first TurnBefore of the stride.
            headingClock = Mathf.Clamp01(phase >= 0 ? phase / 0.34f : stride / TurnBefore);
            routeSpace = Quaternion.Inverse(transform.rotation) * course;
            // share is steering divided by 90 and clamped to ±1, so a 45 degree turn gives 0.5;
            // the accent bell peaks at 31.5% of the turn.
            float share = Mathf.Clamp(steering * 0.011111f, -1, 1);
            turnAccent = share * Bell(0, 0.315f, 1, headingClock);
        }
        /// <summary>
        /// Carries one foot target around the turn and returns the yaw the sole should take. Each
        /// foot swings its rest point from the old heading to the new one inside its own window,
        /// while any offset the gait already added is turned by the final heading; a lift arc
        /// scaled by CornerLoad raises and splays the foot mid-turn, and lift is raised so the
        /// caller tilts the ankle to match. Nothing happens with no turn planned or after it
        /// finishes.
        /// </summary>
        Quaternion Replant(ref Vector3 pin, Vector3 rest, int foot, bool mount, ref float lift)
        {
            if (steering == 0 || headingClock >= 1) return Quaternion.identity;
            // Turns sharper than 116 degrees are split into two spans so each foot steps twice:
            // steering 140 at headingClock 0.75 gives route 1.5, whole 1 and local 0.5, the middle
            // of the second step.
            bool platoon = Mathf.Abs(steering) > 116;
            float load = CornerLoad;
            int span = platoon ? 2 : 1;
            float route = headingClock * span, whole = Mathf.Floor(route), local = route - whole;
            // A foot moves in the first window when its rear flag agrees with the turn direction;
            // the mount's feet 2 and 3 invert that, since ^ binds looser than ==. Without a
            // strike, non-mount figures always lead with foot 1.
            bool rear = (foot % 2 == 1), planted = (steering > 0) == rear ^ (mount && foot >= 2);
            if (!mount && StrikePhase < 0) planted = rear;
            // The first foot steps between 0 and 0.546 of the span and the second between 0.454
            // and 1, so the two overlap slightly; a walking turn without a strike delays the
            // second foot to 0.542.
            float begin = planted ? 0 : 0.454f, finish = planted ? 0.546f : 1;
            if (!mount && StrikePhase < 0 && !planted && !platoon) begin = 0.542f;
            if (mount)
            {
                // Mount windows are narrowed by 0.039: feet 0 and 1 finish earlier, feet 2 and 3
                // start later.
                float skew = foot >= 2 ? 0.039f : 0;
                begin += skew; finish -= 0.039f - skew;
            }
            // swept is the share of the whole turn this foot has completed; at 0 route1 is
            // routeSpace turned back by steering degrees, at 1 it equals routeSpace.
            float progress = Mathf.InverseLerp(begin, finish, local), swept = (whole + Mathf.SmoothStep(0, 1, progress)) / span;
            var route1 = routeSpace * Quaternion.AngleAxis(steering * (swept - 1), Vector3.up);
            // Lift arc sin²(π·progress) scaled by CornerLoad, peaking mid-step.
            float callipers = Mathf.Sin(progress * Mathf.PI);
            callipers *= callipers * load;
            // Peak lift height: 0.018 for a mount walking, 0.027 for a mount striking, 0.034 for
            // others, reduced to 0.009 for the delayed second foot of a walking turn.
            float vertical = mount ? StrikePhase < 0 ? 0.018f : 0.027f : 0.034f;
            if (StrikePhase < 0 && !mount && !planted) vertical = 0.009f;
            var held = pin - rest;
            pin = route1 * rest + routeSpace * held;
            var outward = route1 * Vector3.right * (rear ? 1 : -1);
            // The arc is damped by up to 72% when the gait already lifts the foot, so the two do
            // not stack fully.
            pin += (outward * 0.014f + Vector3.up * vertical) * (callipers * (1 - 0.72f * Mathf.Clamp01(lift)));
            lift = Mathf.Max(lift, 0.71f * callipers);
            return route1;
        }
        /// <summary>
        /// Front-line melee heroes: four named variants get their own arm handling and the rest
        /// share the last branch; strike windows match BastionPose closely.
        /// </summary>
        void FrontPose(float t, float step, float swing, float recoil, float arrival, float fall)
        {
            bool kael = unitName == "Kaelen the Conqueror", haar = unitName == "Primal Warrior", valen = unitName == "Valen the Bezerker", wall = unitName == "Shieldbearer";
            float phase = StrikePhase, loss = fall * fall;
            float vigil = phase < 0 ? Mathf.Clamp01(-2 * swing) : Ramp(0, 0.32f, phase) * (1 - Ramp(0.34f, 0.54f, phase)),
                raise = phase < 0 ? Mathf.Clamp01(swing) : Ramp(0.32f, 0.55f, phase) * (1 - Ramp(0.59f, 0.97f, phase));
            float impact = phase < 0 ? 0 : Ramp(0.54f, 0.68f, phase) * (1 - Ramp(0.68f, 1f, phase));
            // surge follows Signal as sin(π·elapsed/0.68): zero at the signal, peaking 0.34 s
            // later and back to zero at 0.68 s.
            float surge = Mathf.Sin(Mathf.PI * Mathf.Clamp01((Time.time-signalAt)/0.68f));
            float phase01 = 2f * Mathf.PI * Mathf.SmoothStep(0, 1, step), pace = Mathf.Sin(phase01), stir = Mathf.Sin(t * (haar?1.65f:kael?1.9f:2.24f)), breath = Mathf.Sin(t * 1.16f);
            // Upper-body counter-twist between wind-up and raise; the Shieldbearer twists the
            // opposite way and the size varies per hero.
            float twist = (wall ? -1f : 1f) * (valen ? 34f : haar ? 12f : 24f) * (vigil - raise);
            float push = recoil * (1 - 0.65f * raise);
            bones[0].localPosition = pelvis + new Vector3(0.016f * pace + 0.006f * breath + 0.018f * (vigil - raise), (haar?-0.062f:-0.042f) + 0.005f * stir + 0.011f * pace * pace - 0.016f * vigil - 0.018f * raise - 0.021f * push - 0.23f * loss - 0.06f * (1 - arrival), -0.022f * vigil + 0.016f * raise - 0.022f * push);
            Rotate( 0, 3 * raise + 21 * loss, 4 * pace + 0.27f * twist, 14 * loss);
            Rotate( 1, (haar?-6:kael?0:4) + stir - 9 * vigil + (haar?21:10) * raise - 14 * push + 11 * loss, (kael?10:wall?-8:0) - 10 * pace + twist, 4 * vigil - 5 * impact + 7 * push);
            Rotate( 2, (haar?-7:-3) - stir + 5 * vigil - 6 * raise + 7 * push - 10 * surge, (kael?-10:wall?8:0) + 6 * pace - 0.94f * twist, -4 * vigil + 3 * impact);
            // Bones 15 and 16 are optional on these rigs.
            if (bones.Length >= 17) { Rotate(15, 2 * stir + 4 * pace - 4 * push, 3 * raise, 0); Rotate(16, 3 * Mathf.Sin(t * 2f - 0.5f) - 6 * raise, -4 * vigil, 0); }
            // Primal Warrior: both arms reach for targets blended from a low carry through a high
            // guard (vigil) to a forward reach (raise), dropped by impact.
            if (haar) for (int side = 0; side < 2; side++)
            {
                float sign = side * 2 - 1; var rest = new Vector3(sign * 0.11f, -0.44f + 0.018f * stir, 0.19f + sign * 0.1f * pace);
                rest = Vector3.Lerp(rest, new Vector3(sign * 0.13f, 0.24f, 0.31f), vigil);
                rest = Vector3.Lerp(rest, new Vector3(-sign * 0.11f, -0.13f, 0.54f), raise);
                PoseArm(3 + side * 6, sign, rest + Vector3.down * (0.11f * impact), 1.15f, 14, loss);
            }
            else if (kael)
            {
                // Kaelen branch: arm 3 holds a steady target, while arm 9's target blends toward
                // the strike pose on raise and toward a high target while surge is active.
                PoseArm(3, -1, new Vector3(0.03f, -0.08f + 0.04f * raise + 0.01f * stir, 0.21f - 0.06f * raise - 0.03f * pace), 0.58f, 15, loss);
                var arm = new Vector3(-0.02f, -0.026f + 0.007f * stir, 0.16f + 0.021f * pace) + new Vector3(0.05f, -0.055f, -0.066f) * vigil;
                arm = Vector3.Lerp(arm, new Vector3(-0.079f, 0.018f, 0.28f), raise);
                arm = Vector3.Lerp(arm, new Vector3(0.065f, 0.25f, 0.09f), surge);
                PoseArm(9, 1, arm + Vector3.down * (0.04f * impact), 0.72f, 17, loss);
            }
            else if (wall)
            {
                // Shieldbearer: the shield arm is keyed by rotation and only arm 9 uses IK.
                Rotate(3, -14 - 8 * push + 6 * vigil - 27 * raise, -8, 15);
                Rotate(4, -55 - 6 * push + 16 * raise + stir, 0, 0);
                Rotate(5, 5 + 4 * impact, 4 - 8 * raise, -4);
                PoseArm(9, 1, new Vector3(0.036f, -0.135f + 0.014f * stir, 0.163f + 0.03f * pace - 0.06f * raise), 0.47f, 12, loss);
            }
            else
            {
                // Remaining front-liners: an IK guard on arm 3 and a keyed arm 9, where surge
                // drives a large extra pitch.
                PoseArm(3, -1, new Vector3(-0.024f - 0.048f * vigil, -0.115f + 0.015f * stir + 0.065f * vigil, 0.16f - 0.036f * pace - 0.053f * raise), 0.62f, 12, loss);
                Rotate(9, -18 + 8 * pace - (valen ? 72 : 49) * vigil - 48 * raise - 85 * surge, -7 + 13 * vigil - 14 * raise, -11 - 10 * vigil);
                Rotate(10, -53 - 14 * vigil + 33 * raise + stir + 18 * surge, 0, 0);
                Rotate(11, 4 + 37 * raise + 14 * impact + 42 * loss, -4, -4);
            }
            // Per-hero foot height and stance width.
            float ground = haar ? 0.086f : valen ? 0.083f : wall ? 0.085f : kael ? 0.0755f : 0.079f,
                lateral = haar ? 0.200f : valen ? 0.165f : 0.134f;
            for (int leg = 0; leg < 2; leg++)
            {
                int thigh = 6 + 6 * leg; float side = leg == 0 ? 1 : -1, swing1 = Mathf.Max(0, -side * pace);
                // Forward foot offset: the stride term, shifted forward on wind-up and back on
                // raise, more for the leg with side -1.
                float port = side * (0.065f - 0.098f * (1f - Mathf.Cos(phase01))) + 0.046f * vigil - (side < 0 ? 0.120f : 0.024f) * raise;
                Rotate(thigh, -24f * loss, 0, 0); Rotate(thigh + 1, 52f * loss, 0, 0); Rotate(thigh + 2, -22f * loss, 0, 0);
                SolveBoot(thigh, side, transform.TransformPoint(new Vector3(-side * lateral, ground + 0.062f * swing1, port)), swing1, loss);
            }
        }
        /// <summary>
        /// Hovering winged pose: the root floats 0.105 above rest and bobs with the step; flutter
        /// advances at 13 times t for the Healer and 3.3 times for others, and both arm targets are
        /// scaled by flap.
        /// </summary>
        void WingPose(float t, float step, float swing, float recoil, float arrival, float fall)
        {
            bool healer = unitName == "Healer"; float phase = StrikePhase, loss = fall * fall;
            float pulse = Mathf.Pow(Mathf.Sin(Mathf.PI * step), 2), vigil = phase < 0 ? Mathf.Clamp01(-2 * swing) : Ramp(0, 0.17f, phase) * (1 - Ramp(0.18f, 0.33f, phase));
            float raise = phase < 0 ? Mathf.Clamp01(swing) : Ramp(0.17f, 0.34f, phase) * (1 - Ramp(0.46f, 0.97f, phase));
            float flutter = t * (healer ? 13f : 3.3f), stir = Mathf.Sin(t * 2.25f), beat = Mathf.Sin(flutter - 0.65f);
            float flap = healer ? 0.77f : 1.08f;
            bones[0].localPosition = pelvis + new Vector3(0.009f * stir, 0.105f + 0.018f * stir + 0.012f * beat + 0.030f * pulse + 0.033f * vigil - 0.015f * recoil - 0.055f * (1 - arrival) - 0.09f * loss, 0);
            Rotate(0, 12 * pulse + 5 * raise + 18 * loss, 4 * stir, 2 * beat); Rotate(1, 2 * stir - 8 * vigil + 6 * raise - 13 * recoil, -10 + 22 * raise - 9 * vigil, 5 * recoil); Rotate(2, -4 - 8 * pulse - 3 * raise + 5 * recoil, 9 - 21 * raise + 7 * vigil, -2 * beat);
            PoseArm(3, -1, flap * Vector3.Lerp(new Vector3(-0.065f, -0.126f + 0.01f * stir + 0.11f * vigil, 0.104f), new Vector3(0.01f, healer ? 0.015f : 0.075f, 0.225f), raise), 0.7f, 22, loss);
            PoseArm(9, 1, flap * new Vector3(0.097f, -0.104f + 0.013f * beat + 0.041f * vigil, 0.11f - 0.030f * pulse), 0.56f, 10, loss);
            // Loops over the two leg chains at 6 and 12; the wings swing by sweep, on bones 15 and
            // 16 for the Healer and on riderBones 1 and 2 otherwise.
            for (int ear = 0; ear < 2; ear++)
            {
                int lid = 6 + ear * 6; float side = ear * 2 - 1;
                Rotate(lid, -12f + side * 10 + 16 * pulse + 4 * stir - 15 * loss, 0, side * 5);
                Rotate(lid + 1, 22 - side * 9 + 18 * pulse + 4 * beat + 19 * loss, 0, 0); Rotate(lid + 2, 12 - 6 * pulse + 3 * stir, 0, 0);
                float sweep = (healer ? 23 : 16) * Mathf.Sin(flutter) + 13 * pulse + 18 * vigil - 9 * raise + 21 * recoil + 25 * loss;
                if (healer) Rotate(15 + ear, 0, side * sweep, 0); else riderBones[ear + 1].localRotation = Quaternion.Euler(0, side * sweep, 0);
            }
            // Staff follows the right grip: rotate first, then translate so the shaft point meets
            // the grip centre.
            if (carriedStaff && rightGrip)
            {
                carriedStaff.rotation = transform.rotation * Quaternion.Euler(5 + 12 * pulse - 7 * vigil + 8 * raise, 0, -6 + stir);
                carriedStaff.position += rightGrip.GripCenter - carriedStaff.TransformPoint(staffShaftCenter);
            }
        }
        /// <summary>
        /// Builds the spell effect for the Ember role, or for the Frost role holding a staff: a
        /// node made by Forge.Node for the Miniature ancestor, given the shared material and a
        /// per-edition mesh. It exits quietly with no Miniature or with a missing or unsupported
        /// shader; shadows, probes and motion vectors are off, and its data comes from the block
        /// set in ProjectFocus.
        /// </summary>
        void MakeFocus()
        {
            if (role != Craft.Ember && (role != Craft.Frost || !carriedStaff)) return;
            focusOwner = GetComponentInParent<Miniature>();
            if (!focusOwner) return;
            if (!focusInk)
            { var found = Resources.Load<Shader>("Performances/Handlight"); if (!found || !found.isSupported) return; focusInk = new(found) { name = "Cinders and ice needles" }; }
            int edition = role == Craft.Ember ? 0 : 1;
            // Edition 0 is the fire mesh and 1 the frost mesh; each is built once and shared.
            if (!focals[edition]) focals[edition] = BuildFocus(edition == 1);
            var focusObject = Forge.Node(edition == 1 ? "Sixfold frost" : "Palms of fire", focusOwner.transform).gameObject;
            focusObject.layer = focusOwner.gameObject.layer;
            focusObject.AddComponent<MeshFilter>().sharedMesh = focals[edition];
            focusFx = focusObject.AddComponent<MeshRenderer>();
            focusFx.sharedMaterial = focusInk; focusFx.shadowCastingMode = ShadowCastingMode.Off;
            focusFx.receiveShadows = false; focusFx.lightProbeUsage = LightProbeUsage.Off;
            focusFx.reflectionProbeUsage = ReflectionProbeUsage.Off;
            focusFx.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            focusState = new();
        }
        internal static bool IsSpellSurface(Material material) => focusInk && focusInk == material;
        static readonly int CentreA=Shader.PropertyToID("_CastAnchor"), CentreB=Shader.PropertyToID("_Counterweight"), Tilt=Shader.PropertyToID("_Direction"), ChargeInk=Shader.PropertyToID("_Fervour");
        static readonly Mesh[] focals=new Mesh[2];
        /// <summary>
        /// Shows the effect only while upgraded, visible, with accents and a positive LeafRate
        /// enabled and the body renderer drawing; then writes two anchor points carrying the
        /// figure's scale in w, an orientation matrix and a charge vector.
        /// </summary>
        void ProjectFocus()
        {
            if (!focusFx) return;
            bool show = Enhanced && focusOwner && focusOwner.SurfaceOpacity > 0.001f
                && CourtSettings.KeepAccents > 0 && CourtSettings.LeafRate > 0
                && body.skin.enabled && !body.skin.forceRenderingOff;
            focusFx.enabled = show;
            if (!show) return;
            float scale = Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.y));
            // windDown stays 1 until StormFall reaches 0.05 and falls to 0 by 0.68.
            float ember = energyState.x, windDown = 1 - Ramp(0.05f, 0.68f, focusOwner.StormFall);
            bool frost = role==Craft.Frost;
            // The fire anchor rises less as charge grows: 0.039 at zero charge, 0.039*0.24 ≈
            // 0.0094 at full charge.
            float handDown = (1 - 0.76f * ember) * 0.039f;
            var offset1 = Palm(5) + transform.forward * (scale * (frost ? 0.044f : 0.012f + ember * 0.023f)) + Vector3.up * ((frost?0.009f:handDown) * scale);
            // The second anchor is the right palm for fire, or a point 0.416 up the staff for
            // frost.
            var offset2 = frost ? carriedStaff.TransformPoint(0, 0.416f, 0) : Palm(11) + (transform.forward * 0.012f + Vector3.up * 0.039f) * scale;
            focusState.SetVector(CentreA, new Vector4(offset1.x, offset1.y, offset1.z, scale));
            focusState.SetVector(CentreB, new Vector4(offset2.x, offset2.y, offset2.z, scale));
            focusState.SetMatrix(Tilt, Matrix4x4.Rotate(frost ? carriedStaff.rotation : transform.rotation));
            // x is ember charge, y opacity faded by windDown, z LeafRate and w a per-unit value
            // from the unit Id.
            focusState.SetVector(ChargeInk, new(ember, focusOwner.SurfaceOpacity * windDown, CourtSettings.LeafRate, focusOwner.Unit.Id * 0.677f));
            focusFx.SetPropertyBlock(focusState);
        }
        /// <summary>
        /// ReleaseDress calls this when the last dressed instance goes, destroying the shared
        /// effect material and both meshes.
        /// </summary>
        static void ReleaseLight()
        {
            if (focusInk) Destroy(focusInk);
            for (int i = 0; i < 2; i++) if (focals[i]) Destroy(focals[i]);
        }
        /// <summary>
        /// Builds the effect mesh for both hands from lathe shapes. Every vertex stores (mode,
        /// hand, seed, ring height) in UV0 so the shader can tell pieces apart. Fire gets a core,
        /// seven tongues and nine mode-2 pieces per hand; frost gets a core, six shards 60 degrees
        /// apart and nine mode-4 pieces.
        /// </summary>
        static Mesh BuildFocus(bool winter)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var code = new List<Vector4>(); var q = new List<int>();
            // Adds rings+1 rings of slices vertices around the y axis; radius s and height per
            // ring depend on mode, and modes 2 and 4 keep the default sine profile. Shape(0, ..,
            // 12, 7) adds 96 vertices and 168 triangles.
            void Shape(int mode, int hand, float seed, int slices, int rings)
            {
                for (int ring = 0; ring <= rings; ring++)
                {
                    float y = (float)ring / rings, s = Mathf.Sin(y * Mathf.PI), height = y - 0.5f;
                    if (mode == 0) { height = 0.5f * Mathf.Sin(Mathf.PI * height); s = Mathf.Cos(Mathf.PI * (y - 0.5f)); }
                    if (mode == 1) { s = Mathf.Pow(1 - y, 0.9f) * (0.83f + 0.48f * Mathf.Sin(Mathf.PI * y * 1.99f)); height = y; }
                    // Diamond profile: radius climbs to 1 at y = 0.25 and falls back to 0 at y =
                    // 1.
                    if (mode == 3) s = y <= 0.25f ? 4f * y : (1 - y) * 1.33333f;
                    for (int i = 0; i < slices; i++)
                    {
                        float a = 2 * Mathf.PI * i / slices; var r = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                        // Radius is floored at 0.001 so collapsed rings keep distinct points; mode
                        // 0 uses a rounded normal and the others a flat radial one.
                        v.Add(r * Mathf.Max(0.001f, s) + Vector3.up * height); n.Add(mode == 0 ? (r * s + Vector3.up * (2 * height)).normalized : r); code.Add(new(mode, hand, seed, y));
                    }
                    if (ring==0) continue;
                    // low is the first vertex of the previous ring; each slice adds two triangles
                    // between it and the ring just added, wrapping at the seam.
                    int low = v.Count - 2 * slices;
                    for (int k = 0; k < slices; k++)
                    {
                        int a0 = low + k, a1 = low + (k + 1) % slices;
                        q.Add(a0); q.Add(a0 + slices); q.Add(a1); q.Add(a1); q.Add(a0 + slices); q.Add(a1 + slices);
                    }
                }
            }
            for (int sign = 0; sign < 2; sign++)
            {
                Shape(0, sign, winter?1:0, 12, 7);
                if (winter) for (int i = 0; i < 6; i++) Shape(3, sign, i * 2 * Mathf.PI / 6f, 5, 4);
                else for (int i = 0; i < 7; i++) Shape(1, sign, i * 2.4f, 6, 14);
                // Seeds step by 0.61803 and wrap into 0..1, offset by 0.22 for the second hand, so
                // the nine pieces do not line up.
                for (int i = 0; i < 9; i++) Shape(winter ? 4 : 2, sign, Mathf.Repeat(i * .61803f + sign * .22f, 1), 4, 2);
            }
            var m = new Mesh { name = winter ? "Shard rosette" : "Flame tongues" }; m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, code); m.SetTriangles(q, 0);
            // Bounds are set by hand rather than from the vertices, then UploadMeshData(true)
            // frees the CPU copy, leaving the mesh unreadable from scripts.
            m.bounds = new(Vector3.up*.67f,new(2.35f,2.54f,2.35f)); m.UploadMeshData(true); return m;
        }
        /// <summary>
        /// Musketeer body: advance and drill are two windows inside each step, peaking at 0.32 and
        /// 0.8, that crouch the root by up to 0.075 and swing the torso; aim is 1 minus the hold
        /// weight.
        /// </summary>
        void MusketeerBody(float t, float step, float action, float hurt, float down, float load, float kick)
        {
            float phase = Mathf.SmoothStep(0, 1, step), extend = phase * Mathf.PI * 2, pace = Mathf.Sin(extend), arc = Mathf.Sin(phase * Mathf.PI);
            float rest = Mathf.Sin(t * 1.83f), cadence = Mathf.Sin(t * 0.94f + .6f), aim = 1 - action;
            float advance = Ramp(.06f, .32f, phase) * (1 - Ramp(.32f, .51f, phase)), drill = Ramp(.55f, .8f, phase) * (1 - Ramp(.8f, 1, phase)), stand = advance+drill;
            bones[0].localPosition = pelvis + new Vector3(0.01f*cadence*aim + 0.018f*pace, -0.038f - 0.015f*action + .004f*rest - .075f*stand + .009f*arc - .021f*hurt - .24f*down, -.012f*aim - .022f*hurt + .021f*drill);
            Rotate(0, 3+action+16*down, -12+4*action-9*advance+32*drill, 2*cadence*aim+13*down); Rotate(1, 3+.8f*rest*aim-8*hurt+12*down, 23+7*action+8*advance-29*drill+6*hurt, 2*pace+6*hurt); Rotate(2, -4-.7f*rest*aim+7*hurt+9*load, -16+aim*(4*pace+4*Mathf.Sin(t*.8f)), -4*action-3*hurt);
            SpecialistSteps(phase,down,.133f,.0785f); Rotate(15,2*rest-7*arc+4*hurt,3*pace,2*cadence); Rotate(16,3*Mathf.Sin(t*1.83f-.55f)-11*arc-5*kick,6*arc*Mathf.Sin(extend-.48f),3*cadence);
        }
        /// <summary>
        /// Reads triples (time, value, tangent) into keyframes with equal in and out tangents;
        /// leftover numbers are dropped, so kingReach's 24 numbers become 8 keys.
        /// </summary>
        static AnimationCurve Track(params float[] sequence)
        { var points = new Keyframe[sequence.Length / 3]; for (int i = 0; i < points.Length; i++) points[i] = new(sequence[3 * i], sequence[3 * i + 1], sequence[3 * i + 2], sequence[3 * i + 2]); return new(points); }
        /// <summary>
        /// Lid closure for the current frame, written by LivePose.
        /// </summary>
        internal float LidClose => faceState.x;
        /// <summary>
        /// Palm contact in world space. With the upgraded rig the Frame anchor is used for hand 5
        /// always and for hand 11 only for Ember and King; otherwise a per-role offset in the hand
        /// bone's space is used, mirrored in x between the hands.
        /// </summary>
        internal Vector3 Palm(int i)
        { if (Enhanced && (i==5 || role==Craft.Ember || role==Craft.King)) return body.Anchor(i==5?0:1); var bone = bones[i]; float side = i == 5 ? -1 : 1; return bone.TransformPoint(role switch
        {
            Craft.Sage => new Vector3(side * 0.032f, -0.047f, 0.007f),
            Craft.Ember => new Vector3(side * 0.035f, -0.039f, 0.004f),
            Craft.Frost => new Vector3(side * 0.018f, -0.034f, -0.013f),
            _ => new Vector3(side * 0.005f, -0.056f, 0.033f) }); }
        /// <summary>
        /// Where spells start: a point on bone 3 for the Warden, the right palm for the King, the
        /// left palm otherwise.
        /// </summary>
        internal Vector3 FocusPoint => role==Craft.Warden ? bones[3].TransformPoint(0,-0.051f,.207f) : role==Craft.King ? Palm(11) : Palm(5);
        /// <summary>
        /// Forward root travel at contact: 0.185 for the Warden, 0.382 for others, plus extraReach.
        /// </summary>
        internal float AdvanceAtContact => (role == Craft.Warden ? 0.185f : 0.382f) + extraReach;
        /// <summary>
        /// Sets extraReach from the gap to the defender: span minus 1, minus an allowance for a
        /// guarded defender (0.16 for a Warden attacker, 0.234 otherwise), clamped to
        /// -0.24..0.4143. Span 1.3 against a guarded defender gives 0.066, so a non-Warden advances
        /// 0.448.
        /// </summary>
        internal float MeasureContact(float span, Miniature defender)
        {
            bool guarded = defender.UsesStormhorn || defender.UsesTimber || (defender.Performer && defender.Performer.role == Craft.Warden);
            extraReach = Mathf.Clamp(span - 1 - (guarded ? role == Craft.Warden ? 0.16f : 0.234f : 0f), -0.24f, 0.4143f);
            return AdvanceAtContact;
        }
        /// <summary>
        /// Root forward offset through a strike: eases back to -0.095 by 0.34, accelerates
        /// quadratically to AdvanceAtContact by 0.55, then eases home by 1; zero with no strike. At
        /// 0.445 with contact 0.382: (0.105/0.21)² = 0.25, so -0.095 + 0.477*0.25 ≈ 0.024.
        /// </summary>
        float RootAt(float p)
        { if (p<0) return 0; if (p<0.34f) return -0.095f*Ramp(0,0.34f,p); if (p<0.55f) return Mathf.Lerp(-0.095f,AdvanceAtContact,Mathf.Pow((p-0.34f)/0.21f,2)); return AdvanceAtContact*(1-Ramp(0.55f,1,p)); }
        /// <summary>
        /// Hit point in world space, pushed a little along the attack line.
        /// </summary>
        internal Vector3 MomentOfContact(Vector3 line)
        {
            if (role == Craft.Warden) return bones[3].TransformPoint(0, -0.15f, 0.335f) + line * 0.096f;
            return Palm(11) + line * 0.034f;
        }
        /// <summary>
        /// World position of a foot bone: 14 or 8 on humanoid rigs, 11 or 14 on the Warden mount.
        /// </summary>
        internal Vector3 Sole(bool primary) => role != Craft.Warden ? bones[primary ? 14 : 8].position : bones[primary ? 11 : 14].position;
        /// <summary>
        /// Stores the hit direction in local space with vertical removed; a near-zero direction
        /// falls back to straight back so reactions always have a heading.
        /// </summary>
        internal void Struck(Vector3 direction)
        {
            direction.y = 0;
            blow = direction.sqrMagnitude < 0.0001f ? Vector3.back : transform.InverseTransformDirection(direction.normalized);
        }
        /// <summary>
        /// Per-role arrival value that, plus 0.12, is where the landing bell peaks in LivePose and
        /// Marshal.
        /// </summary>
        internal float Touchdown => role switch { Craft.King => 0.317f, Craft.Warden => 0.255f, Craft.Sage => 0.48f, Craft.Ember => 0.37f, _ => 0.435f };
        internal float DropHeight => role switch { Craft.King => 0.185f, Craft.Warden => 0.082f, Craft.Sage => 0.264f, Craft.Ember => 0.209f, _ => 0.226f };
        /// <summary>
        /// Upgraded-rig pose for every featured role. It first turns the inputs into shared
        /// weights: strikeArm for the wind-up, morning for the role's strike curve or positive
        /// swing, hook and bell for the follow-through, loss for the fall and air for the arrival.
        /// It then stores face and energy state, hands the Warden to Marshal, and otherwise poses
        /// root, spine, collars, legs with turn replanting, arms, fingers, cloth markers and arm
        /// twist, in that order.
        /// </summary>
        void LivePose(float t, float step, float swing, float recoil, float arrival, float fall)
        {
            // ReadHeading must run before anything reads turnAccent, headingClock or routeSpace.
            float phase = StrikePhase; ReadHeading(step,phase); bool kael = role == Craft.King, chair = role == Craft.Warden;
            bool timing = phase >= 0;
            // King and Warden wind up over a longer window (peak 0.315) than the casters (peak
            // 0.178); with no strike, negative swing gives the wind-up, swing -0.25 yielding 0.5.
            float strikeArm = timing ? kael||chair ? Bell(0,0.315f,0.536f,phase) : Bell(0,0.178f,0.335f,phase) : Mathf.Clamp01(-swing*2);
            // Each role curve starts and ends at zero and reaches 1 at its peak; the clamp removes
            // its dips below zero.
            float morning=Mathf.Clamp01(timing?(kael ? kingReach : chair ? bodyDrive : role == Craft.Sage ? astral : role == Craft.Ember ? ember : chill).Evaluate(phase):swing);
            // finish marks where the strike peaks, after which hook and bell play the recovery.
            float finish = kael||chair ? 0.55f : 0.34f;
            float hook = Bell(finish-0.033f,finish+0.123f,0.965f,phase), bell=Bell(0.64f,0.822f,1,phase);
            float loss=Ramp(0.025f,0.97f,fall),air=1-Mathf.Clamp01(arrival);
            float sash=Mathf.Sin(1.136f*t+0.33f)*0.63f+Mathf.Sin(0.571f*t)*0.37f, stir=Mathf.Sin(t*(chair?1.23f:kael?2.12f:role==Craft.Sage?1.382f:role==Craft.Ember?2.38f:1.66f));
            // Idle sway weight: cut by any strike and zero in the middle of a step, full only near
            // step 0 or 1.
            float vigil=(1-Mathf.Max(strikeArm,morning))*(1-Ramp(0,.12f,step)*(1-Ramp(.88f,1,step)));
            float gesture=Mathf.Clamp01(recoil), disturbance=Mathf.Max(gesture*.89f,loss);
            float landing=Bell(0,Touchdown+.12f,1,arrival), stumble=Bell(.074f,.264f,.68f,fall), shove=blow.z*gesture, sideways=blow.x*gesture;
            // Offset per role so featured figures do not blink in unison.
            float age=t+(int)role*.537f;
            // x and y are the two lid closures, forced shut by recoil or a fall; z and w feed the
            // expression.
            faceState=new(Mathf.Max(disturbance,BlinkAt(age,.009f)),Mathf.Max(disturbance,BlinkAt(age,0)),.113f*sash*vigil,-.118f*morning+.052f*stir);
            // x is a charge bell over the strike, y recoil, z the idle stir and w the airborne
            // weight.
            energyState=new(Bell(.017f,finish-.022f,finish+.318f,phase),gesture,stir,air);
            if (chair) { Marshal(t,step,swing,recoil,arrival,fall,stir,sash,strikeArm,morning,hook,bell,loss); return; }
            bool emberCore=role==Craft.Ember, chillCore=role==Craft.Frost, sageCore=role==Craft.Sage;
            // footDown is zero at the step ends and one between them; offsetCadence is the gait
            // sine delayed by 0.115 and faded by footDown.
            float cadence=Mathf.SmoothStep(0,1,step), footDown=Ramp(0,.138f,step)*(1-Ramp(.869f,1,step)), gait=Mathf.Sin(2*Mathf.PI*cadence), offsetCadence=Mathf.Sin(2*Mathf.PI*(cadence-.115f))*footDown;
            // Three beats per step: up near 0.175, down near 0.563 and a smaller rise near 0.884.
            float arcStrike=Bell(0,.175f,.421f,cadence)-Bell(.32f,.563f,.865f,cadence)+.49f*Bell(.724f,.884f,1,cadence);
            float weightShift=(kael?.024f:.018f)*arcStrike;
            float motionWeight=kael?1.2f:emberCore?1.03f:chillCore?.79f:.53f;
            float drivingWeight=kael?bodyDrive.Evaluate(Mathf.Max(0,phase)):morning;
            float wakeStrike=kael?15f:chillCore?-13:-9;
            float cornerStep=13*turnAccent+gesture*(kael?7:emberCore?-11:chillCore?9:-4)+sideways*(kael?-9:-15);
            float cornerLean=kael?24*strikeArm-45*drivingWeight+7*bell:(-23*strikeArm+33*morning-8*bell)*motionWeight;
            float dashSquare=kael?.045f:chillCore?.023f:emberCore?.028f:.02f;
            float footCross=(kael?.0058f:.0048f)*stir;
            float tetherStrike=Bell(.1f,.256f,.437f,cadence)+Bell(.58f,.751f,.919f,cadence);
            float tetherLift=footDown*((kael?.029f:.033f)+.025f*tetherStrike-.009f*gait*gait);
            tetherLift+=(kael?.018f:.036f)*Bell(.581f,.759f,.943f,cadence)+(kael?.004f:.02f)*Bell(.142f,.269f,.411f,cadence);
            float toeDrop=(kael?-.048f:-.026f)*strikeArm+(kael?.051f:.027f)*morning;
            // Root offset: x takes weight shift and reactions; y drops for foot plants, wind-up,
            // recoil, turns, the King's long-reach strides, landing and falling; z moves for the
            // toe drop, shove, fall and landing.
            var rootTravel=new Vector3(.005f*sash+weightShift+.017f*turnAccent+(kael?.026f:-.024f)*(strikeArm-morning)+(kael?.051f:chillCore?-.021f:emberCore?.033f:.019f)*loss+.022f*sideways,
                                       footCross-dashSquare-tetherLift-.029f*strikeArm-.016f*morning*motionWeight-.023f*gesture-.023f*Mathf.Abs(turnAccent)-CornerLoad*(steering>0?.036f:.013f)*Bell(.18f,.299f,.399f,step)-(kael&&extraReach>0?.044f*(Bell(.376f,.488f,.565f,phase)+Bell(.623f,.76f,.922f,phase)):0)-(kael?.062f:emberCore?.047f:.031f)*landing-(kael?.195f:.16f)*loss,
                                       toeDrop+.031f*shove-.04f*loss+(kael?.03f:.013f)*landing);
            bones[0].localPosition=pelvis+rootTravel;
            Rotate(0,3*footDown+4*morning+26*loss,6*gait+.255f*cornerLean+.21f*cornerStep,2.5f*arcStrike-3*turnAccent+(chillCore?-11:kael?16:9)*loss-3*sideways);
            Rotate(1,(kael?3:sageCore?2:0)+stir+footDown*4+motionWeight*(6*drivingWeight-6*strikeArm)+(kael?7:chillCore?11:14)*shove+(kael?19:chillCore?6:12)*loss+landing*(kael?10:emberCore?7:4)-7*stumble,wakeStrike*.68f-11*offsetCadence+.48f*cornerLean+.44f*cornerStep,2*sash+(kael?3:-4)*strikeArm+3*gesture-9*sideways-3*hook+(chillCore?-7:kael?7:13)*loss);
            body.sternum.localRotation=Quaternion.Euler(1.34f*stir+motionWeight*(5.3f*morning-4*strikeArm)+4*hook+6*shove+2*landing,wakeStrike*.32f+.265f*cornerLean-4*offsetCadence+.35f*cornerStep+(emberCore?11:chillCore?-8:kael?-3:5)*loss,(kael?1:-1)*(3.5f*strikeArm-3*morning)-2*bell-7*sideways);
            float intake=Bell(.143f,.3f,.605f,phase);
            body.neck.localRotation=Quaternion.Euler(1.2f*stir+2.2f*intake-4*bell+3.5f*gesture,-.28f*cornerLean+3*offsetCadence-.32f*cornerStep+6*turnAccent,-2*sash+3*sideways);
            // stand is a bell over 0.705 s after Signal, peaking at 0.21 s.
            float stand=Bell(0,.21f,.705f,Time.time-signalAt);
            Rotate(2,(sageCore?-3:-4)-2*stir+3*strikeArm-4.2f*morning*motionWeight-3.1f*footDown+9*gesture+(sageCore?17:chillCore?18:kael?7:13)*loss-7*stand+6*landing-4*stumble,-wakeStrike+6.1f*sash*vigil+4.7f*offsetCadence-.62f*cornerLean-.34f*cornerStep+11*turnAccent,-2.2f*strikeArm+4.4f*hook-6*gesture+4*sideways);
            body.leftCollar.localRotation=Quaternion.Euler(-3*stir,-5*strikeArm+(kael?-6:12)*morning,2*strikeArm-(kael?5:11)*morning+4*gesture);
            body.rightCollar.localRotation=Quaternion.Euler(2*stir,5*strikeArm-(kael?15:4)*morning,-5*strikeArm+(kael?9:3)*morning-2*gesture);
            for (int leg=0;leg<2;leg++)
            {
                int thigh=6+leg*6; float side=leg==0?1:-1;
                // Lift per leg: leg 0 swings once from 0.235 to SecondPlant; leg 1 swings from 0
                // to FirstPlant and again from 0.774 to 1, so its swing spans the step boundary.
                float swingHeight=leg==0?SwingHeight(.235f,SecondPlant,cadence):SwingHeight(0,FirstPlant,cadence)+SwingHeight(.774f,1,cadence);
                float seen=kael?.062f:.037f;
                // Foot z relative to the moving root: planted feet slide back as cadence rises and
                // swinging feet jump forward by the Ramp; each ends where it began, e.g. leg 1 at
                // cadence 1 gives -seen + (0.511+seen) + (0.489-seen) - 1 = -seen.
                float swingAdvance=(leg==0?seen+Ramp(.235f,SecondPlant,cadence):-seen+(.511f+seen)*Ramp(0,FirstPlant,cadence)+(.489f-seen)*Ramp(.774f,1,cadence))-cadence;
                // King strike footwork: driveOff moves each foot forward in its window while
                // RootAt is subtracted so planted feet stay put as the root advances; positive
                // extraReach swaps in other windows and adds it to the drive, and negative
                // extraReach scales the drive down.
                if (kael&&timing)
                {
                    float alreadyAtBlow=RootAt(phase);
                    float driveOff=leg==0?.159f*Ramp(.468f,.558f,phase)*(1-Ramp(.827f,.963f,phase)):.536f*Ramp(.301f,.531f,phase)*(1-Ramp(.561f,.898f,phase));
                    float braceHeight=leg==1?.68f*(SwingHeight(.301f,.531f,phase)+SwingHeight(.561f,.898f,phase)):.146f*SwingHeight(.468f,.558f,phase)+.197f*SwingHeight(.827f,.963f,phase);
                    if (extraReach>0)
                    {
                        float nearDrive=leg==0?.454f:.345f, nearPlant=leg==0?.579f:.534f;
                        float nearLift=leg==0?.598f:.711f, nearClose=leg==0?.815f:.953f;
                        driveOff=((leg==0?.159f:.536f)+extraReach)*Ramp(nearDrive,nearPlant,phase)*(1-Ramp(nearLift,nearClose,phase));
                        braceHeight=(leg==0?.15f:.72f)*(SwingHeight(nearDrive,nearPlant,phase)+SwingHeight(nearLift,nearClose,phase));
                    }
                    else if (extraReach<0) driveOff*=leg==1?1+extraReach/.536f:Mathf.Clamp01(1+extraReach/.28f);
                    swingAdvance+=driveOff-alreadyAtBlow;
                    swingHeight+=braceHeight;
                }
                // A fall splits the feet: leg 0 forward, leg 1 back.
                swingAdvance+=loss*(leg==0?.145f:-.171f);
                float plantHeight=kael?.088f:chillCore?.064f:.071f;
                float reachLength=kael?.14f:emberCore?.094f:chillCore?.075f:.081f;
                float boardedHeight=kael?.079f:chillCore?.086f:sageCore?.085f:.086f;
                Rotate(thigh,-31*loss,0,0);Rotate(thigh+1,74*loss,0,0);Rotate(thigh+2,-31*loss,0,0);
                var sole=new Vector3(-side*(reachLength-.009f*swingHeight),boardedHeight+plantHeight*swingHeight,swingAdvance);
                // The rest point handed to Replant equals the sole's position at cadence 0;
                // Replant may raise swingHeight, which then also tilts the ankle in SolveBoot.
                var plantedSole=Replant(ref sole,new(-side*reachLength,boardedHeight,side*seen),leg,false,ref swingHeight);
                SolveBoot(thigh,side,transform.TransformPoint(sole),swingHeight,0);
                // During a turn the sole takes the yaw returned by Replant instead of the body
                // rotation SolveBoot gave it.
                if (steering!=0)bones[thigh+2].rotation=transform.rotation*plantedSole*Quaternion.Euler(6*swingHeight,-side*9,0);
                // Toe push-off bell near each foot's lift-off.
                float extend=leg==0?Bell(.11f,.198f,.322f,cadence):Bell(.58f,.69f,.838f,cadence);
                body.RollToe(leg,-14*extend+4*swingHeight);
            }
            // King arms: arm 3 holds a braced target, while arm 9's target moves from a carry
            // through the strike (morning) and follow-through (hook, bell) toward the stand target
            // after Signal; both react to airborne time and recoil.
            if (kael)
            {
                var bracerAdvance=new Vector3(.037f,-.065f+.009f*stir,.200f-.074f*offsetCadence)+new Vector3(.029f,.042f,-.026f)*strikeArm+new Vector3(-.082f,-.084f,-.095f)*morning+new Vector3(.016f,.054f,-.078f)*gesture+new Vector3(.032f,.066f,-.018f)*air+new Vector3(-.070f,-.051f,-.041f)*stumble;
                var blowCarry=new Vector3(.009f,-.061f+.011f*stir,.206f+.058f*offsetCadence)+new Vector3(.088f,-.071f,-.140f)*strikeArm;
                blowCarry=Vector3.Lerp(blowCarry,new(-.061f,-.025f,.300f),morning);
                blowCarry+=new Vector3(-.054f,-.107f,.015f)*hook+new Vector3(.047f,-.097f,-.006f)*bell;
                blowCarry=Vector3.Lerp(blowCarry,new(.072f,.243f,.125f),stand);
                blowCarry+=new Vector3(-.052f,.067f,-.089f)*air+new Vector3(-.056f,.034f,-.033f)*gesture;
                PoseArm(3,-1,bracerAdvance,.76f,27+16*morning,loss);PoseArm(9,1,blowCarry,.94f-.41f*morning,7+43*morning-18*hook,loss);
                // Hand 1 tightens with the King's curl curve and opens after Signal or a fall.
                float grip=kingCurl.Evaluate(Mathf.Max(0,phase));body.Fingers(0,.66f+.21f*strikeArm-.46f*loss,.09f,0);body.Fingers(1,.79f+.21f*grip-.56f*loss-.54f*stand,.05f,0);
                Rotate(15,-4+2*stir+8*strikeArm-13*morning-14*footDown+4*gesture+20*loss-19*air-13*landing,-.36f*cornerLean+6*gait-14*turnAccent,2*sash);
                Rotate(16,3*Mathf.Sin(2.02f*t-.5f)-5*hook-9*footDown-3*stand,-6*strikeArm+9*hook,-4*sash);
                // Mantle and tasset markers swing with gait, hook and landing, mirrored by
                // sideSign.
                for(int mantle=0;mantle<2;mantle++){float sideSign=mantle==0?-1:1;
                    body.Set(mantle==0?"Mantle.L":"Mantle.R",5*Mathf.Sin(1.85f*t+sideSign)-10*footDown-12*hook-12*landing,sideSign*(6+3*sash),4*offsetCadence);
                    body.Set(mantle==0?"Tassets.L":"Tassets.R",sideSign*12*gait-6*morning+11*loss,sideSign*3*strikeArm,sideSign*2*arcStrike);}
            }
            else
            {
                // Caster arms: ladleCarry is arm 3's target and ladleSide arm 9's, each blended by
                // wind-up, strike and follow-through toward role-specific poses.
                Vector3 ladleCarry, ladleSide;
                if (emberCore)
                {
                    ladleCarry=new Vector3(-.059f,-.100f,.151f+.063f*offsetCadence);ladleSide=new Vector3(.053f,-.125f,.142f-.061f*offsetCadence);
                    ladleCarry=Vector3.Lerp(ladleCarry,new(.077f,.042f,.128f),strikeArm);
                    ladleSide=Vector3.Lerp(ladleSide,new(-.051f,-.085f,.159f),strikeArm);
                    ladleCarry=Vector3.Lerp(ladleCarry,new(.029f,.012f,.246f),morning);
                    ladleSide=Vector3.Lerp(ladleSide,new(.139f,-.041f,.103f),morning);
                    ladleSide+=new Vector3(.040f,-.102f,-.081f)*hook;
                    ladleCarry+=new Vector3(-.057f,-.073f,0)*hook;
                }
                else if (chillCore)
                {
                    ladleCarry=new Vector3(-.05f,-.097f,.14f+.045f*offsetCadence);ladleSide=new Vector3(.081f,-.085f,.123f-.028f*offsetCadence);
                    ladleCarry=Vector3.Lerp(ladleCarry,new(-.141f,.123f,.078f),strikeArm);
                    ladleCarry=Vector3.Lerp(ladleCarry,new(.057f,.024f,.224f),morning);
                    ladleCarry+=new Vector3(.054f,.049f,-.027f)*hook;
                    ladleSide+=new Vector3(-.026f,.103f,.023f)*strikeArm+new Vector3(.036f,-.029f,-.044f)*morning;
                }
                else
                {
                    ladleCarry=new Vector3(-.083f,-.094f,.138f+.042f*offsetCadence);ladleSide=new Vector3(.084f,-.104f,.131f-.022f*offsetCadence);
                    ladleCarry=Vector3.Lerp(ladleCarry,new(.065f,-.076f,.111f),strikeArm);
                    ladleCarry=Vector3.Lerp(ladleCarry,new(-.019f,.089f,.235f),morning);
                    ladleCarry+=new Vector3(-.077f,.032f,0)*hook;
                    ladleSide+=new Vector3(.028f,.126f,.027f)*strikeArm+new Vector3(.069f,.036f,-.022f)*morning;
                }
                ladleCarry+=new Vector3(.009f*sash,.008f*stir-.049f*bell,0)+new Vector3(-.012f,.049f,-.055f)*gesture;ladleSide+=new Vector3(.005f*sash,-.009f*stir,0)+new Vector3(.016f,.015f,-.018f)*gesture;
                if(emberCore){ladleCarry+=new Vector3(-.063f,.067f,.026f)*air+new Vector3(-.027f,-.047f,.038f)*stumble;ladleSide+=new Vector3(.063f,.072f,.016f)*air+new Vector3(-.071f,.109f,-.031f)*stumble;}
                else if(chillCore){ladleCarry+=new Vector3(.078f,.059f,-.036f)*air+new Vector3(-.056f,.087f,.016f)*stumble;ladleSide+=new Vector3(.031f,.055f,-.012f)*landing;}
                else{ladleCarry+=new Vector3(-.044f,.108f,.051f)*air+new Vector3(.094f,.020f,-.048f)*stumble;ladleSide+=new Vector3(.029f,.056f,.031f)*(air+stumble);}
                // IK for both arms; flare and roll open the elbows wider during the wind-up.
                PoseArm(3,-1,ladleCarry,.82f+.47f*strikeArm,24+23*strikeArm-33*morning,loss);PoseArm(9,1,ladleSide,.65f+(emberCore?.3f*morning:0),emberCore?20-21*strikeArm:9+4*morning,loss);
                // Directions for OpenPalm in body space: hand 0 faces sourceRemote with fingers
                // toward sourceNear, blended in as morning rises; Ember instead keeps both palms
                // open, hand 0 sliding from its side pair to the remote pair.
                Vector3 sourceRemote=transform.TransformDirection(new(chillCore?-.07f:.07f,emberCore?.065f:.26f,1)),sourceNear=transform.TransformDirection(new(chillCore?.4f:-.28f,1,.21f));
                if(emberCore){Vector3 sourceSide=transform.TransformDirection(new(.21f,1,.12f)),far=transform.TransformDirection(new(-.09f,.18f,1));body.OpenPalm(0,Vector3.Slerp(sourceSide,sourceRemote,morning),Vector3.Slerp(far,sourceNear,morning),(.78f+.155f*morning)*(1-loss));
                    body.OpenPalm(1,transform.TransformDirection(new(-.34f,.91f,.23f)),transform.TransformDirection(new(.24f,.15f,1)),(.76f+.14f*strikeArm)*(1-loss));}
                else body.OpenPalm(0,sourceRemote,sourceNear,.9f*morning*(1-loss));
                body.Fingers(0,.10f+.31f*strikeArm-.134f*morning+.29f*gesture+(emberCore?.14f*(1-morning):0),.18f+.76f*morning,-2.9f*hook);body.Fingers(1,.17f+.36f*strikeArm-.100f*morning+(emberCore?.110f:0),.16f+.56f*morning,1.5f*stir);
                // Staff follows the right grip centre, or the right palm when there is no grip:
                // rotated first, then moved onto its shaft point.
                if(carriedStaff){Vector3 ash=rightGrip?rightGrip.GripCenter:Palm(11);
                 carriedStaff.rotation=transform.rotation*Quaternion.Euler(5+6*offsetCadence-(chillCore?21:12)*strikeArm+(chillCore?23:11)*morning-6*hook+31*loss+(chillCore?-14:10)*air,2*sash+21*morning,-6+stir-10*strikeArm+6*hook);
                 carriedStaff.position += ash-carriedStaff.TransformPoint(staffShaftCenter);}
                // Skirt and train markers ripple with the step and the strike; skirtLift uses
                // nearly the same lag as offsetCadence.
                float skirtLift=Mathf.Sin(2*Mathf.PI*(cadence-.114f))*footDown,skirtTravel=Bell(.289f,.491f,.933f,phase);
                for(int side=0;side<2;side++){float sideSign=side==0?-1:1;body.Set(side==0?"Cuff.L":"Cuff.R",2*sash-8*hook-3*offsetCadence,3*stir,sideSign*(3+11*morning));
                 body.Set(side==0?"Apron.L":"Apron.R",-2.5f-sideSign*12*gait-4*strikeArm-66*loss,sideSign*3*morning,sideSign*(2+3*footDown));
                 body.Set(side==0?"Apron.L hem":"Apron.R hem",-4*skirtTravel-16*loss-sideSign*6.5f*skirtLift+1.6f*stir,3*arcStrike-9*turnAccent,sideSign*2*hook);
                 body.Set(side==0?"Train.L":"Train.R",1.6f+46*loss+16*footDown+sideSign*6*offsetCadence+9*skirtTravel-6*gesture+11*air,sideSign*3*morning,sideSign*2*footDown);
                 body.Set(side==0?"Train.L hem":"Train.R hem",2.6f*Mathf.Sin(2*t+sideSign)+8*footDown+5*hook+27*loss,sideSign*3.5f*skirtTravel,3.1f*sash);}
                body.Set("Nape",2.4f*stir+12*footDown+13*skirtTravel-8*gesture+9*air-8*landing,-.24f*cornerLean-14*turnAccent,2.1f*sash);body.Set("Locks",3.4f*sash+6*hook+4*footDown,-6*bell,2.8f*stir);
                // Beard markers are driven only for the Sage.
                if(sageCore){body.Set("Beard root",-3*morning+3*gesture,.24f*cornerLean,sash);body.Set("Beard",2*stir-6*hook+5*footDown,4*sash,3*arcStrike);body.Set("Beard tip",3*sash-3*skirtTravel+5*bell,3.1f*stir,-4.4f*offsetCadence);}
            }
            // Twist is read from the final arm pose, so it comes last.
            body.ResolveTwist();
        }
        /// <summary>
        /// Warden on the upgraded rig: WardenPose sets the base pose, then these lines multiply
        /// extra rotations onto it with *= so they add to the base, step all four legs with the
        /// strike-aware MountStep, drive trunk, ear and tassel markers, and finally pose the
        /// captain's upper body on its own rig.
        /// </summary>
        void Marshal(float t,float step,float swing,float hurt,float arrival,float fall,float breath,float turn,float load,float drive,float tail,float settle,float down)
        {
            // Runs first; with Enhanced true it skips its own leg stepping, which the loop below
            // does instead.
            WardenPose(t,step,swing,hurt,arrival,fall);
            float cadence=Mathf.SmoothStep(0,1,step),weight=Ramp(0,.15f,cadence)*(1-Ramp(.84f,1,cadence)),ventStep=Mathf.Sin(cadence*4*Mathf.PI);
            float buildUp=Bell(0,Touchdown+.13f,1,arrival),scent=command.Evaluate(Mathf.Max(0,StrikePhase))+.71f*(1-arrival),prey=blow.x*hurt,spray=Charging?1:0;
            float trafficStrike=Bell(.15f,.34f,.54f,cadence)+Bell(.59f,.79f,.97f,cadence);
            // A fall adds back 0.109·fall² of the 0.24·fall² drop WardenPose applied.
            bones[0].localPosition+=new Vector3(0,-.004f*load-.019f*drive-.017f*trafficStrike+.109f*fall*fall-.016f*buildUp-.013f*Mathf.Abs(turnAccent)-CornerLoad*(.024f*Bell(.025f,.155f,.277f,step)+.028f*Bell(.21f,.307f,.42f,step))-(extraReach>0?.045f*(Bell(.395f,.488f,.582f,StrikePhase)+Bell(.648f,.774f,.88f,StrikePhase)):0),.021f*drive-.015f*load);
            bones[1].localRotation*=Quaternion.Euler(2.1f*drive-1.8f*load+1.6f*ventStep*spray,2.2f*turn,1.5f*tail);
            // down is passed as 0, so MountStep's fall collapse is not applied on this rig.
            for(int side=0;side<4;side++)MountStep(side,cadence,0);
            bones[2].localRotation*=Quaternion.Euler(5*drive-6*load-7*tail-10*fall*fall,4*turn-4*tail+8*prey+8*turnAccent,3*ventStep-5*hurt-4*prey);
            bones[3].localRotation*=Quaternion.Euler(7*load-13*drive+5*settle-6*fall*fall+9*buildUp,2.9f*turn+7*tail+7*turnAccent,-2*breath);
            bones[4].localRotation*=Quaternion.Euler(7*ventStep-7*drive,-11*spray,5*turn);bones[20].localRotation*=Quaternion.Euler(-14*load+8*tail-8*spray-18*down,4*turn,3.6f*breath);
            bones[21].localRotation*=Quaternion.Euler(-11*load+10*tail-10*spray-9*down,4.8f*turn,4*ventStep+5*tail);bones[22].localRotation*=Quaternion.Euler(-14*scent-9*tail-6*down,6*breath,-7*settle);
            body.Set("Trunk curl",-9-7*turn-19*scent-13*tail-12*down+17*buildUp,7.7f*turn-7*prey-12*turnAccent,4*ventStep);body.Set("Trunk lip",-7-8*breath-14*tail,-6*turn,6*ventStep);body.Set("Tail brush",-4*breath-11*weight,-3*turn,12*Mathf.Sin(2.7f*t-.6f));
            for(int ear=0;ear<2;ear++)
            {
                float sign=ear==0?-1:1, flutter=Mathf.Sin(t*1.97f+ear*.6f)+.44f*Mathf.Sin(t*4.7f);body.Ear(ear,3*turn,sign*(7*flutter+11*drive-19*tail+8*weight+13*buildUp));
                body.Set(ear==0?"Standard.L":"Standard.R",8*weight+6*tail+4*ventStep,2*sign*turn,sign*3.6f*weight);body.Set(ear==0?"Tassels.L":"Tassels.R",4*breath+11*weight+7*tail,2*turn-13*turnAccent,3*ventStep);
            }
            // Each pad curls during the positive halves of a sine that runs twice per step, phased
            // 2.94 radians apart per pad.
            for(int toe=0;toe<4;toe++)body.RollToe(toe,-9*weight*Mathf.Max(0,Mathf.Sin(cadence*4*Mathf.PI+toe*2.94f)));
            // No rider rig, no rider pose.
            if(captain==null)return;
            captain.sternum.localRotation=Quaternion.Euler(-4*scent+2*breath,-13*scent+5*drive-6*prey,1.9f*turn-9*prey);
            captain.neck.localRotation=Quaternion.Euler(2*drive,9*scent-2*breath+12*turnAccent,3*hurt);
            captain.leftCollar.localRotation=Quaternion.Euler(0,16*scent,-10*scent);captain.rightCollar.localRotation=Quaternion.Euler(-3*breath,6*drive,3*tail);
            riderBones[3].localRotation=Quaternion.Euler(-22+5*turn-58*scent-12*spray,9+7*scent,8+16*scent);riderBones[4].localRotation=Quaternion.Euler(-35+29*scent-8*tail,13,4);riderBones[5].localRotation=Quaternion.Euler(9-13*scent,6,-17*scent);
            riderBones[9].localRotation=Quaternion.Euler(-17-17*load-39*drive-14*spray+3*turn,-7,-9-8*load);captain.Fingers(0,.26f-.23f*scent,.16f+.62f*scent,0);captain.Fingers(1,.56f+.33f*load,.05f,1f);captain.ResolveTwist();
        }
        /// <summary>
        /// Two-bone arm IK. reach is the wrist target relative to the shoulder in body space; the
        /// chain is zeroed first so the start frame is fixed. The reach length is clamped into the
        /// reachable range, the law of cosines places the elbow, and flare tilts the elbow plane
        /// outward by side. With both bones 0.1 long and reach 0.15 the elbow lies 0.075 along the
        /// reach and 0.066 off it. down blends toward a limp pose, fully by 0.72.
        /// </summary>
        void PoseArm(int b,float side,Vector3 reach,float flare,float roll,float down)
        {
            Transform shoulder=bones[b],elbow=bones[b+1],wrist=bones[b+2]; Rotate(b,0,0,0);Rotate(b+1,0,0,0);Rotate(b+2,0,0,0);
            Vector3 upper=elbow.position-shoulder.position,lower=wrist.position-elbow.position,local=transform.TransformVector(reach),normal=local.normalized;
            float room=Mathf.Clamp(local.magnitude,Mathf.Abs(upper.magnitude-lower.magnitude)+.005f,upper.magnitude+lower.magnitude-.003f);
            float height=(upper.sqrMagnitude-lower.sqrMagnitude+room*room)/(2*room);
            Vector3 plane=Vector3.ProjectOnPlane(transform.TransformDirection(new Vector3(side*flare,-1,-.26f)),normal).normalized,elbowAt=normal*height+plane*Mathf.Sqrt(Mathf.Max(0,upper.sqrMagnitude-height*height));
            shoulder.rotation=Quaternion.FromToRotation(upper,elbowAt)*shoulder.rotation;
            elbow.rotation=Quaternion.FromToRotation(wrist.position-elbow.position,normal*room-elbowAt)*elbow.rotation;
            // Roll about the forearm, mirrored by side.
            wrist.rotation=Quaternion.AngleAxis(side*roll,(wrist.position-elbow.position).normalized)*wrist.rotation;
            float loss=Ramp(.02f,.72f,down);shoulder.localRotation=Quaternion.Slerp(shoulder.localRotation,Quaternion.Euler(8,0,side*16),loss);elbow.localRotation=Quaternion.Slerp(elbow.localRotation,Quaternion.Euler(-16,0,0),loss);wrist.localRotation=Quaternion.Slerp(wrist.localRotation,Quaternion.identity,loss);
        }
        /// <summary>
        /// Pit fighter guard and lunge: push is recoil removed entirely at full raise, and the lead
        /// foot adds a lunge step peaking at swing 0.5.
        /// </summary>
        void PitPose(float t, float step, float swing, float recoil, float arrival, float fall)
        {
            float phase = StrikePhase, loss = fall * fall;
            float vigil = phase < 0 ? Mathf.Clamp01(-2 * swing) : Ramp(0, 0.32f, phase) * (1 - Ramp(0.34f, 0.53f, phase));
            float raise = phase < 0 ? Mathf.Clamp01(swing) : Ramp(0.32f, 0.55f, phase) * (1 - Ramp(0.58f, 0.96f, phase));
            float impact = phase < 0 ? 0 : Ramp(0.52f, 0.68f, phase) * (1 - Ramp(0.68f, 1, phase));
            float phase01 = 2 * Mathf.PI * Mathf.SmoothStep(0, 1, step), pace = Mathf.Sin(phase01);
            float rest = Mathf.Sin(t * 2.45f), breath = Mathf.Sin(t * 1.22f + 0.4f);
            float push = recoil * (1 - raise);
            bones[0].localPosition = pelvis + new Vector3(0.012f * breath + 0.017f * pace + 0.022f * vigil - 0.025f * raise, -0.052f + 0.006f * rest + 0.013f * pace * pace - 0.022f * vigil - 0.020f * push - 0.22f * loss - 0.07f * (1 - arrival), -0.022f * vigil + 0.018f * raise - 0.026f * push);
            Rotate(0, 3 + 4 * raise + 24 * loss, 7 + 6 * pace + 6 * vigil - 9 * raise, 18 * loss);
            Rotate(1, 4 + rest - 6 * vigil + 8 * raise - 15 * push, 12 - 11 * pace + 14 * vigil - 39 * raise + 14 * push, 3 * breath + 5 * vigil - 6 * raise + 8 * push);
            Rotate(2, -7 - rest + 8 * push, -16 + 5 * pace - 14 * vigil + 40 * raise - 8 * push, -2 * breath - 4 * vigil + 4 * raise);
            var guard = new Vector3(0.017f + 0.012f * breath, -0.119f + 0.009f * rest + 0.014f * pace, 0.224f - 0.025f * pace);
            guard += new Vector3(0.020f, 0.025f, 0.040f) * vigil + new Vector3(-0.026f, 0.081f, -0.076f) * raise + new Vector3(0.012f, 0.058f, -0.035f) * push;
            var reach = new Vector3(-0.026f + 0.008f * rest, -0.009f + 0.009f * breath - 0.013f * pace, 0.157f + 0.019f * pace);
            reach += new Vector3(0.062f, -0.056f, -0.054f) * vigil + new Vector3(-0.013f, 0.040f, -0.023f) * push;
            reach = Vector3.Lerp(reach, new Vector3(-0.070f, 0.004f, 0.290f), raise) + new Vector3(0.023f, -0.063f, 0.008f) * impact;
            PoseArm(3, -1, guard, 0.46f, 8, loss);
            PoseArm(9, 1, reach, 0.54f + 0.32f * vigil, 14 + 17 * raise, loss);
            for (int leg = 0; leg < 2; leg++)
            {
                int thigh = 6 + leg * 6; float side = leg == 0 ? 1 : -1, step1 = Mathf.Max(0, -side * pace);
                float lunge = Mathf.Clamp01(swing);
                float lateralRear = side * (0.089f - 0.11f * (1f - Mathf.Cos(phase01))) + 0.065f * vigil - (side < 0 ? 0.115f : 0.030f) * lunge;
                if (side > 0) step1 += 0.45f * Mathf.Sin(Mathf.PI * lunge) * (1 - Ramp(0.5f, 0.8f, lunge));
                Rotate(thigh, -22 * loss, 0, 0); Rotate(thigh + 1, 52 * loss, 0, 0); Rotate(thigh + 2, -22 * loss, 0, 0);
                SolveBoot(thigh, side, transform.TransformPoint(new Vector3(-side * 0.155f, 0.0795f + 0.065f * step1, lateralRear)), step1, loss);
            }
        }
        /// <summary>
        /// Clamped smoothstep from a to b: 0 at or before a, 1 at or after b.
        /// </summary>
        static float Ramp(float a, float b, float t) => Mathf.SmoothStep(0, 1, Mathf.InverseLerp(a, b, t));
        /// <summary>
        /// Rises from enter to peak then falls to end: Bell(0, 0.2, 1, 0.2) = 1 and Bell(0, 0.2, 1,
        /// 0.6) = 0.5.
        /// </summary>
        static float Bell(float enter, float peak, float end, float v) => Ramp(enter, peak, v) * (1 - Ramp(peak, end, v));
        /// <summary>
        /// Repeats every 7.09 s: one blink near 0.39 s and a double near 4.12 s and 4.36 s, the
        /// second at 65% closure; delay offsets one eye slightly.
        /// </summary>
        static float BlinkAt(float t, float delay)
        { float c=Mathf.Repeat(t+delay,7.09f);return Bell(.32f,.386f,.522f,c)+Bell(4.04f,4.119f,4.240f,c)+.65f*Bell(4.307f,4.361f,4.490f,c); }
        /// <summary>
        /// 16u²(1-u)² over the window: zero outside it and 1 at its midpoint; u = 0.25 gives
        /// 0.5625.
        /// </summary>
        static float SwingHeight(float start,float end,float v){ float u=Mathf.InverseLerp(start,end,v);return 16*u*u*(1-u)*(1-u); }

        /// <summary>
        /// Walking foot target for SoldierPose: the lead foot adds a lunge step peaking at swing
        /// 0.5 that fades after 0.45, and wind shifts both feet forward.
        /// </summary>
        void PlantBoot(int b, float side, float stride, float swing, float wind, float down)
        {
            float strike = 2 * Mathf.PI * stride, advance = Mathf.Max(0, -side * Mathf.Sin(strike));
            float lateral = side * (0.061f - 0.105f * (1f - Mathf.Cos(strike)));
            float reach = Mathf.Clamp01(swing); lateral += 0.065f * wind - (side < 0 ? 0.145f : 0.035f) * reach;
            if (side > 0) advance += 0.56f * Mathf.Sin(Mathf.PI*reach)*(1-Ramp(.45f,.78f,reach));
            var target = transform.TransformPoint(new Vector3(-side * 0.155f, 0.0824f + 0.062f * advance, lateral));
            SolveBoot(b, side, target, advance, down);
        }
        /// <summary>
        /// Two-bone leg IK. The knee is placed by the law of cosines in the plane toward body
        /// forward, tilted outward by side; the distance is clamped just inside the reachable range
        /// so the square root stays real. The ankle is set flat to the body with 6·lift of pitch.
        /// When down is positive the result blends back toward the local rotations the caller keyed
        /// before solving, fully at down 0.42, so fall poses win over foot planting.
        /// </summary>
        void SolveBoot(int b, float side, Vector3 target, float lift, float down)
        {
            var thigh = bones[b]; var shin = bones[b + 1]; var ankle = bones[b + 2];
            Vector3 ray = (target - thigh.position).normalized;
            float upper = Vector3.Distance(thigh.position, shin.position), lower = Vector3.Distance(shin.position, ankle.position);
            float distance = Mathf.Clamp(Vector3.Distance(thigh.position, target), Mathf.Abs(upper - lower) + 0.0001f, upper + lower - 0.0001f);
            float side1 = (upper * upper - lower * lower + distance * distance) / (2 * distance);
            Vector3 bend = Vector3.ProjectOnPlane(transform.forward - transform.right * (side * 0.24f), ray).normalized;
            Vector3 knee = thigh.position + ray * side1 + bend * Mathf.Sqrt(Mathf.Max(0, upper * upper - side1 * side1));
            var thigh0 = thigh.localRotation; var shin0 = shin.localRotation; var ankle0 = ankle.localRotation;
            thigh.rotation = Quaternion.FromToRotation(shin.position - thigh.position, knee - thigh.position) * thigh.rotation;
            shin.rotation = Quaternion.FromToRotation(ankle.position - shin.position, thigh.position + ray * distance - shin.position) * shin.rotation;
            ankle.rotation = transform.rotation * Quaternion.Euler(6 * lift, -side * 9, 0);
            if (down > 0) { var thigh1 = thigh.localRotation; var shin1 = shin.localRotation; var ankle1 = ankle.localRotation;
                float recovery = Ramp(0, .42f, down); thigh.localRotation = Quaternion.Slerp(thigh1, thigh0, recovery); shin.localRotation = Quaternion.Slerp(shin1, shin0, recovery); ankle.localRotation = Quaternion.Slerp(ankle1, ankle0, recovery); }
        }
        /// <summary>
        /// Sword and shield infantry: hips, knees and ankles are keyed, and those keys become
        /// SolveBoot's fall target once PlantBoot solves the feet; hands 11 and 5 are then set so
        /// the sword and shield reach fixed world rotations.
        /// </summary>
        void SoldierPose(float t, float step, float swing, float recoil, float arrival, float fall)
        {
            float phase = StrikePhase, loss = fall * fall;
            float vigil = phase < 0 ? Mathf.Clamp01(-2 * swing) : Ramp(0, 0.34f, phase) * (1 - Ramp(0.34f, 0.51f, phase));
            float raise = phase < 0 ? Mathf.Max(0, swing) : Ramp(0.35f, 0.55f, phase) * (1 - Ramp(0.62f, 1, phase));
            float impact = phase < 0 ? 0 : Ramp(0.53f, 0.66f, phase) * (1 - Ramp(0.66f, 0.98f, phase));
            float guard = phase < 0 ? raise : Ramp(0.46f, 0.70f, phase) * (1 - Ramp(0.70f, 1, phase));
            float rest = Mathf.Sin(t * 2.2f), breath = Mathf.Sin(t * 1.13f), stride = Mathf.SmoothStep(0, 1, step), phase01 = 2 * Mathf.PI * stride;
            float pace = Mathf.Sin(phase01), pace2 = pace * pace;
            float push = recoil * (1 - 0.75f * raise), commitment = 1 - arrival;
            bones[0].localPosition = pelvis + new Vector3(0.009f * breath + 0.022f * pace + 0.024f * vigil - 0.028f * raise, -0.028f + 0.004f * rest + 0.007f * pace2 - 0.024f * vigil - 0.032f * raise - 0.010f * impact - 0.24f * loss - 0.07f * commitment, -0.018f * vigil + 0.025f * raise - 0.022f * push);
            Rotate(0, 2 + 6 * raise + 20 * loss, 5 + 8 * pace + 10 * vigil - 14 * raise, 2 * pace + 15 * loss);
            Rotate(1, 1 + 1.8f * rest + 8 * raise - 5 * vigil - 9 * push, 7 - 12 * pace + 18 * vigil - 17 * raise - 6 * impact, 2 * vigil - 5 * raise + 6 * push);
            Rotate(2, -3 - 1.6f * rest - 7 * raise + 4 * push, -10 + 3 * breath - 21 * vigil + 26 * raise + 8 * impact, 2 * raise);
            Rotate(3, -29 - 5 * pace - 7 * vigil + 13 * raise - 9 * push, 26 - 7 * raise, 17);
            Rotate(4, -43 + 3 * rest + 9 * vigil - 5 * raise, 0, 0);
            Rotate(9, -23 + 6 * pace + 10 * vigil - 61 * raise + 21 * impact - 7 * push, -15 - 12 * vigil + 21 * raise + 10 * impact, -16 - 15 * vigil);
            Rotate(10, -57 + 2 * rest - 28 * vigil + 50 * raise - 12 * impact, 0, 0);
            for (int leg = 0; leg < 2; leg++)
            {
                int thigh = 6 + 6 * leg; float side = leg == 0 ? 1 : -1, extend = side * pace;
                float forward = 15 + 26 * Mathf.Max(0, -extend) + 5 * vigil + 6 * raise;
                float lateral = -8 - 10 * side - 29 * extend - 5 * vigil - 5 * raise * side;
                Rotate(thigh, lateral - 27f * loss, -5 * side, 3 * side);
                Rotate(thigh + 1, forward + 55f * loss, 0, 0);
                Rotate(thigh + 2, -forward - lateral + 9 * extend - 22f * loss, 0, 0);
                PlantBoot(thigh, side, stride, swing, vigil, loss);
            }
            Rotate(15, 3 * pace - 5 * vigil + 8 * raise, 3 * breath - 7 * raise, 0); Rotate(16, 5 * pace + 3 * Mathf.Sin(t * 2.2f - 0.6f) - 8 * guard, 9 * guard - 3 * breath, 5 * impact);
            // Sword rotation: wind-up rolls it about forward, raise and impact sweep it, and the
            // trailing 40 degree yaw is a fixed offset.
            var sword1 = Quaternion.AngleAxis(-26 * vigil, Vector3.forward) * Quaternion.Euler(-119 - 39 * vigil + 39 * raise + 24 * impact + 3 * pace + 2 * rest, 24 + 27 * vigil - 43 * raise - 20 * impact, -8 - 9 * vigil + 13 * impact) * Quaternion.Euler(0, 40, 0);
            var shield1 = Quaternion.Euler(-8 - 13 * push + 4 * raise + rest, 3 + 11 * raise + 14 * push, -8 + 4 * pace);
            bones[11].rotation = transform.rotation * sword1 * Quaternion.Inverse(sword.localRotation);
            bones[5].rotation = transform.rotation * shield1 * Quaternion.Inverse(shield.localRotation);
        }
        /// <summary>
        /// Legs for the ranged specialists: zeroes the arm chain, then BoardStride.Foot supplies
        /// each foot's forward offset and lift for the given travel.
        /// </summary>
        void SpecialistSteps(float travel, float down, float width, float height)
        {
            for (int leg = 0; leg < 2; leg++)
            {
                int thigh = 3 + 6 * leg, shin = thigh + 3; Rotate(thigh,0,0,0); Rotate(thigh+1,0,0,0); Rotate(thigh+2,0,0,0);
                float side = leg==0?1:-1, boot=BoardStride.Foot(travel,leg==0,out float swing);
                Rotate(shin,-12-26*down,0,0); Rotate(shin+1,24+55*down,0,0); Rotate(shin+2,-12-25*down,0,0);
                SolveBoot(shin,side,transform.TransformPoint(new Vector3(-side*width,height+.064f*swing,boot)),swing,down);
            }
        }
        /// <summary>
        /// Scout and sniper body: trigger is a short pulse peaking at strike 0.38, the root sinks
        /// with BoardStride.Transfer's weight, and rowan picks a lower stance with slower
        /// breathing.
        /// </summary>
        void ScoutBody(float t, float step, float action, float hurt, float down, float load, bool rowan)
        {
            float phase=Mathf.SmoothStep(0,1,step), extend=phase*2*Mathf.PI, pace=Mathf.Sin(extend), arc=Mathf.Sin(phase*Mathf.PI);
            float rest=Mathf.Sin(t*(rowan?1.56f:2.1f)), cadence=Mathf.Sin(t*.94f), trigger=StrikePhase<0?0:Ramp(.32f,.38f,StrikePhase)*(1-Ramp(.38f,.66f,StrikePhase)), aim=1-action;
            float ownWeight=BoardStride.Transfer(phase);
            bones[0].localPosition=pelvis+new Vector3(.016f*pace+(rowan?.004f:.013f)*cadence*aim,(rowan?-.055f:-.036f)-.045f*action+.004f*rest-.074f*ownWeight-.024f*hurt-.24f*down,.014f*action-.018f*trigger-.023f*hurt);
            Rotate(0,3+16*down,-11+9*pace,2*cadence*aim+13*down); Rotate(1,(rowan?6:2)+rest*aim+3*action-9*hurt-4*trigger+12*down,21+9*action-14*pace+4*trigger,3*pace+6*hurt);Rotate(2,(rowan?-7:-3)-rest*aim+7*hurt+8*load,-12-6*action+aim*cadence*(rowan?2:7),-3*action);
            SpecialistSteps(phase,down,rowan?.142f:.129f,.0773f);Rotate(15,2*rest-7*arc+4*hurt,3*pace,2*cadence);Rotate(16,3*Mathf.Sin(t*1.8f-.55f)-12*arc-4*trigger,6*arc*Mathf.Sin(extend-.48f),3*cadence);
        }
        /// <summary>
        /// Engineer with a weapon: the weapon is placed in body space, arm 9 reaches it and the
        /// weapon snaps to the right grip, then arm 3 reaches toward a point 0.112 up the weapon as
        /// hold rises. Each step reads the one before, so the order must stay.
        /// </summary>
        void EngineerBody(float t, float step, float swing, float hurt, float down)
        {
            float phase=Mathf.SmoothStep(0,1,step), gait=Mathf.Sin(2*Mathf.PI*phase), sway=Mathf.Sin(2*t), breath=Mathf.Sin(1.21f*t), trigger=StrikePhase;
            float hold=trigger<0?Mathf.Clamp01(Mathf.Abs(swing)):Ramp(0,.38f,trigger)*(1-Ramp(.55f,1,trigger));
            float striding=trigger<0?0:Ramp(.32f,.49f,trigger)*(1-Ramp(.53f,.82f,trigger));
            float ownWeight=BoardStride.Transfer(phase);
            bones[0].localPosition=pelvis+new Vector3(.018f*gait+.009f*breath,-.026f-.099f*ownWeight+.005f*sway-.016f*striding-.018f*hurt-.2f*down,.022f*striding-.021f*hurt);
            Rotate(0,3+17*down,6*gait,2*breath+13*down); Rotate(1,4+sway-4*hold+10*striding-12*hurt+14*down,-9-12*gait+16*hold,4*hurt);Rotate(2,-4-sway+7*hold-6*striding+7*hurt,8+5*breath*(1-hold)-13*hold,0);
            SpecialistSteps(phase,down,.148f,.0786f+.004f*Mathf.Abs(gait));
            var rest=Vector3.Lerp(new Vector3(.27f,.39f+.008f*sway,.13f+.047f*gait),new Vector3(.11f,.57f-.06f*striding,.24f+.045f*striding),hold);
            // The weapon follows the root's vertical bob so it stays with the body.
            rest+=Vector3.up*(bones[0].localPosition.y-pelvis.y);weapon.localPosition=rest;weapon.localRotation=Quaternion.Euler(12+10*striding,-7,151-101*hold+32*striding+5*gait);
            Reach(9,rest,new(1,-1,0));if(rightGrip)weapon.position=rightGrip.GripCenter;
            var posed=new Vector3(-.29f,.355f+bones[0].localPosition.y-pelvis.y,.175f-.072f*gait);
            Reach(3,Vector3.Lerp(posed,weapon.localPosition+weapon.localRotation*Vector3.up*.112f,hold),new(-1,-1,-.35f));
            // Hand 5 blends toward a fixed relaxed rotation as hold drops.
            bones[5].localRotation=Quaternion.Slerp(Quaternion.Euler(10,8,-9),bones[5].localRotation,hold);
        }
        /// <summary>
        /// Casters whose spells start at a hand.
        /// </summary>
        static bool GroundCaster(string n) => n == "Apprentice" || n == "Runekeeper" || n == "Pyromancer" || n == "Frostweaver" || n == "Elara the Stormcaller" || n == "Aldous the Archmage";
        /// <summary>
        /// Spell origin: other units get fallback; upgraded casters use FocusPoint; otherwise the
        /// left palm, or the midpoint of both palms for the Pyromancer.
        /// </summary>
        internal Vector3 CastOrigin(Vector3 fallback)
        {
            if(!GroundCaster(unitName)&&!Winged(unitName))return fallback;
            if(Enhanced)return FocusPoint;
            Vector3 Palm(int index)=>bones[index].TransformPoint(0f,-.055f,.035f);
            return unitName=="Pyromancer"?(Palm(5)+Palm(11))*.5f:Palm(5);
        }
        /// <summary>
        /// Casters and the street fighter: street keeps the slower strike windows while casters
        /// striking use faster ones (raise peaks by 0.33). commit scales how far each twists and
        /// steps into the strike, from 1 for street down to 0.4 for the archmage.
        /// </summary>
        void CompanyStance(float t, float step, float swing, float recoil, float arrival, float fall, bool street)
        {
            float phase = StrikePhase, loss = fall * fall;
            float vigil = phase < 0 ? Mathf.Clamp01(-2 * swing) : Ramp(0, 0.32f, phase) * (1 - Ramp(0.34f, 0.54f, phase));
            float raise = phase < 0 ? Mathf.Clamp01(swing) : Ramp(0.31f, 0.55f, phase) * (1 - Ramp(0.59f, 0.97f, phase));
            if (!street && phase >= 0)
            {
                vigil = Ramp(0, 0.18f, phase) * (1 - Ramp(0.19f, 0.33f, phase));
                raise = Ramp(0.18f, 0.33f, phase) * (1 - Ramp(0.46f, 0.93f, phase));
            }
            float impact = phase < 0 ? 0 : Ramp(0.54f, 0.69f, phase) * (1 - Ramp(0.69f, 1f, phase));
            bool pyro = unitName == "Pyromancer", storm = unitName == "Elara the Stormcaller", sage = unitName == "Aldous the Archmage",
                apprentice = unitName == "Apprentice", frost = unitName == "Frostweaver";
            float stir = Mathf.Sin(t * (street ? 2.65f : sage ? 1.55f : 2.05f)), breath = Mathf.Sin(t * 1.23f);
            float phase01 = Mathf.SmoothStep(0, 1, step) * 2 * Mathf.PI, pace = Mathf.Sin(phase01);
            float commit = street ? 1f : pyro ? 0.95f : apprentice ? 0.82f : sage ? 0.4f : 0.65f;
            float twist = commit * (-14 * vigil + 29 * raise);
            bones[0].localPosition = pelvis + new Vector3(0.009f * breath + 0.015f * pace + 0.012f * (vigil - raise), (street ? -0.045f : -0.021f) + 0.004f * stir + 0.009f * pace * pace - 0.017f * vigil - 0.018f * recoil - 0.05f * (1 - arrival) - 0.2f * loss, commit * (0.018f * raise - 0.016f * vigil) - 0.022f * recoil);
            Rotate(0, 3 * raise + 24 * loss, -5 + 5 * pace + 0.22f * twist, 12 * loss);
            Rotate(1, (street ? 6 : sage ? 4 : 0) + stir + commit * (10 * raise - 7 * vigil) - 14 * recoil + 12 * loss, -9 - 10 * pace + twist, -2 * breath + 5 * recoil + 3 * impact);
            Rotate(2, (street ? -5 : -2) - stir - 4 * raise + 7 * recoil, 13 + 5 * pace - twist, breath - 3 * impact);
            for (int leg = 0; leg < 2; leg++)
            {
                int thigh = 6 + leg * 6; float side = leg == 0 ? 1 : -1, lift = Mathf.Max(0, -side * pace);
                float lateral = side * ((street ? 0.076f : 0.043f) - (street ? 0.096f : 0.076f) * (1 - Mathf.Cos(phase01)));
                lateral += commit * (0.022f * vigil - (side < 0 ? 0.078f : 0.014f) * raise);
                Rotate(thigh, -24 * loss, 0, 0); Rotate(thigh + 1, 50 * loss, 0, 0); Rotate(thigh + 2, -21 * loss, 0, 0);
                SolveBoot(thigh, side, transform.TransformPoint(new Vector3(-side * (street ? 0.133f : 0.084f), (street ? 0.078f : 0.0815f) + 0.057f * lift, lateral)), lift, loss);
            }
            var lead = street ? new Vector3(-0.02f, -0.07f, 0.19f) : new Vector3(-0.075f, sage ? -0.12f : -0.105f, 0.125f);
            lead += new Vector3(0.009f * breath, 0.009f * stir, 0.036f * pace);
            lead += new Vector3(street ? -0.035f : 0.022f, storm ? 0.16f : frost ? 0.07f : sage ? -0.046f : 0.025f, -0.057f) * vigil;
            lead = Vector3.Lerp(lead, new Vector3(street ? 0.036f : 0.027f, storm ? 0.12f : frost ? 0.044f : apprentice ? -0.03f : sage ? 0.069f : 0.003f, street ? 0.303f : 0.235f), raise);
            lead += new Vector3(-0.015f, -0.041f, 0) * impact + new Vector3(0, 0.045f, -0.051f) * recoil;
            PoseArm(3, -1, lead, street ? 0.55f : 0.76f, street ? 14 : 32, loss);
            var off = street ? new Vector3(0.015f, -0.03f, 0.152f) : new Vector3(0.092f, -0.105f, 0.113f);
            off += new Vector3(0, -0.007f * stir, -0.032f * pace);
            off += new Vector3(0.035f, pyro ? 0.1f : storm ? 0.065f : 0.026f, -0.03f) * vigil;
            if (street) off += new Vector3(-0.012f, 0.031f, -0.013f) * raise;
            else if (pyro || apprentice) off = Vector3.Lerp(off, pyro ? new Vector3(-0.038f, 0.032f, 0.222f) : new Vector3(0.065f, -0.145f, 0.024f), raise);
            else off += new Vector3(0.021f, sage ? 0.042f : 0.022f, -0.02f) * raise;
            PoseArm(9, 1, off, 0.55f, street ? 12 : 8, loss);
            // Staff placement as elsewhere: rotate, then move the shaft point to the grip centre
            // or to a fallback point on hand 11.
            if (carriedStaff)
            {
                var hold = rightGrip ? rightGrip.GripCenter : bones[11].TransformPoint(0, -0.045f, 0.025f);
                carriedStaff.rotation = transform.rotation * Quaternion.Euler(5 + 5 * pace - 9 * vigil + 12 * raise + 25 * loss, 0, -5 + stir);
                carriedStaff.position += hold - carriedStaff.TransformPoint(staffShaftCenter);
            }
        }
        /// <summary>
        /// Maps a unit name to its featured role; anything not listed is Plain and keeps the
        /// standard rig.
        /// </summary>
        internal static Craft Role(string name) => name switch
        {
            "Aldous the Archmage" => Craft.Sage, "Kaelen the Conqueror" => Craft.King, "Aurelius the Warden" => Craft.Warden,
            "Pyromancer" => Craft.Ember, "Frostweaver" => Craft.Frost, _ => Craft.Plain
        };
        /// <summary>
        /// Asset name stems indexed by Craft; Crystal uses Rime.
        /// </summary>
        static readonly string[] titles = { "", "Aldous", "Kaelen", "Warden", "Commander", "Ember", "Frost", "Rime" };
        /// <summary>
        /// Material cache per Craft, shared by all instances and cleared by ReleaseDress.
        /// </summary>
        static readonly Material[] dressMaterials = new Material[8];
        internal static bool Featured(string name) => Role(name) != Craft.Plain;
        /// <summary>
        /// Returns the cached Regalia material for the role or builds it from four maps under
        /// Performances/Maps; returns null when the shader is missing or unsupported or any map is
        /// absent, which makes Try reject the upgrade.
        /// </summary>
        static Material Dress(Craft role)
        {
            int index = (int)role; Texture2D Fetch(string suffix) => Resources.Load<Texture2D>("Performances/Maps/" + titles[index] + suffix);
            if (dressMaterials[index]) return dressMaterials[index];
            var shader = Resources.Load<Shader>("Performances/Regalia"); if (!shader || !shader.isSupported) return null;
            var color = Fetch("Color"); var normal = Fetch("Normal"); var metal = Fetch("Metallic"); var fold = Fetch("Roughness");
            if (!color || !normal || !metal || !fold) return null;
            var mat = new Material(shader) { name = "Court · " + titles[index] };
            mat.SetTexture("_BaseMap", color); mat.SetTexture("_BumpMap", normal); mat.SetTexture("_MetallicGlossMap", metal); mat.SetTexture("_OcclusionMap", fold);
            mat.SetFloat("_BumpScale", role == Craft.Warden ? 0.96f : 0.86f); mat.SetFloat("_Role", index); mat.EnableKeyword("_NORMALMAP"); return dressMaterials[index] = mat;
        }
        /// <summary>
        /// Strike curves written as Track triples; each starts and ends at value 0 and reaches 1 at
        /// its peak.
        /// </summary>
        static readonly AnimationCurve kingReach = Track(0,0,0,.28f,-.28f,0,.369f,-.19f,3.3f,.49f,.78f,6.8f,.553f,1,0,.621f,.961f,-1.23f,.81f,.23f,-3.09f,1,0,0);
        static readonly AnimationCurve kingCurl = Track(0,0,0,.22f,.65f,3.4f,.394f,1,0,.665f,.84f,-1.24f,.858f,.28f,-3,1,0,0);
        static readonly AnimationCurve command = Track(0,0,0,.13f,.53f,5,.24f,1,0,.39f,.84f,-3,.568f,.23f,-1.6f,.81f,.16f,-.75f,1,0,0);
        static readonly AnimationCurve ember = Track(0,0,0,.17f,-.43f,0,.253f,.14f,11.3f,.341f,1,0,.43f,.82f,-2,.59f,.58f,-1.54f,.805f,.15f,-1.92f,1,0,0);
        static readonly AnimationCurve chill = Track(0,0,0,.11f,-.11f,-1,.2f,-.16f,0,.245f,.025f,8,.34f,.972f,1.1f,.419f,1,0,.611f,.825f,-1.44f,.866f,.183f,-2.12f,1,0,0);
        static readonly AnimationCurve astral = Track(0,0,0,.13f,-.19f,0,.22f,.03f,6.2f,.34f,1,0,.55f,.85f,-1,.75f,.53f,-2.51f,1,0,0);
        static readonly AnimationCurve bodyDrive = Track(0,0,0,.282f,-.35f,0,.38f,-.167f,4,.49f,.72f,6.5f,.573f,1,0,.693f,.82f,-2.57f,.925f,.025f,-.645f,1,0,0);
        /// <summary>
        /// Keyed rotation for a rider bone, overwriting its local rotation as Rotate does.
        /// </summary>
        void RiderTurn(int i,float x,float y=0,float z=0)=>riderBones[i].localRotation=Quaternion.Euler(x,y,z);
        /// <summary>
        /// Adds a metal part under the weapon through Forge.
        /// </summary>
        Transform Fitting(string name,Mesh shape,string color)=>Forge.Part(weapon,name,shape,Vector3.zero,Vector3.one,Forge.Metal(color,.08f));
        public Transform GuardSocket => guard ? guard : shield;
        public Transform BladeSocket => sword;
        /// <summary>
        /// Starts the surge and stand reactions.
        /// </summary>
        public void Signal() => signalAt = Time.time;
        /// <summary>
        /// Caches rest data and builds per-unit extras once: the pelvis rest position, hand grips,
        /// the prop to keep pinned, drifting motes, vents and glow for siege pieces, housing and
        /// beam rests, sword and shield lookups and the spark line.
        /// </summary>
        void Awake()
        {
            pelvis=bones[0].localPosition;
            // Grips are matched to hands by transform: the one on bone 5 is leftGrip and the one
            // on bone 11 rightGrip.
            if(grips!=null)foreach(var marker in grips){if(marker.transform==bones[5])leftGrip=marker;if(marker.transform==bones[11])rightGrip=marker;}
            if(rightGrip)
            {
                // Prop pinned to the right grip: the staff if carried, else a named child of hand
                // 11 for three units, else the mace, which may be null.
                rigidGripProp=carriedStaff?carriedStaff:unitName=="Soldier"?bones[11].Find("Sword"):unitName=="Villager"?bones[11].Find("Club"):unitName=="Valen the Bezerker"?bones[11].Find("Valen Axe"):mace;
                if(carriedStaff)rigidPropContact=staffShaftCenter;
            }
            // Staff contact in parent space: its local position plus the rotated shaft point.
            if(carriedStaff)staffPalm=carriedStaff.localPosition+carriedStaff.localRotation*staffShaftCenter;
            if(unitName=="Healer"||unitName=="Mist Jelly"||unitName=="Seraphine, Guardian Angel")
            {
                bool mist=unitName=="Mist Jelly",seraphine=unitName.StartsWith("Seraphine");
                var drift=new GameObject(mist?"Mist drift":seraphine?"Halo dust":"Pollen"); drift.transform.SetParent(transform,false);
                drift.transform.localPosition=Vector3.up*(seraphine?.93f:mist?.19f:.24f);
                // Stopped and cleared before its modules are set, then started with Play once
                // configured.
                var motes=drift.AddComponent<ParticleSystem>(); motes.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
                var mainPass=motes.main; mainPass.maxParticles=18; mainPass.startLifetime=mist?1.1f:.74f; mainPass.startSize=mist?.04f:.012f; mainPass.startSpeed=.06f;
                Color dust=mist?new(.34f,.95f,.85f,.26f):new Color(1,.85f,.45f,.66f); mainPass.startColor=dust; mainPass.simulationSpace=ParticleSystemSimulationSpace.World;
                var pass=motes.shape; pass.shapeType=ParticleSystemShapeType.Sphere; pass.radius=seraphine?.13f:mist?.24f:.17f;
                var emit=motes.emission; emit.rateOverTime=mist?11:7; var fade=motes.sizeOverLifetime; fade.enabled=true;
                fade.size=new(1,AnimationCurve.EaseInOut(0,1,1,0)); var draw=drift.GetComponent<ParticleSystemRenderer>(); draw.renderMode=ParticleSystemRenderMode.Mesh; draw.mesh=Forge.Gem; draw.sharedMaterial=Forge.Metal(mist?"7FD7D1":"F4CC75",.18f,.55f);
                motes.Play();
            }
            // Glow on these units is driven through the skinned renderer's property block.
            if(unitName=="360° Control Cannon"||unitName=="Field Engineer"){glowSkin=GetComponent<SkinnedMeshRenderer>();coreGlow=new();}
            if(glowSkin||unitName=="Control Cannon")
            {
                // First idle sound 4 to 11 seconds in, staggered by the low bits of the instance
                // id.
                siegeAudio=GetComponentInParent<BattleEffects>();nextIdleCue=Time.time+4+(GetInstanceID()&7);
                bool engineer=unitName=="Field Engineer",field=unitName=="360° Control Cannon";
                ventRest=engineer?new Vector3(.14f,.76f,-.12f):field?new Vector3(.02f,.66f,0):new Vector3(0,.55f,.52f);
                vent=Forge.Part(engineer?bones[1]:transform,"Vent wisp",Forge.Gem,Vector3.zero,Vector3.one,Resources.Load<Material>("MetalFade"));
                // The engineer's vent hangs on bone 1, so its rest point is converted into that
                // bone's space.
                if(engineer)ventRest=bones[1].InverseTransformPoint(transform.TransformPoint(ventRest));
                ventRenderer=vent.GetComponent<Renderer>();ventRenderer.shadowCastingMode=ShadowCastingMode.Off;vapor=new();
            }
            if(unitName=="360° Control Cannon"||unitName=="Control Cannon")housingRest=bones[1].localPosition;
            if(beam)restingBeam=beam.localPosition;
            // Lookups by child name; a missing child leaves the field null.
            if(unitName=="Soldier") { sword = bones[11].Find("Sword"); shield = bones[5].Find("Shield"); }
            if(unitName=="Valen the Bezerker") { sword = bones[11].Find("Valen Axe"); }
            // Spark line: 11 points in local space, with a material from the ArcLight shader and a
            // tint whose components exceed 1.
            if(unitName=="Spark Hare") {
                sparkMaterial=new Material(Resources.Load<Shader>("ArcLight"));sparkMaterial.SetColor("_Tint", new Color(0.26f,1.15f,2.9f,0.92f));
                spark = gameObject.AddComponent<LineRenderer>(); spark.sharedMaterial=sparkMaterial; spark.useWorldSpace = false;
                spark.positionCount = 11; spark.shadowCastingMode = ShadowCastingMode.Off; spark.receiveShadows = false; spark.textureMode = LineTextureMode.Stretch;
            }
        }
        /// <summary>
        /// Overwrites a bone's local rotation outright; the pose methods rely on this to rebuild
        /// each frame from scratch.
        /// </summary>
        void Rotate(int index,float pitch,float yaw=0,float roll=0)=>bones[index].localRotation=Quaternion.Euler(pitch,yaw,roll);
        /// <summary>
        /// Per-frame entry. Grip fingers are posed first, then one body pose runs, the upgraded
        /// LivePose taking precedence over every name check. Afterwards the right hand turns toward
        /// the held prop's shaft and the prop is moved onto the grip; the upgraded rig is lit last
        /// because it reads the state LivePose just wrote.
        /// </summary>
        public void Sample(float t, float step, float swing, float recoil, float arrival, float fall)
        {
            // Fingers close with the size of swing, fully at |swing| 0.5.
            float grip = Mathf.Clamp01(Mathf.Abs(swing) * 2);
            if (grips != null) foreach (var marker in grips) marker.Pose(grip, Mathf.Max(0, swing));
            if (Enhanced) LivePose(t, step, swing, recoil, arrival, fall);
            else if (unitName == "Soldier") SoldierPose(t, step, swing, recoil, arrival, fall);
            else if (unitName == "Pit Fighter") PitPose(t, step, swing, recoil, arrival, fall);
            else if (unitName == "Bastion") BastionPose(t, step, swing, recoil, arrival, fall);
            else if (unitName == "Street Fighter" || GroundCaster(unitName)) CompanyStance(t, step, swing, recoil, arrival, fall, unitName == "Street Fighter");
            else if (unitName == "Aurelius the Warden") WardenPose(t, step, swing, recoil, arrival, fall);
            else if (FrontLine(unitName)) FrontPose(t, step, swing, recoil, arrival, fall);
            else if (Winged(unitName)) WingPose(t, step, swing, recoil, arrival, fall);
            else PoseBody(t, step, swing, recoil, arrival, fall);
            // Only props held by a shaft (staff, axe, club) get the hand alignment.
            if (rightGrip && rigidGripProp && (carriedStaff || unitName=="Valen the Bezerker" || unitName=="Villager"))
            {
                // Turn the hand so the finger curve meets the prop's shaft, keeping the prop's own rotation.
                var toward = rightGrip.Across.normalized;
                var shaft = Vector3.Dot(toward, rigidGripProp.up) < 0 ? -rigidGripProp.up : rigidGripProp.up;
                // The prop may hang under the hand, so its world rotation is saved and restored
                // after the hand turns.
                var base1 = rigidGripProp.rotation;
                rightGrip.transform.rotation=Quaternion.Slerp(Quaternion.identity,Quaternion.FromToRotation(toward,shaft),.79f)*rightGrip.transform.rotation;
                rigidGripProp.rotation = base1;
            }
            // Moves the prop so its contact point meets the grip centre.
            if (rightGrip && rigidGripProp) rigidGripProp.position += rightGrip.GripCenter-rigidGripProp.TransformPoint(rigidPropContact);
            if (Enhanced) LightFigure();
        }
        /// <summary>
        /// Non-upgraded fallback for every other unit: siege pieces, blobs, casters and winged
        /// units, the engineer, ranged units with a weapon, melee heroes, wheeled engines, melee
        /// infantry, beasts and mounts, picked in that order. lift is positive swing, swept twice
        /// the negative part and loss the squared fall.
        /// </summary>
        void PoseBody(float t, float step, float swing, float recoil, float arrival, float fall)
        {
            float pace=Mathf.Sin(step*Mathf.PI*2), advance=Mathf.Pow(Mathf.Sin(step*Mathf.PI),2), rest=Mathf.Sin(t*2.2f), lift=Mathf.Max(0,swing), swept=Mathf.Max(0,-swing)*2, loss=fall*fall;
            bool warrior=unitName=="Soldier", pit=unitName=="Pit Fighter", street=unitName=="Street Fighter", peasant=unitName=="Villager",
                being=unitName=="Kaelen the Conqueror", berserk=unitName=="Valen the Bezerker", primal=unitName=="Primal Warrior";
            if (vent)
            {
                // Idle sound every 7 to 10 seconds, never while fallen.
                if (siegeAudio && Time.time>=nextIdleCue && loss==0)
                {
                    nextIdleCue=Time.time+7+(GetInstanceID()&3);
                    siegeAudio.Foley(unitName=="Control Cannon"?"FuseCrackle":"GearIdle",.13f);
                }
                // The vent puff cycles every 1/0.65 units of t, rising and growing, with alpha
                // shaped by a sine so it vanishes at both ends.
                float hiss=Mathf.Repeat(t*.65f,1);
                vent.localPosition=ventRest+new Vector3(.045f*hiss*hiss,.14f*hiss,.012f*Mathf.Sin(t*3));
                vent.localScale=new Vector3(.045f,.07f,.046f)*(.4f+hiss);
                vapor.SetColor("_BaseColor",new(.62f,.76f,.82f,.11f*Mathf.Sin(hiss*Mathf.PI)*(1-loss)));
                ventRenderer.SetPropertyBlock(vapor);
            }
            // Core glow grows with lift and wind-up, fades with a fall and is cut by up to 70%
            // under recoil.
            if(glowSkin){glowSkin.GetPropertyBlock(coreGlow);float glow=(1.45f+.36f*rest+3.8f*lift+.65f*swept)*(1-loss)*(1-.7f*recoil);
                coreGlow.SetColor("_EmissionColor",Color.white*glow);glowSkin.SetPropertyBlock(coreGlow);}
            // Cannons only pitch and slide their housing, returning before the body code.
            if (unitName=="Control Cannon" || unitName=="360° Control Cannon")
            {
                bones[0].localPosition=pelvis;
                Rotate(0,17*loss+2*recoil,0,0);
                Rotate(1,-4*lift+2*recoil+.35f*rest,unitName=="360° Control Cannon"?1.4f*rest:0,0);
                // Housing slides back 0.055 at full lift.
                bones[1].localPosition=housingRest-Vector3.forward*.055f*lift;
                return;
            }
            bool healer = unitName == "Healer", seraphine = unitName == "Seraphine, Guardian Angel",
                caster = unitName == "Runekeeper" || unitName == "Apprentice" || unitName == "Pyromancer" || unitName == "Frostweaver" || unitName.StartsWith("Aldous") || unitName.StartsWith("Elara");
            // Blob squash and stretch through the root scale, with the other bones waving on
            // offset phases.
            if (unitName=="Mist Jelly") {
                float inhale=.5f+.5f*Mathf.Sin(t*2.7f+step*2);
                bones[0].localPosition=pelvis+Vector3.up*(.09f+.035f*inhale+.025f*advance+.27f*loss);
                bones[0].localScale=new Vector3(1+.06f*inhale-.14f*lift,1-.065f*inhale+.12f*lift-.5f*loss,1+.06f*inhale);
                Rotate(0,8*advance-12*recoil,0,3*rest);for(int i=1;i<bones.Length;i++)Rotate(i,7*Mathf.Sin(t*2.5f+i*.71f)-9*advance,0,6*Mathf.Cos(t*2+i*.69f));
            }
            else if(healer||seraphine||caster)
            {
                // Casters bob close to the ground; healer and seraphine float 0.08 up, the
                // seraphine rising on a fall while the healer sinks.
                bones[0].localPosition = pelvis + Vector3.up * (caster?0.012f*rest+0.018f*advance-0.24f*loss:0.08f+0.03f*rest+0.025f*advance+(seraphine?0.2f:-0.09f)*loss);
                Rotate(0,3*advance+7*recoil+9*loss,0,2*rest+5*pace);
                Rotate(1,2*rest+5*recoil+12*loss,-4+14*lift,0);
                bool star=unitName.StartsWith("Aldous"),ember=unitName=="Apprentice",sun=unitName=="Pyromancer";
                if(star)bones[0].localPosition+=Vector3.up*(.035f*advance+.28f*loss);
                if(ember)Rotate(1,4+7*swept-12*lift+17*recoil+23*loss,-6*swept,0);
                if(sun)Rotate(1,6-11*swept+10*lift+12*loss,-18*swept+16*lift,0);
                Rotate(2,-2*rest+8*loss,ember?6*Mathf.Sin(t*1.5f):3*rest,0);
                for(int side=0;side<2;side++)
                {
                    // shoulder is 3 or 9; shoulder+3 and shoulder+4 are the leg bones 6 and 7 or
                    // 12 and 13.
                    int shoulder=3+side*6;float sign=side*2-1;Rotate(shoulder,(caster?8*pace*sign:0)-24*swept-36*lift,sign*4,-sign*(14-12*lift));
                    Rotate(shoulder+1,(side==1&&carriedStaff?-45:-5)-16*swept-8*lift,0,0);Rotate(shoulder+3,(caster?22*pace*sign:4*pace)-28*loss,0,0);
                    Rotate(shoulder+4,caster?20*Mathf.Max(0,-pace*sign)+50*loss:8,0,0);
                }
                // Non-upgraded staff: hand 11 is keyed, the staff rotated, then placed so its
                // shaft point stays at staffPalm in parent space.
                if(carriedStaff){Rotate(11,-5,12,34);carriedStaff.rotation=transform.rotation*Quaternion.Euler(4+29*lift-18*swept+11*loss,4,-4+2*rest);carriedStaff.localPosition=staffPalm-carriedStaff.localRotation*staffShaftCenter;}
                if(healer)for(int side=15;side<17;side++) Rotate(side,0,(side==15?-1:1)*(19*Mathf.Sin(t*16)+12*advance+28*loss),0);
                if(seraphine)for(int side=1;side<=2;side++) riderBones[side].localRotation=Quaternion.Euler(0,(side==1?-1:1)*(12*Mathf.Sin(t*2.1f)+17*advance+30*recoil+22*loss),0);
            }
            else if(unitName=="Field Engineer")
                EngineerBody(t,step,swing,recoil,loss);
            else if(weapon)
                MarksmanPose(t,step,pace,swing,recoil,loss);
            else if(being||berserk||primal)
            {
                // Named melee heroes without the upgraded rig: keyed arms and legs per side, then
                // per-hero overrides below.
                float shaftLean=primal?-9:berserk?4:0;
                bones[0].localPosition=pelvis+Vector3.up*(0.008f*rest+0.027f*advance-0.25f*loss);
                Rotate(0,shaftLean*.3f+12*loss,(primal?5:being?-13:13)+7*pace,2*rest);
                Rotate(1,shaftLean+2*rest+9*recoil+(being?12:21)*lift-13*swept,7*pace+(berserk?35:22)*(swept-lift),5*recoil+11*loss);
                Rotate(2,-shaftLean*.5f-8*recoil+6*rest+22*loss,0,0);
                for(int side=0;side<2;side++)
                {
                    int shoulder=3+6*side;float sign=side*2-1,stride=pace*sign;bool far=side==1||primal;
                    float arch=far?1:.22f;Rotate(shoulder,-17+stride*13+(primal||berserk?-80:23)*swept*arch-(being?68:28)*lift*arch-15*loss,-sign*(17+lift*11),-sign*18);Rotate(shoulder+1,(primal?-25:being?-72:-58)+(being?32:43)*lift*arch-11*swept,0,0);Rotate(shoulder+2,5+15*lift,4*sign,0);Rotate(shoulder+3,(primal?-8f:sign*9-7)+(primal?32:23)*stride-36*loss,0,0);Rotate(shoulder+4,(primal?14:10)+24*Mathf.Max(0,-stride)+65*loss,0,0);Rotate(shoulder+5,-10*stride-20*loss,0,0);
                }
                float surge=Mathf.Sin(Mathf.PI*Mathf.Clamp01((Time.time-signalAt)/0.68f));
                if(being)
                {
                    Rotate(3,-32+6*pace-7*recoil,0,11);Rotate(4,-71-9*recoil,0,0);Rotate(9,-14+9*pace-42*lift-105*surge,4+11*lift,-9);
                    Rotate(10,-66+28*lift+27*surge,0,0);
                    // While lifting, bones 9 and 10 are turned toward a fixed forward line, by 72%
                    // and 91% of lift.
                    if(lift>0)
                    {
                        Vector3 through=transform.TransformDirection(new Vector3(-.23f,.06f,1).normalized);
                        for(int side=9;side<=10;side++)
                        {
                            var turn=Quaternion.FromToRotation(bones[side+1].position-bones[side].position,through);
                            float share=side==9?.72f:.91f;bones[side].rotation=Quaternion.Slerp(Quaternion.identity,turn,lift*share)*bones[side].rotation;
                        }
                    }
                }
                if(berserk)
                {
                    Rotate(2,-5-14*surge+13*loss,4*rest,0);Rotate(9,-19-76*swept-36*lift,-6+18*swept-18*lift,-9);Rotate(10,-56-12*swept+32*lift,0,0);Rotate(11,4+32*lift+59*loss,-5,-3);
                    Rotate(3,-26+12*pace,4,14);Rotate(4,-54+14*lift,0,0);
                }
                if(primal)
                {
                    Rotate(1,-10+1.5f*rest+20*lift-15*swept+28*loss,7*pace-12*lift,5*recoil);Rotate(2,-9+2*rest+9*recoil,0,0);
                    for(int side=0;side<2;side++){int arm=3+6*side;float sign=side*2-1;
                        Rotate(arm,-5+sign*(9+pace*12)-65*swept-30*lift,sign*6,-sign*8);Rotate(arm+1,-27-sign*9+19*lift-14*swept,0,0);Rotate(arm+2,6+8*lift,0,0);
                    }
                }
                if(bones.Length>=17){Rotate(15,2.5f*rest+4*pace-3*recoil,0,0);Rotate(16,4*Mathf.Sin(t*2.2f-0.6f)+5*pace-8*lift,0,0);}
            }
            else
            {
                // Wheeled engine: wheels roll only while step rises, and the beam slides forward
                // with lift and back with swept and recoil.
                if(beam)
                {
                    if(step>lastStep)wheelAngle+=(step-lastStep)*310f;lastStep=step;
                    foreach(var wheel in wheels)wheel.localRotation=Quaternion.AngleAxis(wheelAngle,Vector3.right)*Quaternion.Euler(0,90,0);
                    beam.localPosition=restingBeam+Vector3.forward*(0.31f*lift-0.16f*swept-0.05f*recoil+0.014f*Mathf.Sin(2*t))+Vector3.down*0.21f*loss;
                    beam.localRotation=Quaternion.Euler(6*loss+2*rest,90,12*loss);Rotate(0,-3*recoil+2*lift,0,15*loss);Rotate(1,.8f*pace+6*recoil+32*loss);
                    return;
                }
                // Melee infantry and guard units: keyed shoulders per side, with a chop term on
                // the weapon arm.
                if(warrior||pit||street||peasant||guard)
                {
                    bones[0].localPosition=pelvis+Vector3.up*(0.007f*rest+0.026f*Mathf.Abs(pace)-0.24f*loss-0.07f*(1-arrival));
                    Rotate(0,4*advance+20*loss,7*pace,15*loss);
                    Rotate(1,-3+2*rest+9*recoil+18*lift,-8*pace+20*swept-30*lift,6*recoil);Rotate(2,-2*rest-7*lift,5*Mathf.Sin(t*.71f),0);
                    for(int side=0;side<2;side++)
                    {
                        int shoulder=3+6*side;float sign=side*2-1,stroke=sign*pace;bool lead=side==0;
                        float drive=lead?-22:-15,bend=lead?-48:-38,splay=lead?25:18;
                        if(pit||street){drive=lead?-27:-17;bend=lead?-88:-96;splay=pit?41:32;}
                        else if(peasant){drive=lead?-9:-21;bend=lead?-23:-41;splay=13;}
                        // chop: the street fighter's lead arm jabs on swept, and the other arm
                        // chops on lift.
                        float chop=lead?street?Mathf.Sin(Mathf.PI*swept):0:lift;
                        Rotate(shoulder,drive+8*stroke+(!lead?28*swept:0)-54*chop-11*recoil,-sign*(splay+(lead?4*lift:9*chop)),-sign*(pit?25:18));Rotate(shoulder+1,bend+(pit||street?76:22)*chop-8*swept,0,0);Rotate(shoulder+2,0,0,lead?0:14*lift);Rotate(shoulder+3,24*stroke-27*loss,0,0);Rotate(shoulder+4,20*Mathf.Max(0,-stroke)+55*loss,0,0);Rotate(shoulder+5,-10*stroke-22*loss,0,0);
                    }
                    if((pit||street)&&lift>0){
                        Vector3 through=transform.TransformDirection(new Vector3(-.12f,.12f,1).normalized);
                        for(int side=9;side<=10;side++){
                            var turn=Quaternion.FromToRotation(bones[side+1].position-bones[side].position,through);
                            bones[side].rotation=Quaternion.Slerp(Quaternion.identity,turn,lift)*bones[side].rotation;
                        }
                    }
                    if(pit){Rotate(1,-4+2*rest+8*recoil+13*lift,9*pace+30*swept-43*lift,9*lift+5*loss);}
                    if(street){Rotate(1,8+2*rest+11*recoil,12*pace-14*swept-24*lift,-8*recoil+13*loss);}
                    // Guard units key bones 3 to 5 to hold the guard and pick the weapon arm's
                    // keys by whether a mace is present.
                    if(guard)
                    {
                        Rotate(15,-2-3*recoil,4+4*lift,1);Rotate(16,1,-3-6*swept+7*lift,-1);
                        Rotate(1,-2+rest+7*recoil+12*lift,-5*pace+(mace?8:-12)*lift+12*swept,3*recoil);Rotate(0,4*advance+20*loss,-5+4*pace,15*loss);
                        Rotate(3,-10-16*recoil-(mace?-8:25)*lift,-8,16);Rotate(4,-54-6*recoil+(mace?5:17)*lift,0,0);Rotate(5,5,4,-4);
                        if(mace){Rotate(9,-12+5*pace+23*swept-47*lift,-8+12*swept-12*lift,-8);Rotate(10,-66+4*pace-21*swept+34*lift,0,0);Rotate(11,6+47*lift,-4,-13);}
                        else{Rotate(9,-21+5*pace+24*swept-53*lift,-13+17*lift,-12);Rotate(10,-63-4*pace+52*lift-7*recoil,0,0);}
                    }
                    // Soldier hands are set from fixed sword and shield world rotations, and the
                    // method returns.
                    if(warrior)
                    {
                        Rotate(15,3*pace+3*swept,0,0);Rotate(16,5*pace+3*rest-7*lift,0,0);
                        var swordTurn=Quaternion.Euler(-128-22*swept+47*lift+4*pace,19+32*swept-40*lift,-8)*Quaternion.Euler(0,40,0);
                        var side1=Quaternion.Euler(-5-14*recoil,-17+7*lift+27*recoil,-7);
                        bones[11].rotation=transform.rotation*swordTurn*Quaternion.Inverse(sword.localRotation);
                        bones[5].rotation=transform.rotation*side1*Quaternion.Inverse(shield.localRotation);
                        return;
                    }
                }
                else
                {
                    // Muddle squashes by put: y shrinks by put while x and z grow by 52% and 46%
                    // of it.
                    if(unitName=="Muddle"){float put=.035f*rest+.16f*advance+.17f*swept+.20f*recoil+.37f*loss;bones[0].localScale=new Vector3(1+put*.52f,1-put,1+put*.46f);bones[0].localPosition=pelvis+Vector3.up*(.085f*advance);Rotate(1,6*pace+14*lift-9*swept,0,0);Rotate(2,-7*pace+6*rest-14*lift,0,0);return;}
                    // Tidal Ray: fins 1 to 6 wave in travelling phases mirrored per side, and
                    // bones 7 to 11 ripple behind them.
                    if(unitName=="Tidal Ray"){float swim=t*3.5f+step*4;bones[0].localPosition=pelvis+Vector3.up*(.025f*Mathf.Sin(swim)+.05f*advance-.2f*loss);Rotate(0,-5*rest-14*swept+19*lift+11*recoil,0,39*loss);for(int side=0;side<2;side++)for(int fin=0;fin<3;fin++)Rotate(1+3*side+fin,0,0,(2*side-1)*(9*Mathf.Sin(swim-fin*.76f)+10*swept-13*lift));for(int seam=0;seam<5;seam++)Rotate(7+seam,3*Mathf.Sin(swim-seam*.53f),8*Mathf.Sin(swim*.8f-seam*.66f),0);return;}
                    bool hare=unitName=="Spark Hare",razor=unitName=="Razorback", tide=unitName=="Tide Otter";
                    // Root bounce per gait: large for the hare, small for the razorback.
                    float bounce=hare?.14f:razor?.023f:.047f;
                    bones[0].localPosition=pelvis+Vector3.up*(.004f*rest+bounce*advance-.105f*loss-.04f*(1-arrival));Rotate(0,(hare?-11f:4)*pace+17*loss,tide?6*pace:0,27*loss);
                    Rotate(1,2*rest+7*swept-5*lift,tide?8*pace:0,0);Rotate(2,razor?12*swept-17*lift:-9*swept+11*lift,3*Mathf.Sin(t*.82f),0);Rotate(3,1.8f*rest+6*recoil+(razor?-12:7)*lift,4*Mathf.Sin(t*.9f),0);Rotate(4,4*rest,razor?4:10*Mathf.Sin(t*3),0);Rotate(5,2*rest,9*Mathf.Sin(t*3-0.6f),0);
                    // Four legs on bones 6 to 17: the hare moves legs 0 and 1 together against 2
                    // and 3, others move 0 and 3 against 1 and 2.
                    for(int i=0;i<4;i++){int s=6+3*i;float pace1=pace;bool left=hare?i<2:i==0||i==3;float air=pace1*(left?1:-1);Rotate(s,(razor?18:29)*air-17*loss,0,0);Rotate(s+1,20*Mathf.Max(0,-air)+31*loss,0,0);Rotate(s+2,-12*air,0,0);}
                    for(int i=0;i<2;i++)Rotate(18+i,(hare?5:2)*Mathf.Sin(t*3+i)-15*advance+7*recoil,0,0);
                    // Mounted units: root and spine are overridden and the rider's bones keyed,
                    // leaning into the charge while Charging.
                    if(riderBones!=null&&riderBones.Length>0){
                        float battle=Charging?1:lift;
                        bones[0].localPosition=pelvis+Vector3.up*(.008f*rest+.018f*advance-.23f*loss);
                        Rotate(0,2*pace+7*loss,2*pace,4*loss);Rotate(1,3*battle+2*rest,0,0);Rotate(2,12*battle-9*swept+9*recoil,0,0);Rotate(3,6*battle,11*recoil,0);
                        Rotate(20,3*rest+10*swept-14*lift,0,0);Rotate(21,5*rest-14*lift,0,0);Rotate(22,8*rest-18*lift,0,0);
                        riderBones[1].localRotation=Quaternion.Euler(-4*pace+9*swept,10*lift,3*rest);riderBones[15].localRotation=Quaternion.Euler(-2,5,0);riderBones[16].localRotation=Quaternion.Euler(-3,-6-6*lift,1);
                        riderBones[9].localRotation=Quaternion.Euler(-31-58*swept-29*battle,-13,-8);riderBones[10].localRotation=Quaternion.Euler(-49-17*swept+27*lift,0,0);riderBones[3].localRotation=Quaternion.Euler(-9+4*pace,8,8);riderBones[4].localRotation=Quaternion.Euler(-27,0,0);
                    }
                    // Spark arc for the hare, drawn between bones 18 and 19.
                    if(spark)Current(t,advance,lift,fall);
                }
            }
        }
        /// <summary>
        /// Draws a jagged arc between points on bones 18 and 19: shown for the first 23% of each
        /// 1/1.23 s cycle or while leaping or striking, hidden once mostly fallen. Points sit on
        /// the straight line plus an offset under a sine envelope, so the ends stay fixed, and the
        /// jitter changes 24 times per second.
        /// </summary>
        void Current(float time,float leap,float impact1,float fall)
        {
            float ring=Mathf.Repeat(time*1.23f,1);spark.enabled=(ring<.23f||leap>.24f||impact1>.2f)&&fall<.78f;if(!spark.enabled)return;
            Vector3 Tip(int index,float side)=>transform.InverseTransformPoint(bones[index].TransformPoint(new Vector3(side*.052f,.18f,-.055f)));
            Vector3 left=Tip(18,-1),right=Tip(19,1);spark.startWidth=.011f+.010f*impact1;spark.endWidth=.006f;
            for(int i=0;i<spark.positionCount;i++)
            {
                float u=i/10f,envelope=Mathf.Sin(Mathf.PI*u),grain=Mathf.Floor(time*24)+i*7.3f;
                spark.SetPosition(i,Vector3.Lerp(left,right,u)+new Vector3(0,.035f+.023f*Mathf.Sin(grain),.019f*Mathf.Cos(grain))*envelope);
            }
        }
        /// <summary>
        /// Releases shared rendering assets and this instance's spark material.
        /// </summary>
        void OnDestroy(){ReleaseDress();if(sparkMaterial)Destroy(sparkMaterial);}
        /// <summary>
        /// True when the upgraded rig was built and is showing.
        /// </summary>
        internal bool Enhanced=>body!=null&&!previousEdition;
        /// <summary>
        /// Builds the upgraded rig for featured roles unless textures are lowered by three mip
        /// levels or more. countOnStage grows only once the Frame exists, matching ReleaseDress,
        /// which skips undressed instances; the Warden also tries a Commander rig on its rider, and
        /// the Frost role swaps its staff to the Crystal material.
        /// </summary>
        internal void DressForPlay()
        {
            role=Role(unitName);
            if(role==Craft.Plain||QualitySettings.globalTextureMipmapLimit>=3)return;
            body=Frame.Try(transform,role);if(body==null)return;
            countOnStage++;MakeFocus();
            if(role==Craft.Warden&&riderBones!=null&&riderBones.Length>2)captain=Frame.Try(riderBones[0].parent,Craft.Commander);
            if (role==Craft.Frost && carriedStaff) { if (focusStone=carriedStaff.GetComponent<Renderer>()) { jewelProps=new MaterialPropertyBlock(); previousRod=focusStone.sharedMaterial; if ((currentRod=Dress(Craft.Crystal))) focusStone.sharedMaterial=currentRod; } }
        }
        /// <summary>
        /// Toggles between the upgraded and original look without destroying anything; LightFigure
        /// stops calling ProjectFocus while Enhanced is false, so the spell effect is hidden here.
        /// </summary>
        internal void Previous(bool on)
        {
            if (body == null || on == previousEdition) return;
            previousEdition=on;body.Show(!on);captain?.Show(!on);
            if(on&&focusFx)focusFx.enabled=false;
            if(focusStone&&currentRod)focusStone.sharedMaterial=on?previousRod:currentRod;
        }
        internal void LightFigure()
        {
            if(!Enhanced)return;ProjectFocus();
            // Arrival lighting only while airborne: height, the inverse of scaled height (by 1.55
            // for the Warden, 1.23 otherwise) and the airborne weight; zero when grounded.
            var storm=energyState.w<=0?Vector4.zero:new Vector4(transform.position.y,1/(Mathf.Max(.001f,transform.lossyScale.y)*(role==Craft.Warden?1.55f:1.23f)),energyState.w,0);
            if(role==Craft.Warden){
                // The Warden body gets default face and hand values; the captain takes the face
                // state and its own hand positions.
                body.Surface(energyState,default,default,default,storm);
                captain?.Surface(energyState,faceState,riderBones[5].position,riderBones[11].position,storm);
            }else{
                body.Surface(energyState,faceState,bones[5].position,bones[11].position,storm);
                if(focusStone){focusStone.GetPropertyBlock(jewelProps);jewelProps.SetVector(Dye,energyState);jewelProps.SetVector(Threshold,storm);focusStone.SetPropertyBlock(jewelProps);}
            }
        }
        /// <summary>
        /// Only a dressed instance counts down, and only the last one destroys the shared effect
        /// and regalia materials and empties the cache.
        /// </summary>
        void ReleaseDress()
        {
            if (body == null || --countOnStage > 0) return;
            ReleaseLight();
            for (int i = 0; i < dressMaterials.Length; i++) { if (dressMaterials[i]) Destroy(dressMaterials[i]); dressMaterials[i] = null; }
        }
        /// <summary>
        /// Mount and rider base pose, also used under Marshal. Rest foot positions are captured on
        /// the first call; chargeBrace moves at most once per frame, rising at 7 and falling at 3.4
        /// per second, so a full change takes about 0.14 s and 0.29 s.
        /// </summary>
        void WardenPose(float t, float step, float swing, float hurt, float arrival, float fall)
        {
            if(!mountReady){for(int leg=0;leg<4;leg++)mountFeet[leg]=transform.InverseTransformPoint(bones[8+3*leg].position);mountReady=true;}
            // cycle runs two gait cycles per step; march fades in and out over the first and last
            // 13%.
            float cadence=Mathf.SmoothStep(0,1,step),cycle=cadence*4*Mathf.PI,march=Ramp(0,.13f,cadence)*(1-Ramp(.87f,1,cadence)),charge=Charging?march:0;
            if(braceFrame!=Time.frameCount){braceFrame=Time.frameCount;chargeBrace=Mathf.MoveTowards(chargeBrace,Charging?1:0,Time.deltaTime*(Charging?7f:3.4f));}
            float tramp=Mathf.Sin(cycle)*march;
            float rest=Mathf.Sin(t*1.38f),loss=fall*fall;
            float ferry=StrikePhase,vigil=ferry<0?Mathf.Clamp01(-2*swing):Ramp(0,.33f,ferry)*(1-Ramp(.33f,.56f,ferry)),raise=ferry<0?Mathf.Clamp01(swing):Ramp(.32f,.55f,ferry)*(1-Ramp(.6f,.96f,ferry));
            float impact=ferry<0?0:Ramp(.54f,.72f,ferry)*(1-Ramp(.72f,1,ferry));
            bones[0].localPosition=pelvis+new Vector3(.013f*tramp,-.013f-.033f*march-.007f*charge+.005f*march*Mathf.Cos(cycle*2)-.012f*raise-.012f*hurt-.24f*loss-.028f*(1-arrival),-.014f*vigil+.012f*raise);
            Rotate(0,1.2f*tramp+7f*loss,1.5f*tramp,1.7f*tramp+9*loss);Rotate(1,.45f*rest+.8f*raise-.5f*tramp,0,-.45f*tramp);
            Rotate(2,1.1f*rest-6*vigil+7*raise+5*chargeBrace-5*hurt+9*loss,1.7f*tramp,0);
            Rotate(3,-.6f*rest-4*raise-3*impact+2*tramp,2*Mathf.Sin(t*.81f)+5*hurt,0);Rotate(4,0,0,4*Mathf.Sin(t*1.5f));Rotate(5,0,0,6*Mathf.Sin(t*1.5f-0.48f));
            // Bones 18 and 19 swing mirrored; 20 to 22 follow the gait with a growing lag.
            for(int ear=0;ear<2;ear++)Rotate(18+ear,0,(ear==0?-1:1)*(2*Mathf.Sin(t*2.1f+ear*.4f)+6*vigil-7*raise-5*charge+3*tramp),0);
            for(int end=0;end<3;end++){float tip=Mathf.Sin(cycle-end*.45f)*march;Rotate(20+end,2*Mathf.Sin(t*1.6f-.45f*end)-4*tip-7*raise-5*chargeBrace-4*impact-3*hurt,3*Mathf.Sin(t*.99f-.36f*end)+2*tip,0);}
            // Upgraded rigs step the legs in Marshal instead.
            if(!Enhanced)for(int leg=0;leg<4;leg++)MountStep(leg,cadence,loss);
            RiderTurn(1,2+rest-6*vigil+11*raise+9*chargeBrace-8*hurt+3*impact+15*loss,-5-12*vigil+18*raise-2*tramp,-2*tramp+4*hurt);
            RiderTurn(2,-2-rest+3*vigil-8*raise-6*chargeBrace+5*hurt,5+9*vigil-13*raise+4*Mathf.Sin(t*.85f),tramp);
            RiderTurn(15,-2,3,0);RiderTurn(16,-3,-4-5*raise,1);RiderTurn(3,-10-9*chargeBrace+3*tramp,6,6);RiderTurn(4,-30-13*vigil-8*chargeBrace,0,0);RiderTurn(5,5,0,0);
            RiderTurn(9,-14-55*vigil-64*raise-16*chargeBrace+3*tramp,-7,-7-8*vigil);RiderTurn(10,-36-21*vigil+28*raise-9*chargeBrace,0,0);RiderTurn(11,6-9*raise,0,4);
        }
        /// <summary>
        /// Quadruped foot per leg, 0 and 1 being rear. Each foot holds still while the body
        /// advances (z = swing - u) and hops forward in short windows: segments end at travel,
        /// travel+0.5 and 1, and each hop is centred between the previous hold and that end, at
        /// most 0.24 wide. Leg 2 (travel 0) hops between 0.13 and 0.37 and again between 0.63 and
        /// 0.87. Upgraded strikes add strike windows, and turns go through Replant.
        /// </summary>
        void MountStep(int leg,float u,float down)
        {
            bool rear=leg<2;float travel=(leg%2==0?0:.25f)+(rear?.12f:0),swing=0,cross=0;
            for(int segment=0;segment<3;segment++){float end=Mathf.Min(1,travel+.5f*segment);
                if(end<=swing)continue;float midpoint=(swing+end)*.5f,width=Mathf.Min(.12f,(end-swing)*.48f);
                if(u<midpoint-width)break;
                if(u<midpoint+width){float h=Mathf.InverseLerp(midpoint-width,midpoint+width,u);cross=Mathf.Pow(Mathf.Sin(Mathf.PI*h),2)*Mathf.Min(1,(end-swing)*3);swing=Mathf.SmoothStep(swing,end,h);break;}
                swing=end;}
            int first=6+3*leg;Transform thigh=bones[first],shin=bones[first+1],ankle=bones[first+2];Rotate(first,0,0,0);Rotate(first+1,0,0,0);Rotate(first+2,0,0,0);
            bool official=Enhanced;
            // Upgraded rigs sit slightly lower and keep the full stride; the hop lifts higher
            // while Charging.
            var sole=mountFeet[leg]+new Vector3(0,(official?-.00095f:-.004f)+(Charging?.068f:.055f)*cross,(swing-u)*(official?1f:.98f));
            if(official&&StrikePhase>=0)
            {
                float u1=StrikePhase,begin=rear?.308f:.462f,peak=rear?.46f:.55f,peak1=rear?.784f:.592f,finish=rear?.939f:.78f;
                if(extraReach>0)
                {
                    begin=rear?.364f:.442f;peak=rear?.526f:.577f;peak1=rear?.694f:.601f;finish=rear?.951f:.848f;
                    if(leg==0){peak=.513f;peak1=.741f;}
                    if(leg==3){begin=.479f;peak=.598f;peak1=.602f;finish=.795f;}
                }
                float crest=SwingHeight(begin,peak,u1)+SwingHeight(peak1,finish,u1);
                // Rear feet travel a little more than the contact advance and front feet a little
                // less; an advance under 0.1 cuts the travel to a quarter.
                float coax=AdvanceAtContact+(rear?.027f:-.062f);
                float descend=(AdvanceAtContact<.1f?.25f:1)*coax*Ramp(begin,peak,u1)*(1-Ramp(peak1,finish,u1));
                // RootAt is subtracted so a planted foot stays put while the root lunges.
                sole.z+=descend-RootAt(u1);sole.y+=.043f*crest;cross+=crest;
            }
            var route=official?Replant(ref sole,mountFeet[leg],leg,true,ref cross):Quaternion.identity;
            var ray=transform.TransformPoint(sole)-thigh.position;
            float upper=Vector3.Distance(thigh.position,shin.position),lower=Vector3.Distance(shin.position,ankle.position);
            float span=Mathf.Clamp(ray.magnitude,Mathf.Abs(upper-lower)+.0001f,upper+lower-.0001f);
            float cut=(upper*upper-lower*lower+span*span)/(2*span);
            // Front knees bend forward and rear joints backward.
            var along=ray.normalized;var bend=Vector3.ProjectOnPlane(transform.forward*(rear?-1:1),along).normalized;
            var knee=thigh.position+along*cut+bend*Mathf.Sqrt(Mathf.Max(0,upper*upper-cut*cut));
            thigh.rotation=Quaternion.FromToRotation(shin.position-thigh.position,knee-thigh.position)*thigh.rotation;
            shin.rotation=Quaternion.FromToRotation(ankle.position-shin.position,thigh.position+along*span-shin.position)*shin.rotation;
            ankle.rotation=transform.rotation*route*Quaternion.Euler(5*cross,0,0);
            // Fall collapse: blends toward a folded pose scaled by down, fully by 0.55.
            if(down>0)
            {Quaternion hock=thigh.localRotation,knee1=shin.localRotation,foot=ankle.localRotation;float yield=Ramp(0,.55f,down);
                thigh.localRotation=Quaternion.Slerp(hock,Quaternion.Euler((rear?-27:31)*down,0,0),yield);
                shin.localRotation=Quaternion.Slerp(knee1,Quaternion.Euler((rear?59:-64)*down,0,0),yield);
                ankle.localRotation=Quaternion.Slerp(foot,Quaternion.identity,yield);}
        }
        /// <summary>
        /// Arm IK ending with the hand at a set orientation: grasp is the wanted wrist rotation,
        /// from the weapon or, for the engineer, from the body. hilt is the grip point in wrist
        /// space, read from the grip marker when one exists, and the wrist target is moved back by
        /// grasp*hilt so that point lands on palm. pole sets the elbow direction in body space.
        /// </summary>
        void Reach(int shoulder,Vector3 palm,Vector3 pole)
        {
            Transform cuff=bones[shoulder],elbow=bones[shoulder+1],wrist=bones[shoulder+2];
            bool official=shoulder==3,musket=unitName=="Archer",sniper=unitName=="Rowan the Sniper";
            var grasp=unitName=="Field Engineer"?transform.rotation*Quaternion.Euler(-36,official?15:-8,official?64:-13):weapon.rotation*Quaternion.Euler(musket?(official?-14:-74):(official?-45:-16),official?4:-12,musket?(official?0:38):official?82:-12);
            Vector3 hilt=new(official?-.013f:.013f,-.054f,sniper?.034f:unitName=="Musketeer"?.037f:.023f);
            var grip=official?leftGrip:rightGrip;if(grip){hilt=wrist.InverseTransformPoint(grip.GripCenter);
                // The engineer's hands turn 76% of the way to align the finger curve with the
                // weapon shaft: arm 9 always, arm 3 only while |Aim| exceeds 0.1.
                if(unitName=="Field Engineer" && (!official || Mathf.Abs(Aim)>.1f)){
                    var across=grasp*wrist.InverseTransformDirection(grip.Across.normalized);
                    var shaft=Vector3.Dot(across,weapon.up)<0?-weapon.up:weapon.up;
                    grasp=Quaternion.Slerp(Quaternion.identity,Quaternion.FromToRotation(across,shaft),.76f)*grasp;
                }}
            var holdAt=transform.TransformPoint(palm)-grasp*hilt;
            var along=(holdAt-cuff.position).normalized;
            float upper=Vector3.Distance(elbow.position,cuff.position),lower=Vector3.Distance(wrist.position,elbow.position);
            float span=Mathf.Clamp(Vector3.Distance(holdAt,cuff.position),Mathf.Abs(upper-lower)+.001f,upper+lower-.001f);
            float cut=(upper*upper-lower*lower+span*span)/(2*span);
            var crook=Vector3.ProjectOnPlane(transform.TransformDirection(pole),along).normalized;
            var knuckle=cuff.position+along*cut+crook*Mathf.Sqrt(Mathf.Max(0,upper*upper-cut*cut));
            cuff.rotation=Quaternion.FromToRotation(elbow.position-cuff.position,knuckle-cuff.position)*cuff.rotation;
            elbow.rotation=Quaternion.FromToRotation(wrist.position-elbow.position,holdAt-elbow.position)*elbow.rotation;
            wrist.rotation=grasp;
        }
        /// <summary>
        /// Stretches the bow string from both limb tips to the drawing fingers and lays the arrow
        /// along it, all in the weapon's space. Each piece is a unit mesh scaled along its up axis
        /// between two points. As recoil rises the nock point returns to the string's rest at (0,
        /// 0.008, -0.232).
        /// </summary>
        void BowDraw(Vector3 fingers, float recoil)
        {
            void Span(Transform part, Vector3 e, Vector3 f, float width)
            {
                var span = f - e;
                part.localPosition = (e + f) * .5f;
                part.localRotation = Quaternion.FromToRotation(Vector3.up, span);
                part.localScale = new Vector3(width, span.magnitude, width);
            }
            // Parts are made on first use and reused.
            if (!stringTop)
            {
                stringTop=Fitting("Upper serving",Forge.Disc,"9F8969");stringBottom=Fitting("Lower serving",Forge.Disc,"9F8969");shaft=Fitting("Nocked shaft",Forge.Disc,"7F5540");
                arrowHead=Fitting("Broadhead",Forge.Spike,"B2BCBC");feathers=Fitting("Fletching",Forge.Gem,"DBCAA1");
            }
            var local=weapon.InverseTransformPoint(transform.TransformPoint(fingers));
            local=Vector3.Lerp(local,new Vector3(0,.008f,-.232f),Mathf.SmoothStep(0,1,recoil));
            Span(stringTop,new Vector3(0,.325f,-.232f),local,.0027f);Span(stringBottom,new Vector3(0,-.325f,-.232f),local,.0027f);
            var outward=(new Vector3(.014f,.014f,0)-local).normalized;
            Span(shaft,local,local+outward*.38f,.0045f);Span(arrowHead,local+outward*.38f,local+outward*.41f,.018f);
            Span(feathers,local,local+outward*.05f,.019f);
            // The arrow shows only before release (strike under 0.34, or from 0.92) and while
            // recoil is below 0.12.
            bool nocked=recoil<.12f&&(StrikePhase<.34f||StrikePhase>=.92f);
            shaft.gameObject.SetActive(nocked);arrowHead.gameObject.SetActive(nocked);feathers.gameObject.SetActive(nocked);
        }
        /// <summary>
        /// Ranged units: hold is the larger of Aim and the swing size (negative swing counts
        /// double), and settle lowers the stance while holding. The body comes from the unit's own
        /// method, then the weapon is placed in body space and both arms reach it: arm 3 to a rest
        /// point on the weapon, arm 9 to the stock or, for the archer, a point that slides to a
        /// fixed draw position as hold rises.
        /// </summary>
        void MarksmanPose(float t,float step,float walk,float swing,float recoil,float sink)
        {
            bool archer=unitName=="Archer", scout=unitName=="Rowan the Sniper", vespera=unitName=="Vespera the Deadeye";
            float hold=Mathf.Max(Aim,Mathf.Clamp01(Mathf.Max(-2f*swing,swing))),armed=Mathf.Max(0,swing);
            float reload=Reloading&&hold<.01f?1:0;
            float settle=(scout?.035f:0)+(scout|vespera?.078f:.023f)*hold;
            if(archer)ArcherBody(t,step,hold,recoil,sink);
            else if(scout||vespera)ScoutBody(t,step,hold,recoil,sink,reload,scout);
            else if(unitName=="Musketeer")MusketeerBody(t,step,hold,recoil,sink,reload,armed);
            else
            {
                bones[0].localPosition=pelvis+Vector3.up*(0.006f*Mathf.Sin(t*2)+0.020f*Mathf.Abs(walk)-settle-0.24f*sink);
                Rotate(0,4+8*settle,-8+walk*4,0);
                Rotate(1,3+8*recoil+12*sink,19+11*hold,4*recoil);
                Rotate(2,-4+6*recoil+9*reload,-16+5*Mathf.Sin(t*.8f)*(1-hold),-4*hold);
                for(int side=0;side<2;side++)
                {
                    int shoulder=3+6*side;float facing=(2*side-1)*walk;
                    Rotate(shoulder,0,0,0);Rotate(shoulder+1,0,0,0);Rotate(shoulder+2,0,0,0);
                    Rotate(shoulder+3,22*facing-11*hold-32*sink,0,0);Rotate(shoulder+4,22*Mathf.Max(0,-facing)+22*hold+72*sink,0,0);Rotate(shoulder+5,-12*facing-14*hold,0,0);
                }
                Rotate(15,3*walk+2*Mathf.Sin(t*2),0,0);Rotate(16,5*walk+3*Mathf.Sin(t*2-.5f)-5*armed,0,0);
            }
            // Weapon position in body space, lifted and pushed forward by hold; armed pulls it
            // back by up to 0.032.
            var sight=archer?new Vector3(-.121f, .63f+.15f*hold, .19f+.11f*hold):new Vector3(.085f,.669f+(.128f+(scout?.023f:0))*hold,.157f);
            sight+=Vector3.up*(-settle-.22f*sink+.006f*Mathf.Sin(2*t))+Vector3.back*(armed*.032f);
            weapon.localPosition=sight;
            weapon.localRotation=Quaternion.Euler(archer?3+22*sink:12*(1-hold)-4*armed+32*sink,archer?-51:-32*(1-hold)-3,archer?18*(1-hold):4*(1-hold));
            var leftrest=archer?sight:sight+weapon.localRotation*new Vector3(-0.009f,-0.027f,0.132f);
            Reach(3,leftrest,new Vector3(-1f,-0.8f,0));
            var stock=archer?Vector3.Lerp(sight+weapon.localRotation*new Vector3(0,.008f,-.235f),new(.136f,.845f-settle,.15f),hold):sight+weapon.localRotation*new Vector3(0.016f,-0.018f,reload*(0.065f+.030f*Mathf.Sin(5*t)));
            Reach(9,stock,new Vector3(1,-0.65f,-.2f));
            if (archer) BowDraw(stock, armed);
        }
    }
}

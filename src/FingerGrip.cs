/*
 * Poses a hand whose segments are stored three per finger, with item / 3 picking the finger and
 * item % 3 the joint. Each Pose call overwrites every joint rotation from curl and the mode flags.
 */
using UnityEngine;

namespace Valrerex
{
    public sealed class FingerGrip : MonoBehaviour
    {
        public Transform[] segments;

        public Vector3[] bendAxes, tipOffsets;
        public float curl;
        public bool toolSupport, bowString, triggerHand;

        public Vector3 GripCenter
        {
            get
            {
                var knuckle = segments[6]; var tip = segments[8];
                return Vector3.Lerp(knuckle.position, tip.TransformPoint(tipOffsets[2]), .53f);
            }
        }

        public Vector3 Across => segments[12].position - segments[3].position;

        public void Pose(float activity, float release)
        {
            float joints = toolSupport ? Mathf.Lerp(.13f, 1, activity) : bowString ? 1 - release : .94f + .06f * activity;
            for (int item = 0; item < segments.Length; item++)
            {
                int finger = item / 3, joint = item % 3;
                // With curl 90 and joints 1, finger 0's middle joint bends 90 * .67 = 60.3 degrees
                // about bendAxes[0].
                float bend = curl * (finger == 0 ? .67f : finger == 1 && triggerHand ? .53f : 1f) * joints * (joint == 1 ? 1f : joint == 0 ? .76f : .7f);
                segments[item].localRotation = Quaternion.AngleAxis(bend, bendAxes[finger]);
            }
        }
    }
}

/*
 * Checks calculations whose expected values are worked out by hand: hex colour parsing, the stride
 * curve that places and lifts each foot, and the joint rotations FingerGrip computes. The Near
 * helpers compare floats within a tolerance rather than exactly. Only the finger test creates
 * GameObjects, so it is the only one that resets the engine loop first.
 */
using UnityEngine;
using Valrerex;
using Xunit;

namespace Valrerex.Tests
{
    public class MathTests
    {
        /// <summary>
        /// The range is inclusive, so with the default 1e-4 an expected 0.5 accepts anything from
        /// 0.4999 to 0.5001.
        /// </summary>
        static void Near(float expected, float actual, float tolerance = 1e-4f) => Assert.InRange(actual, expected - tolerance, expected + tolerance);

        static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f)
        {
            Near(expected.x, actual.x, tolerance); Near(expected.y, actual.y, tolerance); Near(expected.z, actual.z, tolerance);
        }

        [Fact]
        public void ForgeHexParsesTheGamesColours()
        {
            Color c = Forge.Hex("E9C982");
            // Each channel is its byte divided by 255, for example 0x82 = 130 gives 130/255 ≈
            // 0.5098; a six-digit string with no alpha digits gives an alpha of 1.
            Near(0xE9 / 255f, c.r); Near(0xC9 / 255f, c.g); Near(0x82 / 255f, c.b); Assert.Equal(1f, c.a);
            // In the four-digit #RGBA form each digit is doubled, so 8 becomes 0x88 for alpha;
            // five digits match no form, so parsing fails.
            Assert.True(ColorUtility.TryParseHtmlString("#0F08", out var shortForm));
            Assert.Equal(new Color32(0, 0xFF, 0, 0x88), (Color32)shortForm);
            Assert.False(ColorUtility.TryParseHtmlString("#12345", out _));
        }

        [Fact]
        public void StrideLiftsEachFootAtTheMiddleOfItsSwing()
        {
            // Halfway through the lead foot's swing (0.32 to 0.8) it is highest and halfway along.
            float lead = BoardStride.Foot(.56f, true, out float leadLift);
            // The expected lead offset is .075 + .5 − .56 = 0.015, with full lift at mid-swing.
            Near(1f, leadLift); Near(.075f + .5f - .56f, lead);
            float trailing = BoardStride.Foot(.56f, false, out float trailingLift);
            // At the same phase the trailing foot is on the ground, with lift 0 and offset −.075 +
            // .615 − .56 = −0.02.
            Near(0f, trailingLift); Near(-.075f + .615f - .56f, trailing);
            // Over a whole stride each foot advances one stride, so its offset from the body repeats.
            Near(BoardStride.Foot(0, false, out _), BoardStride.Foot(1, false, out _));
            // These pin down engine behaviour the expected values depend on: Repeat wraps −.25 to
            // .75, PingPong folds 1.5 back to .5, and RoundToInt rounds halves to even, so 2.5
            // gives 2.
            Near(.75f, Mathf.Repeat(-.25f, 1)); Near(.5f, Mathf.PingPong(1.5f, 1)); Assert.Equal(2, Mathf.RoundToInt(2.5f));
        }

        [Fact]
        public void FingerGripBendsEachJointAboutItsFingersAxis()
        {
            EngineLoop.Reset();
            var grip = new GameObject("Hand").AddComponent<FingerGrip>();
            // Six segments make two fingers of three joints each, one bend axis per finger, so
            // segments[1] is finger 0's middle joint and segments[3] is finger 1's first joint.
            grip.segments = new Transform[6];
            for (int i = 0; i < 6; i++) grip.segments[i] = new GameObject("Segment " + i).transform;
            grip.bendAxes = new[] { Vector3.right, Vector3.forward };
            grip.curl = 90; grip.triggerHand = true;
            grip.Pose(1, 0);
            // Finger 0's middle joint: 90 * .67 = 60.3 degrees about x; finger 1's first joint on a
            // trigger hand: 90 * .53 * .76 = 36.252 degrees about z.
            Quaternion middle = grip.segments[1].localRotation, trigger = grip.segments[3].localRotation;
            Near(60.3f, Quaternion.Angle(Quaternion.identity, middle), 1e-2f);
            // A 60.3° turn about x tilts up toward +z, giving (0, cos 60.3°, sin 60.3°).
            Near(new Vector3(0, Mathf.Cos(60.3f * Mathf.Deg2Rad), Mathf.Sin(60.3f * Mathf.Deg2Rad)), middle * Vector3.up);
            // A positive turn about z tilts up toward −x, giving (−sin 36.252°, cos 36.252°, 0).
            Near(new Vector3(-Mathf.Sin(36.252f * Mathf.Deg2Rad), Mathf.Cos(36.252f * Mathf.Deg2Rad), 0), trigger * Vector3.up);
        }
    }
}

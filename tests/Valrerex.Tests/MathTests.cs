using UnityEngine;
using Valrerex;
using Xunit;

namespace Valrerex.Tests
{
    public class MathTests
    {
        static void Near(float expected, float actual, float tolerance = 1e-4f) => Assert.InRange(actual, expected - tolerance, expected + tolerance);

        static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f)
        {
            Near(expected.x, actual.x, tolerance); Near(expected.y, actual.y, tolerance); Near(expected.z, actual.z, tolerance);
        }

        [Fact]
        public void ForgeHexParsesTheGamesColours()
        {
            Color c = Forge.Hex("E9C982");
            Near(0xE9 / 255f, c.r); Near(0xC9 / 255f, c.g); Near(0x82 / 255f, c.b); Assert.Equal(1f, c.a);
            Assert.True(ColorUtility.TryParseHtmlString("#0F08", out var shortForm));
            Assert.Equal(new Color32(0, 0xFF, 0, 0x88), (Color32)shortForm);
            Assert.False(ColorUtility.TryParseHtmlString("#12345", out _));
        }

        [Fact]
        public void StrideLiftsEachFootAtTheMiddleOfItsSwing()
        {
            // Halfway through the lead foot's swing (0.32 to 0.8) it is highest and halfway along.
            float lead = BoardStride.Foot(.56f, true, out float leadLift);
            Near(1f, leadLift); Near(.075f + .5f - .56f, lead);
            float trailing = BoardStride.Foot(.56f, false, out float trailingLift);
            Near(0f, trailingLift); Near(-.075f + .615f - .56f, trailing);
            // Over a whole stride each foot advances one stride, so its offset from the body repeats.
            Near(BoardStride.Foot(0, false, out _), BoardStride.Foot(1, false, out _));
            Near(.75f, Mathf.Repeat(-.25f, 1)); Near(.5f, Mathf.PingPong(1.5f, 1)); Assert.Equal(2, Mathf.RoundToInt(2.5f));
        }

        [Fact]
        public void EulerTurnsZThenXThenYAndReadsBack()
        {
            Near(new Vector3(0, -1, 0), Quaternion.Euler(90, 90, 0) * Vector3.forward);
            Near(new Vector3(1, 0, 0), Quaternion.Euler(0, 90, 0) * Vector3.forward);
            Near(new Vector3(0, 1, 0), Quaternion.Euler(0, 0, 90) * Vector3.right);
            Near(new Vector3(30, 200, 315), Quaternion.Euler(30, 200, -45).eulerAngles, 1e-2f);
            foreach (var e in new[] { new Vector3(120, 10, 0), new Vector3(90, 30, 40), new Vector3(-90, 0, 15), new Vector3(5, -170, 359) })
            {
                var q = Quaternion.Euler(e);
                Vector3 back = q.eulerAngles;
                Assert.InRange(back.x, 0, 360); Assert.InRange(back.y, 0, 360); Assert.InRange(back.z, 0, 360);
                Assert.InRange(Quaternion.Angle(q, Quaternion.Euler(back)), 0, .05f);
            }
            var look = Quaternion.LookRotation(new Vector3(1, -1, 1), Vector3.up);
            Near(new Vector3(1, -1, 1).normalized, look * Vector3.forward);
            Near(0, Vector3.Dot(look * Vector3.right, Vector3.up));
            Near(new Vector3(0, 0, 1), Quaternion.FromToRotation(Vector3.up, Vector3.forward) * Vector3.up);
            Near(45, Quaternion.Angle(Quaternion.identity, Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(0, 90, 0), .5f)), 1e-2f);
        }

        [Fact]
        public void FingerGripBendsEachJointAboutItsFingersAxis()
        {
            EngineLoop.Reset();
            var grip = new GameObject("Hand").AddComponent<FingerGrip>();
            grip.segments = new Transform[6];
            for (int i = 0; i < 6; i++) grip.segments[i] = new GameObject("Segment " + i).transform;
            grip.bendAxes = new[] { Vector3.right, Vector3.forward };
            grip.curl = 90; grip.triggerHand = true;
            grip.Pose(1, 0);
            // Finger 0's middle joint: 90 * .67 = 60.3 degrees about x; finger 1's first joint on a
            // trigger hand: 90 * .53 * .76 = 36.252 degrees about z.
            Quaternion middle = grip.segments[1].localRotation, trigger = grip.segments[3].localRotation;
            Near(60.3f, Quaternion.Angle(Quaternion.identity, middle), 1e-2f);
            Near(new Vector3(0, Mathf.Cos(60.3f * Mathf.Deg2Rad), Mathf.Sin(60.3f * Mathf.Deg2Rad)), middle * Vector3.up);
            Near(new Vector3(-Mathf.Sin(36.252f * Mathf.Deg2Rad), Mathf.Cos(36.252f * Mathf.Deg2Rad), 0), trigger * Vector3.up);
        }

        [Fact]
        public void TrsAppliesScaleRotationTranslationAndInverts()
        {
            Vector3 p = new Vector3(1, -2, 3), s = new Vector3(2, .5f, 3), v = new Vector3(.3f, 4, -1);
            Quaternion r = Quaternion.Euler(20, -35, 70);
            Matrix4x4 m = Matrix4x4.TRS(p, r, s);
            Near(p + r * Vector3.Scale(s, v), m.MultiplyPoint3x4(v));
            Near(v, m.inverse.MultiplyPoint3x4(m.MultiplyPoint3x4(v)));
            Near(r * Vector3.Scale(s, v), m.MultiplyVector(v));
            Matrix4x4 product = m * m.inverse;
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    Near(row == column ? 1 : 0, product[row, column]);
            Near(m[0, 3], m.transpose[3, 0]);
            Assert.Equal(Matrix4x4.Translate(p) * Matrix4x4.Rotate(r) * Matrix4x4.Scale(s), m, new MatrixNear());
        }

        class MatrixNear : System.Collections.Generic.IEqualityComparer<Matrix4x4>
        {
            public bool Equals(Matrix4x4 a, Matrix4x4 b)
            {
                for (int i = 0; i < 16; i++) if (System.Math.Abs(a[i] - b[i]) > 1e-4f) return false;
                return true;
            }

            public int GetHashCode(Matrix4x4 m) => 0;
        }

        [Fact]
        public void PerspectiveCameraPicksTheBoardPointItProjects()
        {
            EngineLoop.Reset();
            Screen.width = 1280; Screen.height = 720;
            Assert.Null(Camera.main);
            var view = new GameObject("Tactical camera").AddComponent<Camera>();
            view.tag = "MainCamera";
            Assert.Same(view, Camera.main);
            view.fieldOfView = 34; view.nearClipPlane = .1f; view.farClipPlane = 90;
            view.transform.position = new Vector3(0, 8, -6);
            view.transform.rotation = Quaternion.LookRotation(-view.transform.position);
            Vector3 forward = view.transform.rotation * Vector3.forward;
            Near(new Vector3(640, 360, 5), view.WorldToScreenPoint(view.transform.position + forward * 5), 1e-3f);
            // A board point goes to the screen and back, and the ray through that pixel meets the
            // board plane at the same point, as Arena.Pick casts it.
            var board = new Vector3(2.5f, .13f, 1.5f);
            Vector3 screen = view.WorldToScreenPoint(board);
            Assert.True(screen.x > 640 && screen.y > 360);
            Near(board, view.ScreenToWorldPoint(screen), 1e-3f);
            Ray ray = view.ScreenPointToRay(screen);
            Near(.1f, Vector3.Dot(ray.origin - view.transform.position, forward), 1e-4f);
            Assert.True(new Plane(Vector3.up, Vector3.up * .13f).Raycast(ray, out float hit));
            Near(board, ray.GetPoint(hit), 1e-3f);
            Near(board, view.ViewportToWorldPoint(view.WorldToViewportPoint(board)), 1e-3f);
            view.enabled = false;
            Assert.Null(Camera.main);
        }

        [Fact]
        public void CurveEvaluatesKeysAndHermiteBetween()
        {
            var hill = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1), new Keyframe(2, 0));
            Assert.Equal(0, hill.Evaluate(-1)); Assert.Equal(1, hill.Evaluate(1)); Assert.Equal(0, hill.Evaluate(3));
            Near(.5f, hill.Evaluate(.5f)); Near(.15625f, hill.Evaluate(.25f)); Near(.84375f, hill.Evaluate(1.25f));
            var line = new AnimationCurve(new Keyframe(0, 0, 2, 2), new Keyframe(2, 4, 2, 2));
            Near(1.5f, line.Evaluate(.75f));
            Near(5, AnimationCurve.EaseInOut(0, 0, 2, 10).Evaluate(1));
        }

        [Fact]
        public void RandomRangeExcludesMaxAndStateReplays()
        {
            Random.InitState(7);
            var saved = Random.state;
            var first = new int[40];
            for (int i = 0; i < first.Length; i++) { first[i] = Random.Range(0, 3); Assert.InRange(first[i], 0, 2); }
            Random.state = saved;
            for (int i = 0; i < first.Length; i++) Assert.Equal(first[i], Random.Range(0, 3));
            Assert.Contains(0, first); Assert.Contains(2, first);
        }
    }
}

/*
 * Builds a full pose on every call to Pose. Joints are reset to their rest transforms, then
 * rotated by layered sine terms driven by time, stride phase, swing, recoil, arrival and Fall.
 * Each of four legs then gets a two-bone solve that places its foot on a target. The same values
 * are passed on to StormhornCurrent. Swing below zero drives brace and above zero drives guard.
 */
using UnityEngine;

namespace Valrerex {
    /// <summary>Whole-body forward lean, keyframed walking with planted feet, wind-up contortion and
    /// impact recoil.</summary>
    public sealed class StormhornMotion : MonoBehaviour {
        public Transform[] joints;
        /// <summary>
        /// Rest holds local positions indexed like joints.
        /// </summary>
        public Vector3[] rest;
        /// <summary>Collapse: the figure sinks into a kneeling bow.</summary>
        public float Fall;
        StormhornCurrent current;

        void Awake() { current=gameObject.AddComponent<StormhornCurrent>(); current.Bind(this); }

        /// <summary>
        /// Rotate replaces rather than adds, which works because Pose resets every joint first.
        /// </summary>
        void Rotate(int n,float pitch,float yaw=0,float roll=0) { joints[n].localRotation=Quaternion.Euler(pitch,yaw,roll); }

        public void Contact(Vector3 target) { current.Contact(target); }

        public void Pose(float t,float stride,float swing,float recoil,float arrival) {
            // The leg solve multiplies onto current rotations, so without this reset, poses would
            // build up from frame to frame.
            for (int i=0;i<joints.Length;i++) { joints[i].localPosition=rest[i]; joints[i].localRotation=Quaternion.identity; }
            // Example: swing −.5 gives brace 1 and guard 0.
            float gait=Mathf.Sin(stride*Mathf.PI*2), fade=1-arrival, brace=Mathf.Clamp01(-2*swing), guard=Mathf.Clamp01(swing);
            float weight=Mathf.Sin(t*2.4f), kneel=Mathf.SmoothStep(0,1,Fall);
            joints[0].localPosition+=new Vector3(-.064f*kneel,-.005f+.006f*weight+.021f*Mathf.Abs(gait)-.05f*fade-.035f*brace-.24f*kneel,-.023f*brace+.025f*guard);
            Rotate(0,3*gait+3*brace-7*kneel,0,2*gait+38*kneel);
            Rotate(1,weight*.9f+3*brace,0,0); Rotate(2,2*brace-3*guard-7*recoil,0,0); Rotate(3,3*fade+7*brace+4*guard,0,0);
            Rotate(4,2*weight+12*brace+9*guard-15*recoil+12*kneel,3*Mathf.Sin(t*.89f));
            Rotate(5,12*brace+6*guard-5*recoil,3*Mathf.Sin(t*.6f),-6*recoil);
            Rotate(6,4+6*gait,8*Mathf.Sin(t*2.7f));
            for (int i=0;i<3;i++) Rotate(27+i,2*Mathf.Sin(t*2.8f+i)+5*brace-7*recoil);
            for (int s=0;s<4;s++) {
                bool front=s<2;
                int side=s%2==0?-1:1, i=7+5*s;
                // Diagonal legs share a phase: front-left and back-right both get −gait.
                float push=gait*(front?side:-side);
                // A foot lifts only while push is positive; otherwise it stays planted at height
                // .092.
                Vector3 target=transform.TransformPoint(new Vector3(side*(.15f+.025f*kneel),.092f+Mathf.Max(push,0)*.09f,(front?.146f:-.419f)+.16f*push+(front?.05f:-.02f)*brace));
            Vector3 aim=(target-joints[i+1].position).normalized;
            float reach=Vector3.Distance(joints[i+1].position,joints[i+2].position),foreReach=Vector3.Distance(joints[i+2].position,joints[i+3].position);
            // Clamping keeps the triangle solvable. Example: limbs .2 and .2 with distance .3 give
            // along .15 and a knee offset of about .132.
            float clip=Mathf.Clamp(Vector3.Distance(joints[i+1].position,target),Mathf.Abs(reach-foreReach)+.0001f,reach+foreReach-.0001f);
            float along=(clip*clip+reach*reach-foreReach*foreReach)/(2*clip);
            // Front knees bend backward and hind knees bend forward.
            Vector3 bend=Vector3.ProjectOnPlane(transform.forward*(front?-1:1),aim).normalized;
            Vector3 kneeGoal=along*aim+bend*Mathf.Sqrt(Mathf.Max(0,reach*reach-along*along));
            joints[i+1].rotation=Quaternion.FromToRotation(joints[i+2].position-joints[i+1].position,kneeGoal)*joints[i+1].rotation;
            // This runs after the hip turns, so it reads the moved knee and foot.
            joints[i+2].rotation=Quaternion.FromToRotation(joints[i+3].position-joints[i+2].position,target-joints[i+2].position)*joints[i+2].rotation;
            joints[i+3].rotation=transform.rotation*Quaternion.Euler(-12*Mathf.Max(push,0),0,0);
            }
            // Guard is passed as Sample's hit.
            current.Sample(t,stride,brace,guard,recoil,arrival,Fall);
        }
    }
}

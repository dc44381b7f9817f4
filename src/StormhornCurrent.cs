/*
 * Draws the creature's electric effects each pose: a pulsing emission glow on its skinned mesh,
 * and ten arcs, each a wide corona line with a thin bright core that shares its points. Bind must
 * run before Sample. StormhornMotion binds it in Awake, then passes its animation values to Sample
 * every pose. Contact records a strike point that one arc reaches toward briefly.
 */
using UnityEngine;

namespace Valrerex {
    public sealed class StormhornCurrent : MonoBehaviour {
        const int Samples=15;
        readonly LineRenderer[] lines=new LineRenderer[10], cores=new LineRenderer[10];
        readonly Vector3[] points=new Vector3[Samples];
        readonly MaterialPropertyBlock props=new MaterialPropertyBlock();
        static readonly int Tint=Shader.PropertyToID("_Tint"), Emission=Shader.PropertyToID("_EmissionColor");
        Material arc;
        StormhornMotion rig;
        SkinnedMeshRenderer skin;
        Vector3 contact;
        /// <summary>
        /// Starting far in the past keeps the contact pulse at zero until the first Contact.
        /// </summary>
        float discharge=-100;

        public void Bind(StormhornMotion motion) {
            rig=motion; skin=GetComponent<SkinnedMeshRenderer>();
            // The material must exist before the ribbons are made, because Ribbon assigns it;
            // every ribbon shares it, and OnDestroy releases it.
            arc=new Material(Resources.Load<Shader>("ArcLight"));
            for (int i=0;i<lines.Length;i++) {
                lines[i]=Ribbon("Storm corona");
                cores[i]=Ribbon("Arc core");
            }
        }

        LineRenderer Ribbon(string name) {
            LineRenderer line=Forge.Node(name,transform).gameObject.AddComponent<LineRenderer>();
            // Points are local, so all endpoints are first converted into this transform's space.
            line.useWorldSpace=false; line.positionCount=Samples; line.textureMode=LineTextureMode.Stretch;
            line.sharedMaterial=arc; line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows=false; line.enabled=false; return line;
        }

        public void Contact(Vector3 point) { contact=point; discharge=Time.time; }

        /// <summary>
        /// Turns an offset in a joint's own space into this object's local space.
        /// </summary>
        Vector3 Anchor(int joint,Vector3 offset) { return transform.InverseTransformPoint(rig.joints[joint].TransformPoint(offset)); }

        public void Sample(float t,float stride,float brace,float hit,float recoil,float arrival,float fall) {
            // Pulse is 1 at contact and falls linearly to 0 over .19 s.
            float pulse=Mathf.Clamp01(1-(Time.time-discharge)/.19f);
            // Kneel rises to 1 at fall .32 and returns to 0 by fall .64.
            float kneel=Mathf.Sin(Mathf.PI*Mathf.Clamp01(fall/.64f));
            float power=Mathf.Clamp01(brace*.82f+hit*.75f+pulse+recoil*.7f+kneel);
            // Step stays 1 until fall .56 and eases to 0 at .8, fading every effect out near full
            // collapse.
            float step=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.56f,.8f,fall));
            float breath=.5f+.5f*Mathf.Sin(7*t);
            props.Clear();
            props.SetColor(Emission,new Color(1.8f,3,5)*((1.3f+1.1f*breath+4.8f*power)*step));
            skin.SetPropertyBlock(props);

            for (int j=0;j<lines.Length;j++) {
                var line=lines[j];
                float speed=1.08f+.037f*j, offset=j*.367f;
                float travel=Mathf.Repeat(t*speed+offset,1);
                // Each arc flashes once per cycle. With power 0 it is visible for the first 31% of
                // travel; with power 1, for the first 78%.
                float flow=1-Mathf.SmoothStep(0,1,travel/(.31f+.47f*power));
                float alpha=flow*(.83f+power*.17f);
                Vector3 start, end; int side=j%2==0?-1:1;
                // Branch order matters: arcs 8 and 9 are placed before the arc 4 test, and without
                // a pulse, arc 4 falls through to the foot case.
                if (j<2) {
                    start=Anchor(5,new Vector3(side*.078f,.127f,-.064f)); end=Anchor(5,new Vector3(side*.168f,-.037f,.042f));
                } else if (j==2) {
                    start=Anchor(27,new Vector3(0,.04f,0)); end=Anchor(29,new Vector3(.02f,.044f,.02f));
                } else if (j==3) {
                    start=Anchor(29,new Vector3(.036f,.054f,0)); end=Anchor(5,new Vector3(-.095f,.118f,-.03f));
                } else if (j>=8) {
                    start=Anchor(1,new Vector3(side*.166f,.117f,-.095f)); end=Anchor(4,new Vector3(side*.18f,.108f,.04f));
                } else if (j==4 && pulse>0) {
                    start=Anchor(5,new Vector3(side*.15f,.055f,.02f)); end=transform.InverseTransformPoint(contact); alpha=pulse;
                } else {
                    // Arcs 4–7 spark from each leg's last joint, 7+5f+4, to a ground point pushed
                    // sideways, forward for the front legs and backward for the hind legs.
                    int f=j-4; start=Anchor(7+5*f+4,Vector3.zero);
                    float reach=.14f+.21f*kneel;
                    end=new Vector3(start.x+side*reach,.012f,start.z+(f<2?.11f:-.12f));
                    float foot=Mathf.Abs(Mathf.Sin(stride*2*Mathf.PI));
                    alpha=Mathf.Max(kneel*(.5f+.5f*flow),flow*Mathf.Clamp01(foot+recoil+.7f*(1-arrival)));
                }
                alpha*=step;
                // Below .025 alpha, both the corona and its core are hidden.
                cores[j].enabled=line.enabled=alpha>.025f;
                if (line.enabled) {
                    float amplitude=.011f+.018f*power;
                    for (int i=0;i<Samples;i++) {
                        // The bell curve is zero at both ends, so the arching and jitter never
                        // move the endpoints.
                        float s=i/(float)(Samples-1), bell=Mathf.Sin(Mathf.PI*s);
                        Vector3 p=Vector3.Lerp(start,end,s);
                        if (j<2) p+=new Vector3(side*.105f,.054f,-.057f)*bell;
                        else if (j>=8) p+=new Vector3(side*.077f,.095f,0)*bell;
                        else p.y+=(j<4?.075f:.06f)*bell;
                        // Flooring t*17 changes the jitter in steps 17 times a second, which gives
                        // a flicker. The j*49 term keeps the arcs out of sync.
                        float u=j*49+i*8.7f+Mathf.Floor(t*17)*1.37f;
                        p+=new Vector3(Mathf.Sin(u*2.1f),Mathf.Cos(u*3.1f),Mathf.Sin(u*.9f))*amplitude*bell;
                        points[i]=p;
                    }
                    line.SetPositions(points);
                    line.startWidth=.021f+.027f*power; line.endWidth=.012f+.015f*power;
                    props.Clear(); props.SetColor(Tint,new Color(.1f,.36f,2.5f,alpha));
                    line.SetPropertyBlock(props);
                    var core=cores[j]; core.SetPositions(points);
                    core.startWidth=line.startWidth*.35f; core.endWidth=line.endWidth*.35f;
                    // Tint overwrites the corona's value in the reused block, so the core keeps
                    // the same alpha.
                    props.SetColor(Tint,new Color(1.4f,2,3,alpha)); core.SetPropertyBlock(props);
                }
            }
        }

        void OnDestroy() { if (arc) Object.Destroy(arc); }
    }
}

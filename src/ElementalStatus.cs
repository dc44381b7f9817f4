/*
 * Tints a miniature's materials and shows a frost and fire shell around it while either status is
 * active. Awake sorts child renderers into two groups: those whose single material reads
 * _ElementCoat, and ordinary opaque slots whose base colour can be overridden. Set flips a status,
 * seeds its intensity and enables the component. LateUpdate eases ice, fire and the shatter pulse,
 * and Dress pushes them through property blocks to both groups and to a lazily built child shell.
 * The shell material and the three detail meshes from Lattice are static and shared by every
 * instance, and the last instance destroyed releases them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    [DisallowMultipleComponent]
    public sealed class ElementalStatus:MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance; it is created on first need and freed when live drops to zero.
        /// </summary>
        static Material enamel;
        static readonly int Coat=Shader.PropertyToID("_ElementCoat");
        static readonly int Base=Shader.PropertyToID("_BaseColor");
        static readonly int Pulse=Shader.PropertyToID("_Flare");
        /// <summary>
        /// One cached lattice per detail level, 0 to 2, indexed by CourtSettings.StatusDetail.
        /// </summary>
        static readonly Mesh[] shells=new Mesh[3];
        /// <summary>
        /// Counts instances that have run Awake, so OnDestroy frees the shared resources only for
        /// the last one.
        /// </summary>
        static int live;
        readonly MaterialPropertyBlock props=new MaterialPropertyBlock();
        readonly List<Renderer>tailored=new List<Renderer>();
        readonly List<(Renderer renderer,int slot,Color color)>ordinary=
            new List<(Renderer,int,Color)>();
        Miniature miniature;
        MeshFilter shell;
        MeshRenderer volume;
        /// <summary>
        /// Starts at -1 so the first Dress always assigns a shell mesh.
        /// </summary>
        int quality=-1;
        bool hot,cold;
        float ice,fire,phase,height,age,shatter;

        /// <summary>
        /// Lets other code recognise the shared shell material; it is false until the material
        /// exists.
        /// </summary>
        internal static bool IsVeil(Material m)=>enamel&&m==enamel;

        void Awake()
        {
            live++;
            miniature=GetComponent<Miniature>();
            // The unit id offsets the animation phase so that neighbouring miniatures do not pulse
            // in step.
            phase=miniature&&miniature.Unit!=null?miniature.Unit.Id*1.71f:0;
            height=miniature?Mathf.Max(miniature.LabelHeight-.045f,.35f):1;
            foreach(var renderer in GetComponentsInChildren<Renderer>())
            {
                // Only mesh and skinned renderers are handled, and those carrying IdleVisual are
                // left untouched.
                if(!(renderer is MeshRenderer||renderer is SkinnedMeshRenderer)||
                    renderer.TryGetComponent<IdleVisual>(out _))continue;
                var slots=renderer.sharedMaterials;
                if(slots.Length==1&&slots[0]&&slots[0].HasProperty(Coat))
                {tailored.Add(renderer);continue;}
                // A renderer that already has a property block is skipped so its existing
                // overrides are not replaced.
                if(renderer.HasPropertyBlock())continue;
                for(var i=0;i<slots.Length;i++)
                {
                    var m=slots[i];
                    // Only slots below render queue 3000 that expose both _BaseColor and
                    // _EmissionColor are tinted; their original colour is stored for blending.
                    if(!m||!m.HasProperty(Base)||!m.HasProperty("_EmissionColor")||m.renderQueue>=3000)continue;
                    ordinary.Add((renderer,i,m.GetColor(Base)));
                }
            }
            // The component stays disabled until Set, so idle miniatures do no per-frame work.
            enabled=false;
        }

        void OnDestroy()
        {
            if(--live!=0)return;
            if(enamel)Destroy(enamel);
            for(var i=0;i<shells.Length;i++)if(shells[i])Destroy(shells[i]);
        }

        public void Set(bool freeze,bool active)
        {
            // Each status has its own flag, and switching one on lifts its intensity to a visible
            // minimum (ice 0.23, fire 0.31) instead of ramping from zero.
            if(freeze)
            {
                if(cold==active)return;
                // Freezing restarts shatter at 0; thawing sets it to 1, from which it decays in
                // about 0.26 s.
                cold=active;shatter=cold?0:1;if(cold)ice=Mathf.Max(.23f,ice);
            }
            else
            {if(hot==active)return;hot=active;if(hot)fire=Mathf.Max(.31f,fire);}
            // Repeated calls with an unchanged state return early above, so only real changes wake
            // the component and redraw at once.
            enabled=true;Dress();
        }

        void LateUpdate()
        {
            var dt=Time.deltaTime;age+=dt;
            // Ice rises at 5.9 per second and falls at 3.8, so a fresh freeze goes from 0.23 to
            // full in about 0.13 s and a thaw clears in about 0.26 s.
            ice=Mathf.MoveTowards(ice,cold?1:0,dt*(cold?5.9f:3.8f));
            // Fire rises at 8 per second and fades at 3.29, taking about 0.3 s to clear from full.
            fire=Mathf.MoveTowards(fire,hot?1:0,dt*(hot?8:3.29f));
            shatter=Mathf.MoveTowards(shatter,0,dt*3.8f);
            Dress();
            // The component turns itself off only after both intensities reach zero and neither
            // status is on.
            if(ice<=0&&fire<=0&&!cold&&!hot)enabled=false;
        }

        void Dress()
        {
            var alpha=miniature?miniature.SurfaceOpacity:1;
            // A nearly invisible miniature counts as inactive, so it gets neither shell nor tint.
            var active=(ice>0||fire>0)&&alpha>.001f;
            // coat packs ice and fire scaled by opacity, the miniature's world height and the
            // reciprocal of its height.
            var coat=new Vector4(ice*alpha,fire*alpha,transform.position.y,1/height);
            foreach(var tailor in tailored)
            {
                if(!tailor)continue;
                // Reading the block first keeps any other properties already set on that renderer.
                tailor.GetPropertyBlock(props);
                props.SetVector(Coat,active?coat:Vector4.zero);
                tailor.SetPropertyBlock(props);
            }
            foreach(var (renderer,slot,original) in ordinary)if(renderer)
            {
                // When inactive or partly transparent, the per-slot block is removed so the
                // material's own colour shows.
                if(!active||alpha<.999f)
                {renderer.SetPropertyBlock(null,slot);continue;}
                // Ice pulls toward pale blue by up to 66 %; fire then pulls toward orange by 0.39
                // less 0.19 per unit of ice, so full ice and full fire give weights of 0.66 and
                // 0.20.
                var chilled=Color.Lerp(original,new Color(.42f,.83f,1,original.a),ice*.66f);
                chilled=Color.Lerp(chilled,new Color(1,.44f,.2f,original.a),
                    fire*(.39f-.19f*ice));
                // Clearing first matters because props is shared with the tailored renderers
                // above.
                props.Clear();props.SetColor(Base,chilled);renderer.SetPropertyBlock(props,slot);
            }
            if(!active){if(volume)volume.enabled=false;return;}
            if(!volume)
            {
                if(!enamel)
                {
                    // The shader can be unsupported in headless runs; the per-unit coat still
                    // follows the state, so the rules do not depend on this presentation shell.
                    var shader=Resources.Load<Shader>("Performances/ElementVeil");
                    // Returning here leaves volume unset, so the next Dress tries to load the
                    // shader again.
                    if(!shader||!shader.isSupported)return;
                    enamel=new Material(shader){name="Forge and frost"};
                }
                var child=Forge.Node("Frost bloom and brush fire",transform);
                child.gameObject.layer=gameObject.layer;
                // Shell width follows height: height 1 gives 1.0, and height 0.35 gives 0.82 and
                // is clamped to 0.83. The Charge ability uses a fixed 1.19.
                var horizontal=miniature&&miniature.Unit.Card.ability=="Charge"?1.19f:
                    Mathf.Clamp(.73f+.27f*height,.83f,1.06f);
                child.localScale=new Vector3(horizontal,Mathf.Clamp(height,.63f,1.24f),horizontal);
                shell=child.gameObject.AddComponent<MeshFilter>();
                volume=child.gameObject.AddComponent<MeshRenderer>();
                volume.shadowCastingMode=ShadowCastingMode.Off;volume.receiveShadows=false;
                volume.motionVectorGenerationMode=MotionVectorGenerationMode.ForceNoMotion;
                volume.lightProbeUsage=LightProbeUsage.Off;
                volume.reflectionProbeUsage=ReflectionProbeUsage.Off;
                volume.sharedMaterial=enamel;
            }
            var level=CourtSettings.StatusDetail;
            // The mesh is swapped only when the detail setting changes; each level is built once
            // and shared.
            if(level!=quality)
            {
                quality=level;
                if(!shells[level])shells[level]=Lattice(level);
                shell.sharedMesh=shells[level];
            }
            volume.enabled=true;
            props.Clear();
            props.SetVector(Coat,coat);
            // Pulse carries the phase, shatter, elapsed age and detail level to the shader.
            props.SetVector(Pulse,new Vector4(phase,shatter,age,level));
            volume.SetPropertyBlock(props);
        }

        /// <summary>
        /// Every vertex gets a UV0 of (kind, seed, height fraction, angle): kind 0 marks the base
        /// quad, 2 the frost facets, 1 the flame blades, and 3 and 4 the two shiver groups.
        /// </summary>
        static Mesh Lattice(int level)
        {
            var points=new List<Vector3>();var data=new List<Vector4>();var tris=new List<int>();
            Vector3 Rad(float a)=>new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
            void Point(Vector3 hi,int kind,float seed,float hp,float theta)
            {points.Add(hi);data.Add(new Vector4(kind,seed,hp,theta));}
            void Triangle(int a,int b,int c){tris.Add(a);tris.Add(b);tris.Add(c);}
            // Joins the ring at first to the next ring of the same size with two triangles per
            // side, wrapping the last side back to the first vertex.
            void Course(int first,int sides)
            {
                for(var s=0;s<sides;s++)
                {
                    var a=first+s;var b=first+(s+1)%sides;
                    Triangle(a,a+sides,b);Triangle(b,a+sides,b+sides);
                }
            }
            // A flat 0.92 m square just above the ground closes the base.
            for(var c=0;c<4;c++)Point(new Vector3(c%2==1?.46f:-.46f,.022f,c>=2?.46f:-.46f),0,0,0,0);
            Triangle(0,2,1);Triangle(1,2,3);
            var sides=level==2?6:4;
            var rings=level==2?17:level==1?11:7;
            for(var k=0;k<rings;k++)
            {
                // Multiplying the index by a fixed fraction and wrapping it spreads seeds across
                // [0,1), so adjacent facets differ.
                var seed=Mathf.Repeat((k+1)*.618034f,1);
                var theta=Mathf.PI*2*k/rings;
                var outward=Rad(theta);
                var tangent=Rad(theta+1.57f);
                var max=.114f+seed*.183f;
                var start=points.Count;
                // Each facet has four bands: band 0 sits at the base, and band 3 is squeezed to
                // 0.012 so the facet closes to a near point at height max.
                for(var band=0;band<=3;band++)
                {
                    var fade=band==0?0:band==1?.23f:band==2?.74f:1;
                    var squeeze=band==0?.69f:band==1?1:band==2?.62f:.012f;
                    var wobble=squeeze*(.042f+seed*.024f);
                    var center=outward*(.207f+seed*.04f+fade*max*.343f)+
                        tangent*((seed-.5f)*.135f*fade);
                    center.y=.012f+fade*max;
                    for(var s=0;s<sides;s++)
                    {
                        var angle=Mathf.PI*2*s/sides;
                        // Only band 2 is bent up and down around its ring.
                        var curve=band==2?.032f*Mathf.Cos(angle+seed*Mathf.PI*2):0;
                        Point(center+Rad(angle+seed*2)*wobble+Vector3.up*curve,2,seed,fade,angle);
                    }
                    if(band>0)Course(start+(band-1)*sides,sides);
                }
            }
            // Detail levels 0, 1 and 2 give 6, 10 and 15 flame blades with 4, 4 and 9 steps; each
            // step is a ring with the shared side count.
            var blades=level==2?15:level==1?10:6;
            var flameSteps=level==2?9:4;
            for(var b=0;b<blades;b++)
            {
                var seed=Mathf.Repeat(b*.38197f+.217f,1);
                var outward=Rad(2*Mathf.PI*(b+.5f)/blades);
                var start=points.Count;
                for(var i=0;i<=flameSteps;i++)
                {
                    var y=i/(float)flameSteps;
                    // Width narrows toward the top but never drops below 0.6 % of its base, so the
                    // rings stay distinct.
                    var width=(.074f+.043f*seed)*Mathf.Max(.006f,
                        Mathf.Pow(1-y,1.13f)*(.88f+.32f*Mathf.Sin(y*4.51f)));
                    var center=outward*(.243f+.049f*seed-.028f*y);
                    center.y=.027f+y*(.205f+.234f*seed);
                    for(var q=0;q<sides;q++)
                    {
                        var theta=2*Mathf.PI*q/sides;
                        Point(center+Rad(theta+seed*Mathf.PI*2)*width,1,seed,y,theta);
                    }
                    if(i>0)Course(start+(i-1)*sides,sides);
                }
            }
            var around=level==2?27:level==1?11:0;
            // There are half again as many shivers as around, so 27 gives 40; the first around use
            // kind 3, the rest kind 4, and detail 0 has none.
            var shivers=around+around/2;
            for(var k=0;k<shivers;k++)
            {
                var start=points.Count;
                var seed=Mathf.Repeat(k*.618034f+.028f,1);
                for(var level2=0;level2<3;level2++)
                {
                    var loop=level2/2f;
                    for(var spoke=0;spoke<4;spoke++)
                    {
                        var angle=spoke*Mathf.PI*.5f;
                        // Each shiver is a thin spindle 0.035 tall, with a middle ring of radius
                        // 0.009 and nearly zero-radius ends.
                        var p=Rad(angle)*(level2==1?.009f:.0001f);
                        p.y=(loop-.5f)*.035f;
                        Point(p,k<around?3:4,seed,loop,angle);
                    }
                    if(level2>0)Course(start+(level2-1)*4,4);
                }
            }
            var mesh=new Mesh{name="Facets, rising fire, shivers · "+level};
            mesh.SetVertices(points);mesh.SetUVs(0,data);mesh.SetTriangles(tris,0);
            // Bounds are fixed by hand rather than computed, and they must be set before the
            // upload below frees the vertex data.
            mesh.bounds=new Bounds(Vector3.up*.46f,new Vector3(1.4f,1.26f,1.4f));
            // Releasing the CPU-side copy keeps only the GPU vertex buffer.
            mesh.UploadMeshData(true);
            return mesh;
        }
    }
}

/*
 * Builds one unit's 3D figure, keeps its hit box and label height, and animates it every frame.
 * Sculpt runs BuildBody, which tries body sources in a fixed order: cosmic rigs, set figures,
 * conquest models, company prefabs, the storm ram, hunter and recruit prefabs, reference fighters,
 * and finally a body sculpted in code. Every branch sets inspectionBounds, LabelHeight and a
 * facing yaw before it returns. The sculpted body collects bones, vertices, normals, UVs, weights
 * and per-material triangles in shared lists that Bake turns into one skinned mesh. Other code
 * writes Stride, Swing, Recoil, Arrival and Fade, and LateUpdate passes them to whichever rig was
 * built.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex {
    public sealed partial class Miniature: MonoBehaviour {
    /// <summary>
    /// Shared by every figure and keyed by map, tint, metallic and smoothness, so equal textiles
    /// reuse one material; nothing in this class removes entries.
    /// </summary>
    private static readonly Dictionary<string, Material>wardrobe=new Dictionary<string,Material>();
    /// <summary>
    /// Read once when the class loads; when the flag is present, Recruit cards skip both recruit
    /// prefabs and fall through to the later body sources.
    /// </summary>
    private static readonly bool originalRecruit=System.Array.IndexOf(System.Environment.GetCommandLineArgs(),"-originalRecruit")>=0;
    public Fighter Unit {get;private set;}
    /// <summary>
    /// Raised 0.34 while the unit fights for a side other than its home side, so a LabelHeight of
    /// 1.04 gives a plate at 1.38.
    /// </summary>
    internal float PlateHeight=>LabelHeight+(Unit!=null&&Unit.Side!=Unit.HomeSide?0.34f:0);
    /// <summary>
    /// Multipliers folded into localScale by the sampling paths; 1 means full size, and the scale
    /// is clamped to at least 0.001 so it never collapses to zero.
    /// </summary>
    public float Arrival=1,Fade=1;
    public float LabelHeight{get;private set;}
    internal float StatPlateWidth=44;
    /// <summary>
    /// Receives only the ray's pectoral fin bones in this class.
    /// </summary>
    private readonly List<UnityEngine.Transform>limbs=new List<UnityEngine.Transform>();
    private readonly List<JointChain>chains=new List<JointChain>();
    private SpellRadiance.Cast seal;
    /// <summary>
    /// Stops the seal so its effect does not outlive the figure; RefreshSeal starts a new one on
    /// the next LateUpdate if one is still needed.
    /// </summary>
    private void OnDisable(){seal?.Stop();seal=null;}
    private void RefreshSeal(){
    // A seal is needed while the unit has deathmarks, fights away from its home side, or is
    // cursed; when none hold, any running seal is stopped.
    if(Unit==null||(Unit.deathmarks<=0&&Unit.Side==Unit.HomeSide&&Unit.CurseUntil<=0)){
    if(seal!=null){seal.Stop();seal=null;}return;}
    if(seal==null){
    var root=GetComponentInParent<BattleDirector>();
    // Without a BattleDirector parent no seal is created, and the check is repeated every frame.
    if(!root)return;
    seal=SpellRadiance.For(root.gameObject).Begin("Astral",transform.position+Vector3.up,transform.position,"AB49FF",null);}
    // Runs every frame, so the insignia follows the figure and its three flags track deathmarks,
    // side change and curse.
    seal.Insignia(transform.position,LabelHeight,Unit.deathmarks>0,Unit.Side!=Unit.HomeSide,Unit.CurseUntil>0);}
    /// <summary>
    /// Takes the first available source: company muzzle, hunter muzzle, conquest release point, a
    /// point just in front of the launcher bone, and otherwise the front face of the local bounds.
    /// For example, center (0,0.5,0) with z extent 0.2 gives local (0,0.5,0.2).
    /// </summary>
    public Vector3 BoltOrigin=>company!=null&&company.muzzle!=null?company.muzzle.position:
    hunter!=null?hunter.Muzzle:conquest!=null&&conquest.ReleasePoint?conquest.ReleasePoint.position:launcher?launcher.TransformPoint(new Vector3(0,0.023f,0.26f)):
    transform.TransformPoint(InspectionBounds.center+Vector3.forward*InspectionBounds.extents.z);
/// <summary>
/// Expressed in the figure's local space, which HitBody depends on.
/// </summary>
public UnityEngine.Bounds InspectionBounds=>inspectionBounds;
    private UnityEngine.Bounds inspectionBounds;
    public bool UsesCompany=>company!=null||conquest!=null||cosmic!=null;
    public void SignalBrawler(){if(company!=null)company.Signal();}
    /// <summary>
    /// WardOrigin sits 0.07 in front of the company guard socket when one exists, and otherwise
    /// 0.52 above the figure's pivot.
    /// </summary>
    public void ChargePose(bool active){if(company!=null)company.Charging=active;}    public Vector3 WardOrigin=>company!=null&&company.GuardSocket!=null?
    company.GuardSocket.position+transform.forward*0.07f:transform.position+Vector3.up*0.52f;
    /// <summary>
    /// Null for every body that is not a company prefab.
    /// </summary>
    public Transform Blade=>company!=null?company.BladeSocket:null;
    public bool UsesStormhorn=>stormhorn!=null;
    private StormhornMotion stormhorn;
    /// <summary>
    /// Written by battle code and read only while sampling the storm ram, hunter, cosmic, conquest
    /// and company rigs.
    /// </summary>
    public float StormFall,Reload,HunterKick,HunterFall;
    /// <summary>
    /// Dereferences stormhorn directly, so callers must check UsesStormhorn first.
    /// </summary>
    public void StormContact(Vector3 target){stormhorn.Contact(target);}
    public bool UsesHunter=>hunter!=null;
    public bool UsesTimber=>timberRecruit!=null;
    /// <summary>
    /// LogCenter, RamTip and DropTimber all require the timber recruit; check UsesTimber before
    /// calling them.
    /// </summary>
    public Vector3 LogCenter=>timberRecruit.timber.position;
    /// <summary>
    /// Resamples immediately so the new fall progress shows without waiting for LateUpdate.
    /// </summary>
    public void DropTimber(float progress){timberRecruit.Fall=progress;SampleTimber();}
    public Vector3 RamTip=>timberRecruit.timber.TransformPoint(Vector3.right*0.4469f);
    public float RamReady,RamTravel;
    /// <summary>
    /// The per-unit phase offsets time so identical units do not move in lockstep.
    /// </summary>
    public void SampleHunter(){hunter.Pose(Time.time+phase,Stride,RamReady,HunterKick,Recoil,Arrival,Reload,HunterFall);}
    public void SampleTimber(){timberRecruit.Pose(Time.time+phase,Stride,Swing,Recoil,RamReady,RamTravel);}
    private RecruitMotion suppliedRecruit;
    private TimberRecruit timberRecruit;
    /// <summary>
    /// Moves the ray into local space and tests it against the local bounds, so the box turns with
    /// the figure.
    /// </summary>
    public bool HitBody(Ray ray,out float distance){var local=new Ray(transform.InverseTransformPoint(ray.origin),transform.InverseTransformDirection(ray.direction));
    float hit; if(!inspectionBounds.IntersectRay(local,out hit)){distance=0;return false;}
    // The hit point is taken back to world space and the distance measured there, so callers can
    // compare results across figures.
    distance=Vector3.Distance(ray.origin,transform.TransformPoint(local.GetPoint(hit)));return true;}
    internal float SurfaceOpacity{get;private set;}=1;
    /// <summary>
    /// Authored rigs handle their own fading and return early; only the remaining bodies use the
    /// generic material fade below.
    /// </summary>
    public void SetOpacity(float value){SurfaceOpacity=value;
    if(timberRecruit!=null){timberRecruit.Fade(value);return;}
    if(suppliedRecruit!=null){suppliedRecruit.Fade(value);return;}
    if(reference!=null){reference.Fade(value);return;}
    // On the first call only, each qualifying renderer's instanced materials are switched to URP
    // transparent alpha blending, with depth writes and shadow casting off. Idle visuals, archmage
    // displays, veils, spell surfaces and foil shaders keep their look. Renderers added after this
    // call are never faded.
    if(fading==null){fading=new List<Material>();foreach(var r in GetComponentsInChildren<Renderer>().Where(r=>!r.TryGetComponent<IdleVisual>(out _)&&!r.TryGetComponent<ArchmageDisplay>(out _)&&!ElementalStatus.IsVeil(r.sharedMaterial)&&!CompanyMotion.IsSpellSurface(r.sharedMaterial)&&(r.sharedMaterial==null||r.sharedMaterial.shader.name!="Valrerex/Unit Foil")))foreach(var m in r.materials){m.SetFloat("_Surface",1);m.SetFloat("_SrcBlend",(float)UnityEngine.Rendering.BlendMode.SrcAlpha);m.SetFloat("_DstBlend",(float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);m.SetFloat("_ZWrite",0);m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");m.SetShaderPassEnabled("ShadowCaster",false);m.renderQueue=(int)UnityEngine.Rendering.RenderQueue.Transparent;fading.Add(m);}}
    // Each call writes only the alpha of the cached materials.
    foreach(var m in fading){var c=m.color;c.a=value;m.color=c;}}
    private readonly List<Transform>bones=new List<Transform>();
    /// <summary>
    /// These lists run in parallel: entry i of vertices, normals, uv and weights all describe
    /// vertex i.
    /// </summary>
    private readonly List<Vector3>vertices=new List<Vector3>(),normals=new List<Vector3>();
    private readonly List<Vector2>uv=new List<Vector2>();
    private readonly List<BoneWeight>weights=new List<BoneWeight>();
    /// <summary>
    /// Each material's index list becomes one submesh in Bake.
    /// </summary>
    private readonly Dictionary<Material,List<int>>faces=new Dictionary<Material,List<int>>();
    private Transform torso,head,mantle,tail,launcher;
    private Material coat,uniform,glow,brass,steel,skin,dark,ivory,hair,linen;
    private bool human,ray,slime,hare,ram,boar,pup;
    /// <summary>
    /// Scale is applied as localScale while animating and is not baked into the mesh; phase offsets
    /// the animation clock.
    /// </summary>
    private float Scale,bodyY,phase;
    /// <summary>
    /// Starts at the card's printed hp.
    /// </summary>
    public int DisplayHP;
    /// <summary>
    /// Animation inputs written by battle code: Stride drives the gait cycle, Swing the attack
    /// lean, and Recoil the flinch.
    /// </summary>
    public float Stride,Swing,Recoil;
    /// <summary>
    /// BuildBody must run first, because AlignStructure and RefreshFinish read Unit.
    /// </summary>
    public void Sculpt(Fighter unit,bool previousRecruit=false){BuildBody(unit,previousRecruit);AlignStructure();
    if(GetComponentInParent<BattleDirector>()!=null){
        foreach(var drawn in GetComponentsInChildren<Renderer>(true))
            if(drawn is MeshRenderer||drawn is SkinnedMeshRenderer)drawn.renderingLayerMask|=2u;
    CourtInlay.Ground(this);}
    RefreshFinish();
    // An idle visual is attached only when the card names an idle theme.
    if(!string.IsNullOrEmpty(unit.Card.idleTheme))IdleVisual.Attach(this);}
    internal void AlignStructure(){
    // Runs after BuildBody, so these structures override the yaw it set.
    if(Unit.Card.ability=="Multiply")transform.rotation=Quaternion.identity;
    // Partners whose tile indices match modulo 14 face 90 degrees, others 180. For example, tiles
    // 3 and 17 give 90.
    if(Unit.Card.ability=="LinkedWall"&&Unit.WallPartner!=null)transform.rotation=Quaternion.Euler(0,Unit.Tile%Battle.Width==Unit.WallPartner.Tile%Battle.Width?90:180,0);}

    /// <summary>
    /// Each branch sets bounds, label height and yaw, then returns; the first source that exists
    /// wins.
    /// </summary>
    private void BuildBody(Fighter unit,bool previousRecruit){
        // For example, Id 2 gives a phase of 3.46 seconds.
        Unit=unit;DisplayHP=unit.Card.hp;phase=unit.Id*1.73f;
        if(CosmicRig.Supports(unit.Card.name)){
            // The yaw is mirrored for side 1, so the named figures turn 156 or 123 degrees and all
            // others 90.
            float yaw=unit.Card.name=="Hive Mind Nexus"?156f:CosmicRig.SpiritBank(unit.Card.name)!=null||unit.Card.name=="Ash Phoenix"||unit.Card.name=="Dusk Owl"?123f:90f;
            transform.rotation=Quaternion.Euler(0,unit.Side==0?yaw:-yaw,0);
            Character=new CosmicRig(transform,phase,unit.Card.name);
            // Spirits shrink to 0.6, giving a label at 1.04 × 0.6 = 0.624.
            float scale=Character.Spirit?0.6f:1f;inspectionBounds=new Bounds(Vector3.up*(0.45f*scale),new Vector3(0.91f,0.94f,0.91f)*scale);LabelHeight=1.04f*scale;
            if(Character.Wild){
                // A per-name height for wild rigs; unlisted names use 1.06.
                float scale_=unit.Card.name=="Hive Drone"?0.49f:unit.Card.name=="Hive Mender"?0.96f:
    unit.Card.name=="Hive Mind Nexus"?0.55f:unit.Card.name=="Hive Overmind"?1.06f:
    unit.Card.name=="Hive Ravager"?0.66f:unit.Card.name=="Hive Seer"?1.2f:
    unit.Card.name=="Hive Sentinel"?0.93f:unit.Card.name=="Hive Stalker"?0.61f:
    unit.Card.name=="Nebula Leviathan"?0.66f:unit.Card.name=="Starfall Colusus"?1.03f:
    unit.Card.name=="Astral Oracle"?1f:unit.Card.name=="Astral Sovereign"?1.17f:unit.Card.name=="Astral Warden"?1f:
    unit.Card.name=="Astral Weaver"?0.97f:unit.Card.name=="Celestial Acolyte"?0.89f:
    unit.Card.name=="Celestial Archon"?1.12f:unit.Card.name=="Celestial Guardian"?1.03f:
    unit.Card.name=="Celestial Luminary"?1.01f:unit.Card.name=="Solara, the Ascendant"?1.08f:
    unit.Card.name=="Chrono Sentinel"?1.05f:unit.Card.name=="Magma Lizard"?0.23f:
    unit.Card.name=="Coralback"?0.53f:unit.Card.name=="Cinder Fox"?0.59f:
    unit.Card.name=="Storm Prowler"?0.57f:unit.Card.name=="The Abyssal Leviathan"?0.91f:
    unit.Card.name=="Evolved Lizard"?0.24f:unit.Card.name=="Electric Titan"?0.69f:
    unit.Card.name=="Water Titan"?1.24f:unit.Card.name=="Obsidian Behemoth"?1.15f:
    unit.Card.name=="Storm Golem"?1.14f:unit.Card.name=="Earth Titan"?1.14f:
    unit.Card.name=="Rootling"?0.7f:unit.Card.name=="Ash Phoenix"?0.96f:
    unit.Card.name=="Dusk Owl"?0.8f:1.06f;
                // The box is scale_ tall and centered at half that height, with the label 0.08
                // above it. For example, 0.49 gives center 0.245 and label 0.57.
                inspectionBounds=new Bounds(Vector3.up*(scale_*0.5f),new Vector3(1.08f,scale_,1.08f));LabelHeight=scale_+0.08f;}
            return;
        }
        if(unit.Card.setName=="Cosmic Convergence"){
        cosmic=new CosmicFigure(transform,unit);inspectionBounds=new Bounds(Vector3.up*0.55f,new Vector3(0.73f,1.1f,0.52f));LabelHeight=1.15f;
        transform.rotation=Quaternion.Euler(0,unit.Side==0?90:-90,0);return;}
        // A null bank means a per-card model under the Elemental or Conquest folder; otherwise a
        // shared bank model ending in Battle is loaded.
        string bank=ConquestModel.Bank(unit.Card);
        var conquestModel=bank==null?Resources.Load<GameObject>((unit.Card.elemental?"Elemental/":"Conquest/")+unit.Card.name+"/Model"):
        Resources.Load<GameObject>("CosmicModels/"+bank+"Battle");
        // Bind returns the bounds used for hit tests, and the label sits 0.055 above their top.
        if(conquestModel){conquest=gameObject.AddComponent<ConquestModel>();inspectionBounds=conquest.Bind(conquestModel,unit.Card);
        LabelHeight=inspectionBounds.max.y+0.055f;transform.rotation=Quaternion.Euler(0,(unit.Side==0?1:-1)*90,0);return;}
        var prefab=Resources.Load<GameObject>("Company/"+unit.Card.name);
        if(prefab!=null){
            company=Instantiate(prefab,transform,false).GetComponent<CompanyMotion>();
            company.DressForPlay();
            if(unit.Card.name=="Aldous the Archmage")ArchmageDisplay.Bind(this,company);
            // Starts from the mesh bounds of the skinned renderer on the prefab root.
            inspectionBounds=company.GetComponent<SkinnedMeshRenderer>().sharedMesh.bounds;
            // Charging units and prefabs with a beam or guard also grow the box to cover every
            // child renderer.
            if(unit.Card.ability=="Charge"||company.beam!=null||company.guard!=null)
                foreach(var r in company.GetComponentsInChildren<Renderer>()){
                Bounds local=r is SkinnedMeshRenderer s?s.sharedMesh.bounds:r.localBounds;
                for(int i=0;i<8;i++){
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, covering all eight
                    // corners. For example, i=5 gives (+,-,+).
                    var corner=local.center+Vector3.Scale(local.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
                    // Each corner goes from the renderer's space through world into this figure's
                    // local space.
                    inspectionBounds.Encapsulate(transform.InverseTransformPoint(r.transform.TransformPoint(corner)));}}
            LabelHeight=inspectionBounds.max.y+0.055f;
            // FanBarrage units face by FacingX; others face +90 or -90 by side.
            transform.rotation=Quaternion.Euler(0,(unit.Card.ability=="FanBarrage"?unit.FacingX:(unit.Side==0?1:-1))*90,0);
            return;}
        if(unit.Card.name=="Thunder Ram"){
            var ramPrefab=Resources.Load<GameObject>("MeshyStormhorn");
            stormhorn=Instantiate(ramPrefab,transform,false).GetComponent<StormhornMotion>();inspectionBounds=stormhorn.GetComponent<SkinnedMeshRenderer>().sharedMesh.bounds;
            // This label gap is 0.048 rather than the 0.055 used elsewhere.
            LabelHeight=inspectionBounds.max.y+0.048f;
            transform.rotation=Quaternion.Euler(0,(unit.Card.ability=="FanBarrage"?unit.FacingX:(unit.Side==0?1:-1))*90,0);
            return;}
        if(unit.Card.name=="Bounty Hunter"){
            var hunterPrefab=Resources.Load<GameObject>("MeshyHunter");
            // If the hunter prefab is missing, control falls through to the later paths, ending in
            // the sculpted hunter.
            if(hunterPrefab!=null){
                hunter=Instantiate(hunterPrefab,transform,false).GetComponent<HunterMotion>();inspectionBounds=hunter.GetComponent<SkinnedMeshRenderer>().sharedMesh.bounds;
                LabelHeight=inspectionBounds.max.y+0.055f;
                transform.rotation=Quaternion.Euler(0,unit.Side==0?90:-90,0);
                // Sampled once here so the first visible frame is already posed.
                SampleHunter();
                return;}}
        if(unit.Card.name=="Recruit"&&!originalRecruit){
            // A previousRecruit skips the timber recruit and goes to the supplied recruit.
            if(!previousRecruit){
                var timberPrefab=Resources.Load<GameObject>("TimberRecruit");
                if(timberPrefab!=null){
                    timberRecruit=Instantiate(timberPrefab,transform,false).GetComponent<TimberRecruit>();
                    // Tells the timber rig which side it was loaded for.
                    timberRecruit.LoadedSide=unit.Side;
                    inspectionBounds=timberRecruit.GetComponent<SkinnedMeshRenderer>().sharedMesh.bounds;
                    LabelHeight=inspectionBounds.max.y+0.055f;
                    transform.rotation=Quaternion.Euler(0,unit.Side==0?111:-111,0);
                    return;}}
            var supplied=Resources.Load<GameObject>("SuppliedRecruit");
            if(supplied!=null){
                suppliedRecruit=Instantiate(supplied,transform,false).GetComponent<RecruitMotion>();
                suppliedRecruit.Initialize();
                inspectionBounds=suppliedRecruit.GetComponent<SkinnedMeshRenderer>().sharedMesh.bounds;
                LabelHeight=inspectionBounds.max.y+0.055f;
                transform.rotation=Quaternion.Euler(0,unit.Side==0?111:-111,0);
                return;}}
        // A null result means the card has no reference fighter, and the sculpted body is built.
        reference=ReferenceFighter.Create(transform,unit);
        if(reference!=null){
            // Bounds come from a SkinnedMeshRenderer on this object.
            inspectionBounds=GetComponent<SkinnedMeshRenderer>().sharedMesh.bounds;
            LabelHeight=reference.Height+0.055f;
            transform.rotation=Quaternion.Euler(0,unit.Side==0?111:-111,0);
            return;}
        // Sculpted fallback: materials, then bones and shells, then Bake.
        string name=unit.Card.name;
        // The listed names get the Human body; every other name gets Beast.
        human=new[]{"Villager","Recruit","Soldier","Street Fighter","Pit Fighter","Bounty Hunter"}.Contains(name);
        ray=name=="Tidal Ray";slime=name=="Muddle";
        uniform=Forge.Metal(unit.Side==0?"275E96":"923F3B",.45f);
        // Glow takes the team's color with emission, and the ray's eye shells use it.
        glow=Forge.Metal(Arena.Team(unit.Side),.2f,1.8f);brass=Forge.Metal("CBA361",.72f);steel=Forge.Metal("A7B6BE",.82f);
        ivory=Forge.Metal("EBD9AE",.18f);skin=Forge.Metal("C39170",.08f);dark=Forge.Metal("3C302D",.15f);
        string beastColor=name=="Pebble Pup"?"859561":name=="Tide Otter"?"51AAB0":ray?"3B9FC7":slime?"CBD4DF":
        name=="Thunder Ram"?"CCC0A0":name=="Spark Hare"?"A69985":"766149";
        coat=Forge.Metal(beastColor,slime?0.54f:0.16f);
        // Separate multipliers for humans, the ray and the two heavy beasts; every other creature
        // uses 1.04.
        Scale=human?1.14f:ray?1.16f:name=="Thunder Ram"||name=="Razorback"?1.12f:1.04f;
        // Rest height of the torso bone, which AnimateRig bobs around.
        bodyY=human?.425f:slime?.185f:ray?.49f:.315f;
        coat=Surface(beastColor,slime||ray?"Steel":"Pelt",slime?.22f:.09f,slime||ray?.82f:.26f);
        uniform=Surface(unit.Side==0?"315B80":"924437","Weave",.04f,.29f);
        steel=Surface("A5B5BE","Steel",.78f,.66f);dark=Surface("46392E","Hide",.04f,.31f);
        if(name=="Bounty Hunter")uniform=Surface("774436","Weave",.04f,.22f);
        // Torso is the first bone, the skinned root, and the parent of all others.
        torso=Bone("Spine",transform,new Vector3(0,bodyY,0));
        if(human)Human(name);
        else Beast(name);
        // Bounds come from the baked mesh, so they cover every shell.
        Bake();inspectionBounds=bodyMesh.bounds;
        // For example, a human label sits at 1.14, and a hare's at 1.04 × 0.86 = 0.894.
        LabelHeight=Scale*(human?1:slime?.46f:ray?.64f:name=="Spark Hare"?.86f:.72f);
        transform.rotation=Quaternion.Euler(0,unit.Side==0?82:-82,0);}
    /// <summary>
    /// Forge.Metal's shared material for the colour and metallic, with its smoothness and base map
    /// set in place, so it is never destroyed with a figure.
    /// </summary>
    private static Material Surface(string color,string surface,float metallic,float polish){
        var m=Forge.Metal(color,metallic);m.SetFloat("_Smoothness",polish);
        m.SetTexture("_BaseMap",Resources.Load<Texture2D>("Surfaces/"+surface));return m;}
    private static Material Textile(string map,float metal,float smooth,string tint="FFFFFF"){
        // The key joins map, tint, metallic and smoothness, so the same map with a different tint
        // gets its own material.
        string key=map+tint+metal+"/"+smooth;if(wardrobe.TryGetValue(key,out var m))return m;
        m=new Material(Resources.Load<Material>("Metal")){name=map,color=Forge.Hex(tint),enableInstancing=true};
        m.SetTexture("_BaseMap",Resources.Load<Texture2D>("Surfaces/"+map));m.SetFloat("_Metallic",metal);m.SetFloat("_Smoothness",smooth);
        wardrobe.Add(key,m);return m;}
/// <summary>
/// Each listed beast gets its own textile; any other name keeps the coat material already built.
/// </summary>
private Material CoatFor(string n)=>n=="Razorback"?Textile("Bristles",.02f,.3f):n=="Thunder Ram"?Textile("Fleece",.015f,.25f):
        n=="Spark Hare"?Textile("Agouti",.01f,.34f):n=="Tide Otter"?Textile("Otter",.02f,.54f):n=="Pebble Pup"?Textile("Bark",.03f,.24f):
        n=="Tidal Ray"?Textile("RaySkin",.16f,.73f):coat;
    /// <summary>
    /// Unlisted human names fall to the last option, the pit harness.
    /// </summary>
    private Material Outfit(string n)=>n=="Bounty Hunter"?dark:n=="Villager"?Textile("VillagerVest",.02f,.26f):
        n=="Soldier"?Textile("KnightPlate",.66f,.54f):n=="Recruit"?Textile("RecruitTabard",.02f,.28f):
        n=="Street Fighter"?Textile("StreetHarness",.04f,.34f):Textile("PitHarness",.43f,.45f);
    /// <summary>
    /// The temporary ribbon mesh is copied into the shared buffers by Shell and then destroyed.
    /// </summary>
    private void Curve(Transform joint,Material mat,Vector3[] path,params float[]radii)
    {Mesh m=Anatomy.Ribbon(path,radii);Shell(joint,m,Vector3.zero,Vector3.one,mat);Object.Destroy(m);}
    private void O(Transform bone,Vector3 p,Vector3 size,Material m,float pitch=0,float roll=0)
    {Shell(bone,Anatomy.Oval,p,size,m,pitch,roll);}
    /// <summary>
    /// Builds a biped: torso shells, a head bone, and a leg and an arm chain for each side.
    /// </summary>
    private void Human(string n){
        bool armored=n=="Soldier",arena=n=="Pit Fighter"||n=="Street Fighter";
        hair=Surface("3D2A23","Pelt",.035f,.19f);
        linen=Surface("D2C3A0","Weave",.04f,.24f);
        var cloth=Outfit(n);
        // Upper-arm material: steel when armored, skin for arena fighters, linen otherwise.
        var upperArm=armored?steel:arena?skin:linen;
        Shell(torso,Anatomy.Torso,V(0,.134f,0),V(arena?.34f:.31f,.34f,.205f),cloth);
        Shell(torso,Anatomy.Skirt,V(0,-.008f,-.004f),V(.29f,.141f,.23f),armored?uniform:dark);
        // Three stacked bands, each slightly wider and 0.026 higher than the last.
        for(int i=0;i<3;i++)Shell(torso,Anatomy.Skirt,V(0,.040f+i*.026f,0),V(.276f+i*.009f,.039f,.221f),armored?steel:dark);
        Shell(torso,Forge.Block,V(0,.065f,.115f),V(.052f,.045f,.016f),brass);
        Curve(torso,arena?dark:uniform,new[]{V(-.14f,.286f,.06f),V(-.083f,.228f,.1f),V(0,.172f,.113f),V(.103f,.08f,.092f)},.032f,.034f,.034f,.025f);
        O(torso,V(0,.303f,0),V(.115f,.12f,.116f),skin);
        // Only armored units, arena fighters and the hunter get a mantle bone; AnimateRig sways it
        // only when it exists.
        if(armored||arena||n=="Bounty Hunter"){Shell(torso,Forge.Disc,V(0,.289f,-.002f),V(.19f,.055f,.166f),armored?brass:uniform);
        mantle=Bone("Mantle",torso,V(-.036f,.29f,-.061f));Shell(mantle,Anatomy.Skirt,V(0,-.163f,-.048f),V(.3f,.39f,.068f),uniform,14,-8);
        Shell(mantle,Forge.Block,V(0,-.308f,-.103f),V(.25f,.012f,.014f),brass,0,-7);}
        // The head bone must exist before the face and hair shells are attached to it.
        head=Bone("Neck",torso,V(0,.397f,.005f));
        Shell(head,Anatomy.Face,Vector3.zero,V(.157f,.195f,.158f),armored?steel:skin);
        if(armored){Shell(head,Anatomy.Plate,V(0,.029f,-.001f),V(.192f,.183f,.18f),steel);
        Shell(head,Forge.Block,V(0,.013f,.084f),V(.155f,.022f,.018f),dark);
        Curve(head,brass,new[]{V(0,-.062f,.061f),V(0,.011f,.104f),V(0,.088f,.052f),V(0,.109f,-.028f)},.009f,.012f,.01f,.007f);
        for(int i=0;i<6;i++)O(head,V(0,.115f-i*.009f,-.032f-i*.02f),V(.045f,.091f-i*.007f,.067f),uniform,-26);}
        else{
            O(head,V(0,.054f,-.013f),V(.166f,.11f,.162f),hair);
            // Thirteen tufts stepped 2.4 radians apart, so they scatter around the crown instead
            // of lining up.
            for(int i=0;i<13;i++){float a=i*2.4f;O(head,V(Mathf.Sin(a)*.068f,.046f+.015f*Mathf.Sin(i*1.6f),Mathf.Cos(a)*.066f-.008f),V(.035f,.089f,.049f),hair,-10*Mathf.Sin(a),17*Mathf.Cos(a));}
            O(head,V(0,-.004f,.079f),V(.033f,.051f,.039f),skin,-11);
            if(n!="Recruit")O(head,V(0,-.058f,.036f),V(.112f,.067f,.104f),hair);
            foreach(int side in new[]{-1,1}){O(head,V(.076f*side,-.005f,-.003f),V(.032f,.047f,.03f),skin);
            O(head,V(.033f*side,.015f,.074f),V(.024f,.011f,.01f),dark);O(head,V(.032f*side,.030f,.072f),V(.043f,.014f,.017f),hair,0,side*10);}}
        if(n=="Bounty Hunter"){
            O(head,V(0,.055f,-.024f),V(.214f,.188f,.212f),dark,-13);
            foreach(int eye in new[]{-1,1})O(head,V(eye*.078f,-.016f,-.009f),V(.049f,.159f,.177f),dark,-18,eye*6);
            Shell(torso,Forge.Disc,V(-.09f,.19f,-.14f),V(.093f,.35f,.093f),dark,8,-16);
            for(int i=0;i<4;i++)Shell(torso,Forge.Disc,V(-.135f+.018f*i,.39f,-.123f),V(.011f,.15f,.011f),linen,8,-16);
            // The launcher bone moves BoltOrigin here, switches AnimateRig to an aiming pose, and
            // stops Weapon from being added.
            launcher=Bone("Crossbow",torso,V(.024f,.132f,.158f));
            Shell(launcher,Forge.Block,V(0,0,.065f),V(.049f,.05f,.39f),dark);
            Curve(launcher,steel,new[]{V(-.21f,0,.114f),V(-.14f,.012f,.171f),V(0,.016f,.204f),V(.14f,.012f,.171f),V(.21f,0,.114f)},
                .01f,.018f,.021f,.018f,.01f);
            Curve(launcher,linen,new[]{V(-.21f,0,.114f),V(0,.019f,-.035f),V(.21f,0,.114f)},.004f,.004f,.004f);}
        // Side gives the sign on x, so one loop builds mirrored limbs.
        foreach(int side in new[]{-1,1}){
            var hip=Bone("Hip",torso,V(side*.079f,.004f,side*.032f));
            var knee=Bone("Knee",hip,V(0,-.182f,.014f));
            var ankle=Bone("Ankle",knee,V(0,-.183f,-.014f));
            // Leg chains have arm and back false, so AnimateRig poses them as walking legs.
            chains.Add(new JointChain{upper=hip,lower=knee,tip=ankle,side=side});
            O(hip,V(0,-.085f,0),V(.133f,.225f,.144f),armored?steel:dark);
            O(knee,V(0,-.084f,-.008f),V(.106f,.202f,.107f),armored?steel:dark);
            Shell(knee,Anatomy.Plate,V(0,-.016f,.042f),V(.104f,.105f,.062f),armored||n=="Pit Fighter"?steel:linen);
            O(ankle,V(0,-.034f,.032f),V(.111f,.079f,.173f),dark);
            for(int i=0;i<2;i++)Shell(knee,Forge.Disc,V(0,-.093f-i*.031f,0),V(.111f,.017f,.117f),armored?brass:linen);
            var shoulder=Bone("Shoulder",torso,V(side*.15f,.246f,-side*.014f));
            var elbow=Bone("Elbow",shoulder,V(side*.026f,-.134f,.009f));
            var wrist=Bone("Wrist",elbow,V(0,-.119f,.016f));
            // Arm chains are posed separately and react more strongly to Swing.
            chains.Add(new JointChain{upper=shoulder,lower=elbow,tip=wrist,side=side,arm=true});
            O(shoulder,V(side*.012f,-.058f,0),V(arena?.114f:.102f,.175f,.115f),arena?skin:upperArm);
            Shell(shoulder,Anatomy.Plate,V(side*.012f,.004f,-.003f),V(.147f,.1f,.161f),armored||n=="Pit Fighter"?steel:uniform);
            if(armored||n=="Pit Fighter")
                for(int i=0;i<3;i++)O(shoulder,V(side*.057f,.017f,-.043f+i*.042f),Vector3.one*.016f,brass);
            O(elbow,V(0,-.050f,.006f),V(.089f,.141f,.093f),skin);
            // The visible sleeve is a continuous shell on this exact bone, not a pasted card.
            Shell(elbow,Anatomy.Skirt,V(0,-.073f,.010f),V(.101f,.093f,.102f),armored?steel:arena?linen:dark);
            O(wrist,V(0,-.016f,.012f),V(.076f,.077f,.079f),armored?dark:skin);
            for(int i=0;i<3;i++)O(wrist,V((i-1)*.018f,-.029f,.039f),V(.018f,.04f,.029f),armored?steel:skin);
        // Only the side-1 wrist of a non-arena unit without a launcher holds a weapon.
        if(side==1&&!arena&&launcher==null)Weapon(wrist,n);
        // Armored units carry layered plates on the side -1 wrist.
        if(side==-1&&armored){Shell(wrist,Anatomy.Plate,V(-.038f,.053f,.011f),V(.081f,.371f,.249f),brass);
        Shell(wrist,Anatomy.Plate,V(-.057f,.058f,.011f),V(.062f,.331f,.213f),uniform);
        O(wrist,V(-.085f,.063f,.016f),V(.043f,.072f,.072f),brass);}
        }
    }
    /// <summary>
    /// The Soldier gets a bladed weapon and returns early; other names get a curved pole.
    /// </summary>
    private void Weapon(Transform grip,string n){
        if(n=="Soldier"){Shell(grip,Forge.Disc,V(0,.016f,.022f),V(.029f,.143f,.029f),dark,43);Shell(grip,Forge.Block,V(0,.064f,.071f),V(.15f,.024f,.037f),brass,43);Shell(grip,Forge.Spike,V(0,.225f,.221f),V(.071f,.48f,.031f),steel,43);O(grip,V(0,-.052f,-.038f),Vector3.one*.036f,brass);return;}
        // A fresh material on each call, since Surface does not cache.
        Material pole=Surface(n=="Recruit"?"7C6042":"70503A","Hide",.045f,.25f);
        Curve(grip,pole,new[]{V(0,-.051f,-.014f),V(0,.041f,.041f),V(.006f,.16f,.129f),V(.017f,.3f,.222f)},
            .02f,.025f,.045f,n=="Recruit"?0.065f:0.042f);
        for(int i=0;i<3;i++)Shell(grip,Forge.Disc,V(0,.006f+i*.023f,.022f+i*.014f),V(.057f,.012f,.057f),linen,38);
    }
    /// <summary>
    /// Sets the species flags that the sizes, ears, horns and animation below read.
    /// </summary>
    private void Beast(string n){hare=n=="Spark Hare";ram=n=="Thunder Ram";boar=n=="Razorback";pup=n=="Pebble Pup";
    var shade=Forge.Metal("192631",.18f);var harness=Forge.Metal(ray||hare||ram?"54CDFF":pup?"B8CE69":"B7A674",.2f,.6f);
    coat=CoatFor(n);
    // The ray and Muddle build their own shapes and return, so they have no legs or tail chains.
    if(ray){Ray();return;}
    else if(slime){
        head=Bone("Crown",torso,new Vector3(0,.03f,0));
        O(torso,Vector3.zero,new Vector3(.62f,.37f,.51f),coat);
        // Nine lobes set 0.698 radians (about 40 degrees) apart around the base.
        for(int i=0;i<9;i++){float a=i*.698f;O(torso,new Vector3(Mathf.Sin(a)*.24f,-.098f,Mathf.Cos(a)*.19f),new Vector3(.21f,.15f,.2f),coat);}
        Curve(head,coat,new[]{V(0,.10f,-.02f),V(.034f,.21f,-.04f),V(.004f,.27f,-.012f),V(-.054f,.28f,.022f)},
            .083f,.047f,.028f,.006f);
        foreach(int side in new[]{-1,1}){
            O(head,V(.114f*side,.021f,.200f),V(.073f,.075f,.04f),shade);
            O(head,V(.12f*side,.040f,.221f),Vector3.one*.019f,ivory);}
        return;}
    float bodyWidth=boar||ram?.418f:hare?.277f:.296f;
    float length=boar?.63f:hare?.42f:.52f;
    // AnimalTrunk creates the head bone and the coat submesh that the shells and LegSkin below
    // depend on.
    AnimalTrunk(bodyWidth,length);
    O(head,V(0,-.014f,.229f),V(boar?.134f:.072f,.058f,.044f),shade);
    foreach(int side in new[]{-1,1}){
        O(head,V(side*.091f,.045f,.129f),V(.036f,.038f,.044f),harness);
        O(head,V(side*.102f,.046f,.141f),V(.015f,.024f,.021f),shade);
        O(head,V(side*.098f,.055f,.150f),Vector3.one*.011f,ivory);
        // Hares get tall oval ears; the pup and boar get spike ears.
        if(hare||pup||boar){
            Vector3 eared=V(hare?.079f:.089f,hare?.334f:.142f,.056f);
            Shell(head,hare?Anatomy.Oval:Forge.Spike,V(.063f*side,hare?.208f:.133f,-.022f),
                eared,coat,-14,-13*side);
            O(head,V(.072f*side,hare?.215f:.126f,.003f),Vector3.Scale(eared,V(.55f,.76f,.32f)),hare?ivory:dark,-14,-13*side);}
        if(n=="Tide Otter"){
            O(head,V(.091f*side,.079f,.010f),V(.058f,.058f,.031f),coat);
            O(head,V(.051f*side,-.020f,.200f),V(.081f,.065f,.072f),ivory);
            for(int i=0;i<3;i++)Curve(head,ivory,new[]{V(.062f*side,-.011f-i*.011f,.200f),V(.13f*side,-.005f-i*.010f,.215f),V(.159f*side,.006f-i*.010f,.221f)},.0024f,.0015f,.0006f);}
        if(boar)Curve(head,ivory,new[]{V(.091f*side,-.054f,.170f),V(.13f*side,-.024f,.194f),V(.149f*side,.026f,.201f),V(.138f*side,.079f,.194f)},.027f,.024f,.014f,.002f);
        // Twenty-three samples sweep u from 0 to 5.26 radians while the radius shrinks, giving a
        // spiral horn; its thickness tapers and dips 10% on odd samples.
        if(ram)Curve(head,brass,
            Enumerable.Range(0,23).Select(i=>{float t=i/22f,u=t*5.26f;return V(side*(.106f+.094f*t),.048f+Mathf.Cos(u)*(.108f-.038f*t),.037f-Mathf.Sin(u)*(.118f-.048f*t));}).ToArray(),
            Enumerable.Range(0,23).Select(i=>Mathf.Lerp(.058f,.007f,i/22f)*(i%2==0?1f:.9f)).ToArray());
        // Leg -1 is placed toward the tail and marked back, which reverses its gait phase.
        foreach(int leg in new[]{-1,1}){
            var upper=Bone("Haunch",torso,V(side*bodyWidth*.305f,-.046f,leg*length*.29f));
            var lower=Bone("Hock",upper,V(0,-.113f,leg<0?-.036f:.008f));
            var paw=Bone("Paw",lower,V(0,-.122f,.022f));
            chains.Add(new JointChain{upper=upper,lower=lower,tip=paw,side=side,back=leg<0});
            // LegSkin writes straight into faces[coat], which already exists because AnimalTrunk
            // shelled the coat.
            LegSkin(upper,lower,paw,side,leg<0);}}
    // Only the ram, hare and otter get the thin glowing arcs along the flanks.
    if(ram||hare||n=="Tide Otter"){var wing=Forge.Metal(n=="Tide Otter"?"56C3BE":"66B9FF",.12f,1.24f);
    foreach(int side in new[]{-1,1})Curve(torso,wing,new[]{V(side*bodyWidth*.30f,.123f,-.150f),V(side*bodyWidth*.41f,.096f,-.072f),V(side*bodyWidth*.38f,.109f,-.042f),V(side*bodyWidth*.47f,.065f,.047f)},.004f,.006f,.005f,.002f);}
    tail=Bone("Tail base",torso,V(0,.047f,-length*.4f));
    Curve(tail,coat,new[]{Vector3.zero,V(0,.035f,-.104f),V(.012f,.077f,-.185f),V(.039f,.120f,-.253f)},
        hare?.07f:.052f,hare?.08f:.059f,pup?.066f:.031f,.004f);
    // The pup gets 21 gems and the boar 15 spikes; i%7 cycles their z through seven stops along
    // the back.
    for(int i=0;i<(pup?21:boar?15:0);i++){float a=i*2.4f,z=-length*.36f+length*.64f*(i%7)/6;float x=Mathf.Sin(a)*bodyWidth*.30f;
    Shell(torso,pup?Forge.Gem:Forge.Spike,V(x,.138f+.040f*Mathf.Cos(a),z),V(pup?.10f:.044f,pup?.101f:.094f,pup?.117f:.057f),
        pup?i%4==0?Forge.Metal("889479",.1f):Textile("Bark",.03f,.24f,"B9C5A7"):coat,-36,Mathf.Sin(a)*16);}}
    /// <summary>
    /// The body, two pectoral fins built as skinned grids, eye glows, and a tail.
    /// </summary>
    private void Ray(){
    head = Bone("Ray head", torso, new Vector3(0, 0.012f, 0.159f));
    O(torso, Vector3.zero, new Vector3(0.31f, 0.156f, 0.49f), coat);
    // Each pectoral wing is a smoothly bent inner/outer quad whose local profile also curves under the body.
    foreach (int side in new[] { -1, 1 }) {
        var shoulder = Bone("Pectoral fin", torso, new Vector3(side * 0.076f, 0, 0.026f));
        limbs.Add(shoulder);
        var tip = Bone("Wing tip", shoulder, new Vector3(side * 0.18f, 0, 0));
        // Grid indices are offset by the number of vertices already collected.
        int first = vertices.Count;
        // A 13 × 11 vertex grid per fin: u runs outward and v runs front to back.
        for (int u = 0; u <= 12; u++) {for (int v = 0; v <= 10; v++) {
            float x = u / 12f, y = v / 10f;
            // Toward the tip the chord narrows to 6% and sweeps back by up to 0.143.
            float z = Mathf.Lerp(-0.227f, 0.220f, y) * (1 - x * 0.94f) - x * x * 0.143f;
            float h = Mathf.Sin(y * Mathf.PI) * 0.063f * (1 - x) - 0.024f * x + 0.042f * x * x;
            // Placed through the fin bone's current world pose, then brought into this figure's
            // local space to match Bake's bindposes.
            Vector3 p = shoulder.localToWorldMatrix.MultiplyPoint3x4(new Vector3(side * x * 0.408f, h, z));
            vertices.Add(transform.InverseTransformPoint(p));
            normals.Add(Vector3.up);uv.Add(new Vector2(x, y));
            // The weight moves to the tip quadratically; at x = 0.5, the shoulder holds 0.75 and
            // the tip 0.25.
            weights.Add(new BoneWeight { boneIndex0 = bones.IndexOf(shoulder), weight0 = 1 - x * x, boneIndex1 = bones.IndexOf(tip), weight1 = x * x });
            if (u != 12 && v != 10) {
                // Each u column holds 11 vertices, so b is the same v one column out.
                int a = first + u * 11 + v, b = a + 10 + 1;
                // The last strip of quads (v = 9) takes the ivory edge.
                var side_ = v == 9 ? ivory : coat;
                if(!faces.ContainsKey(side_))faces.Add(side_,new List<int>());
                // Triangle winding flips for the mirrored fin, so both fins face the same way.
                faces[side_].AddRange(side > 0 ? new[] { a, a + 1, b, b, a + 1, b + 1 }: new[] { a, b, a + 1, b, b + 1, a + 1 });
            }
        }}
        // No tip is set; AnimateRig's ray branch rotates only upper and lower.
        chains.Add(new JointChain { upper = shoulder, lower = tip, side = side });
        O(head, new Vector3(side * 0.082f, 0.037f, 0.024f), new Vector3(0.039f, 0.034f, 0.04f), glow);
        Curve(head, coat, new[] { V(side * .067f, 0, .05f), V(side * .082f, -.017f, .14f), V(side * .059f, -.041f, .188f) }, .029f, .021f, .006f);
    }
    tail = Bone("Tail", torso, new Vector3(0, 0, -0.176f));
    Curve(tail, coat, new[] { Vector3.zero, V(0, 0, -.13f), V(.015f, .025f, -.28f), V(.065f, .068f, -.43f) }, .047f, .029f, .015f, .003f);
}
    /// <summary>
    /// Poses the sculpted skeleton each frame from time, Stride, Swing and Recoil.
    /// </summary>
    private void AnimateRig(){
        // The clock runs 2.45 times faster than real time, offset by phase.
        float t=Time.time*2.45f+phase;
        // One full gait cycle for each unit of Stride.
        float gait=Mathf.Sin(Stride*Mathf.PI*2);
        float gallop=Mathf.Abs(gait)*(hare?.106f:.03f);
        // Hares bounce most; the ray bobs extra; Swing pushes the torso forward.
        torso.localPosition=V(0,bodyY+gallop+.009f*Mathf.Sin(t)+(ray?.037f*Mathf.Sin(t):0),Swing*(human?.053f:.130f));
        torso.localRotation=Quaternion.Euler((human?18:25)*Swing-17*Recoil,human?Swing*31:0,gait*(human?4:2));
        // Launcher holders replace the torso rotation with a steady aim plus recoil kick.
        if(launcher!=null)torso.localRotation=Quaternion.Euler(-Swing*8-Recoil*14,0,gait*3);
        head.localRotation=Quaternion.Euler(2*Mathf.Sin(t)-Swing*(human?12:20),4*Mathf.Sin(t*.56f)-Swing*9,0);
        if(tail!=null)tail.localRotation=Quaternion.Euler(6f*Mathf.Sin(t+gait),Mathf.Sin(t*1.38f)*16,0);
        if(mantle!=null)mantle.localRotation=Quaternion.Euler(-9+5*Mathf.Sin(t)+gait*9-Swing*18,0,4*Mathf.Sin(t*.73f));
        if(slime)torso.localScale=V(1+.045f*Mathf.Sin(t)-Swing*.1f,1-.07f*Mathf.Sin(t)+gallop+Swing*.2f,1);
        foreach(var limb in chains){
            // Fins flap around z and are mirrored by side; their tips trail 0.8 radians behind.
            if(ray){limb.upper.localRotation=Quaternion.Euler(0,0,limb.side*(12+17*Mathf.Sin(t*1.4f)+Swing*18));
            limb.lower.localRotation=Quaternion.Euler(0,0,limb.side*Mathf.Sin(t*1.4f-.8f)*24);continue;}
            // A local value, separate from the field phase, that reverses the gait for the other
            // side and for back legs.
            float phase=gait*limb.side*(limb.back?-1:1);
            if(limb.arm&&launcher!=null){
                limb.upper.localRotation=Quaternion.Euler(-53-gait*5,0,-limb.side*24);
                limb.lower.localRotation=Quaternion.Euler(-48+Swing*7,0,0);
                limb.tip.localRotation=Quaternion.identity;continue;}
            if(limb.arm){
                // The side-1 arm takes the full Swing and the other arm 35%.
                float actor=limb.side==1?Swing:Swing*.35f;
                limb.upper.localRotation=Quaternion.Euler(-10-phase*22-actor*99,-actor*21,limb.side*(7+actor*9));
                limb.lower.localRotation=Quaternion.Euler(-39+Mathf.Abs(phase)*10+actor*28,0,0);
                limb.tip.localRotation=Quaternion.Euler(-6-actor*21,0,0);continue;}
            // Only the forward half of the gait lifts the lower leg.
            float lift=Mathf.Max(0,phase)*37;
            limb.upper.localRotation=Quaternion.Euler(phase*(human?29:33)-Swing*(limb.back?18:9),0,0);
            limb.lower.localRotation=Quaternion.Euler(4+lift+Recoil*14,0,0);
            limb.tip.localRotation=Quaternion.Euler(-phase*13-lift*.7f,0,0);}
        // Clamped to 0.001 so Arrival or Fade at 0 never gives a zero scale.
        transform.localScale=Vector3.one*Mathf.Max(.001f,Scale*Arrival*Fade);}
    /// <summary>
    /// Lofts 25-vertex rings through each station (z, center y, width, height); the first and last
    /// vertex of each ring share a position, forming a UV seam.
    /// </summary>
    private void LoftRings(Transform joint,Material mat,Vector3 size,params Vector4[]stations){
    var p=new List<Vector3>();var u=new List<Vector2>();var t=new List<int>();
    for(int i=0;i<stations.Length;i++)for(int j=0;j<=24;j++){
        var s=stations[i];float a=j*Mathf.PI*2/24;
        // x uses width × sin, y uses center + height × cos, and z is the station position; all are
        // then scaled by size.
        p.Add(Vector3.Scale(V(s.z*Mathf.Sin(a),s.y+s.w*Mathf.Cos(a),s.x),size));
        u.Add(new Vector2(i/(float)(stations.Length-1),j/24f));
        // Ring i starts at i × 25, and r is the same vertex on the next ring.
        if(j!=24&&i!=stations.Length-1){int q=i*25+j,r=q+24+1;
            t.AddRange(new[]{q,r,q+1,q+1,r,r+1});}}
    Mesh m=new Mesh();m.SetVertices(p);m.SetUVs(0,u);m.SetTriangles(t,0);m.RecalculateNormals();var averaged=m.normals;
    // Seam normals are averaged so the shading is continuous across the seam.
    for(int i=0;i<stations.Length;i++){int a=i*25;averaged[a]=averaged[a+24]=(averaged[a]+averaged[a+24]).normalized;}m.normals=averaged;
    Shell(joint,m,Vector3.zero,Vector3.one,mat);Object.Destroy(m);}
    private static Vector4 Section(float z,float y,float width,float height)=>new Vector4(z,y,width,height);
    /// <summary>
    /// The trunk is nine sections from tail to chest; the head is eight sections from back to
    /// snout.
    /// </summary>
    private void AnimalTrunk(float width,float length){
    LoftRings(torso,coat,V(width,boar||ram?.40f:.31f,length),
        Section(-.52f,.025f,.06f,.1f),Section(-.46f,.07f,.31f,.32f),Section(-.32f,.06f,.47f,.44f),
        Section(-.14f,.02f,.50f,.48f),Section(.07f,.04f,.47f,.49f),Section(.23f,.095f,.46f,.48f),
        Section(.36f,.17f,.40f,.41f),Section(.46f,.24f,.26f,.30f),Section(.5f,.30f,.08f,.14f));
    // The head bone sits 0.36 of the body length forward, higher on hares.
    head=Bone("Poll",torso,V(0,hare?.156f:.103f,length*.36f));
    LoftRings(head,coat,V(boar?1.18f:1,hare?1.13f:1,1),
        Section(-.085f,.008f,.025f,.029f),Section(-.049f,.019f,.088f,.080f),Section(.013f,.034f,.108f,.100f),
        Section(.069f,.025f,.111f,.102f),Section(.105f,.014f,.100f,.086f),Section(.143f,-.002f,.081f,.064f),
        Section(.185f,-.019f,.062f,.047f),Section(.224f,-.023f,.051f,.037f));}
    /// <summary>
    /// Skins a ten-step tube down each leg, blending weights across the upper, lower and foot
    /// bones.
    /// </summary>
    private void LegSkin(Transform upper,Transform lower,Transform foot,int side,bool hind)
    {const int rings=14,steps=10;
    // Hind legs are 25% thicker.
    float flank=hind?1.25f:1f;
    var depth=new[]{.052f,.018f,-.035f,-.082f,-.111f,-.135f,-.173f,-.207f,-.230f,-.246f};
    var x=new[]{.021f,.047f,.057f,.046f,.036f,.033f,.029f,.024f,.028f,.030f};
    var z=new[]{.036f,.067f,.073f,.054f,.045f,.039f,.032f,.028f,.036f,.038f};
    int first=vertices.Count;
    int a=bones.IndexOf(upper),b=bones.IndexOf(lower),c=bones.IndexOf(foot);
    // Maps points from the upper bone's current pose into root space, matching Bake's bindposes.
    Matrix4x4 skeleton=transform.worldToLocalMatrix*upper.localToWorldMatrix;
    for(int i=0;i<steps;i++)for(int j=0;j<=rings;j++){
        float angle=j*Mathf.PI*2/rings;
        // Hind legs bow back by up to 0.041 at mid-length; fore legs bow forward by 0.010.
        float push=hind?-.041f*Mathf.Sin(i/(steps-1f)*Mathf.PI):.010f*Mathf.Sin(i/(steps-1f)*Mathf.PI);
        Vector3 point=V(Mathf.Sin(angle)*x[i]*flank,depth[i],push+Mathf.Cos(angle)*z[i]*flank);
        vertices.Add(skeleton.MultiplyPoint3x4(point));
        Vector3 normal=skeleton.MultiplyVector(V(Mathf.Sin(angle),-.14f,Mathf.Cos(angle))).normalized;
        normals.Add(normal);uv.Add(new Vector2(j/(float)rings,i/(steps-1f)));
        // For example, depth -0.111 gives InverseLerp 0.455 and SmoothStep 0.432, so the weights
        // are 0.568 upper and 0.432 lower; hip stays 0 until depth reaches 0.202.
        float hock=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.076f,.153f,-depth[i]));
        float hip=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.202f,.250f,-depth[i]));
        weights.Add(new BoneWeight{boneIndex0=a,weight0=1-hock,boneIndex1=b,weight1=hock-hip,boneIndex2=c,weight2=hip});
        // Each ring has rings + 1 = 15 vertices.
        if(j!=rings&&i!=steps-1){int q=first+i*15+j,r=q+rings+1;
        faces[coat].AddRange(new[]{q,r,q+1,q+1,r,r+1});}}
    O(foot,V(0,-.017f,.029f),V(.083f,.055f,hare&&hind?.180f:.113f),boar||ram?dark:coat);
    if(!ram&&!boar)for(int i=-1;i<=1;i++)O(foot,V(i*.021f,-.026f,.071f),V(.025f,.026f,.047f),coat);}
    private static Vector3 V(float x,float y,float z)=>new Vector3(x,y,z);
    /// <summary>
    /// The order of the bones list sets the bone indices used by weights and by Bake.
    /// </summary>
    private Transform Bone(string label,Transform parent,Vector3 p){var bone=Forge.Node(label,parent);bone.localPosition=p;bones.Add(bone);return bone;}
    private void Shell(Transform joint,Mesh shape,Vector3 offset,Vector3 size,Material mat,
        float pitch=0,float roll=0){
    // Places the shape by the joint's current pose plus an offset, pitch, roll and size, all
    // expressed in this figure's local space.
    var local=transform.worldToLocalMatrix*joint.localToWorldMatrix*Matrix4x4.TRS(offset,Quaternion.Euler(pitch,0,roll),size);
    // Normals use the inverse transpose so they stay perpendicular under non-uniform scale.
    var inverseTranspose=local.inverse.transpose;var shapeNormals=shape.normals;var shapePoints=shape.vertices;var shapeUv=shape.uv;
    if(!faces.TryGetValue(mat,out var indices))faces[mat]=indices=new List<int>();
    // Every shell vertex is bound rigidly to its one joint.
    int first=vertices.Count,index=bones.IndexOf(joint);foreach(int item in shape.triangles)indices.Add(first+item);
    for(int i=0;i<shapePoints.Length;i++){
        // The torso shape gets planar UVs from its x and y; other shapes keep their own UVs, or
        // zero when they have none.
        uv.Add(shape==Anatomy.Torso?new Vector2(Mathf.Clamp01(shapePoints[i].x+.5f),shapePoints[i].y+.5f):shapeUv.Length==shapePoints.Length?shapeUv[i]:Vector2.zero);
        vertices.Add(local.MultiplyPoint3x4(shapePoints[i]));
        normals.Add(inverseTranspose.MultiplyVector(shapeNormals[i]).normalized);
        weights.Add(new BoneWeight{boneIndex0=index,weight0=1});}}
    /// <summary>
    /// Switches to 32-bit indices above 65000 vertices.
    /// </summary>
    private void Bake(){bodyMesh=new Mesh{name=Unit.Card.name+" • rigged miniature"};bodyMesh.indexFormat=vertices.Count>65000?IndexFormat.UInt32:IndexFormat.UInt16;
    bodyMesh.SetVertices(vertices);bodyMesh.SetUVs(0,uv);bodyMesh.SetNormals(normals);
    // Submeshes follow the dictionary's enumeration order, and sharedMaterials uses Keys in that
    // same order.
    bodyMesh.subMeshCount=faces.Count;int submesh=0;foreach(var part in faces)bodyMesh.SetTriangles(part.Value,submesh++);
    // Each bindpose is taken from the bone's pose at build time, relative to this figure.
    bodyMesh.bindposes=bones.Select(b=>b.worldToLocalMatrix*transform.localToWorldMatrix).ToArray();
    bodyMesh.boneWeights=weights.ToArray();bodyMesh.RecalculateBounds();bodyMesh.RecalculateTangents();
    var renderer=gameObject.AddComponent<SkinnedMeshRenderer>();renderer.sharedMesh=bodyMesh;renderer.bones=bones.ToArray();
    renderer.rootBone=torso;renderer.sharedMaterials=faces.Keys.ToArray();
    // Skinning updates even offscreen, so limbs stay posed.
    renderer.updateWhenOffscreen=true;}
/// <summary>
/// Adds UnitFoil once, when the unit evolves, has a foil card, is titan-blessed or holds blessings;
/// later calls do nothing.
/// </summary>
UnitFoil finish;void RefreshFinish(){
    if(!finish&&Unit!=null&&(Unit.EvolveAfter>0||Unit.Card.HasFoil||Unit.TitanBlessed||Unit.Blessings.Count>0)){
        finish=gameObject.AddComponent<UnitFoil>();finish.Bind(this);}}
// Spawned after deployment/merges; keep foils synchronized without a battle refresh.
void LateUpdate()
{RefreshSeal();RefreshFinish();if(Character!=null){Character.Sample(Time.time);return;}
if(cosmic!=null){cosmic.Sample(Time.time+phase,Stride,Swing,Recoil,StormFall);
// Cosmic and conquest figures scale by Arrival only and ignore Fade.
transform.localScale=Vector3.one*Mathf.Max(.001f,Arrival);}else if(conquest!=null){
    conquest.Sample(Time.time+phase,Stride,Swing,Recoil,StormFall,Arrival);
    transform.localScale=Vector3.one*Mathf.Max(.001f,Arrival);}
else if(company!=null){
    company.Reloading=Unit.Reloading;company.Aim=RamReady;
    // Enhanced company figures stay at full scale.
    transform.localScale=company.Enhanced?Vector3.one:Vector3.one*Mathf.Max(.001f,Arrival);
    company.Sample(Time.time+phase,Stride,Swing,Recoil,Arrival,StormFall);}
else if(stormhorn!=null){stormhorn.Fall=StormFall;stormhorn.Pose(Time.time+phase,Stride,Swing,Recoil,Arrival);}
else if(hunter!=null)SampleHunter();
else if(timberRecruit!=null){SampleTimber();transform.localScale=Vector3.one*Mathf.Max(.001f,Arrival*Fade);}
else if(suppliedRecruit!=null){suppliedRecruit.Pose(Time.time+phase,Stride,Swing,Recoil);
    transform.localScale=Vector3.one*Mathf.Max(.001f,Arrival*Fade);}
else if(reference!=null){reference.Pose(Stride,Swing,Recoil);transform.localScale=Vector3.one*Mathf.Max(.001f,Arrival*Fade);}
else AnimateRig();}
    /// <summary>
    /// Frees the generated mesh and the material instances created for fading.
    /// </summary>
    private void OnDestroy(){if(bodyMesh!=null)Object.Destroy(bodyMesh);if(fading!=null)foreach(var m in fading)Object.Destroy(m);}
    private Mesh bodyMesh;
    private List<Material>fading;
    /// <summary>
    /// Upper, lower and tip bones of one limb; side gives the mirror sign, and arm and back choose
    /// how AnimateRig poses the limb.
    /// </summary>
    private struct JointChain{public Transform upper,lower,tip;public int side;public bool arm,back;}
    private ReferenceFighter reference;
    private HunterMotion hunter;
    internal CompanyMotion Performer=>company;
    /// <summary>
    /// Without a company, the caller's fallback point is returned unchanged.
    /// </summary>
    internal Vector3 CastOrigin(Vector3 fallback)=>company==null?fallback:company.CastOrigin(fallback);
    internal void PrepareRelease(){
    // Samples an enhanced company figure at once, so its pose is current before a release.
    if(company!=null&&company.Enhanced)company.Sample(Time.time+phase,Stride,Swing,Recoil,Arrival,StormFall);}
    private CompanyMotion company;
    internal CosmicRig Character{get;private set;}
    private ConquestModel conquest;
    private CosmicFigure cosmic;
    /// <summary>
    /// Forwards strike progress to whichever of the conquest or company rigs exists.
    /// </summary>
    internal void CourtPose(float progress){
        if(conquest!=null)conquest.Strike=progress;
        if(company!=null)company.StrikePhase=progress;}
    internal void CourtPulse(){
    // Stamps the pulse time on the conquest model; other rigs ignore it.
    if(conquest!=null)conquest.PulseAt=Time.time;}
    }
}

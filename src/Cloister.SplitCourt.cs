/*
 * Builds the two themed halves of the courtyard, plus shared pieces, from primitive meshes,
 * generated materials and helper calls. SplitCourt is the entry point: it makes the shared heat,
 * basalt and metal materials, reads a two-character theme string (west, then east), adds woodland,
 * highlands and sanctum where the themes call for them, runs Half once per side, and then lays the
 * central divider. Half overwrites class-level state (the ash, cut, cap and blocks materials and
 * the arcane and tidal flags) for each side, so every helper it calls sees that side's set.
 * Generated meshes go into owned and generated materials into finishes.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
  public sealed partial class Cloister : MonoBehaviour
  {
    /// <summary>
    /// Builds a firebird crest centred on x. Two wing plates go to a FurnaceShutters component,
    /// which is stored in west when x&lt;0 and in east otherwise, so x==0 counts as east. Two
    /// breast plates, a lofted neck and head, eye gems, a stacked diamond boss and tail studs
    /// complete it.
    /// </summary>
    private void FurnaceSeal(float x)
    {
      Material firebird=Forge.Metal("392221",.81f,0),gilded=Forge.Metal("E7AA51",.76f,0),
               copper=Forge.Metal("AC4C22",.64f,0),ember=Forge.Metal("FF6214",.14f,2.57f);
      // The local Plate function reads plates when it runs, so plates must be assigned before the
      // first Shutter call. It is set just before the shutters are attached.
      Material[] plates;
      Transform crest=Forge.Node("The firebird • portcullis",transform);
      // Converts crest offsets to world points: u shifts x, v adds height above 1.510, and depth
      // subtracts from z=5.370. For example, Q(0,.057f,.242f) gives (x, 1.567, 5.128).
      Vector3 Q(float u,float v,float depth){ return V(x+u,1.510f+v,5.370f-depth); }
      Transform Plate(Repousse data,string name,float depth)
      {
        // Each plate sits at depth along local -z under the crest. The wings use 0 and the breast
        // plates .152.
        Transform plate=Forge.Node(name,crest); plate.localPosition=V(0,0,-depth);
        // Each finished mesh is recorded in owned, like every other generated mesh here.
        Mesh mesh=data.Finish(); owned.Add(mesh);
        plate.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;
        MeshRenderer renderer=plate.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterials=plates; renderer.shadowCastingMode=ShadowCastingMode.Off;
        return plate;
      }
      // Builds one wing plate. The side value of -1 or 1 is passed to Repousse and also picks the
      // plate's name.
      Transform Shutter(int side)
      {
        Repousse wing=new Repousse(side);
        for(int i=0;i<9;i++)
        {
          // u runs from 0 to 1 in steps of 1/8. The tip x bulges by .22*sin(u*pi), reaching its
          // peak of 1.26 at i=4.
          float u=i/8f; // Descending pale forward wing from its spread shoulder tip.
          wing.Quill(V(.076f+.018f*u,.018f-.252f*u,.058f),
                     V(.76f+.16f*u,.045f-.180f*u,.025f),
                     V(1.04f+.22f*Mathf.Sin(u*Mathf.PI),1.086f-1.61f*u,-.013f-.036f*u),
                     .108f-.020f*u,i%2==0?2:0,i%3==1);
        }
        for(int i=0;i<6;i++) // Secondary flights rise against the lower wing instead of duplicating it.
        {
          // Six quills with u = 0, .2, …, 1. Their tip heights fall from .62 to -.415.
          float u=i/5f;
          wing.Quill(V(.04f,.21f-.36f*u,-.006f),V(.434f,.21f-.32f*u,-.061f),
                     V(.845f+.117f*Mathf.Sin(u*3.14f),.62f-1.035f*u,-.12f),.086f,2,true);
        }
        wing.Quill(V(.067f,.25f,-.058f),V(.535f,.17f,-.116f),V(.928f,.854f,-.15f),.101f,2,false);
        wing.Quill(V(.098f,.203f,-.075f),V(.392f,.362f,-.118f),V(.550f,.657f,-.156f),.06f,0,true);
        wing.Quill(V(.033f,-.128f,-.033f),V(.342f,-.318f,-.083f),V(.580f,-.742f,-.080f),.084f,2,false);
        return Plate(wing,side==1?"Eastern copper plumage":"Western copper plumage",0);
      }
      // The crest origin is Q(0,0,0) = (x, 1.510, 5.370). Plates are placed by localPosition, so
      // they follow this origin.
      crest.position=Q(0,0,0);
      FurnaceShutters shutters=crest.gameObject.AddComponent<FurnaceShutters>();
      if(x<0) west=shutters; else east=shutters;
      plates=new[]{firebird,gilded,copper,ember};
      // C# evaluates arguments left to right, so the west wing (-1) is built before the east wing.
      shutters.Attach(Shutter(-1),Shutter(1));
      // Breast halves become children of the crest through Plate but are not handed to the
      // shutters.
      for(int side=-1;side<=1;side+=2) // Convex forged breast half, aligned to its shutter edge.
      {
        Repousse bird=new Repousse(side);
        for(int i=0;i<3;i++)bird.Quill(V(.033f,.085f-.090f*i,-.010f),V(.187f,.102f-.160f*i,-.095f),
          V(.120f*i+.040f,-.919f+.069f*i,-.034f),.093f-.014f*i,2,i==0);
        bird.Quill(V(.018f,.421f,-.091f),V(.074f,.821f,-.094f),V(.235f,1.030f,-.045f),.058f,2,true);
        bird.Quill(V(.073f,.450f,-.078f),V(.204f,.557f,-.113f),V(.417f,.797f,-.045f),.042f,2,false);
        bird.Quill(V(.034f,-.212f,-.062f),V(.310f,.065f,-.145f),V(.250f,.344f,-.038f),.096f,0,true);
        Plate(bird,"Forged breast and train",.152f);
      }
      // These lofts take world points from Q rather than crest-local ones. They are placed
      // relative to x and the crest's fixed base point.
      Loft(copper,14,(Q(0,-.314f,.231f),.056f,.062f),(Q(0,.057f,.242f),.211f,.142f),
        (Q(.031f,.290f,.231f),.124f,.098f),(Q(-.056f,.490f,.226f),.098f,.085f),
        (Q(.010f,.635f,.223f),.164f,.134f),(Q(.098f,.630f,.235f),.100f,.094f));
      Loft(gilded,14,(Q(.091f,.654f,.289f),.054f,.079f),(Q(.215f,.638f,.308f),.049f,.043f),
        (Q(.274f,.545f,.298f),.002f,.003f));
      // Eye: the ember gem is .048 nearer in z and smaller, so it sits in front of the firebird
      // gem.
      Round(Forge.Gem,firebird,x+.043f,2.166f,4.997f,.119f,.082f,.060f);
      Round(Forge.Gem,ember,x+.052f,2.166f,4.949f,.069f,.039f,.038f); // Pupil.
      // Three 45°-rotated boxes step toward lower z and shrink (.344, .281, .212), capped by an
      // ember gem at z 4.846.
      Box(firebird,x,1.540f,4.993f,.344f,.344f,.121f,45);
      Box(gilded,x,1.540f,4.922f,.281f,.281f,.05f,45);
      Box(firebird,x,1.540f,4.886f,.212f,.212f,.047f,45);
      Round(Forge.Gem,ember,x,1.540f,4.846f,.186f,.292f,.108f);
      // Studs fan out on both sides with k=i*.137. At i=6, k=.822, so the x offset is 1.159 and
      // the height is 1.382+.374*.676≈1.635.
      for(int side=-1;side<=1;side+=2)
        for(int i=0;i<7;i++) // Tail fills the bottom arc and trails into breast mail.
        { float k=i*.137f; Box(gilded,x+side*(.337f+k),1.382f+.374f*Mathf.Pow(k,2f),5.438f,.039f,.039f,.055f,45); }
    }

    /// <summary>
    /// Returns early when the global mipmap limit is 3 or more, when the theme is not T, R or C, or
    /// when GateCarving is missing or unsupported. Otherwise it bakes the theme's engraving, gives
    /// it its own material recorded in finishes, and binds a GuildRelief stored in port (x&lt;0) or
    /// starboard.
    /// </summary>
    private void MountRelief(float x,char theme)
    {
      if(QualitySettings.globalTextureMipmapLimit>=3 || theme!='T' && theme!='R' && theme!='C') return;
      Shader chased=Resources.Load<Shader>("GateCarving");
      if(!chased || !chased.isSupported) return;
      Engraver graver=new Engraver();
      if(theme=='R')graver.Hart(); else if(theme=='T')graver.Tide(); else graver.Daystar(x>0);
      string name=theme=='T'?"Pearl of the sound":theme=='R'?"Crowned hart":"Courtyard compass";
      Mesh mesh=graver.Bake(name); owned.Add(mesh);
      Material material=new Material(chased){name=name+" · chased enamel"}; finishes.Add(material);
      Transform node=Forge.Node(name,transform);
      // The C compass sits higher and deeper (2.44, 5.588) than the T and R reliefs (1.59, 5.404).
      node.position=V(x,theme=='C'?2.44f:1.59f,theme=='C'?5.588f:5.404f);
      node.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;
      MeshRenderer renderer=node.gameObject.AddComponent<MeshRenderer>();
      renderer.sharedMaterial=material;
      renderer.shadowCastingMode=ShadowCastingMode.Off;
      GuildRelief control=node.gameObject.AddComponent<GuildRelief>();
      control.Bind(material,theme);
      if(x<0)port=control; else starboard=control;
    }

    /// <summary>
    /// Builds the observatory around x: a twelve-spoke dial, three spinning parts under hub, four
    /// terraces and two lamps. At(a,v,z) is a polar point of radius v around (x, 1.76). For
    /// example, a=π/2 and v=1.178 puts the rim at height 2.938.
    /// </summary>
    private void StarVault(float x,Transform hub)
    {
      Vector3 At(float a,float v,float z)=>V(x+Mathf.Cos(a)*v,1.76f+Mathf.Sin(a)*v,z);
      Box(cut,x,.561f,5.186f,6.82f,.14f,1.12f,0);
      for(int i=0;i<12;i++)
      {
        // The rotation about z is deg-90, which turns each part's local up to (cos a, sin a),
        // pointing outward along its spoke.
        float a=i*Mathf.PI/6f,deg=a*Mathf.Rad2Deg;Quaternion aim=Quaternion.Euler(0,0,deg-90f);
        Vector3 rim=At(a,1.178f,5.482f);
        // Etched spoke with a seated sapphire.
        Place(Forge.Gem,gilt,At(a,1.111f,5.507f),V(.107f,.248f,.133f),aim);
        Place(shard,lapis,At(a,1.101f,5.437f),V(.066f,.138f,.083f),aim);
        Place(Forge.Gem,starFire,rim+Vector3.back*.052f,Vector3.one*.039f,aim);
        foreach(float s in new[]{-1f,1f}) // Flanking V chords.
        {
          // Each chord runs from a rim or inner point to an anchor. The inner points sit ±15° off
          // the spoke and the anchors ±.109 rad.
          Vector3 inner=At(a+s*Mathf.PI/12f,1.144f,5.646f),anchor=At(a+s*.109f,1.019f,5.572f);
          Fillet(rim,anchor,.021f,gilt);Fillet(inner,anchor,.014f,gilt);
        }
      }
      // North star, meridian and sphere all sit at local z -.364 under hub, so they share one
      // centre.
      Transform northStar=Forge.Part(hub,"North star",shard,V(0,0,-.364f),V(.263f,.458f,.263f),lapis);
      northStar.gameObject.AddComponent<SanctumMotion>().Spin(Vector3.up,27f,.019f);
      Transform meridian=Band(hub,.305f,.036f,gilt,24);
      meridian.localPosition=V(0,0,-.364f);meridian.localRotation=Quaternion.Euler(26f,22f,0);
      meridian.gameObject.AddComponent<SanctumMotion>().Spin(Vector3.down,20f,0);
      Transform sphere=Band(hub,.371f,.021f,starFire,16);
      sphere.localPosition=V(0,0,-.364f);sphere.localRotation=Quaternion.Euler(63f,0,0);
      sphere.gameObject.AddComponent<SanctumMotion>().Spin(Vector3.forward,-12f,0);
      for(int i=0;i<4;i++) // Terraces: depth, level, tread and rise per step.
      {
        // Worked values: i=0 gives depth 3.655, level .120, tread .216, rise .084. i=3 gives depth
        // 4.285, level .630 and a 1.26 tread, which makes the top step a landing.
        float depth=3.655f+.21f*i,level=.120f+.170f*i,tread=i==3?1.26f:.216f,rise=i==0?.084f:.17f;
        Box(threshold,x,level+.002f,depth+tread*.5f,2.06f,.010f,tread,0);
        Box(threshold,x,level-rise*.5f,depth-.007f,2.06f,rise+.007f,.014f,0);
        foreach(float side in new[]{-1f,1f}) // Each step's exposed metalwork.
        {
          float edge=x+side*1.042f;
          Box(gilt,edge,level+.010f,depth+tread*.5f,.031f,.024f,tread,0);
          Box(gilt,edge,level-rise*.5f,depth-.011f,.031f,rise+.031f,.024f,0);
          Box(gilt,x+side*2.20f,level-.047f,depth-.002f,2.215f,.016f,.020f,0);
        }
      }
      foreach(float side in new[]{-1f,1f}) ObservatoryLamp(V(x+side*2.99f,.63f,4.842f),.940f);
    }

    /// <summary>
    /// p is the lamp's base and scale multiplies every height, radius and size. Mount places each
    /// shape at height y with footprint w and height h, all scaled.
    /// </summary>
    private void ObservatoryLamp(Vector3 p,float scale)
    {
      Vector3 At(float y)=>p+Vector3.up*(scale*y);
      void Mount(Mesh shape,Material material,float y,float w,float h)
      { Place(shape,material,At(y),V(w,h,w)*scale,Quaternion.identity); }
      Mount(Forge.Disc,riftSlate,.081f,.540f,.164f);
      Mount(Forge.Disc,gilt,.163f,.516f,.028f);
      Mount(Shaft,cut,.388f,.314f,.464f);
      Mount(Forge.Disc,gilt,.607f,.425f,.042f);
      Mount(Forge.Disc,riftSlate,.657f,.410f,.061f);
      Mount(Forge.Disc,starFire,.694f,.279f,.015f);
      for(int i=0;i<6;i++)
      {
        // Six ribs, 60° apart. Offset moves out by radius r along the rotated forward axis at
        // scaled height y.
        Quaternion radial=Quaternion.Euler(0,60f*i,0);
        // A diagonal track from footing to spring.
        Vector3 Offset(float y,float r)=>At(y)+radial*Vector3.forward*(scale*r);
        Fillet(Offset(.163f,.170f),Offset(.606f,.143f),.024f*scale,gilt);
        Vector3 knuckle=Offset(.930f,.207f);
        Fillet(Offset(.650f,.166f),knuckle,.025f*scale,gilt);
        Fillet(knuckle,Offset(1.087f,.168f),.022f*scale,gilt);
        Place(Forge.Gem,gilt,knuckle,Vector3.one*(.058f*scale),radial);
        Place(Forge.Spike,gilt,Offset(1.129f,.168f),V(.048f,.125f,.048f)*scale,radial);
      }
      Mount(shard,lapis,1.054f,.264f,.650f);
    }

    /// <summary>
    /// Each call makes a new KeepMagma material with _Mode set and records it in finishes.
    /// </summary>
    private Material Heat(int mode) // 0 channel · 1 falling magma · 2 furnace glow.
    {
      Material material=new Material(Resources.Load<Shader>("KeepMagma"));
      material.SetFloat("_Mode",mode);finishes.Add(material);return material;
    }
    /// <summary>
    /// Starts from Stone(tint), then adds the keep stone and normal textures and enables the normal
    /// map at .85 strength.
    /// </summary>
    private Material Basalt(string tint)
    { Material material=Stone(tint);
      material.SetTexture("_BaseMap",Resources.Load<Texture2D>("Surfaces/KeepStone"));
      material.SetTexture("_BumpMap",Resources.Load<Texture2D>("Surfaces/KeepNormal"));
      material.EnableKeyword("_NORMALMAP");material.SetFloat("_BumpScale",.85f);return material; }

    /// <summary>
    /// Shared materials must exist before Half runs. theme[0] and theme[1] are read, so Layout must
    /// return at least two characters or indexing throws.
    /// </summary>
    private void SplitCourt()
    {
      pool=Heat(0);fall=Heat(1);furnace=Heat(2);
      obsidian=Basalt("3D414D");edge=Basalt("64616A");
      ember=Forge.Metal("FF780B",.12f,5f);obsidian.SetFloat("_Smoothness",.48f);edge.SetFloat("_Metallic",.38f);
      brass=CourtMetal("D59B46",.68f,.63f);
      string theme=Battlefields.Layout(); // Themes: west, east.
      // A side gets woodland unless its theme is I, A or T. For example, "CI" gives houseW true
      // and houseE false.
      bool houseW="IAT".IndexOf(theme[0])<0,houseE="IAT".IndexOf(theme[1])<0;
      // PrepareSanctum runs once when either side is A.
      if(theme.Contains("A")) PrepareSanctum();
      if(houseW||houseE)
      {
        Transform wood=Forge.Node("Royal woodland",transform);
        wood.gameObject.AddComponent<CourtWoodland>().Plant(houseW,houseE,true);
      }
      if(theme[0]=='I') Highlands(-1);
      if(theme[1]=='I') Highlands(1);
      Box(shadow,0,-.340f,1.550f,17.2f,.310f,12.0f,0);
      // Half(-1, theme[0]) runs before Half(1, theme[1]). Afterwards the class fields hold the
      // east side's materials.
      for(int side=-1;side<=1;side+=2) Half(side,theme[side<0?0:1]);
      Dial();
      // The z local here is the height argument. Ten studs stand at x=0 from .89 to 3.473.
      for(int i=0;i<10;i++)
      {
        float z=.89f+.287f*i;
        Box(brass,0,z,5.487f,.140f,.140f,.026f,45);
        Box(iron,0,z,5.466f,.096f,.096f,.024f,45);
        Round(Forge.Gem,brass,0,z,5.442f,.051f,.070f,.027f);
      }
      Box(shadow,0,.054f,0,14f,.108f,7.0f,0);
      Box(iron,0,1.97f,5.93f,.61f,3.98f,.84f,0); // Backing core for the split transept.
      for(int side=-1;side<=1;side+=2) Box(brass,side*.27f,2,5.48f,.048f,3.9f,.070f,0); // Transept divide.
      foreach(float z in new[]{.58f,.72f,2.89f,3.02f,3.84f})
        Box(brass,0,z,5.91f,.72f,.075f,1,0);
      for(int i=0;i<5;i++) Box(brass,0,1.03f+i*.36f,5.48f,.14f,.14f,.05f,45);
    }

    /// <summary>
    /// s is -1 or 1 and mirrors every x in this half by multiplying with it. arcane and tidal are
    /// class fields assigned here, while infernal stays local.
    /// </summary>
    private void Half(int s,char theme)
    {
      Material Block()=>blocks[random.Next(blocks.Length)];
      bool infernal=theme=='I';arcane=theme=='A';
      // PrepareTide runs for each tidal half, so "TT" calls it twice.
      tidal=theme=='T';if(tidal)PrepareTide();
      ash=Stone(infernal?"51474B":"C7B595");
      cut=Stone(infernal?"625858":"E8D5AF");
      cap=Stone(infernal?"796A5F":"F1DBB1");
      // blocks[0] and blocks[1] are the same objects as ash and cut. The texture loop below lists
      // each material once, so color*= tints none of them twice.
      blocks=new[]{ash,cut,
        Stone(infernal?"443E46":"D6C5AC"),Stone(infernal?"3D3942":"CAB799"),Stone(infernal?"504A54":"BDAA90")};
      if(arcane)
      { // A veined stone set for the Arcane wing.
        ash=Stone("352E51");cut=Stone("514669");cap=Stone("9892B4");
        blocks=new[]{ash,cut,Stone("37334F"),Stone("25223B"),Stone("423857")};
      }
      foreach(Material material in new[]{ash,cut,cap,blocks[2],blocks[3],blocks[4]})
      {
        material.SetTexture("_BaseMap",Resources.Load<Texture2D>("Surfaces/WeatheredColor"));
        material.SetTexture("_BumpMap",Resources.Load<Texture2D>("Surfaces/WeatheredNormal"));
        material.SetTexture("_MetallicGlossMap",Resources.Load<Texture2D>("Surfaces/WeatheredMask"));
        material.SetTexture("_OcclusionMap",Resources.Load<Texture2D>("Surfaces/WeatheredMask"));
        material.EnableKeyword("_NORMALMAP");material.EnableKeyword("_METALLICSPECGLOSSMAP");
        material.EnableKeyword("_OCCLUSIONMAP");
        if(tidal)material.color*=new Color(.74f,.86f,.94f,1); // Wetted stone's own masonry colour.
        material.SetFloat("_Smoothness",tidal?.91f:arcane?.94f:infernal?.73f:.57f);
        material.SetFloat("_BumpScale",arcane?.29f:.82f);
      }
      if(arcane)
      { // Arcane masonry takes running-bond marble throughout.
        foreach(Material material in new[]{ash,cut,cap,blocks[2],blocks[3],blocks[4]})
        {
          material.SetTexture("_BaseMap",marble);
          material.SetTextureScale("_BaseMap",Vector2.one*.43f);
          material.DisableKeyword("_METALLICSPECGLOSSMAP");
          material.SetFloat("_Metallic",.19f);
          material.SetFloat("_Smoothness",.69f);
          material.SetFloat("_BumpScale",.12f);
          material.color*=1.28f; // Pearlescent masonry.
        }
      }
      // wetStone receives every block, including ash and cut, plus cap.
      if(tidal){foreach(Material stone in blocks)wetStone.Add(stone);wetStone.Add(cap);}
      bool breach=theme=='C';
      // heart is 1 for infernal halves and for the east half of a breach, otherwise 0. It is
      // passed to every Pennon.
      int heart=infernal||breach&&s>0?1:0;
      // Even rows start with a .72 brick for the bond, then use 1.44 until 8.63, clamped by Min.
      // Only bricks reaching past 6.94, or in rows with |row|≥4, are placed. On an even row this
      // means 6.48–7.92 and 7.92–8.63.
      for(int row=-5;row<=10;row++) // Lateral brick-bond ashlar over the side groins and the throat.
      { float x=0;while(x<8.63f)
        { float width=Mathf.Min((x==0&&row%2==0)?.72f:1.44f,8.63f-x);if(width<.01f)break;
          if(x+width>6.94f||Mathf.Abs(row)>=4)Dress(Block(),
            s*(x+width*.5f),-.046f,row*.81f,width-.009f,.15f,.802f);
          x+=width; } }
      for(int layer=0;layer<4;layer++) // Continuous angular groin, visible again past the transept.
        Box(layer%2==0?cut:ash,s*4.25f,.050f+layer*.085f,3.87f+layer*.210f,
          8.50f,.140f+layer*.170f,.43f,0); // Apex cap.
      Box(cut,s*4.25f,.200f,5.67f,8.50f,.590f,2.37f,0);
      float door=s*3.49f;
      // A 12×12 grid at z 6.26, covering |x| .36 to 8.28 and heights .65 to 4.06.
      for(int row=0;row<12;row++) for(int bond=0;bond<12;bond++)
      { float x=s*(.36f+bond*.72f),y=.65f+row*.31f; // Lateral wall, centred on the half's line.
        Dress(Block(),x,y,6.26f,.714f,.302f,.55f); }
      Arch(door,5.65f,2.78f,1.01f,true);
      for(int side=-1;side<=1;side+=2)
      {
        // For s=-1, door is -3.49. A breach puts the broken flanks at -5.80 and -1.18, while the
        // tower branch puts them at -5.62 and -1.36.
        if(breach)
        { // A broken outer flank: its terminal voussoir and bastion crown rise from one buttress.
          float leaf=door+side*2.31f;
          Arch(leaf,5.69f,1.06f,1.55f,false);
          Dress(shadow,leaf,1.48f,5.94f,.91f,1.85f,.15f);
          Dress(cap,leaf,.62f,5.66f,1.13f,.15f,.54f);
          Pennon(leaf,2.29f,5.35f,heart,.68f,1.48f,true);
          foreach(int drop in new[]{-1,1})
            Round(Forge.Gem,brass,leaf+drop*.44f,2.30f,5.35f,.09f,.09f,.09f);
        }
        else
        {
          float leaf=door+side*2.13f; // Outer tower and pennon, clear of the portal flare.
          Tower(leaf,6.04f,1.04f,3.45f,false);
          Pennon(leaf,2.93f,5.37f,heart,.72f,1.64f,false);
          Box(brass,leaf,3.27f,5.57f,1.09f,.057f,.11f,0); // Machicolation, clear of the signal's cut.
          for(int drop=-2;drop<=2;drop++)Round(Forge.Gem,brass,leaf+drop*.20f,3.27f,5.49f,.055f,.055f,.055f);
        }
      }
      // The gate face is exactly one of SeaGate, Seal or Relief. CourtCrest is skipped for tidal
      // and breach halves.
      Portal(door,infernal);
      if(tidal) SeaGate(door);
      else if(arcane) Seal(door);
      else Relief(door,infernal);
      TrimGate(door,infernal,breach);
      if(!tidal && !breach) CourtCrest(door,infernal);
      MountRelief(door,theme);
      for(int side=-1;side<=1;side+=2)
      {
        if(tidal) continue; // The carved sea-gate needs no sconces.
        // The west local holds the sconce x on both sides of the door, door±1.72.
        float west=door+side*1.72f;
        Box(iron,west,1.62f,5.29f,.093f,.44f,.14f,0);
        Round(Forge.Disc,brass,west,1.80f,5.17f,.21f,.11f,.21f);
        if(arcane) Lantern(V(west,1.83f,5.17f),.38f); // Internal lamp: enamel gains light, not flame.
        else
        { Transform source=Forge.Node("Gate sconce",transform);source.position=V(west,1.83f,5.17f);
          source.localScale=Vector3.one*.43f;
          source.gameObject.AddComponent<BrazierFlame>();
          source.gameObject.AddComponent<KeepAccent>(); }
      }
      Fortress(s,infernal,breach);
      Procession(s,infernal,breach&&s>0);
      for(int row=0;row<10;row++) // Stepless sculpted parapet: crenel, split merlon, crown rail.
      {
        float z=-3.65f+row*.87f;
        for(int lift=0;lift<3;lift++)
          Dress(Block(),s*8.39f,.15f+lift*.245f,z,.46f,.24f,.858f);
        Dress(cap,s*8.39f,.810f,z,.55f,.13f,.864f);
        // Tidal halves cut rows 0, 3, 7 and 9. The others cut 0, 3, 6 and 9.
        if(tidal?row==0||row==3||row==7||row==9:row%3==0) // Sparse wall-walk arch cuts.
          Box(cut,s*8.39f,1f,z,.50f,.290f,.44f,0);
      }
      if(tidal)
      {
        // A tidal half ends here after Dominion, skipping braziers, pennon, mast, rims and the
        // final landscape.
        Dominion(s);return;
      }
      if(arcane)
      {
        foreach(float z in new float[]{-2.74f,3.26f})
        {
          Round(Shaft,cut,s*7.84f,.43f,z,.32f,.82f,.32f);
          Pendant(V(s*7.84f,.84f,z),.63f);
        }
      }
      else
      {
        Brazier(s*7.46f,-2.74f);Brazier(s*7.46f,3.26f);
      }
      Pennon(s*7.91f,2.04f,1.03f,heart,.68f,1.40f,breach);
      Round(Shaft,iron,s*7.91f,1,1.07f,.096f,2,.096f);
      Round(Forge.Spike,brass,s*7.91f,2.18f,1.070f,.16f,.32f,.16f);
      if(!arcane)
        foreach(float z in new float[]{-2.74f,3.26f})
        {
          float x=s*7.46f;
          // Rim traces a ring of radius .377 at height .79. Twenty-four 15° segments with a gem
          // every third step gives eight gems.
          Vector3 Rim(float a)=>V(x+.377f*Mathf.Cos(a),.79f,z+.377f*Mathf.Sin(a));
          AccentAt(V(x,1.16f,z),"FF9B3A",infernal?4.9f:2.4f,2.7f);
          for(int step=0;step<24;step++)
          {
            float angle=step*Mathf.PI/12f;
            Fillet(Rim(angle),Rim(angle+Mathf.PI/12f),.035f,brass);
            if(step%3==0)Place(Forge.Gem,brass,Rim(angle),V(.062f,.084f,.063f),Quaternion.identity);
          }
        }
      // The last scenery is chosen in priority order: breach, then arcane, then infernal. The
      // remaining themes get the garden plus a Hart at x=s*9.94.
      if(breach) Garden(s, true);
      else if(arcane) Sanctum(s);
      else if(infernal) Ravine(s);
      else{Garden(s, false);Hart(s,V(s*9.94f,0,3.61f),1,true);}
    }
  }
}

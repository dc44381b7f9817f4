/*
 * Builds and animates the archmage figure's look. Engraver gathers vertex, colour, finish and
 * triangle lists and bakes them into one mesh, and each Coat supplies a linear tint with metalness
 * in alpha. ArchmageDisplay.Bind is the entry point: it swaps the mantle and staff onto shared
 * brocade materials and adds a child that draws a shared orbital-plane mesh. After that, SyncPose
 * runs every LateUpdate and writes strike power, bone matrices and palm points into property
 * blocks. SanctumMotion, SanctumDust and SanctumArc are small standalone animators driven by time
 * and CourtSettings.LeafRate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Valrerex {
	public sealed partial class Cloister : MonoBehaviour {
	sealed partial class Engraver {
	/// <summary>
	/// Indices are 16-bit only while there are fewer than 65535 points, so 70000 points switch to
	/// 32-bit. UploadMeshData(true) drops the CPU copy, so the mesh can't be read or edited after
	/// baking. The lists are never cleared, so a second Bake repeats everything added so far.
	/// </summary>
	internal Mesh Bake(string name) {
		Mesh mesh=new Mesh { name=name };
		mesh.indexFormat=points.Count<65535?IndexFormat.UInt16:IndexFormat.UInt32;
		mesh.SetVertices(points); mesh.SetColors(ink); mesh.SetUVs(0,finish); mesh.SetTriangles(faces,0);
		mesh.RecalculateNormals(); mesh.RecalculateBounds(); mesh.UploadMeshData(true);
		return mesh;
	}
	/// <summary>
	/// points, ink and finish must grow by one entry per vertex together, and faces holds index
	/// triples into points.
	/// </summary>
	readonly List<Vector3> points=new List<Vector3>();
	readonly List<int> faces=new List<int>();
	readonly List<Vector2> finish=new List<Vector2>();
	readonly List<Color> ink=new List<Color>();
	/// <summary>
	/// Each Coat takes a hex colour, metalness, smoothness and a detail index; only edge, jewel,
	/// pearl and surf use a nonzero detail (1 to 4).
	/// </summary>
	readonly Coat brass=new Coat("DEA65A",0.73f,0.61f,0);
	readonly Coat amber=new Coat("BB762D",0.71f,0.57f,0);
	readonly Coat bronze=new Coat("84502A",0.73f,0.61f,0);
	readonly Coat aged=new Coat("4C291A",0.58f,0.48f,0);
	readonly Coat gold=new Coat("FFDC7D",0.81f,0.7f,0);
	readonly Coat edge=new Coat("F7BD63",0.75f,0.69f,1);
	readonly Coat navy=new Coat("10213E",0.44f,0.48f,0);
	readonly Coat black=new Coat("160D0C",0.43f,0.36f,0);
	readonly Coat jewel=new Coat("2DA6E0",0.44f,0.81f,2);
	readonly Coat pearl=new Coat("CCE9FF",0.31f,0.75f,3);
	readonly Coat surf=new Coat("68E6DC",0.47f,0.78f,4);
	readonly Coat teal=new Coat("084954",0.61f,0.55f,0);
	readonly Coat sea=new Coat("098487",0.53f,0.64f,0);

	// Linear tint with metalness in alpha; polish holds smoothness and the detail channel.
	readonly struct Coat {
		public readonly Color tint;
		public readonly Vector2 polish;
		public Coat(string color,float metal=0.73f,float shine=0.61f,int detail=0) {
			// The colour is moved to linear space first, then its alpha is overwritten with metal;
			// shine and detail become a UV pair.
			Color linear=Forge.Hex(color).linear; linear.a=metal;
			tint=linear; polish=new Vector2(shine,detail);
		}
		Coat(Color c,Vector2 s) { tint=c; polish=s; }
		/// <summary>
		/// Alpha is restored after scaling, so darkening never changes metalness; Shade(0.5) halves
		/// RGB but keeps metal at 0.73.
		/// </summary>
		public Coat Shade(float v) {
			Color shaded=tint*v; shaded.a=tint.a;
			return new Coat(shaded,polish);
		}
	}
	}
	}

	// Spins a piece about an axis and bobs it gently up and down.
	public sealed class SanctumMotion : MonoBehaviour {
	Quaternion rest;
	Vector3 origin;
	Vector3 axis;
	float speed;
	float bob;
	public void Spin(Vector3 direction,float rate,float amplitude) {
		// Update offsets from the pose captured here, so Spin must be called once the piece is
		// placed.
		rest=transform.localRotation; origin=transform.localPosition; axis=direction; speed=rate; bob=amplitude;
	}
	void Update() {
		// The angle is absolute time times speed in degrees, applied before the rest rotation, so
		// no error accumulates from frame to frame.
		transform.localRotation=Quaternion.AngleAxis(Time.time*speed,axis)*rest;
		// The bob period is 2π/1.63, about 3.85 s; adding origin.x shifts the phase so pieces at
		// different x don't bob in unison.
		transform.localPosition=origin+Vector3.up*(bob*Mathf.Sin(Time.time*1.63f+origin.x));
	}
	}


	// Keeps the dust emission in step with the leaf-rate setting.
	public sealed class SanctumDust : MonoBehaviour {
	ParticleSystem dust;
	/// <summary>
	/// Starts at -1 so the first Update writes the rate; later frames do nothing until the setting
	/// changes.
	/// </summary>
	float last=-1f;
	void Update() {
		if(last==CourtSettings.LeafRate) return;
		last=CourtSettings.LeafRate;
		if(!dust) dust=GetComponent<ParticleSystem>();
		ParticleSystem.EmissionModule module=dust.emission;
		// 20 particles per second per unit of leaf rate, so 0.5 gives 10 per second.
		module.rateOverTime=last*20f;
	}
	}

	// A short jagged bolt from the core to this point, flashing for 0.59 s
	// every 7 s while the leaf rate is above zero.
	public sealed class SanctumArc : MonoBehaviour {
	public void Bind(Transform core, Material m, int index) {
		// index staggers each arc's cycle by 0.91 s so several arcs don't flash together.
		source=core; phase=index*0.91f;
		Transform groove=Forge.Node("Star arc",transform); LineRenderer line=groove.gameObject.AddComponent<LineRenderer>();
		line.sharedMaterial=m; line.shadowCastingMode=ShadowCastingMode.Off; line.positionCount=14; line.useWorldSpace=true;
		bolt=line;
	}
	void LateUpdate() {
		// t runs from 0 to 7 s; the bolt shows only during the first 0.59 s of each cycle.
		float t=Mathf.Repeat(Time.time+phase,7f);
		bool flash=t<0.59f && CourtSettings.LeafRate>0f; bolt.enabled=flash; if(!flash) return;
		// Width follows half a sine, peaking at 0.016 at t=0.295 s and falling back to 0 at the
		// end of the flash.
		bolt.widthMultiplier=0.016f*Mathf.Sin(t*Mathf.PI/0.59f);
		for(int i=0;i<14;i++) {
			float u=i/13f;
			// The jitter is zero at both ends, so the bolt stays pinned to the core and to this
			// transform; at u=0.5 the offset reaches 0.076 per axis.
			float crack=0.076f*Mathf.Sin(u*Mathf.PI);
			// Different seeds and time rates per axis reshape the bolt every frame of the flash.
			Vector3 jag=new Vector3(Mathf.Sin(i*12+t*28f),Mathf.Cos(i*5+t*18f),Mathf.Sin(i*7-t*23f));
			bolt.SetPosition(i,Vector3.Lerp(source.position,transform.position,u)+crack*jag);
		}
	}
	Transform source;
	LineRenderer bolt;
	float phase;
	}

	// Swaps the archmage's mantle and staff to brocade finishes, feeds the
	// cast power of each strike to their shaders and draws the orbital planes
	// around the staff and the casting hand.
	[DefaultExecutionOrder(160)]
	public sealed class ArchmageDisplay : MonoBehaviour {
	static readonly int Brow=Shader.PropertyToID("_Brow");
	static readonly int FaceSpace=Shader.PropertyToID("_FaceSpace");
	static readonly int BodySpace=Shader.PropertyToID("_BodySpace");
	static readonly int LeftPalm=Shader.PropertyToID("_LeftPalm");
	static readonly int RightPalm=Shader.PropertyToID("_RightPalm");
	static readonly int Power=Shader.PropertyToID("_CastPower");
	static readonly int Sky=Shader.PropertyToID("_StaffFrame");
	static readonly int Spell=Shader.PropertyToID("_HandFrame");
	static readonly int Light=Shader.PropertyToID("_LightState");
	/// <summary>
	/// These are created once by Bind and shared by every display; users counts the live displays
	/// so that only the last one frees them.
	/// </summary>
	static Material velvet,gold,astrolabe;
	static Mesh orbits;
	static int users;
	Miniature owner;
	CompanyMotion actor;
	Renderer mantle,staff;
	Material originalCloth,originalStaff;
	/// <summary>
	/// True while the original materials are showing.
	/// </summary>
	bool original;
	readonly MaterialPropertyBlock properties=new MaterialPropertyBlock();
	MeshRenderer stars;
	static Material Finish(Shader shader,string key,bool jewel) {
		// If any of the four maps is missing under Archmage/ with this key, it returns null and
		// Bind gives up. jewel selects bump scale 0.93 and full metallic.
		Texture2D Map(string kind)=>Resources.Load<Texture2D>("Archmage/"+key+kind);
		Texture2D color=Map("Color"), normal=Map("Normal"), metal=Map("Metallic"), rough=Map("Roughness");
		if(!color || !normal || !metal || !rough) return null;
		Material finish=new Material(shader) { name="Aldous · "+key };
		finish.SetTexture("_BaseMap",color); finish.SetTexture("_BumpMap",normal); finish.SetTexture("_MetallicGlossMap",metal); finish.SetTexture("_OcclusionMap",rough);
		finish.SetFloat("_BumpScale",jewel?0.93f:1.05f); finish.SetFloat("_Metallic",jewel?1f:0f); finish.EnableKeyword("_NORMALMAP");
		return finish;
	}
	internal static void Bind(Miniature piece,CompanyMotion model) {
		// A mipmap limit of 3 or more, a missing staff, or fewer than 12 bones leaves the figure
		// untouched; bones 2 and 5 are read every frame.
		if(!model || !model.carriedStaff || QualitySettings.globalTextureMipmapLimit>=3 || model.bones==null || model.bones.Length<12) return;
		SkinnedMeshRenderer cloth=model.GetComponent<SkinnedMeshRenderer>(); Renderer rod=model.carriedStaff.GetComponent<Renderer>();
		if(!cloth || !rod) return;
		// If either material can't be built, nothing is swapped and no child is created.
		if(!velvet || !gold) {
			Shader finishShader=Resources.Load<Shader>("Archmage/Brocade");
			if(!finishShader || !finishShader.isSupported) return;
			if(!velvet) velvet=Finish(finishShader,"Mantle",false);
			if(!gold) gold=Finish(finishShader,"Staff",true);
			if(!velvet || !gold) return;
		}
		GameObject child=new GameObject("Archmage · celestial light") { layer=piece.gameObject.layer };
		// users is counted only once a child exists, which matches the decrement in that child's
		// OnDestroy.
		child.transform.SetParent(piece.transform,false); ArchmageDisplay finish=child.AddComponent<ArchmageDisplay>(); users++;
		finish.owner=piece; finish.actor=model; finish.mantle=cloth; finish.staff=rod;
		// The originals are kept so that SyncPose(true) can restore them.
		finish.originalCloth=cloth.sharedMaterial; finish.originalStaff=rod.sharedMaterial; cloth.sharedMaterial=velvet; rod.sharedMaterial=gold;
		if(!astrolabe) {
			Shader stars=Resources.Load<Shader>("Archmage/Starwork");
			if(stars && stars.isSupported) astrolabe=new Material(stars) { name="Archmage · moving gilt" };
		}
		// Without a supported Starwork shader the figure still gets the brocade finish, but it has
		// no stars renderer.
		if(astrolabe) {
			if(!orbits) orbits=Engrave();
			child.AddComponent<MeshFilter>().sharedMesh=orbits;
			finish.stars=child.AddComponent<MeshRenderer>(); finish.stars.sharedMaterial=astrolabe; finish.stars.shadowCastingMode=ShadowCastingMode.Off;
			finish.stars.receiveShadows=false; finish.stars.lightProbeUsage=LightProbeUsage.Off; finish.stars.reflectionProbeUsage=ReflectionProbeUsage.Off;
		}
		finish.SyncPose();
	}
	// Authored unit quads in body space; each carries its kind, phase, radius and size.
	static Mesh Engrave() {
		// Each Plane adds corners at ±1 and the triangles (0,1,2) and (0,2,3). Each vertex repeats
		// kind, phase, radius and size. The mesh holds kinds 0–2 once, eight kind-3 rings with
		// phases 0.785 apart and sizes alternating 0.022 and 0.0125, then kinds 4 and 5.
		List<Vector3> points=new List<Vector3>();
		List<Vector4> detail=new List<Vector4>();
		List<int> tris=new List<int>();
		void Plane(int kind,float phase=0f,float radius=0f,float size=0f) {
			int start=points.Count;
			for(int corner=0;corner<4;corner++) {
				points.Add(new Vector3(corner==1 || corner==2?1:-1,corner>=2?1:-1,0f));
				detail.Add(new Vector4(kind,phase,radius,size));
			}
			tris.Add(start); tris.Add(start+1); tris.Add(start+2); tris.Add(start); tris.Add(start+2); tris.Add(start+3);
		}
		Plane(0); Plane(1); Plane(2);
		for(int ring=0;ring<8;ring++) Plane(3,ring*0.7853982f,0.119f,ring%2==0?0.022f:0.0125f);
		Plane(4); Plane(5);
		// Eleven kind-6 rings follow; ring 5, for example, gets phase 12.0, radius
		// 0.112+0.016=0.128 and size 0.014+0.008=0.022.
		for(int ring=0;ring<11;ring++) Plane(6,ring*2.399963f,0.112f+0.016f*(ring%4),0.014f+0.004f*(ring%3));
		Mesh mesh=new Mesh { name="Archmage · orbital planes" };
		mesh.SetVertices(points); mesh.SetUVs(0,detail); mesh.SetTriangles(tris,0);
		// Bounds are set by hand, centred 0.62 up, rather than taken from the flat ±1 quads.
		mesh.bounds=new Bounds(Vector3.up*0.62f,new Vector3(2.1f,2.2f,2.1f));
		mesh.UploadMeshData(true); return mesh;
	}
	void LateUpdate() { SyncPose(); }
	internal void SyncPose(bool previous=false) {
		// Passing true restores the original materials and clears the blocks; a later call with
		// the default false swaps the brocade back in.
		if(previous!=original && mantle && staff) {
			original=previous;
			mantle.sharedMaterial=previous?originalCloth:velvet; staff.sharedMaterial=previous?originalStaff:gold;
			if(previous) { mantle.SetPropertyBlock(null); staff.SetPropertyBlock(null); if(stars) stars.enabled=false; }
		}
		if(original) return;
		if(!actor || !owner || !mantle || !staff) { if(stars) stars.enabled=false; return; }
		float phase=actor.StrikePhase;
		// Power eases from 0 at phase 0.015 up to 1 at 0.3, holds, then fades to 0 between 0.39
		// and 0.82; phase 0.1 gives about 0.21.
		float power=Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(0.015f,0.3f,phase))*(1f-Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(0.39f,0.82f,phase)));
		Transform body=actor.transform;
		Vector3 leftPalm=actor.CastOrigin(actor.bones[5].position);
		Vector3 rightPalm=actor.carriedStaff.TransformPoint(actor.staffShaftCenter);
		Transform head=actor.bones[2];
		// The clamp keeps a zero body scale from dividing by zero. inv rides in the w of each
		// point, and its reciprocal goes into the light state.
		float inv=1f/Mathf.Max(1e-3f,Mathf.Abs(body.lossyScale.y));
		Vector4 Point(Vector3 p)=>new Vector4(p.x,p.y,p.z,inv);
		mantle.GetPropertyBlock(properties); properties.SetMatrix(FaceSpace,head.worldToLocalMatrix); properties.SetMatrix(BodySpace,body.worldToLocalMatrix);
		properties.SetVector(Brow,Point(head.TransformPoint(new Vector3(0f,0.123f,0.055f)))); properties.SetVector(LeftPalm,Point(leftPalm)); properties.SetVector(RightPalm,Point(rightPalm));
		properties.SetFloat(Power,power); mantle.SetPropertyBlock(properties);
		staff.GetPropertyBlock(properties); properties.SetFloat(Power,power); staff.SetPropertyBlock(properties);
		if(!stars) return;
		// The stars hide when leaf rate or accents are off, when the staff is hidden, or when the
		// owner is nearly transparent.
		bool visible=CourtSettings.LeafRate>0f && CourtSettings.KeepAccents>0; stars.enabled=visible && staff.enabled && !staff.forceRenderingOff && owner.SurfaceOpacity>1e-3f;
		if(!stars.enabled) return;
		// The block is cleared so the mantle values it still holds aren't sent to the stars
		// renderer.
		properties.Clear();
		properties.SetVector(Light,new Vector4(power,owner.SurfaceOpacity,1f/inv,CourtSettings.LeafRate));
		properties.SetMatrix(Sky,actor.carriedStaff.localToWorldMatrix);
		// The hand frame sits 0.048/inv in front of the left palm, and its scale is the body's
		// vertical scale.
		properties.SetMatrix(Spell,Matrix4x4.TRS(leftPalm+body.forward*(0.048f/inv),body.rotation,Vector3.one/inv));
		stars.SetPropertyBlock(properties);
	}
	/// <summary>
	/// Only the last display destroys the shared assets, then nulls them so a later Bind rebuilds
	/// them.
	/// </summary>
	void OnDestroy() { if(--users>0) return; if(velvet) Destroy(velvet); if(gold) Destroy(gold); if(astrolabe) Destroy(astrolabe); if(orbits) Destroy(orbits); astrolabe=null; gold=null; velvet=null; orbits=null; }
	}
}

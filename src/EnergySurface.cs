/*
 * Provides a tiling two-channel noise texture bound globally for shaders, caches coloured energy
 * materials and spawns one-shot ember bursts. Setup runs before the first scene loads, builds the
 * texture once from Field value noise and binds it as _ValrerexFlow. Get returns one material per
 * colour and mode. Sparks configures a throwaway particle system that uses the mote material from
 * Get and destroys itself shortly afterward.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    internal static class EnergySurface
    {
        static readonly Dictionary<string,Material>materials=new Dictionary<string,Material>();
        static Texture2D noise;
        /// <summary>
        /// Value noise that wraps every size cells, so the texture tiles: coordinates stay
        /// non-negative, the cast floors them, and at scale 64 the cell index 64 wraps back to 0.
        /// </summary>
        static float Field(float x,float y,int size,int seed)
        {
            float Hash(int a,int f)
            {
                // Unchecked integer mixing turns a lattice point into a value in [0,1].
                var h=a%size*374761393+f%size*668265263+seed;unchecked
                {
                    var mix=(h^(int)((uint)h>>13))*1274126177;
                    return(uint)(mix^(int)((uint)mix>>16))/4294967295f;
                }
            }
            var xi=(int)x;var yi=(int)y;var tx=Mathf.SmoothStep(0,1,x-xi);
            var ty=Mathf.SmoothStep(0,1,y-yi);
            return Mathf.Lerp(Mathf.Lerp(Hash(xi,yi),Hash(xi+1,yi),tx),
                Mathf.Lerp(Hash(xi,yi+1),Hash(xi+1,yi+1),tx),ty);
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Setup()
        {
            if(!noise)
            {
                noise=new Texture2D(128,128,TextureFormat.RGBA32,true,true)
                    {name="Valrerex turbulence",wrapMode=TextureWrapMode.Repeat,
                    filterMode=FilterMode.Trilinear};
                var pixels=new Color32[128*128];
                for(var y=0;y<128;y++)for(var x=0;x<128;x++)
                {
                    float a=0,b=0;
                    // Five octaves from 4 to 64 cells, weighted 2.06/scale, sum to about 0.998, so
                    // each channel stays within [0,1].
                    for(var scale=4;scale<=64;scale*=2)
                    {
                        var sx=x*scale/128f;var sy=y*scale/128f;
                        a+=Field(sx,sy,scale,127+scale)*2.06f/scale;
                        b+=Field(sx,sy,scale,9631+scale)*2.06f/scale;
                    }
                    pixels[y*128+x]=new Color(a,b,0,1);
                }
                // Mipmaps are generated and the CPU copy is dropped, so the texture cannot be read
                // back afterward.
                noise.SetPixels32(pixels);noise.Apply(true,true);
            }
            Shader.SetGlobalTexture("_ValrerexFlow",noise);
        }

        internal static Material Get(string hex,bool mote=false)
        {
            var key=(mote?"p":"r")+hex;
            // The extra check rebuilds a cached material that has since been destroyed.
            if(materials.TryGetValue(key,out var cached)&&cached)return cached;
            cached=new Material(Resources.Load<Shader>("EnergyVeil"))
                {name="Energy "+key};
            cached.SetColor("_Color",Forge.Hex(hex));
            cached.SetFloat("_Mote",mote?1:0);
            return materials[key]=cached;
        }

        internal static void Sparks(Vector3 position,string hex,int count,float force)
        {
            var strength=CourtSettings.LeafRate;
            // A LeafRate of zero or less disables bursts entirely.
            if(strength<=0)return;
            var go=new GameObject("Drifting embers"){transform={position=position}};
            // Stopping and clearing first allows the duration to be set, which Unity refuses on a
            // playing system.
            var system=go.AddComponent<ParticleSystem>();system.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=system.main;
            main.loop=false;main.duration=.65f;main.simulationSpace=ParticleSystemSimulationSpace.World;
            main.startLifetime=new ParticleSystem.MinMaxCurve(.18f,.57f);
            main.startSpeed=new ParticleSystem.MinMaxCurve(force*.37f,force);
            main.startSize=new ParticleSystem.MinMaxCurve(.055f,.16f);
            main.gravityModifier=.13f;
            // Continuous emission is off; the whole burst comes from the Emit call below.
            var emission=system.emission;emission.enabled=false;
            var shape=system.shape;shape.shapeType=ParticleSystemShapeType.Sphere;shape.radius=.095f;
            var size=system.sizeOverLifetime;size.enabled=true;
            size.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.EaseInOut(0,1,1,0));
            var noise=system.noise;noise.enabled=strength>=.48f;noise.strength=.17f;noise.frequency=1.7f;
            var renderer=go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode=ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial=Get(hex,true);
            renderer.shadowCastingMode=ShadowCastingMode.Off;
            // The count scales with LeafRate and is kept between 2 and 28, so a count of 10 at a
            // rate of 0.5 emits 5.
            system.Play();system.Emit(Mathf.Clamp(Mathf.RoundToInt(count*strength),2,28));
            // The 0.72 s delay outlasts the longest 0.57 s particle lifetime, so the burst
            // finishes before the object is removed.
            UnityEngine.Object.Destroy(go,.72f);
        }
    }
}

/*
 * Builds a wooded ground mesh and scatters instanced trees around the board, then redraws those
 * trees every frame. Height shapes the terrain: it is flat inside a central rectangle and rises
 * into layered Perlin noise outside it. GardenHeight blends toward that shape only beyond a
 * central strip and subtracts Cloister.Bed from it. Plant must be called once: it creates the soil
 * mesh and both materials and fills stands with per-cell matrix batches. LateUpdate then draws
 * every stand, and OnDestroy frees what Plant created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    internal sealed class CourtWoodland:MonoBehaviour
    {
        /// <summary>
        /// Radius is the half-extent in metres and Spacing the grid step, so 145 vertices per row
        /// span x from -144 to 144.
        /// </summary>
        const int Radius=144,Spacing=2;
        Material soil,leaves;
        Mesh land;
        /// <summary>
        /// One entry per 16 m tree cell and tree mesh, each holding at most 16 matrices.
        /// </summary>
        readonly List<Stand> stands=new List<Stand>();
        sealed class Stand{public Mesh mesh;public Matrix4x4[]trees;public RenderParams draw;}
        internal static float Height(float x,float z)
        {
            // edge is how far the point lies outside the rectangle x in [-10,10], z in [-7,12],
            // and is negative inside it; for example x=13.5, z=0 gives 3.5, half of the 7 m blend,
            // so SmoothStep applies 0.5 of the noise.
            var edge=Mathf.Max(Mathf.Abs(x)-10,Mathf.Max(-7-z,z-12));
            var skirt=Mathf.SmoothStep(0,1,Mathf.Clamp01(edge/7));
            var ground=Mathf.PerlinNoise(x*.062f+77,z*.062f+23)*1.9f+Mathf.PerlinNoise(x*.18f+12,z*.18f+69)*.48f;
            return -.042f+skirt*ground;
        }
        internal static float GardenHeight(float x,float z)
        {
            // rise is 0 for |x| up to 16 and 1 from |x| of 21, so the centre keeps the flat -0.042
            // level before Cloister.Bed is subtracted.
            var rise=Mathf.SmoothStep(0,1,Mathf.InverseLerp(16,21,Mathf.Abs(x)));
            return Mathf.Lerp(-.042f,Height(x,z),rise)-Cloister.Bed(x,z);
        }
        internal void Plant(bool left=true,bool right=true,bool fortress=false)
        {
            Mesh Tree(string label)=>Resources.Load<GameObject>("Courtyard/"+label)
                .GetComponentInChildren<MeshFilter>().sharedMesh;
            // Copying the loaded material lets the settings below change only this ground.
            soil=new Material(Resources.Load<Material>("Surfaces/Limestone"));
            soil.SetTexture("_BaseMap",Resources.Load<Texture2D>("Courtyard/ForestFloor"));
            soil.SetColor("_BaseColor",Color.white);
            soil.DisableKeyword("_NORMALMAP");
            soil.DisableKeyword("_METALLICSPECGLOSSMAP");
            soil.SetFloat("_Metallic",0);
            soil.SetFloat("_Smoothness",.15f);
            const int width=145;
            // With fortress only 77 rows are built, so z stops at 8 instead of 144.
            var length=fortress?77:width;
            var verts=new Vector3[width*length];
            var uvs=new Vector2[verts.Length];
            // Sized for every cell; cells on a disabled side add no triangles, and the array is
            // trimmed to the used count afterward.
            var tris=new int[(width-1)*(length-1)*6];
            float Ground(float cx,float cy)=>fortress?GardenHeight(cx,cy):Height(cx,cy);
            var used=0;
            for(var row=0;row<length;row++)for(var col=0;col<width;col++)
            {
                var i=row*width+col;
                var x=col*Spacing-Radius;
                var z=row*Spacing-Radius;
                verts[i]=new Vector3(x,Ground(x,z),z);
                uvs[i]=new Vector2(x,z)*.42f;
                // The last column and row only supply corners for the cells before them.
                if(col+1==width||row+1==length)continue;
                // A cell follows the side of its left corner, so a cell starting at x=-2 belongs
                // to the left and one starting at x=0 to the right.
                var center=x<0?left:right;
                if(!center)continue;
                tris[used++]=i;tris[used++]=i+width;tris[used++]=i+1;
                tris[used++]=i+1;tris[used++]=i+width;tris[used++]=i+width+1;
            }
            Array.Resize(ref tris,used);
            land=new Mesh{name="Wooded ground",vertices=verts,uv=uvs,
                triangles=tris};
            land.RecalculateNormals();land.RecalculateTangents();
            gameObject.AddComponent<MeshFilter>().sharedMesh=land;
            gameObject.AddComponent<MeshRenderer>().sharedMaterial=soil;
            leaves=new Material(Resources.Load<Material>("Surfaces/Tree"))
                {enableInstancing=true};
            var grove=Tree("GroveTree");
            var distant=Tree("DistantTree");
            // One fixed seed keeps the layout reproducible while the 0.1 m to 3.9 m random jitter
            // keeps the rows and columns from reading as a grid.
            var rng=new System.Random(83471);
            // Trees fill 16 m cells from -80 to 80 on x; in fortress mode the rows stop at 0, so z
            // stays below 16.
            for(var row=-5;row<(fortress?1:5);row++)for(var col=-5;col<5;col++)
            {
                var large=new List<Matrix4x4>();
                var small=new List<Matrix4x4>();
                for(var oy=0;oy<4;oy++)for(var ox=0;ox<4;ox++)
                {
                    var x=col*16+ox*4+(float)(rng.NextDouble()*3.8+.1);
                    var z=row*16+oy*4+(float)(rng.NextDouble()*3.8+.1);
                    // Every candidate draws x and z before these filters, but a skipped one draws
                    // nothing else, so changing any filter shifts the random values of every later
                    // tree.
                    if(fortress&&(z>5||(Mathf.Abs(x)<16&&z>-27)))continue;
                        bool center=x<0?left:right;
                        if(!center)continue;
                    // The plaza deliberately remains clear for both deployment areas.
                    var planar=new Vector2(x,z);
                    if(Mathf.Abs(x)<12&&z>-8.3f&&z<13.7f)continue;
                    if(z>13&&z<21&&Mathf.Abs(x)<12)continue;
                    var r=planar.magnitude;
                    // Heights run from 2.9 to 5.7 m; toward the front (z<0) they are capped, so
                    // r=12 allows at most 2.65 m.
                    var hgt=2.9f+(float)rng.NextDouble()*2.8f;
                    if(z<0)hgt=Mathf.Min(hgt,1.75f+.3f*Mathf.Max(0,r-9)); // Lets the skirt and centre read.
                    var mesh=r<28?grove:distant;
                    // s scales the mesh so its bounds reach the chosen height.
                    var b=mesh.bounds;var s=hgt/b.size.y;
                    var rot=Quaternion.Euler(0,(float)rng.NextDouble()*360,0);
                    var scale=new Vector3(s*Mathf.Lerp(.87f,1.09f,(float)rng.NextDouble()),s,
                        s*Mathf.Lerp(.89f,1.09f,(float)rng.NextDouble()));
                    var local=new Vector3(b.center.x,b.min.y,b.center.z);
                    // Subtracting the rotated, scaled base-centre pivot puts the bottom middle of
                    // the mesh exactly at (x, z), sunk 0.07 m into the ground.
                    var p=new Vector3(x,Ground(x,z)-.07f,z)-rot*Vector3.Scale(local,scale);
                    (mesh==grove?large:small).Add(Matrix4x4.TRS(p,rot,scale));
                }
                AddStand(grove,large);
                AddStand(distant,small);
            }
        }
        void AddStand(Mesh mesh,List<Matrix4x4>trees)
        {
            if(trees.Count==0)return;
            stands.Add(new Stand{mesh=mesh,trees=trees.ToArray(),draw=new RenderParams(leaves)
                {shadowCastingMode=ShadowCastingMode.On,receiveShadows=true,layer=gameObject.layer}});
        }
        /// <summary>
        /// Instanced draws last for one frame, so they are issued again on every LateUpdate.
        /// </summary>
        void LateUpdate(){foreach(var stand in stands)
            Graphics.RenderMeshInstanced(ref stand.draw,stand.mesh,0,stand.trees);}
        void OnDestroy(){if(land)Destroy(land);if(soil)Destroy(soil);if(leaves)Destroy(leaves);}
    }
}

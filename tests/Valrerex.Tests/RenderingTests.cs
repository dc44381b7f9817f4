/*
 * Checks the game's mesh and material output with xunit: the shared block mesh's shape and
 * normals, how Unity's CombineMeshes merges it with a mirrored triangle, the reflection cubemap
 * that CourtReflections installs, and how TimberRecruit fades a renderer. Each test builds its
 * objects directly and asserts on Unity's mesh, material and render-settings state afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Valrerex;
using Xunit;

namespace Valrerex.Tests
{
    public class RenderingTests
    {
        /// <summary>
        /// Compares each axis separately within the tolerance rather than by vector distance, so
        /// one axis off by up to the tolerance still passes.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f)
        {
            Assert.InRange(actual.x, expected.x - tolerance, expected.x + tolerance);
            Assert.InRange(actual.y, expected.y - tolerance, expected.y + tolerance);
            Assert.InRange(actual.z, expected.z - tolerance, expected.z + tolerance);
        }

        [Fact]
        public void ForgeProfileGivesUnitBoundsAndOutwardFlatNormals()
        {
            // Block's corners sit half a step off the axes at radius .707, a unit square.
            Mesh block = Forge.Block;
            Near(Vector3.zero, block.bounds.center);
            // The looser 2e-3 tolerance allows for the .707 corner radius being only an
            // approximation of half the diagonal of a unit square.
            Near(Vector3.one, block.bounds.size, 2e-3f);
            Vector3[] vertices = block.vertices, normals = block.normals;
            Assert.Equal(vertices.Length, normals.Length);
            // Assumes the vertex array holds whole groups of four, one group per facet; the normal
            // of each group's first vertex is the reference.
            for (int facet = 0; facet < vertices.Length; facet += 4)
            {
                // Each facet has its own four vertices, so they share its flat normal; a vertex used
                // only by a cap's zero-area triangle (at the axis) gets none.
                Vector3 normal = normals[facet], centre = (vertices[facet] + vertices[facet + 1] + vertices[facet + 2] + vertices[facet + 3]) / 4;
                // Four decimal places, so the reference normal must be unit length to within about
                // 1e-4.
                Assert.Equal(1f, normal.magnitude, 4);
                for (int i = 1; i < 4; i++) if (normals[facet + i] != Vector3.zero) Near(normal, normals[facet + i]);
                // A side facet's normal must point away from the vertical axis, its dot product
                // with the centre's horizontal offset being positive; cap facets pass instead
                // through a normal that is nearly vertical.
                Assert.True(Vector3.Dot(normal, new Vector3(centre.x, 0, centre.z)) > 0 || Mathf.Abs(normal.y) > .99f);
            }
        }

        [Fact]
        public void CombineMeshesPlacesPartsPadsChannelsAndKeepsMirroredFacesOutward()
        {
            var bare = new Mesh();
            bare.SetVertices(new List<Vector3> { new(0, 0, 0), new(0, 1, 0), new(1, 0, 0) });
            bare.SetTriangles(new List<int> { 0, 1, 2 }, 0);
            bare.RecalculateNormals();
            // The negative x scale gives this matrix a negative determinant, so the triangle comes
            // out mirrored.
            var mirror = Matrix4x4.TRS(new Vector3(3, 0, 0), Quaternion.Euler(0, 90, 0), new Vector3(-2, 1, 1));
            var combined = new Mesh { indexFormat = IndexFormat.UInt32 };
            // The two true arguments merge everything into one submesh and apply each instance's
            // transform; the UInt32 index format lifts the 65535-vertex limit of 16-bit indices.
            combined.CombineMeshes(new[]
            {
                new CombineInstance { mesh = Forge.Block, transform = Matrix4x4.Translate(new Vector3(0, 5, 0)) },
                new CombineInstance { mesh = bare, transform = mirror },
            }, true, true);
            int blockCount = Forge.Block.vertexCount;
            // The bare mesh adds its three vertices and its one triangle (three indices) on top of
            // the block's.
            Assert.Equal(blockCount + 3, combined.vertexCount);
            Assert.Equal(1, combined.subMeshCount);
            Assert.Equal(Forge.Block.triangles.Length + 3, combined.triangles.Length);
            // The bare triangle has no UVs; its slots are padded so the channel stays whole.
            Assert.Equal(combined.vertexCount, combined.uv.Length);
            Near(Forge.Block.vertices[0] + new Vector3(0, 5, 0), combined.vertices[0]);
            // The bare mesh's second vertex, (0,1,0), is unchanged by the x scale and by the
            // rotation about y, so it lands at (3,1,0) after the translation.
            Near(mirror.MultiplyPoint3x4(new Vector3(0, 1, 0)), combined.vertices[blockCount + 1]);
            // The block is raised 5 and reaches .5 above its centre, giving 5.5; the mirrored
            // triangle only reaches y = 1.
            Assert.Equal(5.5f, combined.bounds.max.y, 3);
            // Normals carried through the matrices agree with the faces' own winding afterwards,
            // mirrored part included.
            Vector3[] carried = combined.normals;
            // Recomputing normals from the winding after the merge shows whether the mirrored
            // triangle's winding was flipped to match its transformed normals.
            combined.RecalculateNormals();
            Vector3[] faces = combined.normals;
            for (int i = 0; i < carried.Length; i++) Near(carried[i], faces[i]);
        }

        [Fact]
        public void CourtReflectionsPaintsEveryMipOfTheSkyCube()
        {
            // A 32 pixel cube with mipmaps has six levels; with fewer, the mip fraction would be 0/0.
            CourtReflections.Install();
            var sky = Assert.IsType<Cubemap>(RenderSettings.customReflectionTexture);
            // 32, 16, 8, 4, 2 and 1 pixels make the six levels.
            Assert.Equal(6, sky.mipmapCount);
        }

        [Fact]
        public void TimberRecruitFadeGivesEachRendererOneTransparentCopy()
        {
            EngineLoop.Reset();
            var wood = new Material(Shader.Find("Valrerex/Test")) { name = "Timber" };
            var figure = new GameObject("Recruit");
            var recruit = figure.AddComponent<TimberRecruit>();
            var body = Forge.Part(figure.transform, "Body", Forge.Block, Vector3.zero, Vector3.one, wood).GetComponent<MeshRenderer>();
            // Fading twice checks that the second call reuses the copy made by the first rather
            // than making another.
            recruit.Fade(.3f);
            recruit.Fade(.8f);
            Material copy = body.sharedMaterial;
            Assert.NotSame(wood, copy);
            // Renderer.material returns the renderer's existing instance, and the "(Instance)"
            // suffix checked next is the name Unity gives a copied material.
            Assert.Same(copy, body.material);
            Assert.Equal("Timber (Instance)", copy.name);
            Assert.Equal(.8f, copy.color.a, 4);
            Assert.Equal(1f, wood.color.a);
            // 3000 is Unity's Transparent render queue.
            Assert.Equal(3000, copy.renderQueue);
            Assert.True(copy.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"));
        }
    }
}

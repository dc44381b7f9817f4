// Stand-in of UnityEngine.CombineInstance: one mesh and its matrix for Mesh.CombineMeshes.
namespace UnityEngine
{
    public partial struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }
}

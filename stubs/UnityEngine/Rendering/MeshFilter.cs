// Stand-in of UnityEngine.MeshFilter: holds the mesh its MeshRenderer draws.
namespace UnityEngine
{
    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}

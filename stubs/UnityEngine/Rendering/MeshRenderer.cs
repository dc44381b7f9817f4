// Stand-in of UnityEngine.MeshRenderer: draws (here: bounds) the mesh of the MeshFilter beside it.
namespace UnityEngine
{
    public partial class MeshRenderer : Renderer
    {
        internal override Bounds SourceBounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds();
            }
        }
    }
}

// Stand-in of UnityEngine.TrailRenderer: settings kept; no trail points are generated.
namespace UnityEngine
{
    public sealed partial class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public float time { get; set; } = 5;
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public float minVertexDistance { get; set; } = .1f;
        public void Clear() { }
    }
}

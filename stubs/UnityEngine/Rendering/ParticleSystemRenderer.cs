// Stand-in of UnityEngine.ParticleSystemRenderer: how particles would be drawn, kept.
namespace UnityEngine
{
    public sealed partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public float lengthScale { get; set; } = 2;
        public float velocityScale { get; set; }
    }
}

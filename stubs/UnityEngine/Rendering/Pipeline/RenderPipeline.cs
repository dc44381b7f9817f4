// Stand-in of UnityEngine.Rendering.RenderPipeline(Asset) and GraphicsSettings: the project's pipeline is URP.
namespace UnityEngine.Rendering
{
    public class RenderPipeline { }

    public class RenderPipelineAsset : ScriptableObject { }

    public sealed partial class GraphicsSettings : Object
    {
        // The quality settings carry the project's URP asset.
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline;
    }
}

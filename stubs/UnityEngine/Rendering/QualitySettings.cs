// Stand-in of UnityEngine.QualitySettings: kept values; the pipeline starts as the project's URP asset.
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace UnityEngine
{
    public sealed partial class QualitySettings : Object
    {
        public static RenderPipelineAsset renderPipeline { get; set; } = new UniversalRenderPipelineAsset { name = "URP" };
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static int vSyncCount { get; set; } = 1;
    }
}

// Stand-in of UnityEngine.Rendering.Universal.UniversalRenderPipeline(Asset): quality values kept within URP's limits, three renderers.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.Universal
{
    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        private float scale = 1;
        private int cascades = 4;
        private float distance = 50;

        // The project's asset lists three renderers; cameras pick one by index.
        internal int rendererCount => 3;

        public int mainLightShadowmapResolution { get; set; } = 2048;
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsCameraOpaqueTexture { get; set; }
        public bool useRenderingLayers { get; set; }

        public float renderScale
        {
            get => scale;
            set => scale = Math.Clamp(value, .1f, 2f);
        }

        public int shadowCascadeCount
        {
            get => cascades;
            set
            {
                if (value < 1 || value > 4) throw new ArgumentException("Value (" + value + ") needs to be between 1 and 4.");
                cascades = value;
            }
        }

        public float shadowDistance
        {
            get => distance;
            set => distance = Math.Max(0f, value);
        }
    }

    public sealed partial class UniversalRenderPipeline : RenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
    }
}

// Stand-in of UnityEngine.Rendering.Universal's per-camera and per-light data, reached through the Camera and Light extension methods (added on first use, as URP does).
namespace UnityEngine.Rendering.Universal
{
    public sealed partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        // -1 uses the pipeline's default renderer.
        private int rendererIndex = -1;

        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; }
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;

        // As URP, the flag is a shorthand for the override option.
        public bool requiresColorTexture
        {
            // With UsePipelineSettings this stub gives false, while URP returns the pipeline
            // asset's supportsCameraOpaqueTexture instead.
            get => requiresColorOption == CameraOverrideOption.On;
            set => requiresColorOption = value ? CameraOverrideOption.On : CameraOverrideOption.Off;
        }

        public void SetRenderer(int index)
        {
            var pipeline = UniversalRenderPipeline.asset;
            // This stub checks the index here, warns and stores -1. URP's SetRenderer only stores
            // the index and warns later, when it renders.
            if (pipeline == null || index < 0 || index >= pipeline.rendererCount)
            {
                Debug.LogWarning("Renderer at index " + index + " is missing, falling back to the default renderer.");
                index = -1;
            }
            rendererIndex = index;
        }
    }

    public sealed partial class UniversalAdditionalLightData : MonoBehaviour
    {
        public uint renderingLayers { get; set; } = 1;
        public SoftShadowQuality softShadowQuality { get; set; }
    }

    public enum CameraOverrideOption { Off, On, UsePipelineSettings }

    public static partial class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.gameObject.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public static partial class LightExtensions
    {
        public static UniversalAdditionalLightData GetUniversalAdditionalLightData(this Light light)
        {
            var data = light.gameObject.GetComponent<UniversalAdditionalLightData>();
            return data != null ? data : light.gameObject.AddComponent<UniversalAdditionalLightData>();
        }
    }
}

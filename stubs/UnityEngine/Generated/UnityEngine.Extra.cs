// Generated skeleton: types reached only through signatures.
using System;
namespace Unity.Collections { public enum NativeArrayOptions { UninitializedMemory, ClearMemory } }
namespace UnityEngine.Networking { internal static class NamespaceAnchor { } }
namespace UnityEngine.Audio { internal static class NamespaceAnchor { } }
namespace UnityEngine
{
    public class Motion : Object { }
    public class AnimationClip : Motion { }
    public class AudioBehaviour : Behaviour { }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
}
namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter { }
    public class FloatParameter : VolumeParameter<float> { }
    public class ClampedFloatParameter : FloatParameter { }
    public class MinFloatParameter : FloatParameter { }
    public class RenderPipeline { }
    public class RenderPipelineAsset : ScriptableObject { }
}
namespace UnityEngine.Rendering.Universal
{
    public class TonemappingModeParameter : VolumeParameter<TonemappingMode> { }
}

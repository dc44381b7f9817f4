// Stand-in of the Unity enums the game names, with the values it uses.
namespace Unity.Collections
{
    public enum Allocator { Temp }
}
namespace UnityEngine
{
    /// <summary>
    /// Members are numbered in declaration order, so values differ from Unity's: LightShadows.None
    /// is 1 here but 0 in Unity, and LightType.Directional is 0 here but 1 in Unity.
    /// </summary>
    public enum AnimationCullingType { AlwaysAnimate }
    public enum AnisotropicFiltering { ForceEnable }
    public enum AudioRolloffMode { Linear }
    public enum ColorSpace { Linear }
    public enum FilterMode { Point, Trilinear }
    public enum FogMode { Linear }
    public enum LightShadows { Hard, None, Soft }
    public enum LightType { Directional, Point }
    public enum LineTextureMode { Stretch }
    public enum MotionVectorGenerationMode { ForceNoMotion }
    public enum ParticleSystemNoiseQuality { Low }
    public enum ParticleSystemRenderMode { Billboard, Mesh, Stretch }
    public enum ParticleSystemShapeType { Box, Cone, Sphere }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum PrimitiveType { Cube, Quad }
    public enum RenderTextureFormat { ARGB32 }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
    public enum TextureFormat { RGB24, RGBA32, RGBAHalf }
    public enum TextureWrapMode { Clamp, Repeat }
    public enum WrapMode { ClampForever }
}
namespace UnityEngine.Rendering
{
    public enum AmbientMode { Trilight }
    public enum BlendMode { OneMinusSrcAlpha, SrcAlpha }
    public enum CullMode { Off }
    public enum DefaultReflectionMode { Custom }
    public enum GraphicsDeviceType { Null = 4, Metal = 16 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off }
    public enum ReflectionProbeUsage { Off }
    public enum ShadowCastingMode { Off, On, ShadowsOnly }
}
namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None }
    public enum AntialiasingQuality { High }
    public enum SoftShadowQuality { High, Medium }
}
namespace UnityEngine.Networking { internal static class NamespaceAnchor { } }
namespace UnityEngine.Audio { internal static class NamespaceAnchor { } }

// Stand-in of UnityEngine.RenderSettings: the scene's fog, ambient, reflection and sun settings kept.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class RenderSettings : Object
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(.5f, .5f, .5f, 1);
        public static FogMode fogMode { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300;
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static Texture customReflectionTexture { get; set; }
        public static float reflectionIntensity { get; set; } = 1;
        public static Light sun { get; set; }
    }
}

// Stand-in of UnityEngine.SystemInfo: the stand-in player draws nothing, so it reports the Null graphics device, as Unity's -nographics player does.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static int graphicsMemorySize => 0;
        public static int graphicsShaderLevel => 0;
    }
}

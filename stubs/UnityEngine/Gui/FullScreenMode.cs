// Stand-in of UnityEngine.FullScreenMode, with Unity's values.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0, FullScreenWindow = 1, Windowed = 3
    }
}

// Stand-in of UnityEngine.RuntimePlatform: the stand-in player reports LinuxPlayer.
namespace UnityEngine
{
    public enum RuntimePlatform
    {
        WindowsPlayer = 2,
        LinuxPlayer = 13
    }
}

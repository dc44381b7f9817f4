// Stand-in of UnityEngine.AudioListener: the master volume.
namespace UnityEngine
{
    public sealed partial class AudioListener : AudioBehaviour
    {
        public static float volume { get; set; } = 1;
    }
}

// Stand-in of UnityEngine.RuntimeInitializeLoadType: when the host runs a [RuntimeInitializeOnLoadMethod].
namespace UnityEngine
{
    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1
    }
}

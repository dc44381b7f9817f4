// Stand-in of UnityEngine.FindObjectsSortMode: the order Object.FindObjectsByType returns.
namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }
}

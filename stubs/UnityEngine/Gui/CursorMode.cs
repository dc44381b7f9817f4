// Stand-in of UnityEngine.CursorMode.
namespace UnityEngine
{
    public enum CursorMode
    {
        Auto = 0
    }
}

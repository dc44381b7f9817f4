// Stand-in of UnityEngine.FocusType: whether a control can take keyboard focus.
namespace UnityEngine
{
    public enum FocusType
    {
        Keyboard = 1, Passive = 2
    }
}

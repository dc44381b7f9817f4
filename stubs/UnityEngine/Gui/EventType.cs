// Stand-in of UnityEngine.EventType: the kinds of IMGUI event, with Unity's values.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5,
        ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12
    }
}

// Stand-in of UnityEngine.TextAnchor, with Unity's values.
namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7
    }
}

// Stand-in of UnityEngine.FontStyle.
namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0, Bold = 1
    }
}

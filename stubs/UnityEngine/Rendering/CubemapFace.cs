// Stand-in of UnityEngine.CubemapFace: the six faces in Unity's order.
namespace UnityEngine
{
    public enum CubemapFace
    {
        Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5
    }
}

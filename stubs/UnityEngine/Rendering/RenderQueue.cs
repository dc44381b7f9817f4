// Stand-in of UnityEngine.Rendering.RenderQueue: the queue numbers the game compares against.
namespace UnityEngine.Rendering
{
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
}

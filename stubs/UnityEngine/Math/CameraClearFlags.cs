// Stand-in of UnityEngine.CameraClearFlags: what a camera clears its view to.
namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }
}

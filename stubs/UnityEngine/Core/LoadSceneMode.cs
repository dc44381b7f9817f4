// Stand-in of UnityEngine.SceneManagement.LoadSceneMode: how a scene load treats the scene already open.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }
}

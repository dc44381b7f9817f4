// Stand-in of UnityEngine.Events.UnityAction: the delegate type of the SceneManager events.
namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

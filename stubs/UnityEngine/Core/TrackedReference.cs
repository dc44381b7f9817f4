// Stand-in of UnityEngine.TrackedReference: base of engine-owned handles such as AnimationState.
namespace UnityEngine
{
    public class TrackedReference
    {
        protected TrackedReference() { }
    }
}

// Stand-in of UnityEngine.AsyncOperation: an engine operation (a scene load) that completes on a later frame; a coroutine can yield it to wait.
namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress => isDone ? 1f : 0f;
    }
}

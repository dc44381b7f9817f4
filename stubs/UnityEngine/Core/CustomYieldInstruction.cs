// Stand-in of UnityEngine.CustomYieldInstruction: a yield instruction that keeps its coroutine waiting while keepWaiting is true, checked once a frame.
using System.Collections;

namespace UnityEngine
{
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }
}

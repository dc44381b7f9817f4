// Stand-in of UnityEngine.Coroutine: a running coroutine of a MonoBehaviour; yielding one waits until it ends. EngineLoop steps it.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, Frame, Seconds, EndOfFrame, Routine, Operation }

        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal bool finished;           // ended, one way or another
        internal bool completed;          // ran to its end
        internal Wait wait;
        internal int readyFrame;          // the first frame a Frame, Seconds or Operation wait may end
        internal double until;            // Seconds: the Time.time it waits for
        internal AsyncOperation operation;
        internal List<Coroutine> waiters; // coroutines waiting for this one to end

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }
}

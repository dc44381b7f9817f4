// Stand-in of UnityEngine.WaitForSecondsRealtime: suspends a coroutine for the given seconds of unscaled real time, counted from its first check.
namespace UnityEngine
{
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double waitUntil = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0) waitUntil = Time.realtimeSinceStartupAsDouble + waitTime;
                bool wait = Time.realtimeSinceStartupAsDouble < waitUntil;
                // Done: the instruction is ready to be yielded again.
                if (!wait) Reset();
                return wait;
            }
        }
        public override void Reset() { waitUntil = -1; }
    }
}

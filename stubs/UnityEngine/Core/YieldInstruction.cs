// Stand-in of UnityEngine.YieldInstruction: base of the values a coroutine yields to wait (seconds, end of frame, coroutines, async operations).
namespace UnityEngine
{
    public class YieldInstruction
    {
    }
}

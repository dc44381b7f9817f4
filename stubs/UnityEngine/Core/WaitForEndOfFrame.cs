// Stand-in of UnityEngine.WaitForEndOfFrame: resumes a coroutine at the end of the frame, after the OnGUI phase.
namespace UnityEngine
{
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }
}

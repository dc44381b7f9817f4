// Generated skeleton: types reached only through signatures.
using System;
namespace UnityEngine.Networking { internal static class NamespaceAnchor { } }
namespace UnityEngine.Audio { internal static class NamespaceAnchor { } }
namespace UnityEngine.Events { public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1); }
namespace UnityEngine
{
    public partial class Application { public delegate void LogCallback(string condition, string stackTrace, LogType type); }
    public abstract class CustomYieldInstruction : System.Collections.IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }
    public class YieldInstruction { }
    public class TrackedReference { }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
}

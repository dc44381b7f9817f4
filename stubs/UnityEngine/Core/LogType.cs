// Stand-in of UnityEngine.LogType: the kind of a logged message, as Application.logMessageReceived reports it.
namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }
}

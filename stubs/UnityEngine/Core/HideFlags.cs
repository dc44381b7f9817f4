// Stand-in of UnityEngine.HideFlags: the flags the game sets on objects it keeps out of the scene.
using System;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }
}

// Stand-in of UnityEngine.DisallowMultipleComponent: AddComponent refuses a second component of such a type on one GameObject.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }
}

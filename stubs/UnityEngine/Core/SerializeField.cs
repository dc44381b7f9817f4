// Stand-in of UnityEngine.SerializeField: a private field so marked is serialized like a public one (JsonUtility, Instantiate).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}

// Generated skeleton of the Unity API stand-in (from survey/unity-api-used.md): replace with real behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Unity.Collections
{
    public partial struct NativeArray<T> : System.Collections.Generic.IEnumerable<T>, System.IDisposable
    {
        public System.Collections.IEnumerator GetEnumerator() { yield break; }
        System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator() { yield break; }
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) : this() { }
        public void Dispose() { }
        public T this[int index] { get { return default; } set { } }
    }
}

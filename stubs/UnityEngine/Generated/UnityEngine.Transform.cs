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

namespace UnityEngine
{
    public partial class Transform : Component, System.Collections.IEnumerable
    {
        public System.Collections.IEnumerator GetEnumerator() { yield break; }
        public Transform Find(string n) { return default; }
        public Transform GetChild(int index) { return default; }
        public Vector3 InverseTransformDirection(Vector3 direction) { return default; }
        public Vector3 InverseTransformPoint(Vector3 position) { return default; }
        public Vector3 InverseTransformVector(Vector3 vector) { return default; }
        public void LookAt(Vector3 worldPosition) { }
        public void Rotate(Vector3 axis, float angle) { }
        public void SetParent(Transform p) { }
        public void SetParent(Transform parent, bool worldPositionStays) { }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { }
        public Vector3 TransformDirection(Vector3 direction) { return default; }
        public Vector3 TransformPoint(float x, float y, float z) { return default; }
        public Vector3 TransformPoint(Vector3 position) { return default; }
        public Vector3 TransformVector(Vector3 vector) { return default; }
        public Vector3 forward { get; set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 localScale { get; set; }
        public Matrix4x4 localToWorldMatrix { get; set; }
        public Vector3 lossyScale { get; set; }
        public Transform parent { get; set; }
        public Vector3 position { get; set; }
        public Vector3 right { get; set; }
        public Quaternion rotation { get; set; }
        public Vector3 up { get; set; }
        public Matrix4x4 worldToLocalMatrix { get; set; }
    }
}

/*
 * Enables the mesh only while KeepAccents is positive; Awake applies this before the first frame.
 */
using UnityEngine;

namespace Valrerex {
    public sealed class TideLightQuality : MonoBehaviour {
        MeshRenderer surface;
        void Awake() { surface=GetComponent<MeshRenderer>(); Update(); }
        void Update() { bool visible=CourtSettings.KeepAccents>0; if (surface.enabled!=visible) surface.enabled=visible; }
    }
}

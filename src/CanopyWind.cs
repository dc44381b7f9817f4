/*
 * Swaps a tree's still canopy for a skinned copy and sets its three blend-shape weights each
 * frame; Bind must run before Update.
 */
using UnityEngine;

namespace Valrerex {
// Replaces a still canopy with a skinned copy whose baked wind blend shapes
// are driven by gusts along the wind direction.
public sealed class CanopyWind : MonoBehaviour {
	SkinnedMeshRenderer canopy;
	Vector3 localWind;
	float phase;

	public void Bind(MeshRenderer still) {
		var layer = new GameObject("Wind canopy"); layer.transform.SetParent(still.transform, false);
		canopy = layer.AddComponent<SkinnedMeshRenderer>(); canopy.sharedMesh = Resources.Load<Mesh>("Courtyard/WindCanopy");
		canopy.sharedMaterial = still.sharedMaterial; canopy.localBounds = canopy.sharedMesh.bounds; still.enabled = false;
		// World position offsets the phase, so neighbouring trees do not sway in step.
		phase = transform.position.x * .37f + transform.position.z * .21f;
		// The fixed world wind is turned into canopy space, so shapes 0 and 1 get its local x and
		// z shares.
		localWind = canopy.transform.InverseTransformDirection(new Vector3(.94f, 0, .34f));
	}

	void Update() {
		// Without full wind, time runs at 0.36 speed.
		float t = Time.time * (CourtSettings.FullWind ? 1.0f : .36f);
		// Gusts range from -11 to 89.
		float gusts = 39 + 31 * Mathf.Sin(t * 1.43f - phase) + 19 * Mathf.Sin(t * 2.21f - phase * .8f);
		canopy.SetBlendShapeWeight(0, gusts * localWind.x); canopy.SetBlendShapeWeight(1, gusts * localWind.z);
		canopy.SetBlendShapeWeight(2, 75 * Mathf.Sin(t * 4.2f + phase) + 20 * Mathf.Sin(t * 6.7f - phase));
	}
}
}

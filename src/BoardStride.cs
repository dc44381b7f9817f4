/*
 * Stride curves: travel 0 to 0.32 drives the trailing foot, 0.32 to 0.8 swings the lead foot, and
 * 0.8 to 1 lands the trailing foot.
 */
using UnityEngine;

namespace Valrerex {
// Foot placement, lift and weight transfer over one stride, travel from 0 to 1.
internal static class BoardStride {
	const float Drive = 0.32f, Glide = 0.8f;
	public static float Ramp(float start, float end, float t) { return Mathf.SmoothStep(0, 1, Mathf.InverseLerp(start, end, t)); }
	public static float Foot(float travel, bool lead, out float lift) {
		float drive = Mathf.Clamp01(travel / Drive), middle = Mathf.InverseLerp(Drive, Glide, travel), arrive = Mathf.InverseLerp(Glide, 1f, travel);
		lift = lead ? Mathf.Sin(middle * Mathf.PI) : Mathf.Sin(drive * Mathf.PI) + Mathf.Sin(arrive * Mathf.PI);
		// Each foot advances 1 over the stride, with one lift for the lead and two for the
		// trailing foot; subtracting travel gives its offset from the body.
		return (lead ? .075f + Mathf.SmoothStep(0, 1, middle) : -.075f + .615f * Mathf.SmoothStep(0, 1, drive) + .385f * Mathf.SmoothStep(0, 1, arrive)) - travel;
	}
	/// <summary>
	/// Two weight humps, one per drive.
	/// </summary>
	public static float Transfer(float t) { return Ramp(.06f, Drive, t) * (1 - Ramp(Drive, .51f, t)) + Ramp(.55f, Glide, t) * (1 - Ramp(Glide, 1, t)); }
}
}

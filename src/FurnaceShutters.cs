/*
 * Rocks two shutter transforms as mirror images. A slow sway of at most one degree is
 * phase-shifted by the object's x position, and a kick from Lift adds up to 5.1 degrees.
 */
using UnityEngine;

namespace Valrerex
{
    public sealed class FurnaceShutters : MonoBehaviour
    {
        private Transform left, right;
        private float seed, kickAt = -5;
        private bool still;

        public void Attach(Transform a, Transform b)
        {
            left = a; right = b;
            seed = 1.45f * transform.position.x;
        }

        // A lift restarts the kick unless the previous one began less than .47 s ago.
        public void Lift() { if (Time.time - kickAt > .47f) kickAt = Time.time; }

        private void Turn(float amount)
        {
            left.localRotation = Quaternion.Euler(0, -amount * .62f, -amount);
            right.localRotation = Quaternion.Euler(0, amount * .62f, amount);
        }

        private void LateUpdate()
        {
            if (!left || !right) return;
            // Kept still entirely while accents are off.
            if (CourtSettings.KeepAccents <= 0 || CourtSettings.LeafRate <= 0)
            {
                // Zeroes the rotation once when accents go off.
                if (!still) Turn(0);
                still = true;
                return;
            }
            still = false;
            float since = Time.time - kickAt;
            // The kick eases in over .31 s and back out by 1.53 s. Because kickAt starts at -5, it
            // stays at zero until the first Lift.
            float envelope = Mathf.SmoothStep(0, 1, Mathf.Clamp01(since / .31f)) * Mathf.SmoothStep(1, 0, Mathf.InverseLerp(.31f, 1.53f, since));
            float sway = Mathf.Sin(1.63f * Time.time + seed);
            Turn(.75f * sway + .25f * Mathf.Sin(3.32f * Time.time + seed) + 5.1f * envelope);
        }
    }
}

/*
 * Drives one lacquer material. Bind sets the motif (2 for 'T', 1 for 'R', 0 otherwise) and the
 * still flag, Pulse writes the current time to _Answer, and LateUpdate follows the accent
 * settings.
 */
using UnityEngine;

namespace Valrerex
{
    // A wall hanging that moves with restraint: the motif keeps its slow whole-field drift,
    // and its Answer flares only when an answer is invited.
    public sealed class GuildRelief : MonoBehaviour
    {
        private static readonly int Beat = Shader.PropertyToID("_Answer");
        private static readonly int Rest = Shader.PropertyToID("_Still");
        private static readonly int Motif = Shader.PropertyToID("_Design");
        private Material lacquer;
        /// <summary>
        /// Starts at -10, so the first Pulse is never blocked and the initial _Answer time lies
        /// well in the past.
        /// </summary>
        private float last = -10;
        private bool still;

        // One slow flare per pulse: a second pulse within .39 s of the last one is ignored.
        internal void Pulse()
        {
            // Does nothing before Bind or while still.
            if (!lacquer || still || Time.time - last < .39f) return;
            last = Time.time;
            lacquer.SetFloat(Beat, last);
        }

        internal void Bind(Material paint, char theme)
        {
            lacquer = paint;
            lacquer.SetFloat(Motif, theme == 'T' ? 2 : theme == 'R' ? 1 : 0);
            lacquer.SetFloat(Beat, last);
            SetRest(CourtSettings.KeepAccents <= 0 || CourtSettings.LeafRate <= 0);   // a wall on a surface with accents off is still until asked
        }

        private void SetRest(bool quiet)
        {
            still = quiet;
            lacquer.SetFloat(Rest, quiet ? 1 : 0);
        }

        // Keep the shader's still flag in step with the accent settings.
        private void LateUpdate()
        {
            bool quiet = CourtSettings.KeepAccents <= 0 || CourtSettings.LeafRate <= 0;
            if (still != quiet && lacquer) SetRest(quiet);
        }
    }
}

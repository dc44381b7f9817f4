// Stand-in helper of UnityEngine's IMGUI (no Unity counterpart): one item the last Repaint drew, as a player would see it.
using System;
using System.Globalization;

namespace UnityEngine
{
    public sealed class GUIRecord
    {
        /// button, toggle, label, texture, textfield, password, textarea or scrollbar.
        public string kind;
        /// The text shown (the tooltip when there is none, a texture's name, a password masked).
        public string text;
        /// Where it lands on the screen: pixels from the top-left, after GUI.matrix, groups and scroll views, cut to what shows.
        public Rect rect;
        public bool enabled;
        /// on/off for toggles, focused for the text field holding keyboard focus, the value of a scrollbar.
        public string state;

        public override string ToString()
        {
            string F(float v) => MathF.Round(v).ToString(CultureInfo.InvariantCulture);
            return kind + " \"" + (text ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\"", "\\\"") + "\" "
                + F(rect.x) + "," + F(rect.y) + " " + F(rect.width) + "x" + F(rect.height)
                + (enabled ? "" : " disabled") + (state != null ? " [" + state + "]" : "");
        }
    }
}

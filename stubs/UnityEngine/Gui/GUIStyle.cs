// Stand-in of UnityEngine.GUIStyle: kept style values, and text measured from its length, font size and padding.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public sealed partial class GUIStyle
    {
        /// Size used when neither the style nor its font names one, as Unity's default font.
        internal const int DefaultFontSize = 13;
        static GUIStyle s_None;
        static readonly Regex RichTag = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.Compiled);

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy();
            active = other.active.Copy(); focused = other.focused.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            alignment = other.alignment; clipping = other.clipping; fixedHeight = other.fixedHeight;
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            richText = other.richText; stretchHeight = other.stretchHeight; wordWrap = other.wordWrap;
        }

        public static GUIStyle none => s_None ??= new GUIStyle();

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedHeight { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public bool stretchHeight { get; set; }
        public bool wordWrap { get; set; }

        /// Size of the content on one line (or its own line breaks), padding included.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Shown(content).Split('\n');
            int longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            float width = MathF.Ceiling(longest * CharWidth) + padding.horizontal;
            float height = fixedHeight != 0 ? fixedHeight : lines.Length * LineHeight + padding.vertical;
            return new Vector2(width, height);
        }

        /// Height of the content at the given width: word-wrapped when wordWrap is on.
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight != 0) return fixedHeight;
            if (!wordWrap) return CalcSize(content).y;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            int lines = 0;
            foreach (var paragraph in Shown(content).Split('\n'))
            {
                // Greedy wrap at spaces; a word longer than a line is broken.
                int used = 0;
                lines++;
                foreach (var word in paragraph.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (need <= perLine) { used = need; continue; }
                    if (used > 0) lines++;
                    used = word.Length;
                    while (used > perLine) { lines++; used -= perLine; }
                }
            }
            return lines * LineHeight + padding.vertical;
        }

        internal int EffectiveFontSize => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : DefaultFontSize;
        /// An average glyph advance: about half the size, a little wider in bold.
        internal float CharWidth => EffectiveFontSize * (fontStyle == FontStyle.Bold ? .55f : .5f);
        float LineHeight => MathF.Ceiling(EffectiveFontSize * 1.15f);

        string Shown(GUIContent content)
        {
            string text = content?.text ?? "";
            return richText ? RichTag.Replace(text, "") : text;
        }
    }
}

// Stand-in of UnityEngine.GUI: immediate-mode controls that react to the queued events as Unity's do and record what they draw.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public partial class GUI
    {
        /// Thickness of the default skin's scroll view bars.
        const float ScrollbarThickness = 15;
        static GUISkin s_Skin, s_DefaultSkin;
        static readonly Stack<ScrollViewState> scrollViews = new Stack<ScrollViewState>();

        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get => GUIFrame.matrix; set => GUIFrame.SetMatrix(value); }
        public static GUISkin skin { get => s_Skin ??= s_DefaultSkin ??= GUISkin.CreateDefault(); set => s_Skin = value; }

        /// The state each OnGUI starts with.
        internal static void ResetState()
        {
            color = Color.white;
            enabled = true;
            s_Skin = null;
            scrollViews.Clear();
        }

        /// <summary>
        /// Nothing is drawn and style is ignored, unlike Unity, which renders the text with that
        /// style; the label is only recorded with its text and rect.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => GUIFrame.Record("label", text, position);
        /// <summary>
        /// Content with empty text is recorded by its tooltip instead, which Unity's label would
        /// not display as text.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GUIFrame.Record("label", Shown(content), position);

        /// <summary>
        /// Style is ignored here, where Unity draws the button with it; only the shown text and
        /// rect are recorded.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            bool clicked = Press(id, position);
            GUIFrame.Record("button", Shown(content), position);
            return clicked;
        }

        /// <summary>
        /// Unity draws this with the skin's toggle style; here nothing is drawn, and the state is
        /// only recorded as on or off.
        /// </summary>
        public static bool Toggle(Rect position, bool value, string text)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            if (Press(id, position)) value = !value;
            GUIFrame.Record("toggle", text, position, value ? "on" : "off");
            return value;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);
        /// <summary>
        /// ScaleMode and alphaBlend are ignored, unlike Unity, which fits and blends the image by
        /// them; only the image's name and rect are recorded.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Picture(position, image);
        /// <summary>
        /// ImageAspect, color, borderWidth and borderRadius are ignored here, though Unity applies
        /// them when drawing.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius) => Picture(position, image);
        /// <summary>
        /// TexCoords is ignored, so the recorded entry matches a full-image draw, whereas Unity
        /// shows only that part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => Picture(position, image);

        public static void BeginGroup(Rect position) => GUIFrame.PushClip(position, 0, 0);
        public static void EndGroup() => GUIFrame.PopClip();

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) =>
            EditText("textfield", position, text, maxLength, style, false, '\0');
        public static string TextArea(Rect position, string text, GUIStyle style) =>
            EditText("textarea", position, text, -1, style, true, '\0');
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) =>
            EditText("textarea", position, text, maxLength, style, true, '\0');
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) =>
            EditText("password", position, password, maxLength, style, false, maskChar);

        public static void SetNextControlName(string name) => GUIFrame.SetNextControlName(name);
        public static void FocusControl(string name) => GUIFrame.FocusControl(name);
        public static string GetNameOfFocusedControl() => GUIFrame.NameOfFocusedControl();

        public static float HorizontalScrollbar(Rect position, float value, float size, float leftValue, float rightValue) =>
            Scrollbar(GUIUtility.GetControlID(FocusType.Passive, position), position, value, size, leftValue, rightValue, true);

        /// A clipped view onto viewRect, scrolled by scrollPosition; bars appear where the view is larger than position.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var state = (ScrollViewState)GUIUtility.GetStateObject(typeof(ScrollViewState), id);
            float sx = scrollPosition.x, sy = scrollPosition.y;
            // A wheel turn or ScrollTo in an earlier event moved the view.
            if (state.apply) { sx = state.sx; sy = state.sy; state.apply = false; }
            float clipW = position.width, clipH = position.height;
            bool horizontal = false, vertical = false;
            if (viewRect.width > clipW) { horizontal = true; clipH -= ScrollbarThickness; }
            if (viewRect.height > clipH)
            {
                vertical = true; clipW -= ScrollbarThickness;
                if (!horizontal && viewRect.width > clipW) { horizontal = true; clipH -= ScrollbarThickness; }
            }
            // Both bars always take their ids, so the numbering of what follows doesn't shift.
            int barX = GUIUtility.GetControlID(FocusType.Passive), barY = GUIUtility.GetControlID(FocusType.Passive);
            sx = horizontal ? Scrollbar(barX, new Rect(position.x, position.y + position.height - ScrollbarThickness, clipW, ScrollbarThickness),
                sx, Math.Min(clipW, viewRect.width), 0, viewRect.width, true) : 0;
            sy = vertical ? Scrollbar(barY, new Rect(position.x + position.width - ScrollbarThickness, position.y, ScrollbarThickness, clipH),
                sy, Math.Min(clipH, viewRect.height), 0, viewRect.height, false) : 0;
            state.position = position; state.view = viewRect;
            state.sx = sx; state.sy = sy; state.visibleW = clipW; state.visibleH = clipH;
            scrollViews.Push(state);
            GUIFrame.PushClip(new Rect(position.x, position.y, clipW, clipH), MathF.Round(-sx - viewRect.x), MathF.Round(-sy - viewRect.y));
            return new Vector2(sx, sy);
        }

        public static void EndScrollView() => EndScrollView(true);

        public static void EndScrollView(bool handleScrollWheel)
        {
            if (scrollViews.Count == 0) return;
            var state = scrollViews.Pop();
            GUIFrame.PopClip();
            var e = Event.current;
            if (!handleScrollWheel || e == null || e.type != EventType.ScrollWheel || !state.position.Contains(e.mousePosition)) return;
            // Twenty pixels a wheel step, kept inside the view.
            state.sx = Math.Clamp(state.sx + e.delta.x * 20, 0, Math.Max(0, state.view.width - state.visibleW));
            state.sy = Math.Clamp(state.sy + e.delta.y * 20, 0, Math.Max(0, state.view.height - state.visibleH));
            state.apply = true;
            e.Use();
        }

        /// Scrolls the innermost scroll view (from the next event on) so that position, in its content coordinates, shows.
        public static void ScrollTo(Rect position)
        {
            if (scrollViews.Count == 0) return;
            var s = scrollViews.Peek();
            float x0 = position.x, y0 = position.y, w = position.width, h = position.height;
            // A rect larger than the view is centred.
            if (w > s.visibleW) { x0 += (w - s.visibleW) / 2; w = s.visibleW; }
            if (h > s.visibleH) { y0 += (h - s.visibleH) / 2; h = s.visibleH; }
            float vx = s.sx + s.view.x, vy = s.sy + s.view.y, dx = 0, dy = 0;
            if (x0 + w > vx + s.visibleW) dx = x0 + w - (vx + s.visibleW); else if (x0 < vx) dx = x0 - vx;
            if (y0 + h > vy + s.visibleH) dy = y0 + h - (vy + s.visibleH); else if (y0 < vy) dy = y0 - vy;
            if (dx == 0 && dy == 0) return;
            s.sx = Math.Clamp(s.sx + dx, 0, Math.Max(0, s.view.width - s.visibleW));
            s.sy = Math.Clamp(s.sy + dy, 0, Math.Max(0, s.view.height - s.visibleH));
            s.apply = true;
        }

        /// The event type as a control sees it: input is ignored while GUI.enabled is off, and mouse events
        /// belong to the control holding the press.
        static EventType TypeFor(int id)
        {
            var t = Event.current.type;
            bool mouse = t == EventType.MouseDown || t == EventType.MouseUp || t == EventType.MouseDrag;
            if (!enabled && (mouse || t == EventType.KeyDown || t == EventType.KeyUp || t == EventType.ScrollWheel)) return EventType.Ignore;
            if (mouse && GUIUtility.hotControl != 0 && GUIUtility.hotControl != id) return EventType.Ignore;
            return t;
        }

        /// A press inside takes the hot control; the release on the same control, still inside, is the click.
        static bool Press(int id, Rect position)
        {
            var e = Event.current;
            switch (TypeFor(id))
            {
                case EventType.MouseDown:
                    if (position.Contains(e.mousePosition)) { GUIUtility.hotControl = id; e.Use(); }
                    return false;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    return false;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) return false;
                    GUIUtility.hotControl = 0;
                    e.Use();
                    return position.Contains(e.mousePosition);
            }
            return false;
        }

        static string EditText(string kind, Rect position, string text, int maxLength, GUIStyle style, bool multiline, char mask)
        {
            text ??= "";
            style ??= GUIStyle.none;
            int id = GUIUtility.GetControlID(FocusType.Keyboard, position);
            var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
            var e = Event.current;
            if (GUIUtility.keyboardControl != id) editor.focused = false;
            else if (!editor.focused)
            {
                editor.focused = true; editor.multiline = multiline; editor.text = text;
                editor.OnFocus();
            }
            switch (TypeFor(id))
            {
                case EventType.MouseDown:
                    if (!position.Contains(e.mousePosition)) break;
                    GUIUtility.hotControl = GUIUtility.keyboardControl = id;
                    editor.focused = true; editor.multiline = multiline; editor.text = text;
                    // The caret goes to the character under the pointer.
                    editor.MoveTo((int)MathF.Round((e.mousePosition.x - position.x - style.padding.left) / style.CharWidth));
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0;
                    e.Use();
                    break;
                case EventType.KeyDown:
                    if (GUIUtility.keyboardControl != id) break;
                    editor.multiline = multiline;
                    editor.text = text;
                    if (!editor.HandleKey(e)) break;
                    if (maxLength >= 0 && editor.text.Length > maxLength)
                    {
                        editor.text = editor.text.Substring(0, maxLength);
                        editor.MoveTo(editor.cursorIndex);
                    }
                    text = editor.text;
                    e.Use();
                    break;
            }
            GUIFrame.Record(kind, mask != '\0' ? new string(mask, text.Length) : text, position,
                GUIUtility.keyboardControl == id ? "focused" : null);
            return text;
        }

        /// A bar with a thumb of size over [leftValue, rightValue]: drag the thumb, or press beside it to move a page.
        static float Scrollbar(int id, Rect position, float value, float size, float leftValue, float rightValue, bool horizontal)
        {
            var e = Event.current;
            float start = horizontal ? position.x : position.y, length = horizontal ? position.width : position.height;
            float range = rightValue - leftValue, span = range - size;
            float thumb = range > 0 ? Math.Min(length, Math.Max(10, length * Math.Min(1, size / range))) : length;
            float travel = length - thumb;
            float thumbAt = start + (span > 0 && travel > 0 ? (value - leftValue) / span * travel : 0);
            var drag = (ScrollbarDrag)GUIUtility.GetStateObject(typeof(ScrollbarDrag), id);
            switch (TypeFor(id))
            {
                case EventType.MouseDown:
                    if (!position.Contains(e.mousePosition) || span <= 0) break;
                    GUIUtility.hotControl = id;
                    float at = horizontal ? e.mousePosition.x : e.mousePosition.y;
                    drag.onThumb = at >= thumbAt && at < thumbAt + thumb;
                    if (drag.onThumb) drag.offset = at - thumbAt;
                    else value += at < thumbAt ? -size : size;
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl != id) break;
                    if (drag.onThumb && travel > 0)
                        value = leftValue + ((horizontal ? e.mousePosition.x : e.mousePosition.y) - drag.offset - start) / travel * span;
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0;
                    e.Use();
                    break;
            }
            value = Math.Clamp(value, leftValue, Math.Max(leftValue, rightValue - size));
            GUIFrame.Record("scrollbar", "", position, value.ToString("0.##", CultureInfo.InvariantCulture));
            return value;
        }

        static void Picture(Rect position, Texture image)
        {
            if (image == null) return;
            GUIFrame.Record("texture", image.name, position);
        }

        /// What a control shows as text: its text, else its tooltip.
        static string Shown(GUIContent content) =>
            content == null ? "" : content.text.Length > 0 ? content.text : content.tooltip;

        sealed class ScrollViewState
        {
            public Rect position, view;
            public float sx, sy, visibleW, visibleH;
            public bool apply;
        }

        sealed class ScrollbarDrag
        {
            public bool onThumb;
            public float offset;
        }
    }
}

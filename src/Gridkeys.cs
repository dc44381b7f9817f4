/*
 * Adds keyboard focus to an IMGUI screen. Each OnGUI pass calls Begin with the surface name, then
 * draws controls through Button, Field and Inspectable, which number them in draw order.
 * Rectangles are collected only on Repaint, so key events walk the list from the last paint: Begin
 * moves the cursor or marks it for activation, and the matching Visit draws the highlight or
 * reports the press. All state is static and shared, and changing surface clears it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Valrerex
{
    // IMGUI analogues of the web's button focus. One pass per surface:
    // it declares its rectangles in draw order and no caller has to enumerate another page.
    internal static class GridKeys
    {
        private struct Item { public Rect rect; public string field; }
        private static readonly List<Item> items = new();
        private static readonly HashSet<KeyCode> held = new();
        private static string surface, seek;
        /// <summary>
        /// cursor, activate and seek identify items by draw order, and -1 means none.
        /// </summary>
        private static int cursor = -1, index, activate = -1;
        private static bool reveal, collect, enabled;

        internal static void Navigation(bool active) => enabled = active;
        internal static bool Down(KeyCode key) => Event.current.type == EventType.KeyDown && Event.current.keyCode == key;
        internal static bool Enter => Down(KeyCode.Return) || Down(KeyCode.KeypadEnter);
        internal static bool Search => Down(KeyCode.F) && (Event.current.control || Event.current.command);
        internal static bool Typing => !string.IsNullOrEmpty(GUI.GetNameOfFocusedControl());
        internal static void Consume() => Event.current.Use();

        internal static void Focus(string name)
        {
            // The named field is found by its own Visit, which moves the cursor there on the next
            // pass.
            seek = name;
            cursor = -1;
            reveal = true;
        }

        internal static void Reset()
        {
            cursor = activate = -1;
            seek = null;
            items.Clear();
            reveal = false;
        }

        internal static void Release()
        {
            // Also forgets held keys, so a key still down counts as a fresh press afterwards.
            held.Clear();
            Reset();
        }

        // Returns true when a global shortcut (fullscreen or controls) was handled.
        internal static bool Begin(string page, bool navigate = true, bool arrows = true, bool reserveTab = false)
        {
            var input = Event.current;
            if (surface != page)
            {
                surface = page;
                Reset();
                GUI.FocusControl(null);   // a field editor that outlives its first prompt here cannot be typed away
            }
            enabled = navigate;
            index = 0; activate = -1;
            // Only Repaint rebuilds the list; other events keep the last painted one so their
            // indexes still line up.
            collect = input.type == EventType.Repaint;
            if (collect) items.Clear();
            if (input.type == EventType.ScrollWheel) { cursor = -1; reveal = false; }
            if (input.type == EventType.MouseDown)
            {
                GUI.FocusControl(null);
                cursor = -1; seek = null; reveal = false;
            }
            if (input.type == EventType.KeyUp) held.Remove(input.keyCode);
            // Keys pressed during IME composition are left to the input method.
            if (input.type != EventType.KeyDown || input.keyCode == KeyCode.None || !string.IsNullOrEmpty(Input.compositionString)) return false;
            // Held keys auto-repeat. Tab and the arrows walk focus and keep their rhythm,
            // but the shortcuts act only once per press.
            bool walking = Down(KeyCode.UpArrow) || Down(KeyCode.DownArrow) || Down(KeyCode.LeftArrow) || Down(KeyCode.RightArrow);
            bool typing = Typing;
            // held.Add fails for a key already down, so an auto-repeat is swallowed. While typing,
            // only Enter, Escape and Tab are treated this way, which lets characters repeat in the
            // field.
            if (!walking && (!typing || Enter || Down(KeyCode.Escape) || Down(KeyCode.Tab)) && !held.Add(input.keyCode))
            {
                Consume();
                return false;
            }
            if (Down(KeyCode.F11) || (input.alt && Enter))
            {
                Consume();
                CourtSettings.ToggleFullscreen();
                return true;
            }
            if (Down(KeyCode.F1))
            {
                Consume();
                CourtSettings.Controls();
                return true;
            }
            // With reserveTab, the caller gets Tab back whenever no field is being edited.
            if (!navigate || (reserveTab && !typing && Down(KeyCode.Tab))) return false;
            if (typing && (input.control || input.command) && Down(KeyCode.A))
            {
                // Select all in the field editor already receiving keys.
                var textEditor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                textEditor.SelectAll();
                Consume();
                return false;
            }
            // Keep navigation relative to the actual text field after a mouse focus movement or a
            // page relayout, rather than trusting the paint pass started before the click.
            if (typing)
            {
                int focused = items.FindIndex(item => item.field == GUI.GetNameOfFocusedControl());
                if (focused >= 0) cursor = focused;
            }

            // Tab/Shift-Tab owns the cursor while typing too.
            if (items.Count > 0 && (Down(KeyCode.Tab) || (walking && (arrows || Down(KeyCode.UpArrow) || Down(KeyCode.DownArrow)) && !typing)))
            {
                bool back = Down(KeyCode.UpArrow) || Down(KeyCode.LeftArrow) || (Down(KeyCode.Tab) && input.shift);
                // When arrows is false, only Up and Down walk. Stepping wraps: with 5 items, going
                // back from 0 gives (0 - 1 + 5) % 5 = 4, and with no cursor, forward picks 0 and
                // back picks 4. Focus is dropped and reveal set, so the next Repaint scrolls to
                // the item and refocuses it if it is a field.
                cursor = cursor < 0 || cursor >= items.Count ? (back ? items.Count - 1 : 0) : (cursor + (back ? -1 : 1) + items.Count) % items.Count;
                GUI.FocusControl(null);
                reveal = true;
                Consume();
            }
            else if (!typing && Enter && cursor >= 0 && cursor < items.Count)
            {
                // Enter only records the index; the Visit that reaches that order in this same
                // pass returns true.
                activate = cursor;
                Consume();
            }
            return false;
        }

        private static bool Visit(Rect r, string field)
        {
            void Edge(float x, float y, float w, float h) => MacInterface.DrawTexture(new(x, y, w, h), Texture2D.whiteTexture, ScaleMode.StretchToFill, true);
            // Disabled controls return before index advances, so they take no place in the order.
            if (!enabled || !GUI.enabled) return false;
            int order = index++;
            if (collect) items.Add(new() { rect = r, field = field });
            if (field != null && field == seek) { cursor = order; seek = null; reveal = true; }
            if (cursor != order) return false;
            if (collect)
            {
                if (reveal)
                {
                    GUI.ScrollTo(r);
                    if (field != null) GUI.FocusControl(field);   // Tab into an unfocused card would otherwise type into whatever field holds focus
                    reveal = false;
                }
                var colour = GUI.color;
                GUI.color = new(1, .76f, .32f);
                Edge(r.x, r.y, r.width, 2);
                Edge(r.x, r.yMax - 2, r.width, 2);
                Edge(r.x, r.y, 2, r.height);
                Edge(r.xMax - 2, r.y, 2, r.height);
                GUI.color = colour;
            }
            // A press counts only for a non-field control whose rectangle still equals the painted
            // one, so a relayout since the last Repaint cannot press a different control. The
            // cursor is then cleared.
            if (activate != order || order >= items.Count || items[order].rect != r || items[order].field != null) return false;
            activate = -1;
            cursor = -1;
            return true;
        }

        internal static bool Button(Rect r, GUIContent content, GUIStyle style)
        {
            RiftCursor.Over(r, false);
            bool mouse = GUI.Button(r, content, style);
            // The non-short-circuiting | makes Visit run even after a mouse click, keeping the
            // draw-order numbering intact.
            return Visit(r, null) | mouse;
        }

        internal static string Field(Rect r, string value, int limit, GUIStyle style, string name = null, bool secret = false)
        {
            RiftCursor.Over(r, true);
            // The default name uses index, the order this field is about to take, so unnamed
            // fields on one surface get distinct names.
            name ??= "GridField" + index;
            GUI.SetNextControlName(name);
            string text = secret ? GUI.PasswordField(r, value, '•', limit, style) : GUI.TextField(r, value, limit, style);
            Visit(r, name);
            return text;
        }

        internal static bool Inspectable(Rect r) => Visit(r, null);
    }
}

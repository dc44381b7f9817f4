// Stand-in of UnityEngine.TextEditor: the caret, selection and edits of the text field holding keyboard focus.
using System;

namespace UnityEngine
{
    public partial class TextEditor
    {
        internal string text = "";
        internal int cursorIndex, selectIndex;
        internal bool multiline;
        /// Whether the field held keyboard focus when it was last drawn.
        internal bool focused;

        public void SelectAll()
        {
            selectIndex = 0;
            cursorIndex = text.Length;
        }

        /// Focus arriving from outside selects a one-line field's text, as Unity does.
        internal void OnFocus()
        {
            if (multiline) cursorIndex = selectIndex = 0;
            else SelectAll();
        }

        internal void MoveTo(int index)
        {
            cursorIndex = selectIndex = Math.Clamp(index, 0, text.Length);
        }

        /// Applies a key or typed character; false when the field leaves the event alone.
        internal bool HandleKey(Event e)
        {
            Clamp();
            switch (e.keyCode)
            {
                case KeyCode.Backspace:
                    if (!DeleteSelection() && cursorIndex > 0) { text = text.Remove(cursorIndex - 1, 1); MoveTo(cursorIndex - 1); }
                    return true;
                case KeyCode.Delete:
                    if (!DeleteSelection() && cursorIndex < text.Length) text = text.Remove(cursorIndex, 1);
                    return true;
                case KeyCode.LeftArrow: MoveTo(Math.Min(cursorIndex, selectIndex) - (cursorIndex == selectIndex ? 1 : 0)); return true;
                case KeyCode.RightArrow: MoveTo(Math.Max(cursorIndex, selectIndex) + (cursorIndex == selectIndex ? 1 : 0)); return true;
                case KeyCode.Home: MoveTo(0); return true;
                case KeyCode.End: MoveTo(text.Length); return true;
            }
            char c = e.character;
            // Tab moves focus and a one-line field doesn't take Return: both stay with the caller.
            if (c == 0 || c == '\t' || (c == '\n' && !multiline)) return false;
            DeleteSelection();
            text = text.Insert(cursorIndex, c.ToString());
            MoveTo(cursorIndex + 1);
            return true;
        }

        bool DeleteSelection()
        {
            if (cursorIndex == selectIndex) return false;
            int from = Math.Min(cursorIndex, selectIndex);
            text = text.Remove(from, Math.Abs(cursorIndex - selectIndex));
            MoveTo(from);
            return true;
        }

        void Clamp()
        {
            cursorIndex = Math.Clamp(cursorIndex, 0, text.Length);
            selectIndex = Math.Clamp(selectIndex, 0, text.Length);
        }
    }
}

// Stand-in of Unity's IMGUI event loop (no public Unity counterpart): runs OnGUI for Layout, each queued input event and Repaint, maps group and matrix coordinates, and records what the Repaint drew.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUIFrame
    {
        /// A group, scroll view or clip: its content origin and the visible area, in GUI coordinates before GUI.matrix.
        struct Clip { public float ox, oy, x0, y0, x1, y1; }

        /// Where a pointer outside the visible clip reads, so no control under it is hit.
        const float Away = -10000;
        static readonly List<Event> queued = new List<Event>();
        static readonly List<Clip> clips = new List<Clip>();
        static readonly Dictionary<int, string> controlNames = new Dictionary<int, string>();
        static readonly Dictionary<int, int> ownerSlots = new Dictionary<int, int>();
        static List<GUIRecord> recording;
        static int nextId, idBase;
        static string pendingName, pendingFocus;

        /// The event OnGUI is handling now.
        internal static Event processing;
        internal static Matrix4x4 matrix = Matrix4x4.identity, inverse = Matrix4x4.identity;

        /// What the last Repaint drew, in drawing order.
        public static IReadOnlyList<GUIRecord> LastFrame { get; private set; } = Array.Empty<GUIRecord>();

        /// Queues an input event (position in GUI screen pixels, top-left origin) for the next Run; Input sees it at once.
        public static void Queue(Event e)
        {
            e.Arrive();
            queued.Add(e);
            Input.Apply(e);
        }

        /// One frame's GUI: Layout, each queued input event, then Repaint; invokeOnGUI runs once for each with Event.current set.
        public static void Run(Action invokeOnGUI)
        {
            var events = new List<Event> { Framing(EventType.Layout) };
            events.AddRange(queued);
            queued.Clear();
            events.Add(Framing(EventType.Repaint));
            var record = new List<GUIRecord>();
            recording = record;
            try
            {
                foreach (var e in events) Dispatch(e, invokeOnGUI);
            }
            finally
            {
                recording = null;
                LastFrame = record;
                processing = Event.current = null;
                Input.EndFrame();
            }
        }

        /// Called before each script's OnGUI: starts the GUI state afresh and numbers that script's controls apart from the others'.
        public static void BeginScript(int owner)
        {
            ResetState();
            if (!ownerSlots.TryGetValue(owner, out int slot)) ownerSlots[owner] = slot = ownerSlots.Count + 1;
            idBase = slot * 1000000;
        }

        /// Forgets all GUI and input state: queue, record, hot and keyboard controls, control state.
        public static void Reset()
        {
            queued.Clear();
            controlNames.Clear();
            ownerSlots.Clear();
            pendingFocus = null;
            LastFrame = Array.Empty<GUIRecord>();
            processing = Event.current = null;
            ResetState();
            GUI.depth = 0;
            GUIUtility.Reset();
            Input.Reset();
        }

        static Event Framing(EventType type)
        {
            var e = new Event { type = type, screenPosition = Input.pointer };
            e.Arrive();
            return e;
        }

        static void Dispatch(Event e, Action invokeOnGUI)
        {
            ResetState();
            processing = Event.current = e;
            try
            {
                invokeOnGUI();
            }
            finally
            {
                processing = null;
                ResetState();
            }
            // Unity lets go of a press nothing took, and a click on no control takes the keyboard focus away.
            if (e.rawType == EventType.MouseUp && e.type != EventType.Used) GUIUtility.hotControl = 0;
            if (e.rawType == EventType.MouseDown && e.type != EventType.Used) GUIUtility.keyboardControl = 0;
        }

        static void ResetState()
        {
            clips.Clear();
            SetMatrix(Matrix4x4.identity);
            GUI.ResetState();
            nextId = idBase = 0;
            pendingName = null;
        }

        internal static void SetMatrix(Matrix4x4 m)
        {
            matrix = m;
            inverse = m.inverse;
        }

        internal static int NextControlID()
        {
            int id = idBase + ++nextId;
            if (pendingName == null) { controlNames.Remove(id); return id; }
            // A name belongs to one control.
            foreach (var old in new List<int>(controlNames.Keys))
                if (controlNames[old] == pendingName) controlNames.Remove(old);
            controlNames[id] = pendingName;
            if (pendingFocus == pendingName) { GUIUtility.keyboardControl = id; pendingFocus = null; }
            pendingName = null;
            return id;
        }

        internal static void SetNextControlName(string name) => pendingName = name;

        internal static void FocusControl(string name)
        {
            pendingFocus = null;
            GUIUtility.keyboardControl = 0;
            if (string.IsNullOrEmpty(name)) return;
            foreach (var named in controlNames)
                if (named.Value == name) { GUIUtility.keyboardControl = named.Key; return; }
            // Not drawn yet: it takes the focus when it is.
            pendingFocus = name;
        }

        internal static string NameOfFocusedControl() =>
            controlNames.TryGetValue(GUIUtility.keyboardControl, out var name) ? name : "";

        /// Enters a group: local is in the current coordinates; the content origin moves by scroll beyond the group's corner.
        internal static void PushClip(Rect local, float scrollX, float scrollY)
        {
            float px = 0, py = 0;
            if (clips.Count > 0) { px = clips[clips.Count - 1].ox; py = clips[clips.Count - 1].oy; }
            var c = new Clip { x0 = local.x + px, y0 = local.y + py };
            c.x1 = c.x0 + local.width; c.y1 = c.y0 + local.height;
            if (clips.Count > 0)
            {
                var parent = clips[clips.Count - 1];
                c.x0 = Math.Max(c.x0, parent.x0); c.y0 = Math.Max(c.y0, parent.y0);
                c.x1 = Math.Min(c.x1, parent.x1); c.y1 = Math.Min(c.y1, parent.y1);
            }
            c.ox = local.x + px + scrollX;
            c.oy = local.y + py + scrollY;
            clips.Add(c);
        }

        internal static void PopClip()
        {
            if (clips.Count > 0) clips.RemoveAt(clips.Count - 1);
        }

        /// A point in the current coordinates, in GUI coordinates before GUI.matrix.
        internal static Vector2 Unclip(Vector2 local)
        {
            if (clips.Count == 0) return local;
            var c = clips[clips.Count - 1];
            return new Vector2(local.x + c.ox, local.y + c.oy);
        }

        internal static Vector2 ToScreen(Vector2 local)
        {
            var g = Unclip(local);
            var s = matrix.MultiplyPoint3x4(new Vector3(g.x, g.y, 0));
            return new Vector2(s.x, s.y);
        }

        internal static Vector2 ToLocal(Vector2 screen)
        {
            var g = inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0));
            if (clips.Count == 0) return new Vector2(g.x, g.y);
            var c = clips[clips.Count - 1];
            if (g.x < c.x0 || g.x >= c.x1 || g.y < c.y0 || g.y >= c.y1) return new Vector2(Away, Away);
            return new Vector2(g.x - c.ox, g.y - c.oy);
        }

        /// Records an item drawn in the Repaint, at its screen rect cut to the visible area; hidden ones are left out.
        internal static void Record(string kind, string text, Rect local, string state = null)
        {
            if (recording == null || processing == null || processing.type != EventType.Repaint) return;
            float x0 = local.x, y0 = local.y, x1 = local.x + local.width, y1 = local.y + local.height;
            if (clips.Count > 0)
            {
                var c = clips[clips.Count - 1];
                x0 = Math.Max(x0 + c.ox, c.x0); y0 = Math.Max(y0 + c.oy, c.y0);
                x1 = Math.Min(x1 + c.ox, c.x1); y1 = Math.Min(y1 + c.oy, c.y1);
                if (x1 < x0 || y1 < y0) return;
            }
            float sx0 = float.MaxValue, sy0 = float.MaxValue, sx1 = float.MinValue, sy1 = float.MinValue;
            foreach (var (gx, gy) in new[] { (x0, y0), (x1, y0), (x0, y1), (x1, y1) })
            {
                var s = matrix.MultiplyPoint3x4(new Vector3(gx, gy, 0));
                sx0 = Math.Min(sx0, s.x); sy0 = Math.Min(sy0, s.y);
                sx1 = Math.Max(sx1, s.x); sy1 = Math.Max(sy1, s.y);
            }
            sx0 = Math.Max(sx0, 0); sy0 = Math.Max(sy0, 0);
            sx1 = Math.Min(sx1, Screen.width); sy1 = Math.Min(sy1, Screen.height);
            if (sx1 < sx0 || sy1 < sy0) return;
            recording.Add(new GUIRecord
            {
                kind = kind, text = text ?? "", rect = new Rect(sx0, sy0, sx1 - sx0, sy1 - sy0),
                enabled = GUI.enabled, state = state
            });
        }
    }
}

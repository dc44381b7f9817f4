// Stand-in of UnityEngine.Input: buttons, keys and pointer follow the input events queued for the GUI frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Input
    {
        /// The pointer in GUI screen coordinates (top-left origin).
        internal static Vector2 pointer;
        static readonly HashSet<int> held = new HashSet<int>(), pressed = new HashSet<int>(), released = new HashSet<int>();
        static readonly HashSet<KeyCode> keysPressed = new HashSet<KeyCode>();
        static bool anyPressed;
        static Vector2 scroll;

        public static bool GetKeyDown(KeyCode key) => keysPressed.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(button);
        public static bool GetMouseButtonDown(int button) => pressed.Contains(button);
        public static bool GetMouseButtonUp(int button) => released.Contains(button);
        public static bool anyKeyDown => anyPressed;
        /// No input method is composing here.
        public static string compositionString => "";
        /// Pixels from the bottom-left corner, as Unity gives it.
        public static Vector3 mousePosition => new Vector3(pointer.x, Screen.height - pointer.y, 0);
        public static Vector2 mouseScrollDelta => scroll;
        public static int touchCount => 0;

        /// An event entering the queue: its presses count for the frame that handles it.
        internal static void Apply(Event e)
        {
            switch (e.rawType)
            {
                case EventType.MouseDown:
                    pointer = e.screenPosition;
                    held.Add(e.button); pressed.Add(e.button); anyPressed = true;
                    break;
                case EventType.MouseUp:
                    pointer = e.screenPosition;
                    held.Remove(e.button); released.Add(e.button);
                    break;
                case EventType.MouseMove:
                case EventType.MouseDrag:
                    pointer = e.screenPosition;
                    break;
                case EventType.KeyDown:
                    if (e.keyCode != KeyCode.None) keysPressed.Add(e.keyCode);
                    anyPressed = true;
                    break;
                case EventType.ScrollWheel:
                    pointer = e.screenPosition;
                    // IMGUI counts wheel steps downwards, Input upwards.
                    scroll = new Vector2(scroll.x + e.delta.x, scroll.y - e.delta.y);
                    break;
            }
        }

        /// The frame's presses are over.
        internal static void EndFrame()
        {
            pressed.Clear(); released.Clear(); keysPressed.Clear();
            anyPressed = false;
            scroll = new Vector2(0, 0);
        }

        internal static void Reset()
        {
            EndFrame();
            held.Clear();
            pointer = new Vector2(0, 0);
        }
    }
}

// Stand-in of UnityEngine.Event: one IMGUI event; while OnGUI handles it, its mouse position reads in the current group's coordinates.
namespace UnityEngine
{
    public sealed partial class Event
    {
        /// Where the pointer was, in GUI screen coordinates (top-left origin, pixels).
        internal Vector2 screenPosition;
        EventType m_Type, m_Raw;

        public Event() { }

        public static Event current { get; set; }

        public EventType type { get => m_Type; set => m_Type = value; }
        /// The type the event arrived with; Use and later changes of type leave it.
        public EventType rawType => m_Raw;
        public bool isKey => m_Type == EventType.KeyDown || m_Type == EventType.KeyUp;
        public bool isMouse => m_Type == EventType.MouseDown || m_Type == EventType.MouseUp
            || m_Type == EventType.MouseMove || m_Type == EventType.MouseDrag;

        /// The pointer in the coordinates of the group, scroll view and GUI.matrix now in force.
        public Vector2 mousePosition
        {
            get => ReferenceEquals(this, GUIFrame.processing) ? GUIFrame.ToLocal(screenPosition) : screenPosition;
            set => screenPosition = ReferenceEquals(this, GUIFrame.processing) ? GUIFrame.ToScreen(value) : value;
        }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public bool command { get; set; }

        /// Marks the event handled: later controls see it as Used. Layout and Repaint can't be used.
        public void Use()
        {
            if (m_Type == EventType.Repaint || m_Type == EventType.Layout) return;
            m_Type = EventType.Used;
        }

        /// Fixes the arrival type when the event enters the queue.
        internal void Arrive() => m_Raw = m_Type;

        public override string ToString() => "Event:" + m_Type + (isKey ? " " + keyCode : isMouse ? " " + screenPosition : "");
    }
}

// Stand-in for the engine: IMGUI events. Event.current is set for each event of the frame's GUI pass
// (Layout, then each mouse and keyboard event the window's devices delivered, then Repaint) and is null
// outside it. mousePosition reads and writes through the current GUI transform (GUI.matrix, groups,
// scroll views), as in the engine.
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Ignore = 11,
        Used = 12,
    }

    public sealed class Event
    {
        // The pointer in IMGUI screen pixels (origin top left), before any GUI transform.
        internal Vector2 m_Screen;
        // The key of a KeyDown/KeyUp event that came from a key (None for typed characters).
        internal Key key;

        public Event() { }

        internal Event(EventType type, Vector2 screen)
        {
            this.type = type;
            m_Screen = screen;
        }

        public static Event current { get; set; }

        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }
        public char character { get; set; }

        public Vector2 mousePosition
        {
            get => GuiState.ToLocal(m_Screen);
            set => m_Screen = GuiState.ToScreen(value);
        }

        public void Use()
        {
            if (type == EventType.Repaint || type == EventType.Layout) return;
            type = EventType.Used;
        }

        public override string ToString() => "Event:" + type;
    }
}

// Stand-in for the Unity engine's input: the Input class (keys and mouse of this frame) and IMGUI's Event.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Ignore = 11, Used = 12,
    }

    /// <summary>The event an OnGUI pass handles.</summary>
    public class Event
    {
        public EventType type { get; set; }
        /// <summary>The type before Use().</summary>
        public EventType rawType { get; private set; }
        public KeyCode keyCode { get; set; }
        public bool control { get; set; }
        public bool shift { get; set; }
        public bool alt { get; set; }
        public bool command { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        internal Vector2 screenPosition;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;

        internal Event(EventType t) { type = rawType = t; screenPosition = mousePosition = Input.mousePosition; }

        /// <summary>Marks the event as handled.</summary>
        public void Use() => type = EventType.Used;

        public static Event current { get; set; } = new Event(EventType.Layout);

        public override string ToString() => "Event:" + type;
    }

    /// <summary>Keys and mouse buttons of this frame, as pressed by the host.</summary>
    public static class Input
    {
        private static readonly List<(KeyCode key, bool control, bool shift, bool alt)> QueuedKeys = new List<(KeyCode, bool, bool, bool)>();
        private static readonly List<(Vector2 from, Vector2 to)> QueuedDrags = new List<(Vector2, Vector2)>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>(), Held = new HashSet<KeyCode>();
        /// <summary>The GUI events of this frame, in order.</summary>
        internal static readonly List<Event> FrameEvents = new List<Event>();
        private static Vector2 _mouse = new Vector2(-1000, -1000);

        internal static void Queue(KeyCode key, bool control, bool shift, bool alt) => QueuedKeys.Add((key, control, shift, alt));
        internal static void QueueDrag(Vector2 from, Vector2 to) => QueuedDrags.Add((from, to));

        internal static void BeginFrame()
        {
            FrameEvents.Clear();
            foreach (var k in QueuedKeys)
            {
                Down.Add(k.key);
                Held.Add(k.key);
                if (k.control) Held.Add(KeyCode.LeftControl);
                if (k.shift) Held.Add(KeyCode.LeftShift);
                if (k.alt) Held.Add(KeyCode.LeftAlt);
                FrameEvents.Add(new Event(EventType.KeyDown) { keyCode = k.key, control = k.control, shift = k.shift, alt = k.alt });
            }
            QueuedKeys.Clear();
            foreach (var d in QueuedDrags)
            {
                _mouse = d.from;
                FrameEvents.Add(Mouse(EventType.MouseDown, d.from));
                FrameEvents.Add(Mouse(EventType.MouseDrag, d.to));
                // Each drag is a single MouseDrag straight to the end point, while Unity sends one
                // for each frame of movement.
                FrameEvents.Add(Mouse(EventType.MouseUp, d.to));
                _mouse = d.to;
            }
            QueuedDrags.Clear();
        }

        private static Event Mouse(EventType t, Vector2 p) => new Event(t) { button = 0, mousePosition = p, screenPosition = p };

        internal static void EndFrame()
        {
            Down.Clear();
            // Held is cleared together with Down, so a queued key counts as held for one frame
            // only. In Unity, GetKey stays true across frames until the key is released.
            Held.Clear();
        }

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        /// <summary>Where the host's last drag moved the mouse (GUI coordinates, off screen before any).</summary>
        public static Vector3 mousePosition => _mouse;
    }
}

// Stand-in for the Unity engine: the IMGUI event, written from the game's calls. No input arrives, so the
// current event is always a repaint with the mouse at the origin.
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }

    public sealed class Event
    {
        private static Event current_ = new Event { type = EventType.Repaint };
        private static int currentFrame = -1;

        public EventType type;
        public Vector2 mousePosition;
        public Vector2 delta;
        private EventType typeBeforeUse;

        // The type the event arrived with, also after a control has used it.
        public EventType rawType => type == EventType.Used ? typeBeforeUse : type;

        public static Event current
        {
            get
            {
                // Each frame's GUI pass starts from a fresh repaint event.
                if (currentFrame != Time.frameCount)
                {
                    currentFrame = Time.frameCount;
                    current_ = new Event { type = EventType.Repaint };
                }
                return current_;
            }
            set => current_ = value ?? new Event { type = EventType.Repaint };
        }

        public void Use() { if (type != EventType.Used) typeBeforeUse = type; type = EventType.Used; }
    }
}

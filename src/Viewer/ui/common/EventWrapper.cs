using UnityEngine;

namespace ui.common
{
    /// <summary>A copy of a GUI event, kept so that it can be handled later (queued clicks and hotkeys).</summary>
    public sealed class EventWrapper
    {
        public EventType Type { get; private set; }
        public KeyCode KeyCode { get; private set; }
        public EventModifiers Modifiers { get; private set; }
        public Vector2 Position { get; private set; }
        public int Button { get; private set; }
        public int ClickCount { get; private set; }
        public char Character { get; private set; }

        public Vector2 mousePosition { get { return Position; } }

        /// <summary>The event itself (to mark it used).</summary>
        public Event Raw { get; private set; }

        public EventWrapper(Event e)
        {
            if (e == null)
                return;
            Raw = e;
            Type = e.type;
            KeyCode = e.keyCode;
            Modifiers = e.modifiers;
            Position = e.mousePosition;
            Button = e.button;
            ClickCount = e.clickCount;
            Character = e.character;
        }

        public override string ToString()
        {
            return string.Format("{0} key: {1}, modifiers: {2}, position: {3}", Type, KeyCode, Modifiers, Position);
        }
    }
}

using System;
using ui.common;
using UnityEngine;

namespace ui.text
{
    /// <summary>
    /// An editable text element of the iGUI interface. A click focuses it; while focused, typed keys edit
    /// Value at the caret (Backspace, Delete, arrows, Home, End; Return inserts a line break only in a
    /// multiline field with Shift or Control held). ShouldChangeValue may refuse an edit (before, after);
    /// Value raises valueChangeCallback, ValueSilent does not.
    /// </summary>
    public class TextControl : Element
    {
        [SerializeField]
        protected bool multiline;
        [SerializeField]
        protected int maxLength;

        private string value = string.Empty;
        private int caret;

        public new event Action<TextControl> valueChangeCallback;
        /// <summary>Enter confirmed the input (raised by the one-line and multiline fields).</summary>
        public new Action<TextControl> enterKeyCallback;
        public new event Action<TextControl> focusCallback;
        public new event Action<TextControl> unFocusCallback;
        public event Func<string, string, bool> ShouldChangeValue;
        /// <summary>A key went down while the field had the focus (before the field handles it).</summary>
        public event Action<EventWrapper> keyPressedCallback;

        /// <summary>While set the text cannot be typed over (the caret still moves).</summary>
        [NonSerialized]
        public bool readOnly;

        public bool Focused { get; private set; }

        /// <summary>The colour of the typed text.</summary>
        public Color DefaultTextColor
        {
            get { return labelColor; }
            set { labelColor = value; }
        }
        public int Caret { get { return caret; } }
        /// <summary>The culture numbers typed in the field are read and written in (null: the current one).</summary>
        public IFormatProvider FormatProvider { get; set; }

        public string Value
        {
            get { return value; }
            set
            {
                if (!SetValue(value))
                    return;
                if (valueChangeCallback != null)
                    valueChangeCallback(this);
            }
        }

        public string ValueSilent
        {
            set { SetValue(value); }
        }

        /// <summary>On a text field the title is the typed text (016 reads and clears fields through Title).</summary>
        public override string Title
        {
            get { return Value; }
            set { Value = value; }
        }

        /// <summary>The hint the field shows while it is empty.</summary>
        public string EmptyText { get; private set; }

        public void ChangeEmptyText(string text)
        {
            EmptyText = text;
            VisibleText = value.Length == 0 ? (EmptyText ?? string.Empty) : value;
        }

        private bool SetValue(string next)
        {
            next = next ?? string.Empty;
            if (maxLength > 0 && next.Length > maxLength)
                next = next.Substring(0, maxLength);
            if (next == value)
                return false;
            value = next;
            caret = Math.Min(caret, value.Length);
            VisibleText = value.Length == 0 && EmptyText != null ? EmptyText : value;
            return true;
        }

        public override void focus()
        {
            base.focus();
            if (Focused)
                return;
            Focused = true;
            caret = value.Length;
            if (focusCallback != null)
                focusCallback(this);
        }

        /// <summary>The height the whole text needs at the field's width (in its style).</summary>
        public float RequiredHeight()
        {
            var content = new GUIContent(value);
            return style != null ? style.CalcHeight(content, rect.width) : rect.height;
        }

        public void unFocus()
        {
            if (!Focused)
                return;
            Focused = false;
            if (unFocusCallback != null)
                unFocusCallback(this);
        }

        protected override bool ProcessClick(EventWrapper currentEvent)
        {
            focus();
            return base.ProcessClick(currentEvent);
        }

        /// <summary>Edits the text while focused; true when the key is left to the field's own handling.</summary>
        protected override bool ProcessKeyDown(EventWrapper currentEvent)
        {
            if (!Focused)
                return base.ProcessKeyDown(currentEvent);
            if (keyPressedCallback != null)
                keyPressedCallback(currentEvent);
            switch (currentEvent.KeyCode)
            {
                case KeyCode.Backspace:
                    if (caret > 0) Edit(value.Remove(caret - 1, 1), caret - 1);
                    return false;
                case KeyCode.Delete:
                    if (caret < value.Length) Edit(value.Remove(caret, 1), caret);
                    return false;
                case KeyCode.LeftArrow:
                    caret = Math.Max(0, caret - 1);
                    return false;
                case KeyCode.RightArrow:
                    caret = Math.Min(value.Length, caret + 1);
                    return false;
                case KeyCode.Home:
                    caret = 0;
                    return false;
                case KeyCode.End:
                    caret = value.Length;
                    return false;
                case KeyCode.Escape:
                    unFocus();
                    return false;
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    var m = currentEvent.Modifiers;
                    if (multiline && ((m & EventModifiers.Shift) != 0 || (m & EventModifiers.Control) != 0))
                        Edit(value.Insert(caret, "\n"), caret + 1);
                    return true;
            }
            char c = currentEvent.Character;
            if (c >= ' ' && c != '\u007f')
                Edit(value.Insert(caret, c.ToString()), caret + 1);
            return true;
        }

        private void Edit(string next, int nextCaret)
        {
            if (readOnly)
                return;
            if (ShouldChangeValue != null)
                foreach (Func<string, string, bool> check in ShouldChangeValue.GetInvocationList())
                    if (!check(value, next))
                        return;
            Value = next;
            caret = Math.Max(0, Math.Min(nextCaret, value.Length));
        }
    }
}

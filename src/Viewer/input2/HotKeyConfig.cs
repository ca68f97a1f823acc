using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace input2
{
    /// <summary>
    /// How a hotkey matches: a full match needs exactly its keys held (no other key), a blocker consumes
    /// all input of the frame once it fires, and a letter key is not available while a text field has
    /// focus (a non-letter key such as Return or Escape is).
    /// </summary>
    public sealed class HotkeyOptions
    {
        public readonly bool onlyWhenPressedCountEqualsTotal;
        public readonly bool consumeAllIfTriggered;
        public readonly bool avaliableWhenFocusedField;

        public HotkeyOptions(bool onlyWhenPressedCountEqualsTotal, bool consumeAllIfTriggered, bool avaliableWhenFocusedField)
        {
            this.onlyWhenPressedCountEqualsTotal = onlyWhenPressedCountEqualsTotal;
            this.consumeAllIfTriggered = consumeAllIfTriggered;
            this.avaliableWhenFocusedField = avaliableWhenFocusedField;
        }

        public static readonly HotkeyOptions FullMatch_Blocker_Letter = new HotkeyOptions(true, true, false);
        public static readonly HotkeyOptions FullMatch_Blocker_NotLetter = new HotkeyOptions(true, true, true);
        public static readonly HotkeyOptions PartialMatch_Blocker_Letter = new HotkeyOptions(false, true, false);
        public static readonly HotkeyOptions PartialMatch_NotBlocker_Letter = new HotkeyOptions(false, false, false);
        /// <summary>Arrow-like keys move the caret of a focused field, so they act only without one.</summary>
        public static readonly HotkeyOptions ArrowLikeBlocker = new HotkeyOptions(false, true, false);
    }

    /// <summary>A key that fires a trigger together with the modifier keys that must be held.</summary>
    public sealed class HotKeyConfig
    {
        public KeyCode downKey { get; private set; }
        public List<KeyCode> pressedModifiers { get; private set; }
        public HotkeyOptions config { get; private set; }
        /// <summary>Keys held when the hotkey fires: the key and its modifiers.</summary>
        public int pressedKeysCount { get { return 1 + pressedModifiers.Count; } }

        public HotKeyConfig(KeyCode downKey, params KeyCode[] modifiers) : this(downKey, HotkeyOptions.FullMatch_Blocker_Letter, modifiers) { }

        public HotKeyConfig(KeyCode downKey, HotkeyOptions options, params KeyCode[] modifiers)
        {
            this.downKey = downKey;
            config = options ?? HotkeyOptions.FullMatch_Blocker_Letter;
            pressedModifiers = (modifiers ?? new KeyCode[0]).ToList();
        }

        public override string ToString()
        {
            return string.Join("+", pressedModifiers.Select(m => m.ToString()).Concat(new[] { downKey.ToString() }).ToArray());
        }
    }
}

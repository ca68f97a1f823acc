using System.Collections.Generic;
using input2;
using UnityEngine;

namespace ui5
{
    public partial class SharedLocationSettings
    {
        private List<TriggerData> hotkeys;

        /// <summary>Return accepts the folder, Escape closes the panel (the new-project screen adds them to its own).</summary>
        public List<TriggerData> Hotkeys
        {
            get
            {
                if (hotkeys == null)
                {
                    hotkeys = new List<TriggerData>();
                    if (acceptElement != null)
                        hotkeys.Add(TriggerData.Generate(acceptElement, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
                    if (cancelElement != null)
                        hotkeys.Add(TriggerData.Generate(cancelElement, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
                }
                return hotkeys;
            }
        }

        /// <summary>Shows the kept folder and the message again (the screen repaints while the panel is open).</summary>
        public void Refresh()
        {
            if (!IsVisible)
                return;
            if (pathElement != null && string.IsNullOrEmpty(pathElement.text))
                pathElement.text = SharedLocationPath;
            if (acceptElement != null)
                acceptElement.interactable = !validating;
            Message = message;
        }
    }
}

using System.Linq;

namespace input2
{
    public partial class TriggerData
    {
        /// <summary>The hotkeys as shown in tooltips: "Ctrl+Shift+S", several joined by " / ".</summary>
        public string GetHotKeysTooltip()
        {
            if (hotkeys == null || hotkeys.Count == 0)
            {
                return string.Empty;
            }
            return string.Join(" / ", hotkeys.Select(h =>
                string.Join("+", h.pressedModifiers.Select(LocalizeModifier).Concat(new[] { h.downKey.ToString() }).ToArray())).ToArray());
        }
    }
}

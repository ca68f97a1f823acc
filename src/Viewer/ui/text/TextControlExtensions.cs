namespace ui.text
{
    public static class TextControlExtensions
    {
        /// <summary>The height the control needs to show its whole value at its current width (word wrap on).</summary>
        public static float RequiredHeight(this TextControl control)
        {
            return iGUIHelper.CalculateHeight(control.Value, control.Style, control.rect.width);
        }
    }
}

namespace ui.common
{
    public partial class Area
    {
        /// <summary>Takes the focus: the area becomes the hot control (a text field also starts taking keys).</summary>
        public virtual void focus()
        {
            aux.Singleton<FocusManager>.Instance.HotControl = Id;
        }
    }
}

namespace settings.transfer
{
    public partial class OptionPicker
    {
        /// <summary>Whether the option can be picked now (the button's interactability).</summary>
        bool _interactable
        {
            get { return IsInteractable; }
        }
    }
}

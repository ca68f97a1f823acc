/*
 * Pairs an item with a requested toggle state; because this is a struct, Toggle changes only the
 * copy it is called on.
 */
using ui6;

namespace ui.groups_list
{
    public struct ToggleDataStruct<DATA> : ITogglable
    {
        public DATA data { get; private set; }
        public bool IsToggled { get; private set; }
        public ToggleDataStruct(DATA data, bool isToggled)
        {
            this.data = data;
            IsToggled = isToggled;
        }

        public void Toggle(bool state)
        {
            this.IsToggled = state;
        }
    }
}

using iGUI;
using UnityEngine;

namespace ui.groups_list
{
    /// <summary>A tag row: a toggle row with a mark on tags created in this edit that are not saved yet.</summary>
    public class TagToggleSelectable : ToggleStrokeButtonSelectable
    {
        [SerializeField] private iGUIElement newTagMark;

        public void SetNewTag(bool isNew)
        {
            if (newTagMark != null)
                newTagMark.setEnabled(isNew);
        }
    }
}

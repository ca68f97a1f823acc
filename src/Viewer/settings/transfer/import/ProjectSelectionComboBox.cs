/*
 * Project dropdown that locks itself when it is given a single project.
 */
using System.Collections.Generic;
using ui5.dropdown;
using UnityEngine;
using UnityEngine.UI;
using vim4;

namespace settings.transfer.import
{
    public class ProjectSelectionComboBox : OneSelectToggleDropdownWithCanvas<ProjectWrapper>
    {
        [Header("Custom Options")] [SerializeField] private int maxVisibleElements;

        /// <summary>
        /// With exactly one element the base Refresh gets an extra 0 argument and interaction is
        /// turned off; otherwise it is refreshed with the visible-element limit and left
        /// interactive.
        /// </summary>
        public void Refresh(List<ProjectWrapper> elements)
        {
            if (elements.Count == 1)
            {
                Refresh(elements, maxVisibleElements, 0);
                Interactable = false;
            }
            else
            {
                Refresh(elements, maxVisibleElements);
                Interactable = true;
            }
        }

        public void DeselectItem()
        {
            SelectByIndex(-1, true);
        }
    }
}

/*
 * Drives a warning dialog shown before a rights level is edited, in which the user chooses between
 * creating a new level under a new name and editing the existing level for all its users. The
 * message and the edit option's label are filled from the level's name and counts. The name field
 * is editable only for the New choice, and Proceed passes the entered name for New, or an empty
 * string for Edit, to OnProceedClicked. Level, UserChose and NewName each refresh the dialog on
 * change; showing the dialog preselects New and hiding it clears the level.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui5.rightslevel
{
    [Serializable]
    internal class WarningEditController
    {
        /// <summary>
        /// None has no radio item; New and Edit equal the radio group ids 0 and 1.
        /// </summary>
        private enum UserChoseEnum
        {
            None = -1,

            New = 0,
            Edit = 1
        }

        [SerializeField] Canvas canvas = null;
        [SerializeField] ZText messageElement = null;

        [SerializeField] RadioGroup5 userChoseGroup = null;
        [SerializeField] CanvasGroup inputBlocker = null;
        [SerializeField] InputField newNameElement = null;
        [SerializeField] ZText titleEditRadioBtnElement = null;
        
        [SerializeField] Button proceedElement = null;
        [SerializeField] Button cancelElement = null;

        project.settings.IRightLevel _level;
        private UserChoseEnum _userChose = UserChoseEnum.None;
        string _newName;

        public Action<string> OnProceedClicked;
        public Action OnCancelClicked;

        public void Refresh()
        {
            if (!IsVisible) {
                return;
            }

            string messageFormat = UserText.GetLocalizedString("You are about to edit the project level '{0}' which is assigned to {1} people across {2} projects throughout the license." + "You may probably want to contact your team members and figure out if this doesn't break the workflow. How do you wish to proceed?");

            string name = Level != null ? Level.Header.Name : string.Empty;
            int assignedUserCount = Level != null ? Level.NumberOfAssignedUsers : 0;
            int affectedProjectCount = Level != null ? Level.NumberOfAffectedProjects : 0;
            messageElement.text = string.Format(messageFormat, name, assignedUserCount, affectedProjectCount);

            // None selects nothing by passing -1 cast to ulong, which wraps to ulong.MaxValue; New
            // and Edit select ids 0 and 1.
            userChoseGroup.SelectedItemId = (ulong)(UserChose == UserChoseEnum.None ? -1L : (long)(UserChose == UserChoseEnum.New ? UserChoseEnum.New : UserChoseEnum.Edit));

            string titleEditRadioBtnFormat = UserText.GetLocalizedString("Edit '{0}' rights level and apply changes for all users");
            titleEditRadioBtnElement.text = string.Format(titleEditRadioBtnFormat, Level != null ? Level.Header.Name : string.Empty);

            inputBlocker.interactable = UserChose == UserChoseEnum.New;
            newNameElement.text = NewName;
            // Example: with New chosen and the name field cleared, Proceed is disabled, while Edit
            // never needs a name.
            proceedElement.interactable = UserChose != UserChoseEnum.New || !string.IsNullOrEmpty(NewName);
        }

        public void Initialize()
        {
            // Any id other than 0 is read as Edit.
            userChoseGroup.OnItemWasClicked += id => UserChose = id == 0 ? UserChoseEnum.New : UserChoseEnum.Edit;

            // Each keystroke goes through NewName, which refreshes the dialog; NewName ignores
            // unchanged values, so the text that Refresh writes back does not cause another
            // refresh.
            newNameElement.onValueChanged.AddListener(UpdateName);

            proceedElement.onClick.AddListener(ProceedHandler);
            cancelElement.onClick.AddListener(CancelHandler);
        }

        private void DidAppear()
        {
            // New is the default choice each time the dialog appears.
            UserChose = UserChoseEnum.New;
        }

        private void DidDisappear()
        {
            Level = null;
        }

        public bool IsVisible
        {
            get { return canvas.enabled; }
            set
            {
                if (IsVisible == value) { return; }

                canvas.enabled = value;

                if (IsVisible)
                {
                    DidAppear();
                }
                else
                {
                    DidDisappear();
                }
            }
        }

        public project.settings.IRightLevel Level
        {
            get { return _level; }
            set
            {
                if (_level == value) { return; }

                _level = value;
                // Proposes a new name. If the modified name differs from the current name, the
                // modified name is used; otherwise the modified name plus " Copy" is used. For
                // example, a name of "Viewer" with modified name "Viewer" gives "Viewer Copy",
                // while a modified name of "Auditor" gives "Auditor". The value is stored directly
                // and shown by the Refresh below.
                _newName = _level != null ? _level.HeaderModifieredName != _level.Header.Name ? _level.HeaderModifieredName : _level.HeaderModifieredName + " Copy" : string.Empty;

                Refresh();
            }
        }

        private UserChoseEnum UserChose
        {
            get { return _userChose; }
            set
            {
                if (_userChose == value) { return; }

                _userChose = value;

                Refresh();
            }
        }

        private string NewName
        {
            get { return _newName; }
            set
            {
                if (_newName == value) { return; }

                _newName = value;

                Refresh();
            }
        }

        private void UpdateName(string value)
        {
            NewName = value;
        }

        private void ProceedHandler()
        {
            if (OnProceedClicked != null)
            {
                // Edit passes an empty string, so the receiver can tell the two choices apart by
                // the name alone.
                string newName = UserChose == UserChoseEnum.New ? NewName : string.Empty;
                OnProceedClicked(newName);
            }
        }

        private void CancelHandler()
        {
            if (OnCancelClicked != null)
            {
                OnCancelClicked();
            }
        }
    }
}

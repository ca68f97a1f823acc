/*
 * Drives a warning dialog shown before a rights level is deleted. It formats a localized message
 * with the level's name, user count and project count, and lets the user pick a replacement from
 * the assignable rights, minus the level being deleted. Proceed passes the chosen replacement to
 * OnProceedClicked and is enabled only once one is picked; Cancel calls OnCancelClicked.
 * Visibility is the canvas's enabled flag, and hiding the dialog clears the level. Initialize
 * wires the widgets, and Subscribe and Unsubscribe attach the replacement-list refresh to license
 * changes.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui5.rightslevel
{
    [Serializable]
    internal class WarningDeleteController
    {
        [SerializeField] Canvas canvas = null;
        [SerializeField] ZText messageElement = null;
        [SerializeField] AssignRightsCombobox levelSelector = null;

        [SerializeField] Button proceedElement = null;
        [SerializeField] Button cancelElement = null;

        project.settings.IRightLevel _level;
        public Action<project.settings.IRightLevelDescriptor> OnProceedClicked;
        public Action OnCancelClicked;

        public void Refresh()
        {
            // Returns early while hidden, so updates made while the canvas is off do not touch the
            // widgets.
            if ( !IsVisible) {
                return;
            }

            string messageFormat = UserText.GetLocalizedString(
              @"You are about to delete the right level '{0}' which is assigned to {1} people across {2} projects throughout the license. " +
              @"You may probably want to contact your team members and figure out if this doesn't break the workflow. " +
              @"If you decide to proceed, you will have to assign a replacement role for the people of this role.");

            string name = Level != null ? Level.Header.Name : string.Empty;
            // With no level, the message shows an empty name and zero counts.
            int assignedUserCount = Level != null ? Level.NumberOfAssignedUsers : 0;
            int affectedProjectCount = Level != null ? Level.NumberOfAffectedProjects : 0;
            messageElement.text = string.Format(messageFormat, name, assignedUserCount, affectedProjectCount);

            // Proceed stays disabled until a replacement role is selected.
            proceedElement.interactable = levelSelector.SelectedRights != null;
        }

        public void Initialize()
        {
            levelSelector.OnSelectedRightsChanged += level => Refresh();

            proceedElement.onClick.AddListener(ProceedHandler);
            cancelElement.onClick.AddListener(CancelHandler);
        }

        private void DidAppear()
        {
            levelSelector.SetTextUntilUserPick(UserText.GetLocalizedString("Select a replacement role..."));
        }

        private void DidDisappear()
        {
            // Setting Level to null runs RefreshSelector, which then only refreshes the selector
            // instead of rebuilding its list.
            Level = null;
        }

        public bool IsVisible
        {
            get { return canvas.enabled; }
            set
            {
                // Because of this check, DidAppear and DidDisappear each run once per real change.
                if (IsVisible == value) { return; }

                canvas.enabled = value;

                if (value)
                {
                    DidAppear();
                }
                else
                {
                    DidDisappear();
                }
            }
        }

        private void RefreshSelector()
        {
            if (Level != null && project.settings.ProjectTeamManager.LicenseManagerInstance != null)
            {
                int excluseRightsId = Level.Header.Id;
                // The level being deleted is filtered out by id so it cannot be chosen as its own
                // replacement.
                var list = project.settings.ProjectTeamManager.LicenseManagerInstance.AssignableRights.FindAll(r => excluseRightsId != r.Id);

                levelSelector.AvailableRights = list;
            }
            else
            {
                levelSelector.Refresh();
            }
        }

        public void Subscribe()
        {
            if (project.settings.ProjectTeamManager.Instance != null && project.settings.ProjectTeamManager.Instance.LicenseManager != null)
            {
                project.settings.ProjectTeamManager.Instance.LicenseManager.OnWasChanged += RefreshSelector;
            }
        }

        public void Unsubscribe()
        {
            if (project.settings.ProjectTeamManager.Instance != null && project.settings.ProjectTeamManager.Instance.LicenseManager != null)
            {
                project.settings.ProjectTeamManager.Instance.LicenseManager.OnWasChanged -= RefreshSelector;
            }
        }

        public project.settings.IRightLevel Level
        {
            get { return _level; }
            set
            {
                // Levels are compared by reference: reassigning the same object does nothing, so
                // the list is not rebuilt.
                if (_level == value) { return; }

                _level = value;

                RefreshSelector();
                Refresh();
            }
        }

        private void ProceedHandler()
        {
            if (OnProceedClicked != null)
            {
                var newRightsId = levelSelector.SelectedRights;
                OnProceedClicked(newRightsId);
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

/*
 * Applies a requested quality level at once and sets a deadline; Update counts down in real time
 * and reverts when the deadline passes. Keep and Revert both clear the waiting flag, so whichever
 * comes first (a button, the timeout or a request for the same level) ends the wait and raises
 * finished once. The previous level is captured only on the first request of a wait, so a later
 * request before any answer still reverts to the level from before the first one.
 */
using System;
using iGUI;
using settings;
using ui.common;
using UnityEngine;

namespace ui.screens
{
    /// <summary>
    /// The confirmation view of a graphics quality change: the new quality is applied at once so the 3D
    /// preview shows it; Keep confirms it, Revert (or ConfirmTime seconds without an answer) puts the
    /// previous quality back. Either way the view ends with finished.
    /// </summary>
    public sealed class SettingsConfirmationGUI : MonoBehaviour
    {
        public const float ConfirmTime = 15f;

        public iGUIContainer container;
        [SerializeField] private Element keepButton = null;
        [SerializeField] private Element revertButton = null;
        [SerializeField] private Element countdownLabel = null;

        private bool waiting;
        private QualityLevel previous;
        private float revertAt;
        private int shownSeconds = -1;

        public event Action finished;

        private void Awake()
        {
            if (keepButton != null)
                keepButton.clickCallback += Keep;
            if (revertButton != null)
                revertButton.clickCallback += Revert;
        }

        public void HandleConfirmQualityChange(QualityLevel quality)
        {
            var settings = SettingsService.Instance.CurrentSettings;
            // Previous is taken only when no confirmation is pending: Low to High, then High to
            // Medium while still waiting, reverts to Low.
            if (!waiting)
                previous = settings.OverallQuality;
            waiting = true;
            // Each request restarts the full countdown, and realtimeSinceStartup is unaffected by
            // Time.timeScale.
            revertAt = Time.realtimeSinceStartup + ConfirmTime;
            // -1 matches no real count, so the next Update rewrites the label.
            shownSeconds = -1;
            settings.OverallQuality = quality;
            // Choosing the level already in place confirms at once, with nothing to revert.
            if (quality == previous)
                Keep();
        }

        private void Update()
        {
            if (!waiting)
                return;
            float left = revertAt - Time.realtimeSinceStartup;
            if (left <= 0f)
            {
                Revert();
                return;
            }
            // CeilToInt shows 14.2 s left as 15, and the label is rewritten only when this
            // whole-second value changes.
            int seconds = Mathf.CeilToInt(left);
            if (seconds != shownSeconds && countdownLabel != null)
            {
                shownSeconds = seconds;
                countdownLabel.Title = string.Format(aux.UserText.GetLocalizedString("The previous quality comes back in {0} s."), seconds);
            }
        }

        private void Keep()
        {
            if (!waiting)
                return;
            waiting = false;
            Finish();
        }

        private void Revert()
        {
            if (!waiting)
                return;
            waiting = false;
            SettingsService.Instance.CurrentSettings.OverallQuality = previous;
            Finish();
        }

        private void Finish()
        {
            if (finished != null)
                finished();
        }
    }
}

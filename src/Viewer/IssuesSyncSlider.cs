/*
 * Shows the issue upload state on the bottom toolbar. Init starts with the slider shown at full
 * progress, then listens to the upload monitor. Its updates set the progress bar and switch
 * between the slider and an offline label that counts pending offline changes.
 */
using UnityEngine;
using iGUI;
using aux;
using ui.common;

public class IssuesSyncSlider : MonoBehaviour
{
    [SerializeField]
    public iGUIElement containerProgressBar;

    [SerializeField]
    iGUIElement containerProgressBarSlider;

    [SerializeField]
    iGUILabel offlineLabel;

    [SerializeField]
    iGUILabel progressLabel;

    [SerializeField]
    Element thumb;

    public void Init()
    {
        ToggleProgressContent(true);
        SetProgress(1f);
        Singleton<IssuesUploadMonitor>.Instance.OnIssuesUploadChanged += HandleIssuesUploadChanged;
    }

    void ToggleProgressContent(bool online)
    {
        containerProgressBarSlider.setEnabled(online);
        offlineLabel.enabled = !online;
    }

    void HandleIssuesUploadChanged(bool online, float progress)
    {
        SetProgress(progress);

        ToggleProgressContent(online);

        if (!online)
        {
            var changesCount = Singleton<IssuesUploadMonitor>.Instance.OfflineIssueChangesCount;
            if (changesCount > 0)
                offlineLabel.label.text = string.Format(aux.UserText.NIssueChangesOffline, changesCount);
            else
                offlineLabel.label.text = aux.UserText.Offline;
        }
    }

    void SetProgress(float progress)
    {
        // Clamped to 0..1, and the bar is hidden at 1. Below that, the label shows the floored
        // percent, e.g. 0.457 gives 45%.
        progress = Mathf.Clamp(progress, 0f, 1f);

        bool showProgress = progress < 1f;

        containerProgressBar.setEnabled(showProgress);

        if (showProgress)
            progressLabel.label.text = Mathf.FloorToInt(progress * 100f) + "%";

        if (showProgress)
        {
            var k = 1f;
            thumb.setWidth(progress * k);
            // Under 20%, the thumb is widened to 6 units whenever its measured width falls below
            // that.
            if (progress < 0.2f)
            {
                if (thumb.getAbsoluteRectNonScaled().width < 6f)
                    thumb.setWidth(6f);
            }
        }
    }
}

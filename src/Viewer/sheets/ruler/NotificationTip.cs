/*
 * A tip panel that is shown and hidden by enabling its container. Init stores the player-prefs
 * key, a text getter and whether Escape hides it, wires the close and don't-show-again buttons,
 * and starts hidden. ShowIfNotRemembered refreshes the label from the getter each time it shows.
 * Remember writes 1 under the key, so later shows are skipped. As an input consumer, the tip hides
 * on Escape.
 */
using System;
using input2;
using UnityEngine;

/// <summary>
/// A tip shown over a tool until the user says it is remembered ("don't show again", kept in the
/// player prefs under its key). Escape hides it.
/// </summary>
public class NotificationTip : MonoBehaviour, IToggleConsumer
{
    [SerializeField] public iGUI.iGUIElement container;
    [SerializeField] public ui.common.Element label;
    [SerializeField] public ui.common.Element close;
    [SerializeField] public ui.common.Element dontShowAgain;

    string saveKey;
    Func<string> textGetter;
    bool hideOnEscape;

    public bool Visible { get { return container != null && container.enabled; } }
    public bool IsActive { get { return Visible && hideOnEscape; } }

    public bool Remembered
    {
        // Without a key nothing is stored, so the tip is never remembered and shows every time it
        // is asked.
        get { return !string.IsNullOrEmpty(saveKey) && PlayerPrefs.GetInt(saveKey, 0) == 1; }
    }

    public void Init(string saveKey, Func<string> textGetter, bool hideOnEscape)
    {
        this.saveKey = saveKey;
        this.textGetter = textGetter;
        this.hideOnEscape = hideOnEscape;
        if (close != null)
            close.clickCallback += HideIfVisible;
        if (dontShowAgain != null)
            dontShowAgain.clickCallback += Remember;
        SetVisible(false);
    }

    /// <summary>Shows the tip unless remembered; true when shown.</summary>
    public bool ShowIfNotRemembered()
    {
        if (Remembered)
            return false;
        if (label != null && textGetter != null)
            label.Title = textGetter();
        SetVisible(true);
        return true;
    }

    public void HideIfVisible()
    {
        if (Visible)
            SetVisible(false);
    }

    public void Remember()
    {
        if (!string.IsNullOrEmpty(saveKey))
        {
            PlayerPrefs.SetInt(saveKey, 1);
            // Writes the prefs at once rather than waiting for the application to quit.
            PlayerPrefs.Save();
        }
        HideIfVisible();
    }

    void SetVisible(bool value)
    {
        if (container != null)
            container.setEnabled(value);
    }

    public void Consume(IReusableData inputData)
    {
        // Acts only while the tip is visible and set to hide on Escape; the key is read from
        // Unity's Input, not from inputData.
        if (IsActive && Input.GetKeyDown(KeyCode.Escape))
            HideIfVisible();
    }

    public void Fill(Input2Log log)
    {
        // The input log entry names the tip by its key.
        log.Add("NotificationTip " + saveKey);
    }
}

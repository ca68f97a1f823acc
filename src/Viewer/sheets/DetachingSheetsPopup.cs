/*
 * Asks whether detached sheets keep their cached content or fetch the latest first. Show sets the
 * starting choice and the callback, the toggles update DetachedSheetContent, and Confirm or Cancel
 * hides the panel. Only Confirm runs the callback. The callback can still read the choice, because
 * it is kept after hiding.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Asks how to detach sheets from their service files: keep the content cached here or fetch the
/// latest first. The choice stays in DetachedSheetContent; onConfirm runs when the user confirms.
/// </summary>
public class DetachingSheetsPopup : MonoBehaviour
{
    public enum DetachedSheetContentEnum { Cached, Latest }

    public static DetachingSheetsPopup Instance { get { return aux.Singleton<DetachingSheetsPopup>.Instance; } }

    [SerializeField] GameObject container;
    [SerializeField] Toggle cachedToggle;
    [SerializeField] Toggle latestToggle;
    [SerializeField] Button confirm;
    [SerializeField] Button cancel;

    Action onConfirm;

    public DetachedSheetContentEnum DetachedSheetContent { get; private set; }
    public bool Visible { get { return container != null && container.activeSelf; } }

    void Awake()
    {
        if (confirm != null)
            confirm.onClick.AddListener(Confirm);
        if (cancel != null)
            cancel.onClick.AddListener(Cancel);
        // Only the toggle being turned on reports, so turning the other one off does not overwrite
        // the choice.
        if (cachedToggle != null)
            cachedToggle.onValueChanged.AddListener(on => { if (on) Select(DetachedSheetContentEnum.Cached); });
        if (latestToggle != null)
            latestToggle.onValueChanged.AddListener(on => { if (on) Select(DetachedSheetContentEnum.Latest); });
    }

    public void Show(DetachedSheetContentEnum initial, Action onConfirm)
    {
        this.onConfirm = onConfirm;
        // The choice is also set directly here, because setting isOn to its current value raises
        // no change event.
        Select(initial);
        if (cachedToggle != null)
            cachedToggle.isOn = initial == DetachedSheetContentEnum.Cached;
        if (latestToggle != null)
            latestToggle.isOn = initial == DetachedSheetContentEnum.Latest;
        if (container != null)
            container.SetActive(true);
    }

    public void Select(DetachedSheetContentEnum value)
    {
        DetachedSheetContent = value;
    }

    public void Confirm()
    {
        // The callback is taken before Hide clears it. It then runs with the panel already hidden,
        // so it may call Show again.
        var action = onConfirm;
        Hide();
        if (action != null)
            action();
    }

    public void Cancel()
    {
        Hide();
    }

    void Hide()
    {
        onConfirm = null;
        if (container != null)
            container.SetActive(false);
    }
}

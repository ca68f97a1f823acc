using System;
using UnityEngine;

/// <summary>
/// The compare button of the switch (on a sheet: compare it with its revision at the issue's
/// creation): a click raises OnCompareClicked; it turns passive while it cannot compare and shows a
/// progress while the revision loads.
/// </summary>
public partial class ToggleIssueModes
{
    [SerializeField] private ui.common.Area compareButton;
    [SerializeField] private GameObject compareProgress;

    bool compareHooked;

    public event Action OnCompareClicked;

    public bool IsCompareLoading { get; private set; }
    public bool IsCompareInteractable { get; private set; }

    void HookCompare()
    {
        if (compareHooked || compareButton == null)
            return;
        compareHooked = true;
        compareButton.clickCallback += () =>
        {
            if (IsCompareInteractable && !IsCompareLoading && OnCompareClicked != null)
                OnCompareClicked();
        };
    }

    public void ToggleCompareLoading(bool loading)
    {
        HookCompare();
        IsCompareLoading = loading;
        if (compareProgress != null)
            compareProgress.SetActive(loading);
    }

    public void ToggleCompareInteractable(bool interactable)
    {
        HookCompare();
        IsCompareInteractable = interactable;
        if (compareButton != null)
            compareButton.Passive = !interactable;
    }
}

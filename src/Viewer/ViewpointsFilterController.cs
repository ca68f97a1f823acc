/*
 * Lets the user toggle scene-change-type flags in the viewpoints manager's filter through a group
 * of radio items, and shows the current flags back on them. Start makes each radio flip its own
 * flag and resets the filter to None on every scene load. Refresh hides the panel when it is
 * invisible. Otherwise it blocks input when no scene is loaded and marks each radio by whether its
 * flag is set. Setting IsVisible raises VisibilityWasChanged but does not call Refresh, so callers
 * must refresh afterwards.
 */
using System;
using aux;
using documents;
using ui5;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public sealed class ViewpointsFilterController : MonoBehaviour
{
    [Header("Scene change types"), SerializeField]
    private CanvasGroup sceneChangeTypeGroupBlocker;

    [SerializeField]
    private RadioGroupItem5[] sceneChangeTypeGroup;

    [NonSerialized]
    private RectTransform holder;

    bool _isVisible;

    void Start()
    {
        holder = transform as RectTransform;

        foreach (var radio in sceneChangeTypeGroup)
            radio.OnAction += (el) =>
            {
                if (Scene.vimRoot == null) return;

                var viewpointsManager = Scene.vimRoot.ViewpointsManager;
                var value = viewpointsManager.SceneChangeTypeFilter;
                var item = el.Id.FromInt(SceneChangeTypeEnum.None);
                // Each click flips only this item's flag: if it is set it is removed, otherwise it
                // is added, and the other flags stay as they were.
                viewpointsManager.SceneChangeTypeFilter = value.Has(item) ? value.Remove(item) : value.Add(item);
            };

        SceneLoader.Instance.SceneLoaded += () =>
        {
            // The filter is cleared on each scene load so flags chosen for one scene don't carry
            // into the next.
            Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter = SceneChangeTypeEnum.None;
        };
    }

    public event Action VisibilityWasChanged;

    public void Refresh()
    {
        holder.gameObject.SetActive(IsVisible);
        if (!IsVisible) return;

        // interactable check
        sceneChangeTypeGroupBlocker.interactable = Scene.vimRoot != null;

        // 1. render the selected value
        var value = (SceneChangeTypeEnum)(Scene.vimRoot != null
            ? (int)Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter : 0x0FFFFFFF);

        // Selection is rebuilt from the filter value on every refresh rather than kept in the
        // radios themselves.
        foreach (var el in sceneChangeTypeGroup) el.IsSelected.Value =
            value.Has((SceneChangeTypeEnum)el.Id);
    }

    //# properties

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            // The event fires only on a real change, so setting the same value twice notifies
            // once.
            if (_isVisible == value) return;
            _isVisible = value;
            VisibilityWasChanged?.Invoke();
        }
    }
}

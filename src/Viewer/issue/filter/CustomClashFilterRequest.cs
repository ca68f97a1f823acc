using System;
using System.Collections.Generic;
using ui.clashgroup;

/// <summary>
/// The clash list's filter by chosen clashes (a cluster picked in the scene): while it holds ids,
/// only the clashes with those ids pass.
/// </summary>
public class CustomClashFilterRequest : FilterRequest<ClashModel>
{
    HashSet<string> clashIds = new HashSet<string>();

    public event Action OnFilterValueChanged;

    public bool IsActive { get { return clashIds.Count > 0; } }
    public int OrderID { get; set; }

    public bool MatchFilter(ClashModel item)
    {
        return !IsActive || (item != null && item.id != null && clashIds.Contains(item.id.GetId()));
    }

    /// <summary>Takes the new ids (an empty set clears the filter); true when they differ from the old ones.</summary>
    public bool Refresh(HashSet<string> ids)
    {
        ids = ids ?? new HashSet<string>();
        if (clashIds.SetEquals(ids))
            return false;
        clashIds = new HashSet<string>(ids);
        if (OnFilterValueChanged != null)
            OnFilterValueChanged();
        return true;
    }
}

/// <summary>One of the two options of a TwoFilterGroup: a toggle with a localized caption.</summary>
public class MarkerRadioFilter : UnityEngine.MonoBehaviour
{
    [UnityEngine.SerializeField] ui.common.ToggleButton toggle;

    public event Action onClick;

    string captionKey;

    void Awake()
    {
        if (toggle != null)
            toggle.clickCallback += () => { if (onClick != null) onClick(); };
    }

    public void SetCaptionKey(string key)
    {
        captionKey = key;
        if (toggle != null)
            toggle.Title = aux.UserText.GetLocalizedString(key);
    }

    public string CaptionKey { get { return captionKey; } }

    public bool IsOn()
    {
        return toggle != null && toggle.IsOn;
    }

    public void Toggle(bool on)
    {
        if (toggle != null)
            toggle.SetState(on);
    }
}

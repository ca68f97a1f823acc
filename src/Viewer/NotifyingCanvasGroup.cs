using System;
using UnityEngine;

/// <summary>
/// Blocks or allows input to a part of a uGUI panel (its CanvasGroup) and tells listeners when that
/// changes.
/// </summary>
[RequireComponent(typeof(CanvasGroup))]
public class NotifyingCanvasGroup : MonoBehaviour
{
    CanvasGroup group;

    public event Action<bool> OnInteractableChanged;

    CanvasGroup Group
    {
        get { return group != null ? group : (group = GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>()); }
    }

    public bool interactable
    {
        get { return Group.interactable; }
        set
        {
            if (Group.interactable == value)
            {
                return;
            }
            Group.interactable = value;
            OnInteractableChanged?.Invoke(value);
        }
    }
}

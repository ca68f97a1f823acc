using System;
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;

/// <summary>
/// A tag list field of the multi-issue info panel (tags to add, tags to remove) with its edit
/// button (onEdit); passive when no issue allows changing tags.
/// </summary>
public class MarkerInfoTags : MonoBehaviour
{
    [SerializeField] public iGUIElement container;
    [SerializeField] private iGUILabel tagsLabel;
    [SerializeField] private ui.common.Element editButton;

    public event Action onEdit;

    public List<string> Tags { get; private set; }

    private void Awake()
    {
        Tags = new List<string>();
        if (editButton != null)
            editButton.clickCallback += () => { if (!Passive && onEdit != null) onEdit(); };
    }

    public bool Passive
    {
        get { return editButton != null && !editButton.Interactable; }
        set { if (editButton != null) editButton.Passive = value; }
    }

    public void Refersh(List<string> tags)
    {
        Tags = tags != null ? new List<string>(tags) : new List<string>();
        if (tagsLabel != null)
            tagsLabel.label.text = Tags.Count > 0 ? ListUtil.FormString(Tags) : UserText.None;
    }
}

/*
 * Draws one row of a scene object tree: a title plus visibility and transparency buttons, each a
 * three-state button whose state 0, 1 or 2 Refresh derives from the node's flags and mixing mode.
 * Clicks on the buttons, wired in Start, are raised again as node-level events that carry the
 * row's current Node after focus moves to the collection. Release removes every subscriber of
 * those events.
 */
using System;
using scene;
using ui5;
using UnityEngine;
using vim;

public abstract class SceneNodeView : TreeNodeView
{
    [Header("Scene attributes")]
    [SerializeField] 
    private ZText titleElement;

    [SerializeField] 
    private RectTransform actionArea;

    [SerializeField] 
    private NotifyingCanvasGroup visibilityBlocker;

    [SerializeField] 
    private NotifyingCanvasGroup transparensyBlocker;

    [SerializeField] 
    private ButtonMultiState5 changeVisibilityElement;

    [SerializeField] 
    private ButtonMultiState5 changeTransparencyElement;

    /// <summary>
    /// Raised with the row's Node when the visibility button is clicked; all subscribers are
    /// dropped in Release.
    /// </summary>
    public event Action<INode> OnChangeVisibilityWasClicked;
    public event Action<INode> OnChangeTransparancyWasClicked;

    protected void FireChangeVisibilityWasClicked()
    {
        // Focus moves to the collection even when no handler is subscribed.
        FocusCollection();
        if (OnChangeVisibilityWasClicked != null)
            OnChangeVisibilityWasClicked(Node);
    }

    protected void FireChangeTransparancyWasClicked()
    {
        FocusCollection();
        if (OnChangeTransparancyWasClicked != null)
            OnChangeTransparancyWasClicked(Node);
    }

    public override bool Refresh(INode node)
    {
        // Node is stored before the visibility check, so an off-screen row still tracks its node
        // while its widgets stay as they were and false is returned.
        Node = node;
        if(!UIHelper.IsVisible(rect))
            return false;
        SceneNode sNode = node as SceneNode;
        // A node that is not a SceneNode keeps whatever the widgets already show and still counts
        // as refreshed.
        if (sNode == null)
            return true;
        string title = sNode.Title;
        titleElement.text = title;
        UnityObjectName = title;
        // When the node's flags cannot be changed, the whole action area is hidden and no flag
        // lookup is done.
        bool v = SceneObjectTreeController.CanChangeNodeFlags(sNode.Id);
        actionArea.gameObject.SetActive(v);
        if(!v)
            return true;
        // Controller must be a SceneObjectTreeController here; otherwise ctrl is null and the
        // GetFlags call throws.
        SceneObjectTreeController ctrl = Controller as SceneObjectTreeController;
        MixingModeEnum mode = MixingModeEnum.None;
        VisGroup.Flags f = ctrl.GetFlags(sNode.Id, out mode);
        visibilityBlocker.interactable = SceneObjectTreeController.IsActionAreaInteractable(sNode.Id);
        bool isVisible = f == VisGroup.Flags.Visible || f == VisGroup.Flags.Undefined2;
        // State 2 marks mixed visibility and takes precedence over the flags; otherwise it is 1
        // for Visible or Undefined2 flags and 0 for anything else, e.g. Invisible without mixing
        // gives 0.
        changeVisibilityElement.State = mode.Has(MixingModeEnum.Visibility) ? 2 : (isVisible ? 1 : 0);
        bool isActiveTransparency = ctrl.IsTransparencyElementActive(sNode.Id);
        changeTransparencyElement.gameObject.SetActive(isActiveTransparency);
        if (isActiveTransparency)
        {
            // The transparency button stays usable unless the node is Invisible with no mixed
            // visibility; Invisible with mixed visibility still leaves it interactable.
            transparensyBlocker.interactable = f != VisGroup.Flags.Invisible || mode.Has(MixingModeEnum.Visibility);
            bool isTransparent = f == VisGroup.Flags.Undefined2;
            // Same three-way rule as visibility: 2 for mixed transparency, 1 only for Undefined2
            // flags, else 0.
            changeTransparencyElement.State = mode.Has(MixingModeEnum.Transparency) ? 2 : (isTransparent ? 1 : 0);
        }
        return true;
    }

    protected override void Start()
    {
        base.Start();
        // The buttons are wired once here; Release clears the outward events they feed, while
        // these subscriptions stay.
        changeVisibilityElement.OnWasClicked += FireChangeVisibilityWasClicked;
        changeTransparencyElement.OnWasClicked += FireChangeTransparancyWasClicked;
    }

    public override void Release()
    {
        base.Release();
        OnChangeVisibilityWasClicked = null;
        OnChangeTransparancyWasClicked = null;
    }
}

/*
 * A row in the scene object tree for leaf scene nodes, with a details button. Refresh sets the
 * button state to 1 when the SceneObjectTreeController reports a details panel open for the node's
 * Id, and to 0 otherwise. Clicks call FocusCollection, then raise OnShowDetailsWasClicked with the
 * bound Node. Release clears that event's subscribers.
 */
using System;
using scene;

using ui.common;
using ui.components.sitemap.nodeView;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public sealed class LeafSceneNodeView : SceneNodeView
{
    [SerializeField]
    private ButtonMultiState5 showDetailsElement;

    
    public event Action<INode> OnShowDetailsWasClicked;

    private void FireShowDetailsWasClicked()
    {
        FocusCollection();
        OnShowDetailsWasClicked?.Invoke(Node);
    }

    public override bool Refresh(INode node)
    {
        if (!base.Refresh(node))
            return false;

        var sceneNode = node as SceneNode;

        // A node that is not a SceneNode still counts as refreshed, and the button state is left
        // unchanged.
        if (sceneNode == null)
            return true;

        var treeController = Controller as SceneObjectTreeController;
        showDetailsElement.State = treeController.IsDetailsPanelOpened(sceneNode.Id) ? 1 : 0;

        return true;
    }
    
    protected override void Start()
    {
        base.Start();
        showDetailsElement.OnWasClicked += FireShowDetailsWasClicked;
    }

    // ReSharper disable once InconsistentNaming

    public override void Release()
    {
        base.Release();
        OnShowDetailsWasClicked = null;
    }

}

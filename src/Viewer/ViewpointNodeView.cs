/*
 * Provides the list-row view for viewpoint nodes and a builder that picks which pooled prefab to
 * spawn for each node type. At Start the row wires clicks on its icon and update areas to its
 * events. On each Refresh it compares the node with the scene's viewpoints manager to decide
 * whether to show the home marker and the update button. The builder creates both prefab pools at
 * Start, and Build then spawns from them.
 */
using aux;
using documents;
using UnityEngine;
using UnityEngine.EventSystems;
using ui;
using ui5;

//# VIEWPOINTS NODE

public sealed class ViewpointNodeView : DocumentNodeView
{
    [Header("viewpoints attributes"), SerializeField]
    private RectTransform homeElement;

    [SerializeField]
    private Area5 iconElement, updateElement;

    protected override void Start()
    {
        base.Start();
        iconElement.onPointerClickWasOccurred += FireWasClicked;
        updateElement.onPointerClickWasOccurred += FireUpdateDataWasClicked;
    }

    public override bool Refresh(INode node)
    {
        if (!base.Refresh(node))
            return false;

        // A non-viewpoint node makes Refresh fail even though the base refresh succeeded.
        if (!(node is ViewpointNode))
            return false;

        // With no scene root the manager stays null, so the home check compares null with the node
        // and both markers stay hidden.
        var viewpointsManager = Scene.vimRoot != null ? Scene.vimRoot.ViewpointsManager : null;
        var isHomeSelected = viewpointsManager?.HomeViewPoint == node;
        homeElement.gameObject.SetActive(isHomeSelected);

        // The update button shows only on the node that was applied last, once no viewpoint is
        // applied any more.
        var isUpdateVisible = viewpointsManager != null
            && viewpointsManager.AppliedViewPoint == null
            && viewpointsManager.PreviousAppliedViewPoint == node;
        updateElement.gameObject.SetActive(isUpdateVisible);
        return true;
    }

    public event System.Action<INode, PointerEventData.InputButton> OnUpdateDataWasClicked;

    void FireUpdateDataWasClicked(PointerEventData data)
    {
        // Focus moves to the collection before listeners are told.
        FocusCollection();
        if (OnUpdateDataWasClicked != null) OnUpdateDataWasClicked(Node, data.button);
    }

    public override void Release()
    {
        base.Release();
        // Release drops every subscriber, so a pooled instance that is spawned again does not
        // notify listeners from its previous use.
        OnUpdateDataWasClicked = null;
    }
}

public sealed class ViewpointNodeViewBuilder : NodeViewBuilder
{
    [SerializeField]
    private ViewpointNodeView leafPrefab;

    [SerializeField]
    private CatalogViewpointNodeView catalogPrefab;

    protected override void Start()
    {
        leafPrefab.CreatePool();
        catalogPrefab.CreatePool();
    }

    public override NodeView Build(int viewId)
    {
        // Any id other than a collection, viewpoint folder or item yields no view (null).
        switch (viewId.FromInt(DocumentNodeTypeEnum.Unknown))
        {
            case DocumentNodeTypeEnum.Collection:
            case DocumentNodeTypeEnum.ViewpointFolder:
                return catalogPrefab.Spawn();

            case DocumentNodeTypeEnum.Item:
                return leafPrefab.Spawn();

            default:
                return null;
        }
    }
}

/*
 * Shows the scene hierarchy as a scrolling tree and lets the user change visibility, transparency
 * and colour and select objects from it. The rows are virtual: Refresh calls the base refresh,
 * which reaches RefreshNodes, and that walks the expanded tree (or the flat search results) and
 * paints only the rows that overlap the view. It also returns an estimated total height, kept in
 * heightCache. Expanded catalogs are tracked in openedCatalogsCache, and hidden rows come from the
 * discipline filter. State changes such as RootId, HighlightedNodeId or opening a catalog reset
 * the caches they affect and end with FireRefreshRequest. Search is debounced by a 0.4 s timer and
 * then polled each LateUpdate until HierarchyLoader finishes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using scene;
using ui5;
using vim;

using Debug = UnityEngine.Debug;
using vim.storage;

public sealed class SceneObjectTreeController : TreeController
{
    /// <summary>
    /// When the base refresh returns false, the search panel, toolbar and filter panel are not
    /// updated either. While the details tooltip is open, its description panel is moved to
    /// LeftBorderX, so it stays next to the tree's right edge when the tree or the filter panel
    /// changes width.
    /// </summary>
    protected override bool Refresh()
    {
        if (!base.Refresh())
        {
            return false;
        }

        RefreshSearchPanel();
        RefreshToolbar();
        filterController.Refresh();
        if (ToolTip.Instance.IsActive && IsVisible)
        {
            ToolTip.Instance.descriptionPanel.OffsetX = (int)LeftBorderX;
        }

        return true;
    }

    /// <summary>
    /// The order matters. GetNodesForQuickAccessPanel reads row positions from model2viewCache, so
    /// it must run after the first base pass has placed the rows for the current scroll offset.
    /// </summary>
    protected override void RefreshNodes()
    {
        base.RefreshNodes();

        quickAccessNodes = GetNodesForQuickAccessPanel();

        // RefreshNodes rows below QuickAccessNodesPanel (searchPanel is after quickAccessNodes panel in hierarchy)
        // by placing QuickAccess before rows in hierarchy
        base.RefreshNodes();

        // RefreshNodes rows above QuickAccessNodesPanel (searchPanel is after quickAccessNodes panel in hierarchy)
        // by placing QuickAccess before rows in hierarchy
        RepaintQuickAccessPanel(quickAccessNodes);
    }

    /// <summary>
    /// Returns the content height used for scrolling. In tree mode the walk starts at the root with
    /// indent rootOffset.
    /// </summary>
    protected override float RefreshNodes(float minY, float maxY)
    {
        if (!IsSearchActive)
        {
            int siblingIndex = 0;
            float y = RefreshNode(RootModel, rootOffset, 0, minY, maxY, ref siblingIndex);
            // if amount of panels == visible then last panels are not seen    
            // return only returned value because Refresh every frame or oher events which can call refresh and update this variable
            if (y - maxY < -48.0f)
            {
                // The laid-out content ends more than 48 px above the view bottom, so y is the
                // real total and replaces the cache. Example: maxY=500, y=400 gives 400-500=-100,
                // so heightCache becomes 400.
                heightCache = y;
            }
            else
            {
                // Otherwise y may be an estimate cut short at maxY, so the cache never shrinks
                // here. Example: y=520 and a previous 800 keeps 800.
                heightCache = Mathf.Max(y, heightCache);
            }
        }
        else
        {
            // SearchResult is locked for each access, so the count and each index are read
            // separately. The list may change between reads, and every later access stays within
            // the count read here.
            int nSearchResults = 0;
            lock (HierarchyLoader.Instance.SearchResult)
            {
                nSearchResults = HierarchyLoader.Instance.SearchResult.Count;
            }

            int siblingIndex = 0;
            float y = 0;
            for (int i = 0; i < nSearchResults; i++)
            {
                int res = 0;
                lock (HierarchyLoader.Instance.SearchResult)
                {
                    res = HierarchyLoader.Instance.SearchResult[i];
                }
                // Entries are model ids that GetSearchResult turns into nodes. A null node takes
                // no space and adds no height.
                var node = HierarchyLoader.Instance.GetSearchResult(res);
                if(node == null)
                {
                    continue;
                }
                // Search rows are flat. Each one is one elemHeight tall, has indent 0 and never
                // shows children.
                y = Refresh(node, y, minY, maxY, ref siblingIndex);
                if (y > maxY)
                {
                    // Once past the view bottom, the remaining results are only counted, not
                    // painted. Example: 100 results, break at i=9, elemHeight 48, adds 90*48=4320.
                    y += (nSearchResults - i - 1) * elemHeight;
                    break;
                }
            }
            heightCache = y;
        }

        return heightCache;
    }

    /// <summary>
    /// Lays out node and its expanded, unfiltered descendants depth first, starting at y. It
    /// returns the y just below the last row it accounts for. siblingIndex counts painted rows only
    /// and is shared across the whole walk.
    /// </summary>
    private float RefreshNode(SceneNode node, int contentOffsetX, float y, float minY, float maxY, ref int siblingIndex)
    {
        if (node == null)
        {
            return y;
        }

        // A filtered node hides its whole subtree, which takes no height.
        bool isNodeFiltered = IsNodeFiltered(node.Id);
        if (isNodeFiltered)
        {
            return y;
        }

        float eminY = y;              //item y min position
        float eymaxY = y + elemHeight;//item y max position

        NodeTypeEnum enumType = node.Id.NodeType;
        INode parentNode = node.Parent;
        // The indent adds up per level. Objects and rooms add 42, the root adds 0, and a group
        // adds 24 when it has a grandparent and 0 otherwise. Example: root 0, category under the
        // root 0, family under that category 24, object under the family 24+42=66.
        contentOffsetX += (enumType == NodeTypeEnum.Object || enumType == NodeTypeEnum.Room)
            ? objectOffset
            : (enumType == NodeTypeEnum.Root
                ? rootOffset
                : ((parentNode != null && parentNode.Parent != null) ? bigGroupOffset : smallGroupOffset));

        //item is visible
        if (!(eymaxY < minY || eminY > maxY))
        {
            RepaintNode(node, contentOffsetX, y, siblingIndex++);
        }

        y = eymaxY;
        // Only nodes in openedCatalogsCache show their children. A collapsed node adds just its
        // own row.
        bool isNodeOpened = IsNodeOpened(node);


        if (isNodeOpened)
        {
            int maxIndex = node.ChildrenCount;

            //optimization skip all children
            if (y > maxY)
            {
                y += maxIndex * elemHeight;
                return y;
            }

            int i;
            // The recursion stops once y reaches maxY, so off-screen children below the view are
            // never visited.
            for (i = 0; i < maxIndex && y < maxY; ++i)
            {
                SceneNode childNode = node.GetChild(i) as SceneNode;
                y = RefreshNode(childNode, contentOffsetX, y, minY, maxY, ref siblingIndex);
            }

            //optimization
            if (i < maxIndex)
            {
                y += (maxIndex - i) * elemHeight;
            }
        }

        return y;
    }

    /// <summary>
    /// Flat counterpart of RefreshNode used for search results. It applies the same filter and
    /// visibility test, paints at indent 0 and ignores children.
    /// </summary>
    private float Refresh(SceneNode node, float y, float minY, float maxY, ref int siblingIndex)
    {
        if (node == null)
        {
            return y;
        }

        bool isNodeFiltered = IsNodeFiltered(node.Id);
        if (isNodeFiltered)
        {
            return y;
        }

        float eminY = y;              //item y min position
        float eymaxY = y + elemHeight;//item y max position

        //item is visible
        if (!(eymaxY < minY || eminY > maxY))
        {
            int contentOffsetX = 0;
            RepaintNode(node, contentOffsetX, y, siblingIndex++);
        }

        y = eymaxY;

        return y;
    }

    /// <summary>
    /// Paints the nodes pinned above the tree, which hold the parent of the top visible row. With
    /// no nodes the holder is hidden and nothing is spawned.
    /// </summary>
    private void RepaintQuickAccessPanel(IList<SceneNode> nodes)
    {
        bool isPanelEmpty = (nodes == null) || (nodes.Count == 0);
        quickAccessNodesHolder.gameObject.SetActive(!isPanelEmpty);
        if (isPanelEmpty)
        {
            return;
        }

        int i = 0;
        int contentSize = 0;
        float y = 0.0f;
        foreach (var node in nodes)
        {
            // Views are spawned under quickAccessNodesHolder and not in the scrolling content. A
            // null view stops painting and leaves the holder size as it was.
            var treeView = Spawn(node, (int)node.Id.NodeType, quickAccessNodesHolder);
            if (treeView == null)
            {
                return;
            }

            // Rows stack downward from 0, and each further row is indented by another
            // bigGroupOffset (24 px).
            treeView.Refresh(-y, i++, contentSize, false);
            treeView.Refresh(node);
            y += treeView.rect.sizeDelta.y;
            contentSize += bigGroupOffset;
        }

        // The holder's height becomes the sum of the painted row heights, anchored to the top edge
        // of its parent.
        quickAccessNodesHolder.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0.0f, y);
    }

    private SceneNode quickAccessForNode
    {
        get => _quickAccessForNode;
        set
        {
            if (_quickAccessForNode == value)
            {
                return;
            }

            _quickAccessForNode = value;
        }
    }

    private SceneNode _quickAccessForNode;
    private List<SceneNode> quickAccessNodes;

    /// <summary>
    /// Click and expand handlers use this to tell a quick-access row from an ordinary tree row.
    /// </summary>
    public bool IsNodeInQuickAccessPanel(SceneNode node)
    {
        if (quickAccessNodes == null)
        {
            return false;
        }

        return quickAccessNodes.Contains(node);
    }

    /// <summary>
    /// Picks at most one node for the quick-access panel: the parent of the first row that starts
    /// below the panel while that parent's own row has scrolled above TopOffset. It returns null
    /// during search and an empty list when no row qualifies.
    /// </summary>
    private List<SceneNode> GetNodesForQuickAccessPanel()
    {
        quickAccessForNode = null;
        if (IsSearchActive)
        {
            return null;
        }

        float viewMinY = TopOffset;
        // The panel covers the band from TopOffset to TopOffset plus the holder's height. A
        // candidate row must reach below that band.
        float viewMaxY = viewMinY + quickAccessNodesHolder.rect.height;

        // expanded node should not be duplicated
        List<SceneNode> previousNodes = quickAccessNodes;
        float visibleMinY = TopOffset;
        float visibleMaxY = TopOffset + ViewHeight;

        float minYNode = float.MaxValue;
        float minYParent = visibleMinY;

        List<SceneNode> nodes = new List<SceneNode>();

        foreach (KeyValuePair<INode, TreeNodeView> kv in model2viewCache)
        {
            SceneNode node = kv.Key as SceneNode;
            if (previousNodes != null && previousNodes.Contains(node))
            {
                continue;
            }

            // Rows whose node has no parent, such as the root, can never pin a parent.
            SceneNode parentNode = node.Parent as SceneNode;

            if (parentNode == null)
            {
                continue;
            }

            RectTransform tempTransform = kv.Value.rect;

            // Anchored y grows negative downward, so it is negated to get a distance from the
            // content top.
            float nodeY = -tempTransform.anchoredPosition.y;
            float nodeMaxY = nodeY + tempTransform.sizeDelta.y;

            bool isFirstOrLastPanelPartiallyVisible = nodeMaxY <= viewMaxY || nodeY >= visibleMaxY;

            // Taken together, the row must end below the panel band (nodeMaxY > viewMaxY) and
            // start above the view bottom.
            if (nodeMaxY > viewMinY && nodeY < visibleMaxY && !isFirstOrLastPanelPartiallyVisible)
            {
                if (minYNode <= nodeY)
                {
                    // node isn't first from non-cached
                    continue;
                }

                TreeNodeView parentView = GetView(parentNode);
                // A parent without a view is off-screen or not yet spawned. It gets
                // float.MinValue, which always passes the test below.
                float parentY = parentView!=null ? -parentView.rect.anchoredPosition.y : float.MinValue;

                // The parent row counts as scrolled away when it starts at or above TopOffset.
                // Example: TopOffset=480, panel 48 high, row 500..548 ends below 528 and its
                // parent at 300 qualifies, so the list becomes [parent].
                if (minYParent >= parentY)
                {
                    minYNode = nodeY;
                    quickAccessForNode = node;
                    nodes.Clear();
                    nodes.Add(parentNode);
                }

            }
        }

        return nodes;
    }

    /// <summary>
    /// Reuses or spawns the view for this node type and moves it to -y, because content positions
    /// run downward.
    /// </summary>
    private void RepaintNode(SceneNode node, int contentOffsetX, float y, int siblingIndex)
    {
        var treeView = Spawn(node, (int)node.Id.NodeType);
        if (treeView == null)
        {
            return;
        }

        bool isHighlighted = node.Id.Equals(HighlightedNodeId);
        treeView.Refresh(-y, siblingIndex, contentOffsetX, isHighlighted);

        treeView.Refresh(node);
    }

    //---------------------------------------------------------------------
    private HashSet<SceneNode> openedCatalogsCache = new HashSet<SceneNode>();

    /// <summary>
    /// Gives the one-based row position the node will have after ExpandNode, where only its
    /// ancestors are expanded. Preceding siblings are counted as single rows. Example: root with
    /// children A and B, and C the first child of B: 1, then +1 for B gives 2, then A and +1 for
    /// the root give 4, so C is the fourth row.
    /// </summary>
    protected override int GetNodeIndexInUnfoldedTree(INode node)
    {
        SceneNode sceneNode = node as SceneNode;
        if (sceneNode == null)
        {
            return -1;
        }
        if (IsNodeFiltered(sceneNode.Id))
        {
            return -1;
        }

        int index = 1;
        // Climbs one level per pass. node is moved to its parent at the end of the body, so
        // node.Parent is the next ancestor.
        for (SceneNode parentNode = node.Parent as SceneNode; parentNode != null; parentNode = node.Parent as SceneNode)
        {
            // The result is -1 if the node or any ancestor is filtered, or if the node is missing
            // from its parent.
            if (IsNodeFiltered(parentNode.Id))
            {
                return -1;
            }
            int childIndex = parentNode.IndexOf(node);
            if (childIndex == -1)
            {
                return -1;
            }
            for (int i = 0; i < childIndex; ++i)
            {
                SceneNode child = parentNode.GetChild(i) as SceneNode;
                if (!IsNodeFiltered(child.Id))
                {
                    ++index;
                }
            }
            ++index; // root is closed
            node = parentNode;
        }

        return index;
    }

    /// <summary>
    /// Gives the zero-based row position of node in the tree as currently expanded, using a
    /// pre-order walk from RootModel. Filtered nodes, no root and non-scene nodes give -1.
    /// </summary>
    protected override int GetNodeIndexInTree(INode node)
    {
        SceneNode sceneNode = node as SceneNode;

        if (sceneNode == null)
        {
            return -1;
        }

        if (RootModel == null)
        {
            return -1;
        }

        if (IsNodeFiltered(sceneNode.Id))
        {
            return -1;
        }

        int index = -1;
        GetNodeIndex(sceneNode, RootModel, ref index);
        return index;
    }

    /// <summary>
    /// Pre-order search that adds one to index for each unfiltered row it visits, stopping when
    /// reference is reached. Collapsed or filtered subtrees are skipped. Example: an open root with
    /// a collapsed A before B gives B the index 2.
    /// </summary>
    private bool GetNodeIndex(SceneNode reference, SceneNode root, ref int index)
    {
        if (IsNodeFiltered(root.Id))
        {
            return false;
        }

        ++index;

        if (reference == root)
        {
            return true;
        }

        if (root.ChildrenCount == 0 || !IsNodeOpened(root))
        {
            return false;
        }

        for (int i = 0; i < root.ChildrenCount; ++i)
        {
            SceneNode childNode = root.GetChild(i) as SceneNode;
            bool isFound = GetNodeIndex(reference, childNode, ref index);
            if (isFound)
            {
                return true;
            }
        }

        return false;
    }

    public bool IsNodeOpened(SceneNode node)
    {
        return openedCatalogsCache.Contains(node);
    }

    /// <summary>
    /// True means the row is hidden. Nothing is hidden when no scene is loaded or the discipline
    /// filter is Undefined.
    /// </summary>
    private bool IsNodeFiltered(NodeId id)
    {
        if (Scene.vimRoot == null)
        {
            return false;
        }

        var filter = Scene.vimRoot.DisciplineFilter;
        if (filter == SViewPoint.ViewDiscipline.Undefined)
        {
            return false;
        }

        switch (id.NodeType)
        {
            case NodeTypeEnum.Object:
                // An object is hidden when its discipline bits share nothing with the filter mask.
                // Objects without collider data stay visible.
                var obj = SceneBuilder2.Instance.GetObjByIndex(id.ObjectId) as SceneBuilder2.ObjectColliderMem;
                if (obj == null)
                {
                    return false;
                }
                else
                {
                    SViewPoint.ViewDiscipline discipline = (SViewPoint.ViewDiscipline) obj.discipline;
                    return ((filter & discipline) == SViewPoint.ViewDiscipline.Undefined);
                }

            case NodeTypeEnum.Category:
            case NodeTypeEnum.Family:
                if (SceneBuilder2.Instance.sceneDef.semanticDisciplines == null ||
                    SceneBuilder2.Instance.sceneDef.semanticDisciplines.Count == 0)
                {
                    return false;
                }

                // Categories and families are looked up by their CategoryId in the semantic
                // discipline table.
                SViewPoint.ViewDiscipline semanticDiscipline  = (SViewPoint.ViewDiscipline) SceneBuilder2
                    .Instance.sceneDef.semanticDisciplines[id.CategoryId];

                if (semanticDiscipline == SViewPoint.ViewDiscipline.Undefined)
                {
                    // A group with no discipline is mapped to AnyNoTrivialAll, so it passes any
                    // filter that shares a bit with that value.
                    semanticDiscipline = SViewPoint.ViewDiscipline.AnyNoTrivialAll;
                }

                return ((filter & semanticDiscipline) == SViewPoint.ViewDiscipline.Undefined);
        }

        // Rooms, levels, scenes and the root are never filtered by discipline.
        return false;
    }

    /// <summary>
    /// True when the object's scene group or level group currently has no visibility flags. A
    /// component of -1 means the id has no such group, and that group is not checked.
    /// </summary>
    private static bool IsNodeFilteredByTreeGroup(NodeId id)
    {
        if (Scene.vimRoot == null)
        {
            return false;
        }

        if (id.SceneId != -1)
        {
            NodeId sceneId = NodeId.CreateGroup(id.SceneId, -1, -1, -1, -1);
            if (Scene.vimRoot.GetFlags(sceneId, -1, -1) == VisGroup.Flags.None)
            {
                return true;
            }
        }

        if (id.LevelId != -1)
        {
            NodeId levelId = NodeId.CreateGroup(-1, id.LevelId, -1, -1, -1);
            if (Scene.vimRoot.GetFlags(levelId, -1, -1) == VisGroup.Flags.None)
            {
                return true;
            }
        }


        return false;
    }

    /// <summary>
    /// When no scene is loaded it returns the sentinel cast of -1 and MixingModeEnum.None.
    /// IsActionAreaInteractable checks for the same -1.
    /// </summary>
    public VisGroup.Flags GetFlags(NodeId id, out MixingModeEnum mixingMode)
    {
        mixingMode = MixingModeEnum.None;
        if (Scene.vimRoot == null)
        {
            return (VisGroup.Flags)(-1);
        }

        VisGroup.Flags flags = Scene.vimRoot.GetHierarchyFlags(id);
        mixingMode = Scene.vimRoot.GetChildMixing(id, flags);

        return flags;
    }


    public Color32 GetColor(SceneNode node)
    {
        if (Scene.vimRoot == null)
        {
            return NodeColor.ColorNone;
        }

        return Scene.vimRoot.GetHierarchyColor(node.Id);
    }

    /// <summary>
    /// Besides the base reset, it clears the height estimate and the quick-access state, so stale
    /// pinned rows are not shown for a different tree or filter.
    /// </summary>
    protected override void ResetView()
    {
        base.ResetView();

        ResetHeight();

        quickAccessNodes = null;
        quickAccessForNode = null;
    }

    private void ResetHeight()
    {
        heightCache = 0;
    }

    /// <summary>
    /// Only the height estimate is reset here. Expanded catalogs and views are left alone.
    /// </summary>
    protected override void ResetCaches()
    {
        ResetHeight();
    }

    /// <summary>
    /// Collapses every catalog but keeps the root expanded, so its children stay listed.
    /// </summary>
    private void ResetOpenedCatalogs()
    {
        openedCatalogsCache.Clear();
        if (RootModel != null)
        {
            openedCatalogsCache.Add(RootModel);
        }
    }


    /// <summary>
    /// Looked up on every access. It is null when no scene is loaded or RootId is InvalidRoot, and
    /// both tree walks then draw nothing.
    /// </summary>
    private SceneNode RootModel
    {
        get
        {
            if (Scene.vimRoot == null || RootId == NodeId.InvalidRoot)
            {
                return null;
            }

            return Scene.vimRoot.GetObjectTree(RootId.TreeType);
        }
    }

    /// <summary>
    /// Points RootId at the current tree type's root only if that tree exists. Changing RootId
    /// starts a full reset, and setting the same value does nothing.
    /// </summary>
    private void UpdateTreeId()
    {
        bool doesTreeExist = Scene.vimRoot != null && Scene.vimRoot.DoesObjectTreeExist(Scene.vimRoot.TreeType);
        RootId = doesTreeExist ? NodeId.CreateRoot(Scene.vimRoot.TreeType) : NodeId.InvalidRoot;
    }

    [NonSerialized]
    private NodeId _rootId = NodeId.InvalidRoot;

    /// <summary>
    /// A real change clears the selection, collapses the tree and clears the search before it
    /// resets the height, views and scroll. Only then is a refresh requested, so the new tree is
    /// laid out from a clean state.
    /// </summary>
    public NodeId RootId
    {
        get => _rootId;
        set
        {
            if (_rootId == value)
            {
                return;
            }

            _rootId = value;


            SelectedNodeId = NodeId.InvalidRoot;

            ResetOpenedCatalogs();
            searchInputElement.Clear();

            ResetCaches(); // set heightCache to 0 place only here
            ResetView();// clear all cached nodes, to prevent infinite movment of panel in 1 direction, because Place in visible area is caching in DictionaryCache
            ResetScroll();
            FireRefreshRequest();
        }
    }

    //---------------------------------------------------------------------
    [NonSerialized]
    private NodeId _highlightedNodeId = NodeId.InvalidRoot;

    /// <summary>
    /// Uses the same storage as HighlightedNodeId. Assigning a new value also highlights that node
    /// and frames its object in the scene through SelectNode, while keyboard navigation sets
    /// HighlightedNodeId alone.
    /// </summary>
    public NodeId SelectedNodeId
    {
        get => HighlightedNodeId;
        set
        {
            if (HighlightedNodeId == value)
            {
                return;
            }

            HighlightedNodeId = value;
            SelectNode(HighlightedNodeId);
        }
    }

    /// <summary>
    /// The highlighted row is drawn with the highlight flag in RepaintNode, so any change requests
    /// a refresh.
    /// </summary>
    public NodeId HighlightedNodeId
    {
        get => _highlightedNodeId;
        set
        {
            if (_highlightedNodeId == value)
            {
                return;
            }
            _highlightedNodeId = value;
            FireRefreshRequest();
        }
    }

    /// <summary>
    /// True only when the node's view was rendered in the current frame and its bottom edge
    /// (position plus elemHeight) is not above minY.
    /// </summary>
    private bool IsParentInVisibleScrollArea(INode node, float minY, float maxY)
    {
        if (node == null)
        {
            return false;
        }
        TreeNodeView view = GetView(node);
        if (view == null)
        {
            return false;
        }
        if (view.WasRenderedInFrame < Time.renderedFrameCount)
        {
            return false;
        }
        if (-view.rect.position.y + elemHeight < minY)
        {
            return false;
        }
        return true;
    }

    public override bool IsNodeSelected(INode node)
    {
        SceneNode sceneNode = node as SceneNode;
        if (sceneNode != null)
        {
            return sceneNode.Id.Equals(SelectedNodeId);
        }
        return false;
    }

    /// <summary>
    /// Any non-empty search text switches layout and keyboard navigation to the flat result list.
    /// </summary>
    private bool IsSearchActive => !searchInputElement.IsNullOrEmpty;

    //---------------------------------------------------------------------

    public float LeftBorderX
    {
        get
        {
            // Note: rarely activeInHirerachy might be false for some frame such as between OnAppear and Update
            // because of issue with nested scroll views and expantion animation for the SceneObjectTreePanel
            // Maintain this check as an alternative to isActiveInHirerachy, but be careful if doing any tweaks here.
            if (IsVisible)
            {
                return holder.sizeDelta.x + filterController.LeftBorderX;
            }
            return 0.0f;
        }
    }

    //---------------------------------------------------------------------
    [UnityEngine.Header("Toolbar")]
    [UnityEngine.SerializeField] Button resetColorElement;

    /// <summary>
    /// The multi-state buttons use state 0 (off), 1 (on) and 2 (children mixed), as set in
    /// RefreshToolbar.
    /// </summary>
    [Space][UnityEngine.SerializeField] ButtonMultiState5 changeVisibilityElement;
    [UnityEngine.SerializeField] ButtonMultiState5 changeTransparencyElement;

    [Space][UnityEngine.SerializeField] Toggle5 filterPanelElement;
    [UnityEngine.SerializeField] ButtonToggle5 isFilteredElement;

    /// <summary>
    /// The filter indicator lights up for any discipline filter except Undefined and
    /// AnyNoTrivialAll. The group buttons follow the flags of the current tree type's root.
    /// </summary>
    private void RefreshToolbar()
    {
        filterPanelElement.SetState(filterController.IsVisible);
        bool isFiltered = (Scene.vimRoot != null &&
                           Scene.vimRoot.DisciplineFilter != SViewPoint.ViewDiscipline.Undefined &&
                           Scene.vimRoot.DisciplineFilter != SViewPoint.ViewDiscipline.AnyNoTrivialAll);
        isFilteredElement.SetState(isFiltered);
        // only TreeNode toolbar elements

        if (Scene.vimRoot != null && RootId != NodeId.InvalidRoot)
        {
            NodeId rootId = Scene.vimRoot.TreeType == TreeTypeEnum.ByCategory
                ? NodeId.CreateRoot(TreeTypeEnum.ByCategory)
                : (Scene.vimRoot.TreeType == TreeTypeEnum.ByLevel
                    ? NodeId.CreateRoot(TreeTypeEnum.ByLevel)
                    : (Scene.vimRoot.TreeType == TreeTypeEnum.ByScene
                        ? NodeId.CreateRoot(TreeTypeEnum.ByScene)
                        : NodeId.InvalidRoot));

            // The flags are read on the root that matches TreeType. Any other tree type gives
            // InvalidRoot.
            VisGroup.Flags flags = Scene.vimRoot.GetFlags(rootId, -1, -1);
            MixingModeEnum mixingMode = Scene.vimRoot.GetChildMixing(rootId, flags);

            bool isHalfVisible = flags == VisGroup.Flags.GroupVisibleMixed || flags == VisGroup.Flags.GroupVisible;
            // The visibility button shows 2 when the children mix visibility, 1 when the root is
            // visible (fully or mixed), and 0 otherwise.
            changeVisibilityElement.State = mixingMode.Has(MixingModeEnum.Visibility) ? 2 : (isHalfVisible ? 1 : 0);
            changeVisibilityElement.Interactable = true;
            bool isHalfTransparent = flags == VisGroup.Flags.GroupVisible;
            changeTransparencyElement.State = mixingMode.Has(MixingModeEnum.Transparency) ? 2 : (isHalfTransparent ? 1 : 0);

            // Transparency can still be changed while the root is hidden, but only if some
            // children are visible (visibility is mixed).
            changeTransparencyElement.Interactable = flags != VisGroup.Flags.GroupHidden || (mixingMode.Has(MixingModeEnum.Visibility));

            NodeColor nodeColors = Scene.vimRoot.TreeType == TreeTypeEnum.ByCategory
                ? Scene.vimRoot.CategoryColors
                : (Scene.vimRoot.TreeType == TreeTypeEnum.ByLevel
                    ? Scene.vimRoot.LevelColors
                    : (Scene.vimRoot.TreeType == TreeTypeEnum.ByScene
                        ? Scene.vimRoot.SceneColors
                        : null));

            // Reset colour is enabled only when the current tree type's colour table has at least
            // one child entry.
            bool isEnabled = nodeColors != null && nodeColors.Children != null && nodeColors.Children.Count > 0;

            resetColorElement.interactable = isEnabled;
        }
        else
        {
            resetColorElement.interactable = false;
            changeVisibilityElement.Interactable = false;
            changeTransparencyElement.Interactable = false;
        }

    }

    /// <summary>
    /// The spinner runs only while a non-empty search is being processed. "No matches" depends on
    /// RefreshNodes having set heightCache to the height of the result rows, which is 0 when none
    /// were laid out.
    /// </summary>
    private void RefreshSearchPanel()
    {
        if (IsSearchActive && HierarchyLoader.Instance.SearchInProgress)
        {
            progressIndicatorAnimation.Play();
        }
        else
        {
            progressIndicatorAnimation.Stop();
        }

        noMatchesFoundElement.gameObject.SetActive(IsSearchActive && Mathf.Approximately(heightCache, 0.0f));
    }

    /// <summary>
    /// Scrolls just far enough to bring nodeView into [TopOffset, TopOffset+ViewHeight]. The amount
    /// comes from CollectionController.IsViewInRenderedArea, and nothing moves when the row is
    /// already inside.
    /// </summary>
    protected override void PlaceViewInVisibleArea(NodeView nodeView, bool isForwardScrolling)
    {
        if (nodeView == null)
        {
            return;
        }

        float sensitivity = 0.0f;

        float minY = TopOffset + sensitivity;
        float maxY = TopOffset + ViewHeight - sensitivity;

        RectTransform rt = nodeView.rect;
        // WARNING: Object can be disabled and active in hierarchy is false,  but rect is still visible because of alpha = 0 (see TreeNodeView -> IncomingAnimation)
        float scroll = 0.0f;

        if (CollectionController.IsViewInRenderedArea(rt, minY, maxY, out scroll))
        {
            return;
        }

        // A row anchored at y=0 is the top row. When moving up to it, the scroll is forced to -48,
        // one default row height.
        if (Mathf.Approximately(rt.anchoredPosition.y, 0.0f) && isForwardScrolling == false)
        {
            scroll = -48.0f;
        }

        TopOffset += scroll;
    }

    //---------------------------------------------------------------------
    [UnityEngine.Header("Search")][UnityEngine.SerializeField] SimpleFilterViewImpl5 searchInputElement;
    [UnityEngine.SerializeField] RawImageAnimation progressIndicatorAnimation;
    [UnityEngine.SerializeField] ZText noMatchesFoundElement;


    //---------------------------------------------------------------------
    [UnityEngine.Header("Filter")]
    [UnityEngine.SerializeField] ObjectFilterPanelController filterController;


    //---------------------------------------------------------------------
    [UnityEngine.Header("Expanded node")]
    [UnityEngine.SerializeField] RectTransform quickAccessNodesHolder;

    /// <summary>
    /// The last total content height. It is zeroed when the tree, the filter, expanded catalogs or
    /// the search change, so the next layout measures it again.
    /// </summary>
    private float heightCache;

    /// <summary>
    /// Indents in pixels, applied per tree level in RefreshNode and per quick-access row.
    /// </summary>
    private const int rootOffset = 0;
    private const int smallGroupOffset = 0;
    private const int bigGroupOffset = 24;

    private const int objectOffset = 42;

    protected override void Start()
    {
        base.Start();

        // Each scene load first resets RootId, which clears all tree state. Only then does it
        // subscribe to the new scene's events.
        SceneLoader.Instance.SceneLoaded += () =>
        {
            RootId = NodeId.InvalidRoot;

            if (Scene.vimRoot != null)
            {
                Scene.vimRoot.OnVisiblityWasChanged += FireRefreshRequest;
                Scene.vimRoot.OnColorWasChanged += FireRefreshRequest;
                Scene.vimRoot.OnSceneVisibilityWasChanged += FireRefreshRequest;
                // A filter change alters which rows exist, so views and the quick-access panel are
                // reset, not only repainted.
                Scene.vimRoot.OnDisciplineFilterWasChanged += ResetHeightAndRefresh;
                Scene.vimRoot.OnTreeTypeWasChanged += UpdateTreeId;
            }
        };

        filterController.VisibilityWasChanged += FireRefreshRequest;
        // The filter indicator button shows or hides the filter panel.
        isFilteredElement.clickCallback += () => filterController.IsVisible = !filterController.IsVisible;
        resetColorElement.onClick.AddListener(ResetColorHandler);
        changeVisibilityElement.OnWasClicked += ChangeVisibilityHandler;
        changeTransparencyElement.OnWasClicked += ChangeTransparencyHandler;

        searchInputElement.OnFilterValueChanged += FireRefreshSearch;
    }

    /// <summary>
    /// Nothing runs while the panel is hidden, including the search debounce timer and search
    /// polling, which wait until it is shown again.
    /// </summary>
    protected override void LateUpdate()
    {
        if (!IsVisible)
        {
            return;
        }

        base.LateUpdate();
        CheckSearchRefresh();
        ProcessSearch();
    }

    /// <summary>
    /// The tree type may have changed while the panel was hidden, so the root is matched to it on
    /// each appearance.
    /// </summary>
    public override void OnViewDidAppear()
    {
        base.OnViewDidAppear();

        UpdateTreeId();
    }

    /// <summary>
    /// ResetView also zeroes heightCache, so the next layout measures the filtered tree again.
    /// </summary>
    private void ResetHeightAndRefresh()
    {
        ResetView(); // model- and state- independent fields
        FireRefreshRequest();
    }

    /// <summary>
    /// An object that is still highlighted leaves the scene in forced transparency, so that mode is
    /// reverted. The highlight field is cleared directly, which requests no refresh.
    /// </summary>
    public override void Reset()
    {

        base.Reset();

        if (HighlightedNodeId.NodeType == NodeTypeEnum.Object)
        {
            ChangeSceneTransparency(false);
        }

        _highlightedNodeId = NodeId.InvalidRoot;
        searchInputElement.Clear();
    }

    /// <summary>
    /// Handlers are attached by view type: all rows get click and double click, scene rows get
    /// visibility and transparency, leaf rows get details, and catalog rows get colour and expand.
    /// </summary>
    protected override void InitializeHandlers(TreeNodeView view)
    {
        view.OnWasClicked += NodeWasClickedHandler;
        view.OnWasDoubleClicked += NodeWasDoubleClickedHandler;
        SceneNodeView sceneView = view as SceneNodeView;
        if (sceneView == null)
        {
            return;
        }

        sceneView.OnChangeVisibilityWasClicked += ChangeVisibilityHandler;
        sceneView.OnChangeTransparancyWasClicked += ChangeTransparencyHandler;

        LeafSceneNodeView leafView = view as LeafSceneNodeView;
        if (leafView != null)
        {
            // The leaf row repaints itself right away, so its details button reflects the new
            // tooltip state.
            leafView.OnShowDetailsWasClicked += (node) =>
            {
                ToggleDetailsHandler(node);
                leafView.Refresh(node);
            };
        }

        CatalogSceneNodeView catalogView = view as CatalogSceneNodeView;
        if (catalogView != null)
        {
            catalogView.OnChooseColorWasClicked += ChangeColorHandler;
            catalogView.OnExpandElementWasClicked += NodeWillBeExpandedHandler;
        }
    }

    protected override System.Collections.Generic.ICollection<INode> GetNodes(INode node1, INode node2)
    {
        Debug.LogErrorFormat("Not implemented yet:\n{0}", StackTraceUtility.ExtractStackTrace());
        return null;
    }

    /// <summary>
    /// On an object row it opens the details tooltip. On a group row it expands the catalog.
    /// </summary>
    protected override void RightKeyPressedHandler()
    {
        if (HighlightedNodeId == NodeId.InvalidRoot)
        {
            return;
        }

        SceneNode node = HierarchyLoader.Instance.GetSceneNode(HighlightedNodeId);

        if (node.Id.NodeType == NodeTypeEnum.Object)
        {
            ShowDetailsHandler(node, true);
        }
        else
        {
            OpenCatalog(node, true);
        }
    }

    /// <summary>
    /// On an object row it closes the details tooltip. On a group row it collapses the catalog.
    /// </summary>
    protected override void LeftKeyPressedHandler()
    {
        if (HighlightedNodeId == NodeId.InvalidRoot)
        {
            return;
        }

        SceneNode node = HierarchyLoader.Instance.GetSceneNode(HighlightedNodeId);

        if (node.Id.NodeType == NodeTypeEnum.Object)
        {
            ShowDetailsHandler(node, false);
        }
        else
        {
            OpenCatalog(node, false);
        }
    }

    protected override void CenterKeyPressedHandler()
    {
    }


    /// <summary>
    /// The first press selects the highlighted node and frames it. Pressing again on the same node
    /// re-applies forced transparency when it has a collider and closes the tooltip. In both cases
    /// an object becomes the backlit object.
    /// </summary>
    protected override void ActivateKeyPressHandler()
    {
        if (HighlightedNodeId == NodeId.InvalidRoot)
        {
            return;

        }

        SceneNode node = HierarchyLoader.Instance.GetSceneNode(HighlightedNodeId);

        if (SelectedNodeId != node.Id)
        {
            SelectedNodeId = node.Id;
        }
        else
        {
            SceneBuilder2.ObjectColliderMem collider = Scene.vimRoot.GetCollider(node.Id);
            ChangeSceneTransparency(collider != null);
            ToolTip.Instance.IsActive = false;
        }
        if (node.Id.NodeType == NodeTypeEnum.Object)
        {
            if (node.Id.ObjectId != ToolTip.Instance.BacklightObjectIndex)
            {
                ToolTip.Instance.BacklightObjectIndex = node.Id.ObjectId;
            }
        }

        FireRefreshRequest();
    }

    protected override void UpKeyPressedHandler()
    {
        UpDownKeyPressedHandler(false);
    }

    protected override void DownKeyPressedHandler()
    {
        UpDownKeyPressedHandler(true);
    }

    /// <summary>
    /// Moves the highlight one row up or down, through the search list during search or the visible
    /// tree order otherwise. The tooltip is closed, and the scroll follows only when the target row
    /// already has a view.
    /// </summary>
    private void UpDownKeyPressedHandler(bool isDown)
    {
        SceneNode node = HierarchyLoader.Instance.GetSceneNode(HighlightedNodeId);

        // Note: even before refresh visible node can have parent which does not have any child
        SceneNode nextNode = IsSearchActive ? GetSiblingInSearch(node, isDown) : GetSiblingInTree(node, isDown);

        if (nextNode == null)
        {
            return;
        }

        ToolTip.Instance.IsActive = false;

        TreeNodeView view = GetView(nextNode);
        if (view != null)
        {
            PlaceViewInVisibleArea(view, isDown);
        }

        HighlightedNodeId = nextNode.Id;
    }

    /// <summary>
    /// Returns the nearest unfiltered, non-null search result before or after node, or null at
    /// either end. The whole scan holds the SearchResult lock. Example: results [5, 9, 12] at 9
    /// going forward give 12, or null if 12 is filtered.
    /// </summary>
    private SceneNode GetSiblingInSearch(SceneNode node, bool isFoward)
    {
        if (node == null)
        {
            return null;
        }

        lock (HierarchyLoader.Instance.SearchResult)
        {
            // The current node is found by matching its Id.Index against the stored model ids.
            int nodeIndex = HierarchyLoader.Instance.SearchResult.FindIndex(indx => indx == node.Id.Index);
            if (nodeIndex < 0)
            {
                return null;
            }

            if (nodeIndex > HierarchyLoader.Instance.SearchResult.Count - 1)
            {
                return null;
            }

            if (isFoward && (nodeIndex == HierarchyLoader.Instance.SearchResult.Count - 1))
            {
                return null;
            }

            if (!isFoward && nodeIndex == 0)
            {
                return null;
            }

            do
            {
                if (isFoward)
                {
                    ++nodeIndex;
                }
                else
                {
                    --nodeIndex;
                }

                int modelId = HierarchyLoader.Instance.SearchResult[nodeIndex];
                node = HierarchyLoader.Instance.GetSearchResult(modelId);

                if (node != null && !IsNodeFiltered(node.Id))
                {
                    return node;
                }

                if (!isFoward && (nodeIndex == 0))
                {
                    return null;
                }
            } while (!isFoward || (nodeIndex != HierarchyLoader.Instance.SearchResult.Count - 1));

            return null;
        }
    }

    /// <summary>
    /// Returns the row above or below node in the expanded, filtered tree, or null when there is
    /// none.
    /// </summary>
    private SceneNode GetSiblingInTree(SceneNode node, bool isFoward)
    {
        if (node == null)
        {
            return null;
        }

        if (isFoward)
        {
            // Forward step, part 1: an expanded node's first unfiltered child comes next.
            bool isOpnedCatalog = IsNodeOpened(node);
            if (isOpnedCatalog && node.ChildrenCount > 0)
            {
                for (int i = 0; i < node.ChildrenCount; ++i)
                {
                    SceneNode childNode = node.GetChild(i) as SceneNode;
                    if (!IsNodeFiltered(childNode.Id))
                    {
                        return childNode;
                    }
                }
            }

            SceneNode parentNode = node.Parent as SceneNode;
            while (true)
            {
                if (parentNode == null)
                {
                    return null;
                }

                int nodeIndex = parentNode.IndexOf(node);
                if (nodeIndex < 0) // noit found ?
                {
                    return null;
                }

                // Part 2: if node is its parent's last child, the walk climbs one level and looks
                // for the parent's next sibling.
                if (nodeIndex == parentNode.ChildrenCount - 1)
                {
                    node = parentNode;
                    parentNode = node.Parent as SceneNode;
                    continue;
                }

                // Part 3: the next unfiltered sibling is returned. If all later siblings are
                // filtered, the walk climbs the same way.
                do
                {
                    ++nodeIndex;
                    node = parentNode.GetChild(nodeIndex) as SceneNode;
                    if (!IsNodeFiltered(node.Id))
                    {
                        return node;
                    }
                } while (nodeIndex != parentNode.ChildrenCount - 1);

                node = parentNode;
                parentNode = node.Parent as SceneNode;
            }
        }

        SceneNode nextParent = node.Parent as SceneNode;
        if (nextParent == null)
        {
            return null;
        }

        int index = nextParent.IndexOf(node);
        if (index < 0) // noit found ?
        {
            return null;
        }

        // Going back from a first child lands on its parent row.
        if (index == 0)
        {
            return nextParent;
        }

        while (true)
        {
            --index;
            node = nextParent.GetChild(index) as SceneNode;
            if (!IsNodeFiltered(node.Id))
            {
                bool isOpnedCatalog = IsNodeOpened(node);
                // Backward step: the previous unfiltered sibling is returned if it is collapsed or
                // childless. Otherwise the walk descends into it, because its last visible
                // descendant is the row just above.
                if (!isOpnedCatalog || node.ChildrenCount == 0)
                {
                    return node;
                }

                nextParent = node;
                // Setting index to ChildrenCount makes the next decrement start at the last child
                // of the new parent.
                index = node.ChildrenCount;
            }
            else if (index == 0)
            {
                // Every earlier sibling at this level is filtered, so the parent row is the one
                // above.
                break;
            }
        }
        // we found path down and choose node as parent of last child in path
        return nextParent;
    }

    /// <summary>
    /// Makes node visible by collapsing everything else, clearing the search and expanding every
    /// ancestor. Its unfolded-tree index is stored so it can be centred, and the node is
    /// highlighted.
    /// </summary>
    public void ExpandNode(SceneNode node)
    {
        ResetCaches();

        ResetOpenedCatalogs();
        searchInputElement.Clear();

        if (Scene.vimRoot == null)
        {
            return;
        }

        SceneNode parentNode = node.Parent as SceneNode;
        while (parentNode != null)
        {
            openedCatalogsCache.Add(parentNode);
            parentNode = parentNode.Parent as SceneNode;
        }

        // This must come after the ancestors are expanded and the search is cleared, because the
        // index assumes exactly that layout.
        _indexOfEelementThatWillBePlacedInCenterNextRefresh = GetNodeIndexInUnfoldedTree(node);

        HighlightedNodeId = node.Id;
    }

    private void SelectNode(NodeId id)
    {
        // GetCollider gives null for ids that have no renderable object, for example groups.
        SceneBuilder2.ObjectColliderMem collider = Scene.vimRoot.GetCollider(id);
        SelectCollider(collider);
    }

    /// <summary>
    /// With a collider, the camera moves to the object's bounding sphere and the rest of the scene
    /// is made transparent. Without one, forced transparency is undone. The tooltip is closed
    /// either way, and the backlight is set to the collider or cleared.
    /// </summary>
    private void SelectCollider(SceneBuilder2.ObjectColliderMem collider)
    {
        if (collider != null)
        {
            collider.ComputePosAndRadius(out Vector3 pos, out float radius);
            aux.Teleporter.Teleport(pos, radius, 0f);
        }

        ChangeSceneTransparency(collider != null);
        ToolTip.Instance.IsActive = false;
        ToolTip.Instance.BacklightObject(collider, false);
    }

    /// <summary>
    /// Expands or collapses to the requested state and returns early when nothing would change, so
    /// the height cache and layout are kept.
    /// </summary>
    private void OpenCatalog(SceneNode sceneNode, bool needToOpen)
    {
        if (needToOpen)
        {
            if (IsNodeOpened(sceneNode))
            {
                return;
            }

            openedCatalogsCache.Add(sceneNode);
        }
        else
        {
            if (!IsNodeOpened(sceneNode))
            {
                return;

            }

            openedCatalogsCache.Remove(sceneNode);
        }

        ResetHeight();
        FireRefreshRequest();
    }

    private void ToggleCatalog(SceneNode sceneNode)
    {
        ResetHeight();
        if (IsNodeOpened(sceneNode))
        {
            openedCatalogsCache.Remove(sceneNode);
        }
        else
        {
            openedCatalogsCache.Add(sceneNode);
        }
        FireRefreshRequest();
    }

    /// <summary>
    /// When turned off, it reverts only the forced-transparency mode and leaves any other scene
    /// visibility mode as it is.
    /// </summary>
    private void ChangeSceneTransparency(bool isSceneTransparent)
    {
        if (Scene.vimRoot == null)
        {
            return;
        }

        if (isSceneTransparent)
        {
            Scene.vimRoot.SceneVisibility = SceneVisibilityEnum.ForciblyMakeTransparentVisibleObjects;
        }
        else
        {
            if (Scene.vimRoot.SceneVisibility == SceneVisibilityEnum.ForciblyMakeTransparentVisibleObjects)
            {
                Scene.vimRoot.SceneVisibility = SceneVisibilityEnum.Normal;
            }
        }
    }

    // NOTE: currently identical to Activate - "x" button of mouse
    private void NodeWasClickedHandler(INode node, PointerEventData.InputButton buttonId)
    {
        SceneNode sceneNode = node as SceneNode;
        if (sceneNode == null)
        {
            return;
        }

        // The first click selects. A click on the selected node reapplies transparency and closes
        // the tooltip.
        if (SelectedNodeId != sceneNode.Id)
        {
            SelectedNodeId = sceneNode.Id;
        }
        else
        {

            SceneBuilder2.ObjectColliderMem collider = Scene.vimRoot.GetCollider(sceneNode.Id);
            ChangeSceneTransparency(collider != null);
            ToolTip.Instance.IsActive = false;
        }

        if (sceneNode.Id.NodeType == NodeTypeEnum.Object)
        {
            if (sceneNode.Id.ObjectId != ToolTip.Instance.BacklightObjectIndex)
            {
                ToolTip.Instance.BacklightObjectIndex = sceneNode.Id.ObjectId;
            }
        }
        // A click on a pinned quick-access row scrolls the tree back to that node. The stored
        // index is one row above it, clamped at 0. Example: tree index 7 stores 6.
        if (IsNodeInQuickAccessPanel(sceneNode))
        {
            _indexOfEelementThatWillBePlacedInTopNextRefresh = GetNodeIndexInTree(sceneNode);
            if (_indexOfEelementThatWillBePlacedInTopNextRefresh > 0)
            {
                --_indexOfEelementThatWillBePlacedInTopNextRefresh;
            }

            FireRefreshRequest();
        }

    }

    /// <summary>
    /// Double click does nothing while searching. Otherwise it acts as the expand button.
    /// </summary>
    private void NodeWasDoubleClickedHandler(INode node)
    {
        if (IsSearchActive)
        {
            return;
        }

        NodeWillBeExpandedHandler(node);
    }

    private void NodeWillBeExpandedHandler(INode node)
    {
        SceneNode sceneNode = node as SceneNode;
        if (sceneNode == null)
        {
            return;
        }

        // Expanding a pinned quick-access row is treated as a click, which scrolls to it, and the
        // catalog is not toggled.
        if (IsNodeInQuickAccessPanel(sceneNode))
        {
            NodeWasClickedHandler(node, PointerEventData.InputButton.Left);
            return;
        }

        // Expanding from a search result highlights the node and leaves search mode.
        if (IsSearchActive)
        {
            HighlightedNodeId = sceneNode.Id;
            searchInputElement.Clear();
        }

        NodeId id = sceneNode.Id;
        NodeTypeEnum enumType = id.NodeType;
        // Only categories and families toggle. Other node types do nothing here.
        switch (enumType)
        {
            case NodeTypeEnum.Category:
            case NodeTypeEnum.Family:
                ToggleCatalog(sceneNode);
                break;
        }
    }

    /// <summary>
    /// Hides the node when it is visible (fully or mixed) and is either a category or has no
    /// children with mixed visibility. In every other case all is made visible, so a non-category
    /// group with mixed children is fully shown first.
    /// </summary>
    private void ChangeVisibilityHandler(NodeId id)
    {
        VisGroup.Flags flags = Scene.vimRoot.GetHierarchyFlags(id);

        MixingModeEnum mixingMode = Scene.vimRoot.GetChildMixing(id, flags);

        VisGroup.Flags newFlags = ((flags == VisGroup.Flags.GroupVisibleMixed || flags == VisGroup.Flags.GroupVisible) &&
                                   (id.NodeType == NodeTypeEnum.Category || !mixingMode.Has(MixingModeEnum.Visibility)))
            ? VisGroup.Flags.None
            : VisGroup.Flags.AllVisible;

        Scene.vimRoot.ChangeState(id, newFlags);
        // Hiding the backlit object also removes its backlight.
        if (id.NodeType == NodeTypeEnum.Object && id.ObjectId == ToolTip.Instance.BacklightObjectIndex && newFlags == VisGroup.Flags.None)
        {
            // NOTE visibleMix for object contains only one bit
            ToolTip.Instance.BacklightObject(null, false);
        }
    }

    private void ChangeVisibilityHandler(INode node)
    {
        SceneNode sceneNode = node as SceneNode;
        if (sceneNode == null)
        {
            return;
        }

        if (Scene.vimRoot == null)
        {
            return;
        }

        ChangeVisibilityHandler(sceneNode.Id);
    }

    /// <summary>
    /// Makes the node all transparent when it is hidden or mixed-visible and its children do not
    /// mix transparency. Otherwise the root goes all opaque and any other node all visible.
    /// </summary>
    private void ChangeTransparencyHandler(NodeId id)
    {
        VisGroup.Flags flags = Scene.vimRoot.GetHierarchyFlags(id);

        MixingModeEnum mixingMode = Scene.vimRoot.GetChildMixing(id, flags);

        VisGroup.Flags newFlags = ((flags == VisGroup.Flags.GroupVisibleMixed || flags == VisGroup.Flags.GroupHidden) &&
                                   !mixingMode.Has(MixingModeEnum.Transparency))
            ? VisGroup.Flags.AllTransparent
            : (id.NodeType == NodeTypeEnum.Root 
                    ? VisGroup.Flags.AllOpaque
                    : VisGroup.Flags.AllVisible);
        Scene.vimRoot.ChangeState(id, newFlags);
    }

    private void ChangeTransparencyHandler(INode node)
    {
        SceneNode sceneNode = node as SceneNode;
        if (sceneNode == null)
        {
            return;
        }

        if (Scene.vimRoot == null)
        {
            return;
        }

        ChangeTransparencyHandler(sceneNode.Id);
    }

    /// <summary>
    /// Opens the details tooltip for the node's collider next to the tree panel, or closes it.
    /// Opening for the collider already shown does nothing, and a refresh is not requested then.
    /// </summary>
    private void ShowDetailsHandler(INode node, bool needToShow)
    {
        SceneNode sceneNode = node as SceneNode;
        if (sceneNode == null)
        {
            return;
        }

        if (Scene.vimRoot == null)
        {
            return;
        }

        SceneBuilder2.ObjectColliderMem collider = Scene.vimRoot.GetCollider(sceneNode.Id);

        if (needToShow)
        {
            if (ToolTip.Instance.IsActive && ToolTip.Instance.SceneObject == collider)
            {
                return;
            }

            int xPos = (int)SceneObjectTreePanel.Instance.LeftBorderX;
            ToolTip.Instance.SetSceneObject(collider, xPos, false);
            ToolTip.Instance.IsActive = (collider != null); // Object is clickable but not renderable
            ToolTip.Instance.visibilitySettings.IsVisible = (collider != null);
        }
        else
        {
            ToolTip.Instance.IsActive = false;
        }

        FireRefreshRequest();
    }

    /// <summary>
    /// Highlights the node and makes the scene transparent when it has a collider. It then closes
    /// the tooltip if it already shows this collider, and otherwise opens it.
    /// </summary>
    private void ToggleDetailsHandler(INode node)
    {
        SceneNode sceneNode = node as SceneNode;
        if (sceneNode == null)
        {
            return;
        }

        if (Scene.vimRoot == null)
        {
            return;
        }

        HighlightedNodeId = sceneNode.Id;

        SceneBuilder2.ObjectColliderMem collider = Scene.vimRoot.GetCollider(sceneNode.Id);
        ChangeSceneTransparency(collider != null);

        if (ToolTip.Instance.IsActive && (ToolTip.Instance.SceneObject == collider))
        {
            ToolTip.Instance.IsActive = false;
        }
        else
        {
            int xPos = (int)SceneObjectTreePanel.Instance.LeftBorderX;
            ToolTip.Instance.SetSceneObject(collider, xPos, false);
            ToolTip.Instance.IsActive = true;
            ToolTip.Instance.visibilitySettings.IsVisible = true;
        }

        FireRefreshRequest();
    }

    private void ChangeColorHandler(INode node)
    {
        SceneNode sceneNode = node as SceneNode;
        if (sceneNode == null)
        {
            return;
        }

        NodeId id = sceneNode.Id;
        NodeTypeEnum enumType = id.NodeType;

        // The root row's colour button resets all colours instead of opening the picker.
        if (enumType == NodeTypeEnum.Root)
        {
            ResetColorHandler();
            return;
        }

        // The picker calls this later, so the scene is checked again before the colour is applied.
        Action<Color32> action = pickedColor =>
        {
            if (Scene.vimRoot == null)
            {
                return;
            }

            Scene.vimRoot.ChangeColor(sceneNode.Id, pickedColor);
            FocusCollection();
        };

        ToolTip.Instance.IsActive = false;
        Color32 color = GetColor(sceneNode);
        ColorPickerScreen.Instance.Show(color, action);
    }

    private void ResetColorHandler()
    {
        if (Scene.vimRoot == null)
        {
            return;
        }

        FocusCollection();
        Scene.vimRoot.ResetColors();
    }

    /// <summary>
    /// The toolbar button acts on the root of the current tree type. It receives InvalidRoot when
    /// the tree type matches none of the three shown.
    /// </summary>
    private void ChangeVisibilityHandler()
    {
        if (Scene.vimRoot == null)
        {
            return;
        }
        FocusCollection();
        NodeId rootId = Scene.vimRoot.TreeType == TreeTypeEnum.ByCategory
            ? NodeId.CreateRoot(TreeTypeEnum.ByCategory)
            : (Scene.vimRoot.TreeType == TreeTypeEnum.ByLevel
                ? NodeId.CreateRoot(TreeTypeEnum.ByLevel)
                : (Scene.vimRoot.TreeType == TreeTypeEnum.ByScene
                    ? NodeId.CreateRoot(TreeTypeEnum.ByScene)
                    : NodeId.InvalidRoot));

        ChangeVisibilityHandler(rootId);
    }

    /// <summary>
    /// Same root lookup as the toolbar visibility button, applied to transparency.
    /// </summary>
    private void ChangeTransparencyHandler()
    {
        if (Scene.vimRoot == null)
        {
            return;
        }
        FocusCollection();
        NodeId rootId = Scene.vimRoot.TreeType == TreeTypeEnum.ByCategory
            ? NodeId.CreateRoot(TreeTypeEnum.ByCategory)
            : (Scene.vimRoot.TreeType == TreeTypeEnum.ByLevel
                ? NodeId.CreateRoot(TreeTypeEnum.ByLevel)
                : (Scene.vimRoot.TreeType == TreeTypeEnum.ByScene
                    ? NodeId.CreateRoot(TreeTypeEnum.ByScene)
                    : NodeId.InvalidRoot));

        ChangeTransparencyHandler(rootId);
    }

    /// <summary>
    /// Hides the whole scene through the root visibility flags.
    /// </summary>
    private void MakeAllInvisibleHandler()
    {
        if (Scene.vimRoot == null)
        {
            return;
        }

        FocusCollection();
        Scene.vimRoot.SetRootVisibility(VisGroup.Flags.None);
    }

    /// <summary>
    /// Makes the whole scene visible and opaque through the root visibility flags.
    /// </summary>
    private void MakeAllOpaqueHandler()
    {
        if (Scene.vimRoot == null)
        {
            return;
        }

        FocusCollection();
        Scene.vimRoot.SetRootVisibility(VisGroup.Flags.AllOpaque);
    }

    /// <summary>
    /// Root, object, category, level and scene flags can be changed. Family, room and any other
    /// type cannot.
    /// </summary>
    public static bool CanChangeNodeFlags(NodeId id)
    {
        NodeTypeEnum type = id.NodeType;
        switch (type)
        {
            case NodeTypeEnum.Root:
            case NodeTypeEnum.Object:
            case NodeTypeEnum.Category:
            case NodeTypeEnum.Level:
            case NodeTypeEnum.Scene:
                return true;
            case NodeTypeEnum.Family:
            case NodeTypeEnum.Room:
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Rows for families and for InvalidRoot are never interactive. Object rows need hiding
    /// support, a visible scene and level group, and category flags that are neither None nor the
    /// -1 sentinel. Every other type is interactive.
    /// </summary>
    public static bool IsActionAreaInteractable(NodeId id)
    {

        if (id == NodeId.InvalidRoot)
        {
            return false;
        }
        switch (id.NodeType)
        {
            case NodeTypeEnum.Object:
                if (Scene.vimRoot.IsObjectHidingSupported == false)
                {
                    return false;
                }
                if (IsNodeFilteredByTreeGroup(id))
                {
                    return false;
                }

                NodeId categoryId = NodeId.CreateGroup(-1, -1, id.CategoryId, -1, -1);
                VisGroup.Flags flags = Scene.vimRoot.GetHierarchyFlags(categoryId);
                return (flags != VisGroup.Flags.None) && (((int)flags) != -1);

            case NodeTypeEnum.Family:
                return false;

            default:
                return true;
        }
    }

    /// <summary>
    /// Categories, levels and scenes have no transparency control. Other nodes follow
    /// IsActionAreaInteractable.
    /// </summary>
    public bool IsTransparencyElementActive(NodeId id)
    {
        if (!IsActionAreaInteractable(id))
        {
            return false;
        }

        switch (id.NodeType)
        {
            case NodeTypeEnum.Category:
            case NodeTypeEnum.Level:
            case NodeTypeEnum.Scene:
                return false;
            default:
                return true;
        }
    }

    /// <summary>
    /// True only while the tooltip is open on exactly this id.
    /// </summary>
    public bool IsDetailsPanelOpened(NodeId id)
    {
        if (!ToolTip.Instance.IsActive)
        {
            return false;
        }
        if (id == NodeId.InvalidRoot)
        {
            return false;
        }

        return ToolTip.Instance.visibilitySettings.Id == id;
    }

    //---------------------------------------------------------------------
    private bool IsSearchRefreshActive
    {
        get => _isSearchRefreshActive;
        set
        {
            if (_isSearchRefreshActive == value)
            {
                return;
            }
            _isSearchRefreshActive = value;
            searchResfreshTimer = searchResfreshInterval;
        }
    }

    private bool _isSearchRefreshActive;

    private float searchResfreshTimer;
    private const float searchResfreshInterval = 0.4f;
    /// <summary>
    /// Non-empty text is debounced, and cleared text refreshes at once. Example: keys at 0, 0.1 and
    /// 0.3 s start one search at about 0.4 s, using the text present at that moment.
    /// </summary>
    private void FireRefreshSearch()
    {

        if (!searchInputElement.IsNullOrEmpty)
        {
            IsSearchRefreshActive = true;
            return;
        }

        RefreshSearch();
    }

    /// <summary>
    /// Counts down with frame time. It runs from LateUpdate, so only while the panel is visible.
    /// </summary>
    private void CheckSearchRefresh()
    {
        if (!IsSearchRefreshActive)
        {
            return;
        }

        searchResfreshTimer -= Time.deltaTime;
        if (searchResfreshTimer < 0.0f)
        {
            RefreshSearch();
        }
    }

    /// <summary>
    /// Turns the debounce off first, so the search starts only once per countdown.
    /// </summary>
    private void RefreshSearch()
    {
        IsSearchRefreshActive = false;

        // clear caches only if we start new search
        if (!HierarchyLoader.Instance.SearchInProgress)
        {
            ResetCaches();
        }

        // When the search has been cleared, the tree reopens around the row that was highlighted
        // during the search.
        if (searchInputElement.IsNullOrEmpty && HighlightedNodeId != NodeId.InvalidRoot)
        {
            SceneNode node = HierarchyLoader.Instance.GetSceneNode(HighlightedNodeId);
            ExpandNode(node);
        }

        // The text is handed to HierarchyLoader, and ProcessSearch then polls its progress.
        HierarchyLoader.Instance.SearchRequest = searchInputElement.Value;

        isSearchInProgressLastFrame = true;
        FireRefreshRequest();
    }

    /// <summary>
    /// Tells ProcessSearch to keep polling. It is set when a search starts and cleared once
    /// HierarchyLoader reports that it has finished.
    /// </summary>
    private bool isSearchInProgressLastFrame;

    /// <summary>
    /// While a search runs, it requests a repaint each frame so results appear as they arrive. It
    /// requests one last refresh after SearchInProgress turns false, then logs the result count and
    /// stops.
    /// </summary>
    private void ProcessSearch()
    {
        // Note: ProcessSearch would be internal for scene object tree, because of UI tasks
        if (!IsSearchActive)
        {
            return;
        }

        if (!isSearchInProgressLastFrame)
        {
            return;
        }

        FireRefreshRequest();
        isSearchInProgressLastFrame = HierarchyLoader.Instance.SearchInProgress;

        if (!isSearchInProgressLastFrame)
        {
            lock (HierarchyLoader.Instance.SearchResult)
            {
                Debug.LogFormat("_________________\nsearch finished for: '{0}', number of results: {1}",
                    HierarchyLoader.Instance.SearchRequest,
                    HierarchyLoader.Instance.SearchResult.Count);
            }
        }
    }
}

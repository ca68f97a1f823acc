/*
 * Shows the scene's viewpoints and folders as a scrollable tree and lets the user select, search,
 * create, delete and drag-reorder them. The controller tracks which catalogs are open and which
 * nodes are selected, and it repaints only the rows that overlap the visible window. When a parent
 * row scrolls above the top while its children are still on screen, a copy of that parent is
 * pinned at the top. A non-empty search text replaces the tree with a flat list of matches, which
 * is rebuilt after a short delay. Most state changes end in FireRefreshRequest instead of
 * repainting directly.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using aux;

using vim;
using documents;
using ui5;
using ui;
using Object = UnityEngine.Object;

/// <summary>
/// Implements IDragableController so that the DragDemultiplexer child found in Start can route drag
/// callbacks to this controller through its DragableController property.
/// </summary>
public sealed class ViewpointsTreeController
	: TreeController
	, IDragableController
{
#region UI Control
	#region ToolBar
	/// <summary>
	/// RefreshToolbar sets this toggle's state to match the filter panel's visibility.
	/// </summary>
	[Header( "Toolbar" )][Space]
    [SerializeField] private Toggle5 filterPanelElement;
	/// <summary>
	/// Lit when the scene change type filter is neither All nor None. Clicking it shows or hides
	/// the filter panel.
	/// </summary>
	[SerializeField] private ButtonToggle5 isFilteredElement;
	/// <summary>
	/// The CanvasGroup on this button's GameObject is read in Start. RefreshToolbar enables or
	/// disables the button through that group's interactable flag, not through the Button itself.
	/// </summary>
	[SerializeField] private Button createNewViewpointElement;
		#region Blocker of createNewViewpointElement
		[NonSerialized]
		private CanvasGroup createNewViewpointElementBlocker;
		#endregion // Blocker of createNewViewpointElement
	/// <summary>
	/// Gated the same way as createNewViewpointElement: the CanvasGroup fetched in Start follows
	/// the camera-change permission.
	/// </summary>
	[SerializeField] private Button createNewFolderElement;
		#region Blocker ot createNewFolderElement
		[NonSerialized]
		private CanvasGroup createNewFolderElementBlocker;
		#endregion // Blocker ot createNewFolderElement
	/// <summary>
	/// Its CanvasGroup blocker is fetched in Start and enabled only for a single selected item that
	/// is not already home.
	/// </summary>
	[SerializeField] private Button setHomeViewpointElement;
		#region Blocker of setHomeViewpointElement
		private CanvasGroup setHomeViewpointElementBlocker;
		#endregion // Blocker of of setHomeViewpointElement
	/// <summary>
	/// The CanvasGroup fetched in Start enables this button only when something other than the home
	/// viewpoint is selected and editing is permitted.
	/// </summary>
	[SerializeField] private Button deleteElement;
		#region Blocker of deleteElement
		[NonSerialized]
		private CanvasGroup deleteElementBlocker;
		#endregion // Blocker of deleteElement
	#endregion // ToolBar

	#region Search of ViewpointNodes
	/// <summary>
	/// Search mode depends only on whether this field is empty (see IsSearchActive).
	/// </summary>
	[Header( "Search" )]
	[SerializeField] private SimpleFilterViewImpl5 searchInputElement;
	/// <summary>
	/// Plays only while a search is active and still in progress.
	/// </summary>
	[SerializeField] private RawImageAnimation progressIndicatorAnimation;
	/// <summary>
	/// Shown when search is active and the last layout height is approximately zero, meaning no
	/// result rows were placed.
	/// </summary>
	[SerializeField] private ZText noMatchesFoundElement;
	#endregion // Search of ViewpointNodes

	/// <summary>
	/// RefreshFilters refreshes this panel, and its VisibilityWasChanged event requests a repaint.
	/// </summary>
	[Header( "Filter" )]
	[SerializeField] private ViewpointsFilterController filterController;

	/// <summary>
	/// Holds a separate copy of the pinned parent row above the list. Its height moves the visible
	/// top edge in GetInvisibleExpandedNode and widens the top auto-scroll zone in
	/// ScrollWhileDragging.
	/// </summary>
	[Header( "Expanded node" )]
	[SerializeField] private RectTransform expandedNodeHolder;

	/// <summary>
	/// Parent transform for the floating copies of rows created while dragging.
	/// </summary>
	[Header( "Dragables" )]
	[SerializeField] private RectTransform dragablesHolder;
#endregion // UI Control

#region View
	#region View Caches
	/// <summary>
	/// Set of expanded nodes that IsNodeOpened consults. It is cleared whenever RootModel changes,
	/// and the new root is added at once so its children are listed.
	/// </summary>
	private HashSet<DocumentNode> openedCatalogsCache = new HashSet<DocumentNode>();
	/// <summary>
	/// Total content height from the last RefreshNodes pass. ResetHeight sets it back to zero when
	/// the layout changes.
	/// </summary>
	private float heightCache;
	/// <summary>
	/// Horizontal indent added for each nesting level below the root's direct children.
	/// </summary>
	private const int layoutGrid = 12;
	/// <summary>
	/// Update fields and wirew logic to corresponding UI controls
	/// </summary>
	/// <returns></returns>
	[ContextMenu( "Refresh" )]
	protected override bool Refresh()
	{
		// If the base refresh fails, the search panel, toolbar, filters and dragables are left
		// untouched.
		if( base.Refresh() == false )
			return false;

		RefreshSearchPanel();
		RefreshToolbar();
		RefreshFilters();
		RefreshDragables();

		return true;
	}

	/// <summary>
	/// Lays out rows twice. The first pass gives every visible row a position, which
	/// GetInvisibleExpandedNode needs to work out which parent has scrolled off.
	/// </summary>
	protected override void RefreshNodes()
	{
		base.RefreshNodes();

		// Setting a different node here also toggles the holder and requests another refresh.
		InvisibleExpandedNode = GetInvisibleExpandedNode();

		base.RefreshNodes();       //Runned second time to check that all items that were visible at first check can contain expanded node and have been draw correctly
		// The pinned copy is spawned after the second pass, into its own holder outside the
		// scrolled content.
		RepaintInvisibleExpandedNode( InvisibleExpandedNode );
	}

	/// <summary>
	/// Returns the content height. In tree mode it walks the hierarchy from the root. In search
	/// mode every result is one unindented row.
	/// </summary>
	protected override float RefreshNodes( float minY, float maxY )
	{
		if( !IsSearchActive )
		{
			int siblingCounter = 0;
			float y = RefreshNode( RootModel, 0, 0, minY, maxY, ref siblingCounter );
			// If the tree ends more than 49 units above maxY, the new height replaces the cache;
			// otherwise the cache only grows. Example: with maxY 500, y 300 gives -200, so the
			// cache becomes 300. With y 480 it keeps max(480, old).
			if( y - maxY < -49 )
				heightCache = y;
			else
				heightCache = Mathf.Max( y, heightCache );
		}
		else
		{
			// Search rows have no hierarchy, so each result takes exactly elemHeight and is
			// painted by Refresh with zero indent.
			int siblingCounter = 0;
			float y = 0;
			for( int i = 0, count = SearchResult.Count; i < count; ++i )
			{
				DocumentNode node = SearchResult[i];
				if( node == null )
					continue;

				y = Refresh( node, y, minY, maxY, ref siblingCounter );
				// Once below the window, the remaining results are counted as full rows without
				// painting. With 10 results and a break at i 3, it adds 6 × elemHeight.
				if( y > maxY )
				{
					y += ( count - i - 1 ) * elemHeight;
					break;
				}
			}
			heightCache = y;
		}
		return heightCache;
	}
	/// <summary>
	/// Method for refreshing a ViewpointNodeView tree
	/// </summary>
	/// <param name="node">Root of ViewpointNodeView tree</param>
	/// <param name="y">Vertical offset from the top of a content</param>
	/// <param name="minY"></param>
	/// <param name="maxY"></param>
	/// <returns>Returns the high of the height</returns>
	private float RefreshNode( DocumentNode node, int contentOffsetX, float y, float minY, float maxY, ref int siblingIndex )
	{
		if( node == null )
			return y;

		// A filtered node hides its whole subtree, which takes no vertical space.
		if( IsNodeFiltered( node ) )
			return y;

		DocumentNodeTypeEnum type = node.NodeType;
		float prevY = y;
		// The root never gets a row of its own, so its first child starts at the same y.
		float nextY = ( type == DocumentNodeTypeEnum.Root ) ? y : y + elemHeight;

		var parent = node.Parent as DocumentNode;
		// The indent grows only when the parent is not the root. The root's children sit at 0,
		// grandchildren at 12, and the next level at 24.
		contentOffsetX += ( parent != null && parent.NodeType != DocumentNodeTypeEnum.Root ) ? layoutGrid : 0;
		// Only rows that overlap [minY, maxY] are spawned. Rows outside still advance y so that
		// the scroll height stays right.
		if( ( nextY >= minY && prevY <= maxY ) && ( type != DocumentNodeTypeEnum.Root ) )
			RepaintNode( node, contentOffsetX, y, siblingIndex++ );

		y = nextY;
		if( IsNodeOpened( node ) )
		{
			int nodeChildrenCount = node.ChildrenCount;
			// Below the window, an open node's direct children are counted as one row each,
			// without looking at their own children or filters.
			if( y > maxY )
			{
				y += nodeChildrenCount * elemHeight;
				return y;
			}

			int i = 0;
			// Recursion stops when y reaches maxY. Children not visited are then added as one row
			// each below.
			for( ; i < nodeChildrenCount && y < maxY; i++ )
			{
				var child = node.GetChild( i ) as DocumentNode;
				y = RefreshNode( child, contentOffsetX, y, minY, maxY, ref siblingIndex );
			}

			if( i < nodeChildrenCount )
				y += ( nodeChildrenCount - i ) * elemHeight;
		}
		return y;
	}

	/// <summary>
	/// Flat-list counterpart of RefreshNode, used for search results. It adds one row if the node
	/// is unfiltered and paints it only when it overlaps the window.
	/// </summary>
	private float Refresh( DocumentNode node, float y, float minY, float maxY, ref int siblingIndex )
	{
		if( node == null )
			return y;

		if( IsNodeFiltered( node ) )
			return y;

		float prevY = y;
		float nextY = y + elemHeight;
		if( !( nextY < minY || prevY > maxY ) )
		{
			int contentOffsetX = 0;
			RepaintNode( node, contentOffsetX, y, siblingIndex++ );
		}
		y = nextY;
		return y;
	}

	/// <summary>
	/// Paints the pinned copy of a parent row at the top of expandedNodeHolder, at position zero
	/// with no indent and without the applied-viewpoint mark.
	/// </summary>
	private void RepaintInvisibleExpandedNode( DocumentNode node )
	{
		// Runs before the null check, so clearing the node still hides the holder.
		RefreshInvisibleExpandedNodePlaceholder();

		if( node == null )
			return;

		var view = Spawn( node, (int)node.NodeType, expandedNodeHolder ) as DocumentNodeView;
		if( view == null )
			return;

		view.Refresh( 0, 0, 0, false );
		view.Refresh( node );
		bool isSelected = IsNodeSelected( node );
		view.Refresh( isSelected );
	}

	private void RefreshInvisibleExpandedNodePlaceholder()
	{
		expandedNodeHolder.gameObject.SetActive( InvisibleExpandedNode != null );
	}

	private DocumentNode _invisibleExpandedNode;

	public DocumentNode InvisibleExpandedNode
	{
		get { return _invisibleExpandedNode; }
		private set
		{
			// Assigning the same node does nothing, which avoids a refresh loop when RefreshNodes
			// sets it every pass.
			if( _invisibleExpandedNode == value )
				return;

			_invisibleExpandedNode = value;
			RefreshInvisibleExpandedNodePlaceholder();
			FireRefreshRequest();
		}
	}

	/// <summary>
	/// Picks the parent to pin. For each cached row whose parent is not the root, the row counts
	/// when it is visible below the holder while its parent's row is either not spawned or above
	/// TopOffset. Of those parents, it keeps the one whose child row is topmost. It always returns
	/// null in search mode.
	/// </summary>
	private DocumentNode GetInvisibleExpandedNode()
	{
		if( IsSearchActive )
			return null;

		// The usable top edge is pushed down by the holder's height, so a row hidden behind the
		// pinned copy counts as not visible.
		float minY = ( TopOffset + expandedNodeHolder.rect.height );
		float maxY = TopOffset + ViewHeight;
		float prevY = TopOffset;

		DocumentNode expandedNodeCandidate = null;
		// candidateY is the top of the child row that chose the current candidate. A later row
		// only wins if it lies higher.
		float candidateY = float.MaxValue;
		// Searching in view cache a invisible expanded node. This stage strongly depends upon fact that parent view will be rendered before his children (in relation to hierarchy)
		foreach( var pair in model2viewCache )
		{
			var node = pair.Key as DocumentNode;
			// A node already chosen as a candidate is not examined again as a child.
			if( expandedNodeCandidate == node )
				continue;

			var candidateNode = node.Parent as DocumentNode;
			if( candidateNode == null || candidateNode.NodeType == DocumentNodeTypeEnum.Root )
				continue;

			var view = pair.Value;
			var rectCandidate = view.rect;
			// Rows are placed at negative anchored y (RepaintNode passes -y), so negating it gives
			// the distance from the content top.
			float topCandidate = -rectCandidate.anchoredPosition.y;
			float bottomCandidate = topCandidate + rectCandidate.sizeDelta.y;

			// если верх кандидата ниже текущего, то продолжать не имеет никакого смысла
			if( candidateY <= topCandidate )
				continue;
			// продолжаем проверку только если верхний край кандидата лежит выше верхнего края видимой области

			if( bottomCandidate <= minY )
				continue;
			// если нижний край candidateView выше верхнего края области видимости, то продолжаем
			// тогда верхний край candidateView лежит выше верхнего края видимой области, а нижний ниже верхнего - это полностью покрывает условия того, что вью не виден по причине перекрытия родительским вью
			// в остальных случаях condidateView становится эспандедом
			if( topCandidate >= maxY )
				continue;

			// A parent without a view was not spawned in this pass, so it lies outside the window
			// and is pinned.
			var parentView = GetView( candidateNode );
			if( parentView == null )
			{
				expandedNodeCandidate = candidateNode;
				candidateY = topCandidate;
				continue;
			}

			var rectParent = parentView.rect;
			float topParent = -rectParent.anchoredPosition.y;
			// prevY is TopOffset, so this means the parent's row starts above the visible top.
			if( prevY > topParent )
			{
				expandedNodeCandidate = candidateNode;
				candidateY = topCandidate;
			}
		}
		return expandedNodeCandidate;
	}

	/// <summary>
	/// The last row spawned in a layout pass. GetHoveredNodeView falls back to it when the pointer
	/// is over the viewport but not over any row.
	/// </summary>
	private DocumentNode lastRepaintedNode;
	/// <summary>
	/// Method for refreshing a ViewpointNodeView
	/// </summary>
	/// <param name="node">Data holder of the node</param>
	/// <param name="y">Vertical offset from the top of content object</param>
	private void RepaintNode( DocumentNode node, int contentOffsetX, float y, int siblingIndex )
	{
		var view = Spawn( node, (int)node.NodeType ) as DocumentNodeView;
		if( view == null )
			return;

		lastRepaintedNode = node;

		// The row is marked when it is the viewpoint the manager currently applies.
		bool isAppliedViewpoint = Scene.vimRoot != null && ( node == Scene.vimRoot.ViewpointsManager.AppliedViewPoint );
		bool isSelected = IsNodeSelected( node );
		view.Refresh( -y, siblingIndex, contentOffsetX, isAppliedViewpoint );
		view.Refresh( node );
		view.Refresh( isSelected );
		// Tells the row whether a drop marker should be drawn above it, below it, or both, as set
		// by HighlightDropPosition.
		view.Refresh( node == aboveDroppedOnNode, node == belowDroppedOnNode );
	}
	#endregion // View Caches

	#region Root Caches
	private DocumentNode _root;
	/// <summary>
	/// The hierarchy root comes from the viewpoints manager. Changing it clears the expanded set,
	/// opens the new root, resets the scroll position and rebuilds the view.
	/// </summary>
	public DocumentNode RootModel
	{
		get { return _root; }
		private set
		{
			if( _root == value )
				return;

			_root = value;

			openedCatalogsCache.Clear();
			if( _root != null )
				openedCatalogsCache.Add( _root );

			ResetScroll();
			ResetViewAndRefresh();
		}
	}
	#endregion // Root Caches

	#region UI Behaviours
	#region Toolbar
	private void RefreshToolbar()
	{
		filterPanelElement.SetState( filterController.IsVisible );

		// Counts as filtered only when a concrete subset of change types is chosen; All and None
		// both mean no restriction.
		bool isFiltered = Scene.vimRoot != null && Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter != SceneChangeTypeEnum.All && Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter != SceneChangeTypeEnum.None;

		isFilteredElement.SetState( isFiltered );

		// True when the home viewpoint is anywhere in the selection, so a multi-selection that
		// includes home also disables delete.
		bool isSelectedNodeHome = Scene.vimRoot != null && IsNodeSelected( Scene.vimRoot.ViewpointsManager.HomeViewPoint );

		// The camera-change permission gates creating viewpoints, creating folders and deleting.
		bool isEditingEnabled = LoadedProject.IsProjectOperationEnabled( Marker.OP.CAMERAS_CH );

		createNewFolderElementBlocker.interactable = isEditingEnabled;
		createNewViewpointElementBlocker.interactable = isEditingEnabled;
		// Set home needs exactly one selected Item that is not already home, plus the camera-open
		// permission.
		setHomeViewpointElementBlocker.interactable = SelectedNodes.Count == 1 && FirstSelectedNode != null && FirstSelectedNode.NodeType == DocumentNodeTypeEnum.Item && !isSelectedNodeHome && LoadedProject.IsProjectOperationEnabled( Marker.OP.CAMERAS_OPEN );
		deleteElementBlocker.interactable = FirstSelectedNode != null && !isSelectedNodeHome && isEditingEnabled;
	}

	private void RefreshFilters()
	{
		filterController.Refresh();
	}

	private void RefreshSearchPanel()
	{
		// The animation runs only while FindNodes reports work in progress and search mode is on.
		if( IsSearchActive && IsSearchInProgress )
			progressIndicatorAnimation.Play();
		else
			progressIndicatorAnimation.Stop();
		noMatchesFoundElement.gameObject.SetActive( IsSearchActive && Mathf.Approximately( heightCache, 0 ) );
	}
	#endregion // Toolbar

	#region Dragables
	private void RefreshDragables()
	{
	}
	#endregion // Dragables
	#endregion // UI Behaviours
#endregion // View

#region Controller
	/// <summary>
	/// Ensures that view lies in the visible viewport area. Offset a content if need
	/// </summary>
	/// <param name="nodeView"></param>
	protected override void PlaceViewInVisibleArea( NodeView nodeView, bool isForwardScrolling )
	{
		if( nodeView == null )
			return;

		const float epsilonF = 0;
		float topLine = TopOffset + epsilonF;
		float botLine = TopOffset + ViewHeight - epsilonF;

		var item = nodeView.rect;
		float pixelOffsetForScroll = 0;
		// If the row is already inside, nothing moves. Otherwise the helper reports how many
		// pixels to scroll.
		if( CollectionController.IsViewInRenderedArea( item, topLine, botLine, out pixelOffsetForScroll ) )
			return;

		// bitwise hack that fixes a bug, when a selected top item is not shifted inside his expanded wrapper
		if( Mathf.Approximately( item.anchoredPosition.y, 0 ) && !isForwardScrolling )
			pixelOffsetForScroll = -48;

		// Changing TopOffset scrolls the content by the reported amount.
		TopOffset += pixelOffsetForScroll;
	}
	/// <summary>
	/// Calculate an index in unfolded tree -their children (if opened) would has taken into account
	/// </summary>
	/// <param name="node">Node to calculate</param>
	/// <returns>Returns zero-based index of node, or -1 if something wrong</returns>
	protected override int GetNodeIndexInUnfoldedTree( INode node )
	{
		var documentNode = node as DocumentNode;
		if( documentNode == null )
			return -1;

		// A filtered node, or one with any filtered ancestor, has no position and yields -1.
		if( IsNodeFiltered( documentNode ) )
			return -1;

		int index = 1;
		for( var parent = node.Parent as DocumentNode; parent != null; parent = node.Parent as DocumentNode )
		{
			if( IsNodeFiltered( parent ) )
				return -1;

			// A node missing from its parent's child list also yields -1.
			int childIndex = parent.IndexOf( node );
			if( childIndex == -1 )
				return -1; // Should be in index

			for( int i = 0; i < childIndex; ++i )
			{
				var child = parent.GetChild( i ) as DocumentNode;
				if( !IsNodeFiltered( child ) )
					++index;
			}

			++index;
			node = parent;
		}
		return index;
	}

	/// <summary>
	/// Returns the node's preorder position among rows reachable through open catalogs, with the
	/// root at 0. It returns -1 for a null node, a missing root, or a filtered node.
	/// </summary>
	protected override int GetNodeIndexInTree( INode node )
	{
		var documentNode = node as DocumentNode;
		if( documentNode == null || RootModel == null )
			return -1;

		if( IsNodeFiltered( documentNode ) )
			return -1;

		int index = -1;
		GetNodeIndex( documentNode, RootModel, ref index );
		return index;
	}

	/// <summary>
	/// Recursive preorder walk. It adds one for every unfiltered node visited and returns true once
	/// it reaches the reference. Closed catalogs are not entered, so their children are never
	/// counted.
	/// </summary>
	private bool GetNodeIndex( DocumentNode reference, DocumentNode root, ref int index )
	{
		if( IsNodeFiltered( root ) )
			return false;

		// The increment comes before the match test, so the reference itself is counted. With a
		// closed first child A and a second child B, B gets root 0, A 1, B 2.
		++index;

		if( reference == root )
			return true;

		if( ( root.ChildrenCount == 0 ) || !IsNodeOpened( root ) )
			return false;

		for( int i = 0; i < root.ChildrenCount; ++i )
		{
			var child = root.GetChild( i ) as DocumentNode;
			if( GetNodeIndex( reference, child, ref index ) )
				return true;
		}
		return false;
	}
#endregion // Controller

#region Model
	public bool IsNodeOpened( DocumentNode node ) { return openedCatalogsCache.Contains( node ); }

	/// <summary>
	/// Decides whether a node is hidden. Null nodes and fake catalogs are always hidden, nodes that
	/// are not viewpoints are never hidden, and a viewpoint is shown only when the active filter
	/// shares a set bit with its type. With no scene, or a filter of None, nothing is hidden.
	/// </summary>
	public bool IsNodeFiltered( DocumentNode node )
	{
		if( node == null )
			return true;

		if( node.NodeType == DocumentNodeTypeEnum.FakeCatalog )
			return true;

		var viewpointNode = node as ViewpointNode;
		if( viewpointNode == null )
			return false;

		var filterType = Scene.vimRoot != null ? Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter : SceneChangeTypeEnum.None;
		if( filterType == SceneChangeTypeEnum.None )
			return false;

		var type = viewpointNode.ViewpointType;

		return ( filterType & type ) == 0;
	}

	/// <summary>
	/// On top of the base reset, this clears the cached height, the pinned parent and any drag in
	/// progress.
	/// </summary>
	protected override void ResetView()
	{
		base.ResetView();

		ResetHeight();
		InvisibleExpandedNode = null;
		ResetDragData();
	}

	private void ResetHeight()
	{
		heightCache = 0;
	}

	/// <summary>
	/// Only the height is cached here, so this is all that needs dropping before ExpandTreeToNode
	/// changes which catalogs are open.
	/// </summary>
	protected override void ResetCaches()
	{
		ResetHeight();
	}

	/// <summary>
	/// Ordered selection list. Its first element is the anchor for Shift ranges, keyboard moves and
	/// toolbar actions.
	/// </summary>
	public IList<DocumentNode> SelectedNodes { get { return _selectedNodes; } }
	private IList<DocumentNode> _selectedNodes = new List<DocumentNode>();
	public DocumentNode FirstSelectedNode
	{
		get
		{
			return ( SelectedNodes.Count > 0 ) ? SelectedNodes[ 0 ] : null;
		}
		private set
		{
			// Setting the only selected node again does nothing and requests no refresh.
			if( SelectedNodes.Count == 1 && SelectedNodes[ 0 ] == value )
				return;

			// A single selection is replaced in place. Otherwise the list is cleared and refilled
			// with the value, so setting null empties it. Example: with three nodes selected,
			// setting X leaves just [X].
			if( SelectedNodes.Count == 1 )
				SelectedNodes[ 0 ] = value;
			else
			{
				SelectedNodes.Clear();
				if( value != null )
					SelectedNodes.Add( value );
			}

			FireRefreshRequest();
		}
	}

	public override bool IsNodeSelected( INode node )
	{
		var _node = node as DocumentNode;
		if( _node == null )
			return false;

		return SelectedNodes.Contains( _node );
	}

	/// <summary>
	/// Toggles membership: the node is removed if present, otherwise appended to the end.
	/// </summary>
	private void AddOrRemoveNodeFromSelected( DocumentNode value )
	{
		if( value == null )
			return;

		if( !SelectedNodes.Remove( value ) )
			SelectedNodes.Add( value );

		FireRefreshRequest();
	}

	/// <summary>
	/// Replaces the whole selection with the range in walk order. A null range leaves the selection
	/// unchanged.
	/// </summary>
	private void SelectRange( ICollection<INode> range )
	{
		if( range == null )
			return;

		SelectedNodes.Clear();
		foreach( DocumentNode node in range )
			SelectedNodes.Add( node );

		FireRefreshRequest();
	}

	/// <summary>
	/// Drop markers. aboveDroppedOnNode draws a line above that row and belowDroppedOnNode below
	/// it; both on one node means dropping into it.
	/// </summary>
	private DocumentNode aboveDroppedOnNode;
	private DocumentNode belowDroppedOnNode;

	public bool ResetDropPosition()
	{
		// Returns whether any marker was set, so callers can skip a needless refresh.
		bool hadData = aboveDroppedOnNode != null || belowDroppedOnNode != null;
		aboveDroppedOnNode = null;
		belowDroppedOnNode = null;

		return hadData;
	}

	public bool ResetDragData()
	{
		// ResetDropPosition is evaluated first, so the markers are always cleared before the drag
		// flag is checked.
		bool hadData = ResetDropPosition() || isDraggingMode;
		isDraggingMode = false;
		lastPointedNode = null;
		dragDemultiplexer.Output = DragDemultiplexer.OutputEnum.None;
		// The non-short-circuit | makes sure the floating copies are released even when hadData is
		// already true.
		return hadData | ReleaseAllDragables();
	}
#endregion // Model

	/// <summary>
	/// Test for checking visibility of some parent down in a chain of ancestors. Used to prevent a lag of a renedering with catalog tree 'jumping'
	/// </summary>
	/// <returns>Returns true if parent visible, false is parent already doesn't visible to the user (upped above)</returns>
	private bool IsParentInVisibleScrollArea(INode node, float minY, float maxY)
	{
		if (node == null)
			return false;

		var parentView = GetView(node);
		if (parentView == null)
			return false;

		if (parentView.WasRenderedInFrame < Time.renderedFrameCount)
			return false;

		if (-parentView.rect.position.y + elemHeight < minY)
			return false;

		return true;
	}
#region Unity event functions
	protected override void Start()
	{
		base.Start();

		// Scene event handlers are attached only after a scene loads, since vimRoot and its
		// ViewpointsManager may not exist before that.
		SceneLoader.Instance.SceneLoaded += () =>
		{
			if( Scene.vimRoot == null )
				return;

			Scene.vimRoot.OnVisiblityWasChanged += FireRefreshRequest;
			Scene.vimRoot.OnColorWasChanged += FireRefreshRequest;
			Scene.vimRoot.OnSceneVisibilityWasChanged += FireRefreshRequest;
			// A filter change alters which rows exist, so the whole view is reset rather than just
			// repainted.
			Scene.vimRoot.ViewpointsManager.OnSceneChangeTypeFilterWasChanged += ( SceneChangeTypeEnum from, SceneChangeTypeEnum to ) => { ResetViewAndRefresh(); };
			Scene.vimRoot.ViewpointsManager.OnHierarchyWasChanged += () =>
			{
				// The setter does nothing if the root object is unchanged. Selected or expanded
				// nodes that have been detached (no parent and not the root) are then dropped.
				RootModel = Scene.vimRoot.ViewpointsManager.Root;

				// Nodes to drop are gathered in a separate set first because the collections
				// cannot be changed while they are enumerated.
				var set = new HashSet<DocumentNode>();
				foreach( DocumentNode node in SelectedNodes )
				{
					if( node.Parent == null && node != RootModel )
						set.Add( node );
				}
				foreach( DocumentNode node in set )
					SelectedNodes.Remove( node );

				set.Clear();
				foreach( DocumentNode node in openedCatalogsCache )
				{
					if( node.Parent == null && node != RootModel )
						set.Add( node );
				}
				foreach( DocumentNode node in set )
					openedCatalogsCache.Remove( node );

				FireRefreshRequest();
			};

			// Deleted nodes leave the selection and the expanded set, and their views are released
			// before the refresh.
			Scene.vimRoot.ViewpointsManager.OnNodesWereDeleted += ( ICollection<DocumentNode> deletedNodes ) =>
			{
				foreach( DocumentNode documentNode in deletedNodes )
				{
					SelectedNodes.Remove( documentNode );
					openedCatalogsCache.Remove( documentNode );
					ReleaseNode( documentNode );
				}

				ReleaseNodes();
				FireRefreshRequest();
			};

			// A viewpoint applied from elsewhere that has no view on screen gets its tree position
			// queued, so the next refresh centers it.
			Scene.vimRoot.ViewpointsManager.OnViewpointWasApplied += ( ViewpointNode viewpoint ) =>
			{
				FireRefreshRequest();

				if( viewpoint == null )
					return;

				if( GetView( viewpoint ) != null )
					return;

				_indexOfEelementThatWillBePlacedInCenterNextRefresh = GetNodeIndexInTree( viewpoint );
			};
		};

		// The demultiplexer must exist among the children. It receives pointer events from rows
		// and calls back into this controller as the drag handler.
		dragDemultiplexer = GetComponentInChildren<DragDemultiplexer>();
		dragDemultiplexer.DragableController = this;

		filterController.VisibilityWasChanged += () =>
		{
			FireRefreshRequest();
		};

		isFilteredElement.clickCallback += () => { filterController.IsVisible = !filterController.IsVisible; };

		searchInputElement.OnFilterValueChanged += FireRefreshSearch;

		setHomeViewpointElement.onClick.AddListener( SetHome );

		createNewViewpointElement.onClick.AddListener( OnCreateNewViewpointHandler );
		createNewViewpointElementBlocker = createNewViewpointElement.GetComponent<CanvasGroup>();

		createNewFolderElement.onClick.AddListener( CreateNewFolder );
		createNewFolderElementBlocker = createNewFolderElement.GetComponent<CanvasGroup>();

		deleteElement.onClick.AddListener( DeleteNodesHandler );
		deleteElementBlocker = deleteElement.GetComponent<CanvasGroup>();

		setHomeViewpointElementBlocker = setHomeViewpointElement.GetComponent<CanvasGroup>();

		// Permission changes only affect which toolbar buttons are enabled.
		Marker.api.OnPermissionsChanged += RefreshToolbar;

		// The row height is set before RootModel, because assigning the root immediately resets
		// the view and requests a refresh that uses elemHeight.
		elemHeight = 49;
		RootModel = Scene.vimRoot != null ? Scene.vimRoot.ViewpointsManager.Root : null;
	}

	protected override void LateUpdate()
	{
		base.LateUpdate();

		if( !IsVisible )
			return;

		// A drag ends on Escape, when the left button is no longer held, or when the cursor is
		// hidden. Drag state is cleared every visible frame in those cases, and a repaint happens
		// only if something was cleared.
		if( Input.GetKey( KeyCode.Escape) || !Input.GetMouseButton( 0 ) || !Cursor.visible )
		{
			if( ResetDragData() )
				FireRefreshRequest();
		}

		// Per-frame work in order: edge scrolling during a drag, the search delay countdown, then
		// repainting while a search runs.
		ScrollWhileDragging();
		CheckSearchRefresh();
		ProcessSearch();
	}

	public override void OnViewDidAppear()
	{
		base.OnViewDidAppear();
	}
#endregion // Unity event functions

#region Actions
	private void ResetViewAndRefresh()
	{
		ResetView();
		FireRefreshRequest();
	}

	/// <summary>
	/// Besides the base reset, this empties the selection, the search text and the result list.
	/// </summary>
	public override void Reset()
	{
		base.Reset();

		SelectedNodes.Clear();

		searchInputElement.Clear();
		searchResult.Clear();
	}

	/// <summary>
	/// Wires every spawned row to this controller. Every row is treated as a DocumentNodeView;
	/// catalog rows also report expand clicks, and viewpoint rows report update-data clicks.
	/// </summary>
	protected override void InitializeHandlers( TreeNodeView view )
	{
		( view as DocumentNodeView ).OnPointerDownWasOccurred += OnPointerDownWasOccurredHandler;

		( view as DocumentNodeView ).OnPointerUpWasOccurred += OnPointerUpWasOccurredHandler;
		( view as DocumentNodeView ).OnWasClicked += NodeWasClickedHandler;

		( view as DocumentNodeView ).OnWasDoubleClicked += NodeWasDoubleClickedHandler;
		( view as DocumentNodeView ).OnTitleWasChanged += TitleWasChangedHandler;

		CatalogViewpointNodeView catalogView = view as CatalogViewpointNodeView;
		if( catalogView != null )
			catalogView.OnExpandElementWasClicked += NodeWillBeExpandedHandler;

		ViewpointNodeView viewpointView = view as ViewpointNodeView;
		if( viewpointView != null )
			viewpointView.OnUpdateDataWasClicked += UpdateNode;
	}

	/// <summary>
	/// Collects the rows between two nodes in display order for Shift selection. The direction
	/// comes from comparing their tree positions. Fake catalogs are skipped, the walk stops at `to`
	/// or when it runs off the tree, and `to` is always appended last.
	/// </summary>
	protected override ICollection<INode> GetNodes( INode from, INode to )
	{
		if( from == null || to == null )
			return null;

		int fromOrderIndex = GetNodeIndexInTree( from );
		int toOrderIndex = GetNodeIndexInTree( to );
		bool direction = fromOrderIndex <= toOrderIndex;

		var current = from as DocumentNode;
		if( current == null )
			return null;

		var nodes = new List<INode>();
		var parent = current.Parent as DocumentNode;
		int index = parent.IndexOf( current );

		while( current != to && current != null )
		{
			if( current.NodeType != DocumentNodeTypeEnum.FakeCatalog )
				nodes.Add( current );
			// Descend into children, if exists
			if( direction && IsNodeOpened( current ) && ( current.ChildrenCount > 0 ) )
			{
				parent = current;
				index = 0;
				current = parent.GetChild( index ) as DocumentNode;
			}
			else
			{
				// Otherwise it steps to the next or previous sibling within the current parent.
				index = direction ? index + 1 : index - 1;
				// Take a next in chain child of a current node
				if( 0 <= index && index < parent.ChildrenCount )
				{
					current = parent.GetChild( index ) as DocumentNode;
					// Moving backward into an open sibling jumps to that sibling's last child, one
					// level down.
					if( !direction && IsNodeOpened( current ) && ( current.ChildrenCount > 0 ) )
					{
						parent = current;
						index = parent.ChildrenCount - 1;
						current = parent.GetChild( index ) as DocumentNode;
					}
				}
				else // We're reaching a last item of that chain. Trying to take a parent's sibling and find an item
				{
					// With no more siblings, the walk climbs to the parent. It ends when the
					// parent is the root, whose Parent is null.
					current = current.Parent as DocumentNode;
					if( current == null || current.Parent == null )
						current = null;
					// Has a parent and isn't required index in some forward chain
					else if( direction )
					{
						parent = current.Parent as DocumentNode;
						index = parent.IndexOf( current ) + 1;
						if( index < parent.ChildrenCount )
							current = parent.GetChild( index ) as DocumentNode;
						else
							current = null;
					}
					else
					{
						parent = current.Parent as DocumentNode;
						index = parent.IndexOf( current );
					}
				}

			}
		}
		nodes.Add( to );
		return nodes;
	}

	/// <summary>
	/// Right arrow opens the first selected catalog and left arrow closes it. Other node types are
	/// ignored.
	/// </summary>
	protected override void RightKeyPressedHandler()
	{
		if( FirstSelectedNode == null )
			return;

		var node = FirstSelectedNode;
		DocumentNodeTypeEnum type = node.NodeType;
		if( type == DocumentNodeTypeEnum.Catalog )
			OpenCatalog( node, true );
	}

	protected override void LeftKeyPressedHandler()
	{
		if( FirstSelectedNode == null )
			return;

		var node = FirstSelectedNode;
		DocumentNodeTypeEnum type = node.NodeType;
		if( type == DocumentNodeTypeEnum.Catalog )
			OpenCatalog( node, false );
	}

	protected override void CenterKeyPressedHandler()
	{
	}

	protected override void ActivateKeyPressHandler()
	{
		var node = FirstSelectedNode;
		if( node == null )
			return;
	}

	protected override void UpKeyPressedHandler() { UpDownKeyPressedHandler( false ); }
	protected override void DownKeyPressedHandler() { UpDownKeyPressedHandler( true ); }

	/// <summary>
	/// Moves the selection one row up or down, in the flat search list or the visible tree. The
	/// target row is scrolled into view when it has a view, then selected and treated as a plain
	/// left click, which applies an Item as the current viewpoint.
	/// </summary>
	private void UpDownKeyPressedHandler( bool isDown )
	{
		DocumentNode node = FirstSelectedNode;

		DocumentNode newSelectedNode = IsSearchActive ? GetSiblingInSearch( node, isDown ) : GetSiblingInTree( node, isDown );
		if( newSelectedNode == null )
			return;

		var view = GetView( newSelectedNode );
		if( view != null )
			PlaceViewInVisibleArea( view, isDown );

		FirstSelectedNode = newSelectedNode;
		NodeWasClickedHandler( FirstSelectedNode, PointerEventData.InputButton.Left );
	}

	/// <summary>
	/// Steps through SearchResult, skipping filtered entries. It returns null at either end or when
	/// no unfiltered neighbour exists.
	/// </summary>
	private DocumentNode GetSiblingInSearch( DocumentNode node, bool isFoward )
	{
		if( node == null )
			return null;

		if( SearchResult.Count == 0 || node == null )
			return null;

		if( isFoward && node == SearchResult[SearchResult.Count - 1] )
			return null;

		if( !isFoward && node == SearchResult[0] )
			return null;

		// A node not in the results gives -1. Moving forward then starts at the first result;
		// moving backward returns null.
		int index = SearchResult.IndexOf( node );
		if( index < 0 && !isFoward )
			return null;

		do
		{
			if( isFoward )
				++index;
			else
				--index;

			node = SearchResult[index];
			if( !IsNodeFiltered( node ) )
				return node;

			if( !isFoward && index == 0 )
				break;
		} while( !isFoward || index != SearchResult.Count - 1 );
		return null;
	}

	/// <summary>
	/// Search sibling that presents in a tree
	/// </summary>
	/// <param name="node">Node for what will be selected a sibling</param>
	/// <param name="isFoward">Up or down - i.e. forward or backward</param>
	/// <returns>New sibling or null</returns>
	private DocumentNode GetSiblingInTree( DocumentNode node, bool isFoward )
	{
		if( node == null )
			return null;

		if( isFoward )
		{
			// Checking if the node is opened -it means that it has children. When it's true -it's necessary to select the first one child
			if( IsNodeOpened( node ) && node.ChildrenCount > 0 )
			{
				for( int i = 0; i < node.ChildrenCount; ++i )
				{
					var firstChild = node.GetChild( i ) as DocumentNode;
					if( !IsNodeFiltered( firstChild ) )
						return firstChild;
				}
			}

			var parent = node.Parent as DocumentNode;
			while( true )
			{
				if( parent == null )
					break;
				int index = parent.IndexOf( node );
				if( index < 0 )
					break;


				// The last child has no next sibling, so the search climbs one level and looks
				// after the parent.
				if( index == parent.ChildrenCount - 1 )
				{
					node = parent;
					parent = node.Parent as DocumentNode;
				}
				else
				{
					// Scans later siblings for the first unfiltered one. If all are filtered, it
					// climbs to the parent.
					do
					{
						++index;
						node = parent.GetChild( index ) as DocumentNode;
						if( !IsNodeFiltered( node ) )
							return node;
					} while( index != parent.ChildrenCount - 1 );

					node = parent;
					parent = node.Parent as DocumentNode;
				}
			}
			return null;
		}

		// is not foward

		var parentNode = node.Parent as DocumentNode;
		if( parentNode == null )
			return null;

		int siblingIndex = parentNode.IndexOf( node );
		if( siblingIndex < 0 )
			return null;

		// For a first child, the previous row is its parent, unless that parent is the root, which
		// has no row.
		if( siblingIndex == 0 )
		{
			if( parentNode is ViewpointRootNode )
				return null;
			return parentNode;
		}
		while( true )
		{
			--siblingIndex;
			node = parentNode.GetChild( siblingIndex ) as DocumentNode;
			if( !IsNodeFiltered( node ) )
			{
				if( IsNodeOpened( node ) && node.ChildrenCount > 0 )
				{
					parentNode = node;
					// Setting the index to ChildrenCount makes the next decrement land on the open
					// node's last child.
					siblingIndex = node.ChildrenCount;
				}
				else
				{
					return node;
				}
			}
			else if( siblingIndex == 0 )
				break;
		}

		if( parentNode is ViewpointRootNode )
			return null;
		return parentNode;
	}

	/// <summary>
	/// Left-clicking a row's update button refreshes the viewpoint's stored scene data. If the
	/// manager reports success, that viewpoint becomes the applied one.
	/// </summary>
	private void UpdateNode( INode node, PointerEventData.InputButton btn )
	{
		var viewpointNode = node as ViewpointNode;
		if( viewpointNode == null || btn != PointerEventData.InputButton.Left || Scene.vimRoot == null )
			return;

		if( Scene.vimRoot.ViewpointsManager.UpdateSceneData( viewpointNode ) )
			Scene.vimRoot.ViewpointsManager.AppliedViewPoint = viewpointNode;
	}

	private void SetHome()
	{
		var viewpointNode = FirstSelectedNode as ViewpointNode;
		if( Scene.vimRoot == null || viewpointNode == null )
			return;

		Scene.vimRoot.ViewpointsManager.SetHome( viewpointNode );
	}

	/// <summary>
	/// The toolbar button goes through DocumentHelper instead of calling CreateNewViewpoint
	/// directly.
	/// </summary>
	private void OnCreateNewViewpointHandler() { DocumentHelper.CreateNewViewpoint(); }

	/// <summary>
	/// Adds a viewpoint next to the selection and returns it. It returns null while dragging or
	/// with no scene.
	/// </summary>
	public DocumentNode CreateNewViewpoint()
	{
		if( isDraggingMode == true )
			return null;

		if( Scene.vimRoot == null)
			return null;

		var viewpointsManager = Scene.vimRoot.ViewpointsManager;

		// The target catalog is the selected catalog itself, else the selected node's parent, or
		// the root when nothing is selected.
		ViewpointCatalogNode parent;
		if( FirstSelectedNode != null )
		{
			parent = FirstSelectedNode as ViewpointCatalogNode;
			if( parent == null )
				parent = FirstSelectedNode.Parent as ViewpointCatalogNode;
		}
		else
			parent = viewpointsManager.Root as ViewpointCatalogNode;
		// The new node is appended when a catalog or nothing is selected, otherwise placed right
		// after the selected node. Example: a selected item at index 2 puts the new viewpoint at
		// 3.
		int index = parent == FirstSelectedNode || FirstSelectedNode == null ? parent.ChildrenCount : parent.IndexOf( FirstSelectedNode ) + 1;
		// The target catalog is opened so the new row is visible.
		openedCatalogsCache.Add( parent );

		var newNode = viewpointsManager.CreateNewViewpoint( parent, index );
		// Queues centering on the new row and then makes it the only selection.
		_indexOfEelementThatWillBePlacedInCenterNextRefresh = GetNodeIndexInTree( newNode );
		FirstSelectedNode = newNode;
		return newNode;
	}

	/// <summary>
	/// Like CreateNewViewpoint, except that a selected node becomes the parent only if it is open.
	/// A closed catalog gets the new folder as its next sibling instead.
	/// </summary>
	private void CreateNewFolder()
	{
		if( isDraggingMode )
			return;

		if( Scene.vimRoot == null)
			return;

		var viewpointsManager = Scene.vimRoot.ViewpointsManager;

		ViewpointCatalogNode parent;
		if( FirstSelectedNode != null )
		{
			if( IsNodeOpened( FirstSelectedNode ) )
				parent = FirstSelectedNode as ViewpointCatalogNode;
			else
				parent = FirstSelectedNode.Parent as ViewpointCatalogNode;
		}
		else
			parent = viewpointsManager.Root as ViewpointCatalogNode;

		int index = parent == FirstSelectedNode ? parent.ChildrenCount : parent.IndexOf( FirstSelectedNode ) + 1;
		var newNode = viewpointsManager.CreateNewFolder( parent, index );
		// If the new folder would be hidden by the type filter or missing from the search results,
		// both are cleared so it can be shown and centered.
		if( IsNodeFiltered( newNode ) || ( IsSearchActive && !DoesNodePresentInSearchResult( newNode ) ) )
		{
			Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter = SceneChangeTypeEnum.None;
			ResetSearch();
		}

		_indexOfEelementThatWillBePlacedInCenterNextRefresh = GetNodeIndexInTree( newNode );
		FirstSelectedNode = newNode;
	}

	/// <summary>
	/// Confirmation callback for delete; it does nothing unless the user approved.
	/// </summary>
	private void DeleteNodesImpl( bool isActionApproved )
	{
		if( !isActionApproved )
			return;

		// The last selected node's preorder position is taken before deletion, counting up from 0,
		// so the root itself counts as 1.
		DocumentNode selectedNode = SelectedNodes[ SelectedNodes.Count - 1 ];
		int orderIndex = 0;
		GetNodeIndex(selectedNode, RootModel, ref orderIndex);

		// The manager decides which nodes are actually removed. An empty result leaves the
		// selection as it was.
		var deletedNodes = Scene.vimRoot.ViewpointsManager.DeleteNodes( SelectedNodes );
		if( deletedNodes == null || deletedNodes.Count == 0 )
			return;

		// Clear all selected nodes
		foreach( DocumentNode node in deletedNodes )
		{
			SelectedNodes.Remove( node );
			searchResult.Remove( node );
			openedCatalogsCache.Remove( node );
		}

		// Centers near where the deleted rows were. Example: position 7 with 2 nodes deleted
		// targets 5.
		_indexOfEelementThatWillBePlacedInCenterNextRefresh = orderIndex - deletedNodes.Count;

		FireRefreshRequest();
	}

	private void DeleteNodesHandler()
	{
		if( FirstSelectedNode == null )
			return;

		aux.Trace.Confirmation( UserText.GetLocalizedString( "Are you sure you want to delete selected items?" ), UserText.Yes, UserText.No, DeleteNodesImpl );
	}

	/// <summary>
	/// Reveals a node. It clears the search text, opens every ancestor, queues centering on the
	/// node, and selects it.
	/// </summary>
	public void ExpandTreeToNode( DocumentNode node )
	{
		ResetCaches();
		searchInputElement.Clear();

		if (Scene.vimRoot == null)
			return;

		for( var parent = node.Parent as DocumentNode; parent != null; parent = parent.Parent as DocumentNode)
			openedCatalogsCache.Add( parent );

		_indexOfEelementThatWillBePlacedInCenterNextRefresh = GetNodeIndexInUnfoldedTree( node );

		FirstSelectedNode = node;
	}

	/// <summary>
	/// Adds the node to the expanded set or removes it. Asking for the state it already has does
	/// nothing; otherwise the cached height is reset because the total height changes.
	/// </summary>
	private void OpenCatalog( DocumentNode node, bool needToOpen )
	{
		if( needToOpen )
		{
			if( IsNodeOpened( node ) )
				return;

			openedCatalogsCache.Add( node );
		}
		else
		{
			if( !IsNodeOpened( node ) )
				return;

			openedCatalogsCache.Remove( node );
		}

		ResetHeight();

		FireRefreshRequest();
	}

	private void ToggleCatalog( DocumentNode node )
	{
		OpenCatalog( node, !IsNodeOpened( node ) );
	}

	private void TitleWasChangedHandler( INode node, string newTitle )
	{
		var documentNode = node as DocumentNode;
		if( documentNode == null )
			return;

		if( Scene.vimRoot == null )
			return;

		Scene.vimRoot.ViewpointsManager.ChangeTitle( documentNode, newTitle );
	}

	/// <summary>
	/// Ignored while dragging. Left click with Ctrl or Command toggles the node, with Shift selects
	/// the range from the first selected node, and alone selects the node and applies it. Right
	/// click only toggles.
	/// </summary>
	private void NodeWasClickedHandler( INode node, PointerEventData.InputButton buttonId )
	{
		if( isDraggingMode )
			return;

		var model = node as DocumentNode;
		if( model == null )
			return;

		var modifiers = InputHelper.Instance.KeyboardModifiers;

		switch( buttonId )
		{
			case PointerEventData.InputButton.Left:
				if( modifiers.Has( EventModifiers.Control ) || modifiers.Has( EventModifiers.Command ) )
				{
					AddOrRemoveNodeFromSelected( model );
				}
				else if( modifiers.Has( EventModifiers.Shift ) )
				{
					var range = GetNodes( FirstSelectedNode, model );
					SelectRange( range );
				}
				else
				{
					FirstSelectedNode = model;
					ApplyActionForNode( model );
				}
				break;
			case PointerEventData.InputButton.Right:
				AddOrRemoveNodeFromSelected( model );
				break;
		}
	}

	/// <summary>
	/// Clicking the pinned parent scrolls its real row to the top by queuing its tree position
	/// minus one. Clicking an Item makes it the applied viewpoint.
	/// </summary>
	private void ApplyActionForNode(DocumentNode documentNode)
	{
		if (InvisibleExpandedNode == documentNode)
		{
			_indexOfEelementThatWillBePlacedInTopNextRefresh = GetNodeIndexInTree(documentNode) - 1;
			FireRefreshRequest();
			return;
		}

		var type = documentNode.NodeType;
		if (type == DocumentNodeTypeEnum.Item)
			Scene.vimRoot.ViewpointsManager.AppliedViewPoint = documentNode as ViewpointNode;
	}

	/// <summary>
	/// Double-click starts renaming, but only outside search mode.
	/// </summary>
	private void NodeWasDoubleClickedHandler( INode node )
	{
		if( IsSearchActive )
			return;

		ActivateRenameState( node );
	}

	/// <summary>
	/// Clicking a row's expand control clears any search, selects the node and toggles it if it is
	/// a catalog or fake catalog.
	/// </summary>
	private void NodeWillBeExpandedHandler( INode node )
	{
		var modelNode = node as DocumentNode;
		if( modelNode == null )
			return;
		if( IsSearchActive )
			searchInputElement.Clear();

		FirstSelectedNode = modelNode;
		// For the pinned parent, the click handler queues the top position. The extra decrement
		// then moves the scroll target up one more row before the catalog toggles.
		if( InvisibleExpandedNode == modelNode )
		{
			NodeWasClickedHandler( node, PointerEventData.InputButton.Left );

			if( _indexOfEelementThatWillBePlacedInTopNextRefresh != -1 )
				--_indexOfEelementThatWillBePlacedInTopNextRefresh;
		}

		var type = modelNode.NodeType;
		if(
			type == DocumentNodeTypeEnum.Catalog
		 || type == DocumentNodeTypeEnum.FakeCatalog
		)
		{
			ToggleCatalog( modelNode );
		}
	}

	private void ActivateRenameState( INode node )
	{
		var nodeView = GetView( node ) as DocumentNodeView;
		if( nodeView == null )
			return;

		nodeView.ActivateRenameMode();
	}
	#endregion // Actions

#region Search
	/// <summary>
	/// True while a search refresh is waiting. Changing the flag in either direction restarts the
	/// timer at the full interval.
	/// </summary>
	private bool _isSearchRefreshActive;
	/// <summary>
	/// Delayes refresh of a search, i.e. runes timing for a refresh
	/// </summary>	
	private bool IsSearchRefreshActive { get { return _isSearchRefreshActive; }
		set
		{
			if( _isSearchRefreshActive == value )
				return;
			_isSearchRefreshActive = value;

			searchResfreshTimer = searchResfreshInterval;
		}
	}
	/// <summary>
	/// Wait a moment until user printed a filter, because user can type a long filter. To avoid a lag better wait a little
	/// </summary>
	private void FireRefreshSearch()
	{
		// Non-empty text starts the delay. Clearing the text refreshes at once, so leaving search
		// mode has no lag.
		if( !searchInputElement.IsNullOrEmpty )
			IsSearchRefreshActive = true;
		else
			RefreshSearch();
	}

	private float searchResfreshTimer;
	private const float searchResfreshInterval = 0.4f;
	/// <summary>
	/// Runs every visible frame from LateUpdate. It subtracts frame time and fires once the 0.4 s
	/// interval has passed, about 24 frames at 60 fps. A change that arrives while the delay is
	/// pending leaves the timer running.
	/// </summary>
	private void CheckSearchRefresh()
	{
		if( !IsSearchRefreshActive )
			return;

		searchResfreshTimer -= Time.deltaTime;
		if( searchResfreshTimer < 0 )
			RefreshSearch();
	}

	/// <summary>
	/// Applies the current search text. When the text is empty and a node is selected, the tree is
	/// unfolded to that node so the selection stays visible after leaving search.
	/// </summary>
	private void RefreshSearch()
	{
		IsSearchRefreshActive = false;
		if( searchInputElement.IsNullOrEmpty && FirstSelectedNode != null )
			ExpandTreeToNode( FirstSelectedNode );
		// Assigning the request runs FindNodes only when the text actually differs from the last
		// request.
		SearchRequest = searchInputElement.Value;
		isSearchInProgressLastFrame = true;
		FireRefreshRequest();
	}

	private bool isSearchInProgressLastFrame;
	/// <summary>
	/// While search mode is on, keeps requesting refreshes as long as the search reported progress
	/// in the previous frame, then stops once IsSearchInProgress reads false.
	/// </summary>
	private void ProcessSearch()
	{
		if( !IsSearchActive )
			return;

		if( !isSearchInProgressLastFrame )
			return;

		isSearchInProgressLastFrame = IsSearchInProgress;

		FireRefreshRequest();
	}
	private bool IsSearchInProgress { get; set; }

	private IList<DocumentNode> SearchResult { get { return searchResult; } }
	private List<DocumentNode> searchResult = new List<DocumentNode>();
	public bool IsSearchActive { get { return !searchInputElement.IsNullOrEmpty; } }
	public void ResetSearch() { searchInputElement.Clear(); }

	/// <summary>
	/// Reference comparison, so only the same node object counts as present.
	/// </summary>
	public bool DoesNodePresentInSearchResult( DocumentNode node ) { return searchResult.Exists( ( DocumentNode a ) => { return a == node; } ); }

	private string _searchRequst;
	private string SearchRequest
	{
		get { return _searchRequst; }
		set
		{
			if( _searchRequst == value )
				return;

			_searchRequst = value;
			FindNodes( _searchRequst );
		}
	}

	/// <summary>
	/// Rebuilds the result list from scratch. An empty request leaves it empty. Otherwise the whole
	/// tree is searched at once, whether or not catalogs are open.
	/// </summary>
	private void FindNodes( string request )
	{
		searchResult.Clear();
		IsSearchInProgress = false;

		if( String.IsNullOrEmpty( request ) == true )
			return;

		IsSearchInProgress = true;
		CheckNode( RootModel, request );
		IsSearchInProgress = false;
	}

	/// <summary>
	/// Preorder, case-insensitive substring match on Title, with the root itself included. A
	/// filtered node is skipped together with its subtree, so results follow tree order.
	/// </summary>
	private void CheckNode( DocumentNode root, string request )
	{
		if( IsNodeFiltered( root ) )
			return;

		if( root.Title.IndexOf( request, StringComparison.InvariantCultureIgnoreCase ) >= 0 )
			searchResult.Add( root );

		if( root.ChildrenCount == 0 )
			return;

		for( int i = 0; i < root.ChildrenCount; ++i )
		{
			var child = root.GetChild( i ) as DocumentNode;
			if( child != null )
				CheckNode( child, request );
		}
	}
#endregion // Search

#region Dragable
	/// <summary>
	/// One floating copy per dragged node, created in SpawnDragable and released when the drag
	/// ends.
	/// </summary>
	private Dictionary<DocumentNode, DragableView> node2dragableViewCache = new Dictionary<DocumentNode, DragableView>();
	/// <summary>
	/// For each dragged node, where the pointer was inside its floating copy at drag start. This
	/// keeps the grab point under the cursor.
	/// </summary>
	private Dictionary<DocumentNode, Vector2> node2InitialViewPositionCache = new Dictionary<DocumentNode, Vector2>();

	private DragDemultiplexer dragDemultiplexer;

	/// <summary>
	/// Returns the row under the pointer, but only when the pointer is over the viewport. The
	/// hovered list is scanned from its end. If no row is hit, it falls back to the last painted
	/// row, so dropping below the list targets the bottom row.
	/// </summary>
	private DocumentNodeView GetHoveredNodeView( PointerEventData eventData )
	{
		if( !eventData.hovered.Contains( Viewport.gameObject ) )
			return null;
		for( int i = eventData.hovered.Count - 1; i >= 0; --i )
		{
			var nodeView = eventData.hovered[i].GetComponent<DocumentNodeView>();
			if( nodeView != null )
				return nodeView;
		}
		return GetView( lastRepaintedNode ) as DocumentNodeView;
	}

	/// <summary>
	/// Sets the drop markers for the current pointer position, mirroring the decision OnDrop will
	/// make.
	/// </summary>
	private void HighlightDropPosition( PointerEventData eventData )
	{
		ResetDropPosition();

		var nodeView = GetHoveredNodeView( eventData );
		if( nodeView == null )
			return;

		var node = nodeView.Node as DocumentNode;
		if( node == null )
			return;


		bool isCatalog = node is ViewpointCatalogNode;


		Vector2 localPosition = Vector2.zero;
		RectTransformUtility.ScreenPointToLocalPointInRectangle( nodeView.rect, eventData.position, UnityHelpers.UICamera, out localPosition );
		// Negated so that values grow downward inside the row and can be compared with fractions
		// of its height.
		localPosition *= -1;

		// Catalog rows have three zones (top 30%, bottom 40%, middle for dropping into). Other
		// rows are split in halves. Example: a catalog row 49 high counts y below 14.7 as top and
		// above 29.4 as bottom.
		bool isHighOffsetY = isCatalog ? localPosition.y < nodeView.rect.sizeDelta.y * 0.3f : localPosition.y < nodeView.rect.sizeDelta.y * 0.5f;
		bool isLowOffsetY = isCatalog ? localPosition.y > nodeView.rect.sizeDelta.y * 0.6f : localPosition.y >= nodeView.rect.sizeDelta.y * 0.5f;

		if( isHighOffsetY )
		{
			// A node with no parent can only be marked above itself.
			if( node.Parent == null )
				aboveDroppedOnNode = node;
			else
			{
				int index = node.Parent.IndexOf( node ) - 1;
				DocumentNode upper = null;

				// Looks for the nearest earlier unfiltered sibling, so the marker goes under the
				// row actually shown above.
				do
				{
					upper = ( index >= 0 ) ? node.Parent.GetChild( index ) as DocumentNode : null;
					--index;
				} while( upper != null && IsNodeFiltered( upper ) );

				belowDroppedOnNode = upper ?? ( node.Parent as DocumentNode );
				// If that row is an open catalog, its children sit between it and this node, so
				// the line moves above this node instead.
				if( IsNodeOpened( belowDroppedOnNode ) )
				{
					belowDroppedOnNode = null;
					aboveDroppedOnNode = node;
				}
			}
		}
		else if( isLowOffsetY )
		{
			// The bottom of an open catalog means above its first child, skipping one fake or
			// filtered child. The bottom of a closed node means below it.
			if( IsNodeOpened( node ) )
			{
				int indexShift = 0;
				var nodeChild = node.GetChild( indexShift ) as DocumentNode;
				if( nodeChild is FakeCatalogNode || IsNodeFiltered( nodeChild ) )
					nodeChild = node.GetChild( ++indexShift ) as DocumentNode;

				if( nodeChild != null )
					aboveDroppedOnNode = nodeChild;
			}
			else
				belowDroppedOnNode = node;
		}
		else
		{
			// The middle of a catalog means into it: above its first child when it is open,
			// otherwise both markers on the node itself.
			int indexShift = 0;
			var nodeChild = node.GetChild( indexShift ) as DocumentNode;
			if( nodeChild is FakeCatalogNode || IsNodeFiltered( nodeChild ) )
				nodeChild = node.GetChild( ++indexShift ) as DocumentNode;

			if( IsNodeOpened( node ) && nodeChild != null )
				aboveDroppedOnNode = nodeChild;
			else
			{
				aboveDroppedOnNode = node;
				belowDroppedOnNode = node;
			}
		}

		FireRefreshRequest();
	}

	/// <summary>
	/// Scroll while dragging if cursor is lower or above than viewport area
	/// </summary>
	private void ScrollWhileDragging()
	{
		if( !isDraggingMode )
			return;

		Vector2 localMousePosition = Vector2.zero;
		// точки выхода за окно просмотра
		if( !RectTransformUtility.ScreenPointToLocalPointInRectangle( Viewport, Input.mousePosition, UnityHelpers.UICamera, out localMousePosition ) )
			return;

		var viewportRect = Viewport.rect;
		if( localMousePosition.x < 0 || localMousePosition.x > viewportRect.width )
			return;

		float offset = 24;

		// точки выхода за область навигации с учетом высоты панели inplaceEdit
		float topPane = expandedNodeHolder.gameObject.activeInHierarchy ? expandedNodeHolder.sizeDelta.y + offset : offset;
		float bottomPane = viewportRect.height - offset;

		localMousePosition.y *= -1;

		if( localMousePosition.y > topPane && localMousePosition.y < bottomPane )
			return;

		float scrollStep = 24;
		if( localMousePosition.y < topPane )
			TopOffset -= scrollStep;
		else if( localMousePosition.y > bottomPane )
			TopOffset += scrollStep;
		FireRefreshRequest();
	}

	/// <summary>
	/// Called by a double move dragable. The method should attach a non-visible dragging object a point where it was dropped
	/// </summary>
	/// <param name="eventData"></param>
	public void OnDrop( PointerEventData eventData )
	{
		if( !isDraggingMode )
			return;

		var nodeView = GetHoveredNodeView( eventData );
		// With no row under the pointer, the drop goes to the root. Both zone flags are then false
		// and the root branch applies.
		var node = nodeView != null ? nodeView.Node as DocumentNode : RootModel;
		if( node == null)
			return;

		bool isCatalog = node is ViewpointCatalogNode;

		Vector2 localPosition = Vector2.zero;
		if( nodeView != null)
		{
			RectTransformUtility.ScreenPointToLocalPointInRectangle( nodeView.rect, eventData.position, UnityHelpers.UICamera, out localPosition );
			localPosition *= -1;
		}

		bool isHighOffsetY = nodeView == null ? false : isCatalog ? localPosition.y < nodeView.rect.sizeDelta.y * 0.3f : localPosition.y < nodeView.rect.sizeDelta.y * 0.5f;
		bool isLowOffsetY = nodeView == null ? false : isCatalog ? localPosition.y > nodeView.rect.sizeDelta.y * 0.6f : localPosition.y >= nodeView.rect.sizeDelta.y * 0.5f;

		var parent = !isCatalog ? node.Parent as ViewpointCatalogNode : node as ViewpointCatalogNode;
		int dropIndex = -1;
		// The top zone inserts before the node in its own parent.
		if( isHighOffsetY )
		{
			parent = node.Parent as ViewpointCatalogNode;
			dropIndex = parent.IndexOf( node );
		}
			else if ( isLowOffsetY )
			{
				if( IsNodeOpened( node ) )
				{
					// Doesn't use IsNodeFiltered -it's not necessary in that case, because FakeCatalogNode has a zero childrens
					int indexShift = 0;
					var nodeChild = node.GetChild( indexShift ) as DocumentNode;
					if( nodeChild is FakeCatalogNode )
						nodeChild = node.GetChild( ++indexShift ) as DocumentNode;

					if( nodeChild != null )
					{
						parent = node as ViewpointCatalogNode;
						dropIndex = indexShift;
					}
					else
					{
						parent = node.Parent as ViewpointCatalogNode;
						dropIndex = parent.IndexOf( node );
					}
				}
				else
				{
					parent = node.Parent as ViewpointCatalogNode;
					dropIndex = parent.IndexOf( node ) + 1;
				}
			}
			else if( node.NodeType == DocumentNodeTypeEnum.Root )
			{
				parent = node as ViewpointCatalogNode;
				// A drop onto the root, or into an empty catalog, keeps dropIndex at -1, which is
				// passed to AddChild unchanged.
				dropIndex = -1;
			}
			else if( node.NodeType == DocumentNodeTypeEnum.Catalog )
			{
				int indexShift = 0;
				var nodeChild = node.GetChild( indexShift ) as DocumentNode;
				if( nodeChild is FakeCatalogNode )
					nodeChild = node.GetChild( ++indexShift ) as DocumentNode;

				if( nodeChild != null )
				{
					parent = node as ViewpointCatalogNode;
					dropIndex = indexShift;
				}
				else
				{
					parent = node as ViewpointCatalogNode;
					dropIndex = -1;
				}
			}
			else
			{
				parent = node.Parent as ViewpointCatalogNode;
				dropIndex = parent.IndexOf( node ) + 1;
			}

		foreach( var sn in SelectedNodes )
		{
			if( sn == null )
				continue;

			var src = sn.Parent as CatalogNode;
			// A node already in the target catalog is reordered in place. After it is removed,
			// later indices shift down by one, so it goes back at dropIndex - 1. Example: current
			// 1, drop 4 gives position 3.
			if( src == parent )
			{
				int currentIndex = parent.IndexOf( sn );
				if( dropIndex == currentIndex )
					continue;

				parent.RemoveChild( sn );
				parent.AddChild( sn, dropIndex < currentIndex ? dropIndex : dropIndex - 1 );
				// Moving a node up advances dropIndex, so the next selected node lands after it
				// and selection order is kept.
				if( dropIndex >= 0 && dropIndex < currentIndex )
					++dropIndex;
				continue;
			}

			// Nodes for which the target reports IsThatARelative are skipped with a warning
			// instead of being moved.
			if( parent.IsThatARelative( sn ) )
			{
				Debug.LogWarningFormat( "can't set node as parent for self: {0}", sn.Id );
				continue;
			}

			// When a sibling in the target already has the same title, the moved node is renamed
			// once through the manager with a ".copy" suffix.
			for( int i = 0; i < parent.ChildrenCount; ++i )
			{
				var dn = parent.GetChild( i ) as DocumentNode;
				if( dn != null && dn.Title == sn.Title )
				{
					string title = string.Format( "{0}.copy", sn.Title );
					TitleWasChangedHandler( sn, title );
					break;
				}
			}

			// The node is detached from its old catalog, inserted, the target is opened, and the
			// node's document path is set to the target's Id.
			src.RemoveChild( sn );
			parent.AddChild( sn, dropIndex );
			openedCatalogsCache.Add( parent );

			string path = parent.Id;

			DocumentsManager.ChangePath( sn, path );
		}
		// After all moves, the target catalog renumbers its children. FakeCatalogBuilder is passed
		// for any fake catalog that ReasignOrder creates.
		parent.ReasignOrder( FakeCatalogBuilder );

		ResetDropPosition();
		FireRefreshRequest();
	}
	/// <summary>
	/// Creates a fake catalog through the manager. It returns null when no scene is loaded.
	/// </summary>
	private DocumentNode FakeCatalogBuilder( CatalogNode parent )
	{
		if( Scene.vimRoot == null )
			return null;
		return Scene.vimRoot.ViewpointsManager.CreateNewFakeCatalog( parent );
	}

	/// <summary>
	/// On touch devices without a mouse, the pressed node is selected and floating copies are made
	/// when a drag might start. Mouse platforms wait for OnBeginDrag.
	/// </summary>
	public void OnInitializePotentialDrag( PointerEventData eventData )
	{
		if( eventData.button != PointerEventData.InputButton.Left )
			return;

		if( TouchInput.TouchablePlatform && !Input.mousePresent )
		{
			AddNodeToSeleceted( lastPointedNode );
			InitializeDragablesForSelectedNodes( eventData );
		}
	}

	public void OnBeginDrag( PointerEventData eventData )
	{
		// Set before selecting, so click handlers that fire during the drag are ignored.
		isDraggingMode = true;

		if( !TouchInput.TouchablePlatform || Input.mousePresent )
		{
			AddNodeToSeleceted( lastPointedNode );
			InitializeDragablesForSelectedNodes( eventData );
		}
	}

	/// <summary>
	/// Drag callback of unity
	/// </summary>
	/// <param name="eventData"></param>
	public void OnDrag( PointerEventData eventData )
	{
		// Each move shifts the floating copies and recomputes the drop markers, then consumes the
		// event.
		if( !isDraggingMode )
			return;

		RepaintDragables( eventData );
		HighlightDropPosition( eventData );

		eventData.Use();
	}

	/// <summary>
	/// Called by a double move dragable. Hides non-visible dragging object
	/// </summary>
	/// <param name="eventData"></param>
	public void OnEndDrag( PointerEventData eventData )
	{
		// The flag is cleared before ResetDragData so that the reset reports whether anything was
		// still pending.
		isDraggingMode = false;
		if( ResetDragData() )
			FireRefreshRequest();
	}

	private bool isDraggingMode;

	[SerializeField] private DragableView dragableViewPrefab;

	#region Internal Dragables methods
	/// <summary>
	/// Set on left pointer-down and cleared on pointer-up. It is the node added to the selection
	/// when a drag starts.
	/// </summary>
	private DocumentNode lastPointedNode;

	/// <summary>
	/// Pointer events are ignored once dragging has begun. Before that they go to the
	/// demultiplexer, which decides whether a drag starts.
	/// </summary>
	private void OnPointerDownWasOccurredHandler( INode node, PointerEventData eventData )
	{
		if( isDraggingMode )
			return;

		dragDemultiplexer.OnPointerDown( eventData );

		if( eventData.button == PointerEventData.InputButton.Left )
			lastPointedNode = node as DocumentNode;
	}

	private void OnPointerUpWasOccurredHandler( INode node, PointerEventData eventData )
	{
		if( isDraggingMode )
			return;

		dragDemultiplexer.OnPointerUp( eventData );

		if( eventData.button == PointerEventData.InputButton.Left )
			lastPointedNode = null;
	}

	/// <summary>
	/// Selection rule for drag start. Ctrl or Command only adds, so the dragged node is never
	/// deselected. Shift selects a range. Dragging an already selected node keeps the current
	/// multi-selection.
	/// </summary>
	private void AddNodeToSeleceted( DocumentNode node )
	{
		var modifiers = InputHelper.Instance.KeyboardModifiers;
		if( modifiers.Has( EventModifiers.Control ) || modifiers.Has( EventModifiers.Command ) )
		{
			if( !IsNodeSelected( node ) )
				AddOrRemoveNodeFromSelected( node );
		}
		else if( modifiers.Has( EventModifiers.Shift ) )
		{
			var range = GetNodes( FirstSelectedNode, node );
			SelectRange( range );
		}
		else if( !IsNodeSelected( node ) )
			FirstSelectedNode = node;
	}

	/// <summary>
	/// Each selected node that has a visible row gets a floating copy with the same world position
	/// and size, plus the pointer's local offset inside it. Both caches are emptied by
	/// ReleaseAllDragables when the drag ends.
	/// </summary>
	private void InitializeDragablesForSelectedNodes( PointerEventData eventData )
	{
		foreach( var node in SelectedNodes )
		{
			var view = GetView( node );
			if( view == null )
				continue;

			var initRect = view.transform as RectTransform;
			var dragable = SpawnDragable( node ).transform as RectTransform;
			dragable.position = initRect.position;
			dragable.sizeDelta = initRect.sizeDelta;

			Vector2 localPosition = Vector2.zero;
			RectTransformUtility.ScreenPointToLocalPointInRectangle( dragable, eventData.position, UnityHelpers.UICamera, out localPosition );
			node2InitialViewPositionCache.Add( node, localPosition );
		}
	}

	/// <summary>
	/// Moves each copy by the gap between where the pointer is now inside it and where it was at
	/// the start, so every copy follows the cursor together.
	/// </summary>
	private void RepaintDragables( PointerEventData eventData )
	{
		foreach( var nodeDragablePair in node2dragableViewCache )
		{
			var node = nodeDragablePair.Key;
			var dragableView = nodeDragablePair.Value;
			Vector2 initialPosition;
			if( node2InitialViewPositionCache.TryGetValue( node, out initialPosition ) )
			{
				var rectTransform = dragableView.transform as RectTransform;
				Vector2 currentPosition = Vector2.zero;
				RectTransformUtility.ScreenPointToLocalPointInRectangle( rectTransform, eventData.position, UnityHelpers.UICamera, out currentPosition );
				(dragableView.transform as RectTransform).anchoredPosition += ( currentPosition - initialPosition );
			}
		}
	}

	private DragableView GetDraggableView( DocumentNode node )
	{
		if( node == null )
			return null;

		DragableView view;
		if( node2dragableViewCache.TryGetValue( node, out view ) )
			return view;
		return null;
	}

	/// <summary>
	/// Returns the cached copy for a node or spawns a new one from the prefab. The reparenting
	/// under dragablesHolder is wrapped in an ActionDisposer that the using block disposes on both
	/// return paths.
	/// </summary>
	private DragableView SpawnDragable( DocumentNode node )
	{
		DragableView view = GetDraggableView( node );

		using( new ActionDisposer( () =>
		{
			if( view == null )
				return;
			view.transform.SetParent( dragablesHolder, false );
		} ) )
		{
			if( view != null )
				return view;

			view = dragableViewPrefab.Spawn();
				view.name = string.Format( "{0}.dragable", node.Title );
			node2dragableViewCache.Add( node, view );
			return view;
		}
	}

	/// <summary>
	/// Releases one node's copy and forgets its cached pointer offset. Nodes without a copy are
	/// ignored.
	/// </summary>
	private void ReleaseDragable( DocumentNode node )
	{
		var view = GetDraggableView( node );
		if( view == null )
			return;
			view.Release();
		node2dragableViewCache.Remove( node );
		node2InitialViewPositionCache.Remove( node );
	}

	/// <summary>
	/// Releases every floating copy, empties both caches and reports whether any copy existed.
	/// </summary>
	public bool ReleaseAllDragables()
	{
		bool hadData = node2dragableViewCache.Count > 0;
		foreach( var pair in node2dragableViewCache )
			pair.Value.Release();

		node2dragableViewCache.Clear();
		node2InitialViewPositionCache.Clear();
		return hadData;
	}
	#endregion // Internal Dragables methods
#endregion // Dragable
}

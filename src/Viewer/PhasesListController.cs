/*
 * Lists the scene's phases and ties row highlight and up/down keys to vimRoot's active phase.
 * RefreshNodes lays rows from the top at elemHeight each, skipping rows the search filters out,
 * and draws only those overlapping the visible span. Refresh then updates the toolbar, the filter
 * panel and the no-matches label. Start routes scene, filter-panel and search events to
 * FireRefreshRequest, so any of them redraws the list.
 */
using System;
using aux;
using ui5;
using UnityEngine;

public class PhasesListController : ListController
{
	[Header("Search")]
	[NonSerialized]
	private FilterImpl<int> listFilter = new FilterImpl<int>();

	[Header("Toolbar")]
	[SerializeField]
	private Toggle5 filterPanelElement;

	[SerializeField]
	private ButtonToggle5 isFilteredElement;

	[Header("Filter")]
	[SerializeField]
	private PhasesFilterPanelController filterController;

	[SerializeField]
	private SimpleFilterViewImpl5 searchFilter;

	[SerializeField]
	private ZText noMatchesFoundElement;

	/// <summary>
	/// Holds the largest content height seen since the last reset, so the list keeps its height
	/// between refreshes. It returns to zero when no row passes the filter or when caches are
	/// reset.
	/// </summary>
	private float heightCache;

	public int HighlightedNodeId
	{
		get
		{
			if (Scene.vimRoot != null)
			{
				return Scene.vimRoot.ActivePhaseId;
			}
			return -1;
		}
		set
		{
			if (!(Scene.vimRoot == null))
			{
				Scene.vimRoot.ActivePhaseId = value;
			}
		}
	}

	private bool IsSearchActive
	{
		get
		{
			return listFilter.IsActive;
		}
	}

	protected override bool Refresh()
	{
		if (!base.Refresh())
		{
			return false;
		}
		RefreshToolbar();
		filterController.Refresh();
		((Component)noMatchesFoundElement).gameObject.SetActive(Mathf.Approximately(heightCache, 0f) && IsSearchActive);
		return true;
	}

	protected override float RefreshNodes(float minY, float maxY)
	{
		int siblingIndex = 0;
		float y = 0f;
		int count = ((SceneBuilder.Instance != null && SceneBuilder.Instance.IsExistPhases) ? SceneBuilder.Instance.PhasesCount : 0);
		for (int i = 0; i < count; i++)
		{
			y = RefreshNode(i, y, minY, maxY, ref siblingIndex);
		}
		// y is the summed height of the unfiltered rows; for example, 4 passing rows at elemHeight
		// 30 give 120.
		if (y > 0f)
		{
			heightCache = Mathf.Max(y, heightCache);
		}
		else
		{
			ResetHeight();
		}
		return heightCache;
	}

	private float RefreshNode(int nodeId, float y, float minY, float maxY, ref int siblingIndex)
	{
		if (nodeId == -1)
		{
			return y;
		}
		if (!IsNodeFiltered(nodeId))
		{
			float top = y;
			float bottom = y + elemHeight;
			// A row spanning y to y + elemHeight is drawn when it overlaps minY..maxY. For
			// example, with elemHeight 30 the row at 90..120 is drawn for minY 100. Rows outside
			// the span still advance y, filtered rows take no space, and only drawn rows consume a
			// sibling index.
			if (!(bottom < minY) && !(top > maxY))
			{
				RepaintNode(nodeId, y, siblingIndex++);
			}
			y = bottom;
		}
		return y;
	}

	private void RepaintNode(int nodeId, float y, int siblingIndex)
	{
		ListNodeView listNodeView = Spawn(nodeId, 0) as ListNodeView;
		if (listNodeView != null)
		{
			bool isHighlighted = nodeId == HighlightedNodeId;
			// The view is first placed at -y (downward from the top) with its sibling index and
			// highlight, then filled with its phase through the int overload.
			listNodeView.Refresh(-y, siblingIndex, 0, isHighlighted);
			listNodeView.Refresh(nodeId);
		}
	}

	private void RefreshToolbar()
	{
		filterPanelElement.SetState(filterController.IsVisible);
		// The filtered indicator is on for any phase filter other than None.
		bool state = Scene.vimRoot != null && Scene.vimRoot.GetPhaseFilter() != PhaseFilterEnum.None;
		isFilteredElement.SetState(state);
	}

	private bool IsNodeFiltered(int nodeId)
	{
		if (!IsSearchActive)
		{
			return false;
		}
		return !listFilter.PassFilter(nodeId);
	}

	private void ResetHeight()
	{
		heightCache = 0f;
	}

	protected override void ResetCaches()
	{
		ResetHeight();
	}

	protected override void Start()
	{
		base.Start();
		// Handlers are attached on every scene load to the vimRoot current at that moment.
		SceneLoader.Instance.SceneLoaded += delegate
		{
			if (Scene.vimRoot != null)
			{
				Scene.vimRoot.OnActivePhaseWasChanged += FireRefreshRequest;
				Scene.vimRoot.OnPhaseFilterWasChanged += FireRefreshRequest;
				Scene.vimRoot.OnScenePhaseStateWasChanged += FireRefreshRequest;
			}
		};
		filterController.VisibilityWasChanged += FireRefreshRequest;
		// Toggling the panel raises VisibilityWasChanged, which in turn requests a refresh.
		isFilteredElement.clickCallback += delegate
		{
			filterController.IsVisible = !filterController.IsVisible;
		};
		PhaseSearchRequest refreshable = new PhaseSearchRequest(searchFilter);
		listFilter.ConnectRequest(refreshable);
		listFilter.OnFilterChanged += FireRefreshRequest;
	}

	public override void Reset()
	{
		base.Reset();
		// Reset also clears the search text.
		searchFilter.Clear();
	}

	protected override void Initialize(NodeView view)
	{
		PhaseNodeView phaseNodeView = view as PhaseNodeView;
		if (phaseNodeView != null)
		{
			// Clicking a phase row makes it the highlighted, active phase.
			phaseNodeView.OnWasClicked += NodeWasClickedHandler;
		}
	}

	private void NodeWasClickedHandler(int nodeId)
	{
		HighlightedNodeId = nodeId;
	}

	protected override void OnKeyPressedHandler()
	{
		if (Input.GetKey(upKey))
		{
			UpDownKeyPressedHandler(isDown: false);
		}
		else if (Input.GetKey(downKey))
		{
			UpDownKeyPressedHandler(isDown: true);
		}
	}

	private void UpDownKeyPressedHandler(bool isDown)
	{
		// Moves the highlight to the next or previous unfiltered phase and scrolls that row into
		// view.
		if (!(Scene.vimRoot == null) && !(SceneBuilder.Instance == null) && SceneBuilder.Instance.IsExistPhases)
		{
			int nodeId = HighlightedNodeId;
			nodeId = GetSiblingInList(nodeId, isDown);
			if (nodeId != -1)
			{
				NodeView view = GetView(nodeId);
				PlaceViewInVisibleArea(view, isDown);
				HighlightedNodeId = nodeId;
			}
		}
	}

	/// <summary>
	/// With no valid current id, moving down starts at 0 and moving up starts at the last phase.
	/// Otherwise the method steps past filtered phases; at either end it returns id unchanged. For
	/// example, with 5 phases, id 3 and phase 4 filtered, moving forward tests 4 (filtered) and
	/// then 5 (out of range), and returns 3.
	/// </summary>
	private int GetSiblingInList(int id, bool isFoward)
	{
		int phasesCount = SceneBuilder.Instance.PhasesCount;
		if (id == -1 || id > phasesCount - 1)
		{
			if (!isFoward)
			{
				return phasesCount - 1;
			}
			return 0;
		}
		int sibling = id;
		if (isFoward)
		{
			do
			{
				sibling++;
				if (sibling >= phasesCount)
				{
					return id;
				}
			}
			while (IsNodeFiltered(sibling));
			return sibling;
		}
		do
		{
			sibling--;
			if (sibling < 0)
			{
				return id;
			}
		}
		while (IsNodeFiltered(sibling));
		return sibling;
	}

	private sealed class PhaseSearchRequest : SearchRequest5<int>
	{
		public PhaseSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0)
			: base(view, orderId, false)
		{
		}

		/// <summary>
		/// An empty request matches every id. Otherwise the test is a lower-cased substring match
		/// on the phase name, so "lev" matches "Level 2". Negative ids, missing phases and unnamed
		/// phases do not match.
		/// </summary>
		public override bool MatchFilter(int id)
		{
			if (string.IsNullOrEmpty(StringRequest))
			{
				return true;
			}
			if (id < 0)
			{
				return false;
			}
			if (SceneBuilder.Instance == null || !SceneBuilder.Instance.IsExistPhases)
			{
				return false;
			}
			string phaseName = SceneBuilder.Instance.PhaseName(id);
			if (string.IsNullOrEmpty(phaseName))
			{
				return false;
			}
			string request = StringRequest.ToLower();
			return phaseName.ToLower().Contains(request);
		}
	}
}

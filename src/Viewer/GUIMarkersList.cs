/*
 * Keeps the issue list panel in step with the issues held by Markers2, filters and orders them,
 * and tracks one selected issue, which can open as a clash group with its own clash list. Each
 * issue is wrapped in a MarkerElement2 held in one list that stays ordered by MarkerComparer, and
 * the view builder renders from that same list. Clicks, shift-clicks and arrow keys are passed to
 * Markers2. Selection changes arrive through SelectMarker, ToggleClashMode and the other public
 * select methods, and all of them end in SelectMarkerInternal, which updates highlights, the clash
 * list, the filters, the scroll position and the OnStateChanged event. Delete, export and
 * multi-select modes share currentMode and the layout switch, while a coroutine keeps the
 * selection's highlight in step with the camera.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using iGUI;
using input2;
using issue.sorting;
using ui.clashgroup;
using ui.common;
using UnityEngine;

/// <summary>
/// Singleton MonoBehaviour that is also a toggle consumer and an input consumer. Key input given to
/// it is forwarded to the queue built in InitHotkeys.
/// </summary>
public class GUIMarkersList : MonoBehaviour, IToggleConsumer, IConsumer
{
	/// <summary>
	/// Resolved through aux.Singleton on each access rather than stored in this class.
	/// </summary>
	public static GUIMarkersList Instance { get { return aux.Singleton<GUIMarkersList>.Instance; } }
	/// <summary>
	/// Created in Awake and null before it. It sets the order used by SortMarkers, by the
	/// BinarySearch insert in AddNewMarkers and by TryMoveIssueHigherInTheList.
	/// </summary>
	public MarkerComparer MarkerComparer { get; private set; }

	/// <summary>
	/// Anchor for shift-click range toggles. It is set by checkbox toggles, by shift-clicks and by
	/// every selection change in SelectMarkerInternal.
	/// </summary>
	public MarkerElement2 lastMarkerToggled { get; private set; }

	/// <summary>
	/// Also backs IToggleConsumer.IsActive, and TryMoveChangedElementsUpInList checks it before
	/// reordering anything.
	/// </summary>
	public bool isVisible()
	{
		return this.container.enabled;
	}

	/// <summary>
	/// The current selection, or null when none. It is written only by SelectMarkerInternal.
	/// </summary>
	public MarkerElement2 selectedIssueElem { get; private set; }

	public MarkerComponent selectedIssue
	{
		get
		{
			if (this.selectedIssueElem == null)
			{
				return null;
			}
			return this.selectedIssueElem.markerComponent;
		}
	}

	/// <summary>
	/// Returns null when nothing is selected, otherwise the selected component's selectedData.
	/// </summary>
	public vim.Marker GetSelectedNotHistoryIssueData()
	{
		if (this.selectedIssue == null)
		{
			return null;
		}
		return this.selectedIssue.selectedData;
	}

	/// <summary>
	/// On failure guid is left as Guid.Empty and false is returned.
	/// </summary>
	public bool TryGetSelectedIssueGuid(out Guid guid)
	{
		guid = Guid.Empty;
		if (this.selectedIssueElem != null)
		{
			guid = this.selectedIssueElem.markerComponent.data.GUID;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns the list field itself, not a copy. This is the same list Awake links to the view
	/// builder, so changes made by callers affect rendering and ordering.
	/// </summary>
	public List<MarkerElement2> MarkersList
	{
		get
		{
			return this.markers;
		}
	}

	/// <summary>
	/// Clash mode needs a selected element whose clash group is open. Clearing the selection
	/// therefore also ends clash mode.
	/// </summary>
	public bool isClashGroupMode
	{
		get
		{
			return this.selectedIssueElem != null && this.selectedIssueElem.isClashGroupOpened;
		}
	}

	/// <summary>
	/// Returns null outside clash mode, even if clashList still reports a selection.
	/// </summary>
	public ClashModel selectedClash
	{
		get
		{
			if (!this.isClashGroupMode)
			{
				return null;
			}
			return this.clashList.SelectedClash;
		}
	}

	/// <summary>
	/// Returns null unless clash mode is on and the clash list has a selected clash.
	/// </summary>
	public ClashId selectedClashId
	{
		get
		{
			if (this.isClashGroupMode && this.clashList.SelectedClash != null)
			{
				return this.clashList.SelectedClash.id;
			}
			return null;
		}
	}

	/// <summary>
	/// Returns null outside clash mode. RefreshIssuesCountText reads its Count only in clash mode.
	/// </summary>
	public List<ClashModel> ClashesList
	{
		get
		{
			if (this.isClashGroupMode)
			{
				return this.clashList.ClashesList;
			}
			return null;
		}
	}

	public event Action OnDeleteDone;

	public event Action OnExportDone;

	public event Action OnMultiSelectStartEdit;

	public event Action OnMultiSelectCancel;

	public event Action OnMultiSelectedMarkersChanged;

	/// <summary>
	/// Raised by FireListChanged, by ClashList_OnListFilterChanged and at the end of
	/// SelectMarkerInternal, each with a ChangeData describing what changed.
	/// </summary>
	public event Action<GUIMarkersList.ChangeData> OnStateChanged;

	/// <summary>
	/// A clash counts as shown-as-selected only while the tracker is visible and either it is the
	/// selected clash or clash mode is on with no clash selected, in which case every clash
	/// qualifies. With the 2D setting off only that counts. With it on, passing the filter also
	/// shows the bubble. Example: setting on, tracker hidden, passedFilter true gives true, while
	/// setting off with the same inputs gives false.
	/// </summary>
	public bool IsSubClashBubbleVisibleIn2d(ClashModel clash, bool passedFilter, bool showBubble2dSettingIsOn, bool issueTrackerVisible)
	{
		bool shownAsSelected = issueTrackerVisible && (clash == this.selectedClash || (this.isClashGroupMode && this.selectedClash == null));
		if (!showBubble2dSettingIsOn)
		{
			return shownAsSelected;
		}
		return shownAsSelected || passedFilter;
	}

	private void Awake()
	{
		// The comparer must exist before anything sorts or binary-searches the list.
		this.MarkerComparer = new MarkerComparer();
		// Links the view builder to the markers list, so rendering follows later inserts, removals
		// and reorders.
		this.viewBuilder.LinkList(this.markers);
		SceneLoader.Instance.SceneClosed += new Action(this.OnBeforeSceneUnload);
		this.exportDoneButton.clickCallback += new Action(this.OnExportDoneClicked);
		this.exportUnselectButton.clickCallback += new Action(this.OnExportUnselectClicked);
		this.exportCancelButton.clickCallback += new Action(this.OnExportCancelClicked);
		this.deleteCancelButton.clickCallback += new Action(this.OnDeleteCancel);
		this.deleteSelectedButton.clickCallback += new Action(this.DeleteSelected);
		this.deleteSelectAllButton.clickCallback += new Action(this.HandleDeleteSelectAll);
		this.multiSelectPickAllButton.clickCallback += new Action(this.FireMultiSelectPickAllClicked);
		this.multiSelectStartEditButton.clickCallback += new Action(this.FireMultiSelectStartEdit);
		this.multiSelectCancelButton.clickCallback += new Action(this.FireMultiSelectCancelClicked);
		this.filter.OnFilterChanged += new Action(this.OnFilterChanged);
		this.blockArea.clickCallback += delegate()
		{
		};
		// Runs for the life of the component and checks the camera against the selected issue
		// every 0.4 seconds.
		base.StartCoroutine(this.CheckThatUserStillInMarkerPosition());
		// After each list sync the empty/loading label is recomputed, because
		// RefreshNoElementsLabel shows the loading indicator only while IsSyncingList is true.
		vim.Marker.api.OnSyncList += delegate(ResultInfo arg1, int arg2)
		{
			this.RefreshNoElementsLabel();
		};
		this.clashList.OnClashClicked += new Action<ClashModel>(this.ClashList_OnClashClicked);
		this.clashList.OnListFilterChanged += new Action(this.ClashList_OnListFilterChanged);
		this.clashList.OnClashDoubleClicked += new Action<ClashModel>(this.ClashList_OnClashDoubleClicked);
		this.issuesCountLabel.OnClashClickBack += new Action(this.HandleClashClickBack);
		// Static event, so it is removed again in OnDestroy.
		IGUIMsgWithScroll_VisibilityObserver.OnChangedS += new Action<bool>(this.HandleMessageBoxWithScroll);
		// The queue must exist before the IConsumer methods below forward input to it.
		this.InitHotkeys();
	}

	bool IToggleConsumer.IsActive
	{
		get
		{
			return this.isVisible();
		}
	}

	/// <summary>
	/// Registers one arrow-key consumer, wrapped so that it acts only while CanUseHotkeys returns
	/// true.
	/// </summary>
	private void InitHotkeys()
	{
		UpDownArrowsConsumer upDownArrowsConsumer = new UpDownArrowsConsumer();
		upDownArrowsConsumer.HandleArrow += this.HandleArrow;
		this.queue = new ConsumersQueueAll("Issues List", true);
		this.queue.Register(new ConsumerWrapper(upDownArrowsConsumer, new Func<bool>(this.CanUseHotkeys)));
	}

	void IConsumer.Consume(IReusableData inputData)
	{
		this.queue.Consume(inputData);
	}

	void IConsumer.Fill(Input2Log log)
	{
		this.queue.Fill(log);
	}

	/// <summary>
	/// Arrows are ignored unless the tracker screen and the list container are visible and
	/// blockArea is not enabled.
	/// </summary>
	private bool CanUseHotkeys()
	{
		return Singleton<IssueTrackerScreen>.Instance.Visible && iGUIHelper.IsVisible(this.container) && !this.blockArea.enabled;
	}

	/// <summary>
	/// Makes the list's scroll containers passive while such a message box is shown, and active
	/// again when it hides.
	/// </summary>
	private void HandleMessageBoxWithScroll(bool visible)
	{
		this.viewBuilder.SetScrollsContainerPassive(visible);
	}

	private void OnDestroy()
	{
		IGUIMsgWithScroll_VisibilityObserver.OnChangedS -= new Action<bool>(this.HandleMessageBoxWithScroll);
	}

	private void HandleArrow(bool down, IReusableData inputData)
	{
		if (this.isClashGroupMode)
		{
			this.HandleArrowsInClashGroupMode(down);
			return;
		}
		this.HandleArrowsInNoramlMode(down);
	}

	/// <summary>
	/// Steps to the neighbouring element that is not filtered out, relative to the current
	/// selection, and does nothing if none is found. The step is reported to Markers2 as a click
	/// rather than selecting here. selectedIssueByArrow is set first because SelectMarkerInternal
	/// reads it to focus without centering and then resets it.
	/// </summary>
	private void HandleArrowsInNoramlMode(bool down)
	{
		Predicate<MarkerElement2> predicate = (MarkerElement2 m) => !m.isFiltered;
		MarkerElement2 markerElement = ListUtil.FindConsecutiveElem(this.markers, this.selectedIssueElem, down, predicate, true);
		if (markerElement != null)
		{
			this.selectedIssueByArrow = true;
			Markers2.IssueClick issueClick = new Markers2.IssueClick(markerElement.markerComponent, false, null);
			Singleton<Markers2>.Instance.MarkerClicked(issueClick, true, Markers2.Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR);
		}
	}

	/// <summary>
	/// In clash mode the arrows move through the clash list. If HandleArrow yields null while a
	/// clash is selected, the issue itself is clicked in clash mode with no clash id. If it yields
	/// an id that differs from the selected one, that clash is clicked. In any other case nothing
	/// is sent.
	/// </summary>
	private void HandleArrowsInClashGroupMode(bool down)
	{
		if (!this.isClashGroupMode || this.selectedIssueElem == null)
		{
			return;
		}
		ClashId clashId = this.clashList.HandleArrow(down);
		if (clashId == null)
		{
			if (this.selectedClashId != null)
			{
				this.selectedIssueByArrow = true;
				Markers2.IssueClick issueClick = new Markers2.IssueClick(this.selectedIssueElem.markerComponent, false, true, null);
				Singleton<Markers2>.Instance.MarkerClicked(issueClick, true, Markers2.Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR);
				return;
			}
		}
		else if (this.selectedClashId == null || this.selectedClashId.GetId() != clashId.GetId())
		{
			this.selectedIssueByArrow = true;
			Markers2.IssueClick clashClick = new Markers2.IssueClick(this.selectedIssueElem.markerComponent, false, true, clashId);
			Singleton<Markers2>.Instance.MarkerClicked(clashClick, true, Markers2.Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR);
		}
	}

	/// <summary>
	/// An enabled blockArea also turns off arrow hotkeys through CanUseHotkeys. refreshRect re-lays
	/// out the container after the change.
	/// </summary>
	public void ToggleBlock(bool blocked)
	{
		this.blockArea.setEnabled(blocked);
		this.container.refreshRect();
	}

	public void ConnectClashFilerRequest(FilterRequest<ClashModel> request)
	{
		this.clashList.ConnectFilerRequest(request);
	}

	/// <summary>
	/// Issue filters feed the shared FilterImpl, whose OnFilterChanged is handled by
	/// OnFilterChanged.
	/// </summary>
	public void AddFilter(FilterRequest<MarkerElement2> request)
	{
		this.filter.ConnectRequest(request);
	}

	public void RemoveFilter(FilterRequest<MarkerElement2> request)
	{
		this.filter.DisconnectRequest(request);
	}

	/// <summary>
	/// Rebuilds from Markers2.markers. Clear resets the selection first, CreateMarker skips any
	/// duplicate GUID, and the sort here fires no event. The first unfiltered element is then
	/// selected when none is selected, which raises OnStateChanged through SelectMarkerInternal.
	/// Otherwise only FireListChanged runs.
	/// </summary>
	public void RebuildList()
	{
		this.Clear();
		List<MarkerComponent> markers = Singleton<Markers2>.Instance.markers;
		for (int i = 0; i < markers.Count; i++)
		{
			MarkerElement2 markerElement = this.CreateMarker(markers[i]);
			if (markerElement != null)
			{
				this.markers.Add(markerElement);
			}
		}
		this.SortMarkers(false);
		this.RefreshNoElementsLabel();
		if (this.selectedIssueElem == null)
		{
			this.SelectFirstMarker(true);
			return;
		}
		this.FireListChanged();
	}

	/// <summary>
	/// Marks the view dirty and reports a change in which only visibleMarkersListChanged is true.
	/// The selection and clash flags stay false.
	/// </summary>
	private void FireListChanged()
	{
		this.viewBuilder.SetDirty();
		if (this.OnStateChanged != null)
		{
			this.OnStateChanged(new GUIMarkersList.ChangeData(this.selectedIssueElem, this.selectedClashId, false, false, false, true, false, false));
		}
	}

	private void RefreshAllIssuesFilteredState(bool fireListChanged)
	{
		this.RefreshIssuesFilteredState(this.markers);
		this.RefreshNoElementsLabel();
		if (fireListChanged)
		{
			this.FireListChanged();
		}
	}

	/// <summary>
	/// Visibility is recorded before refiltering, so the view refocuses on the selection only if it
	/// was on screen beforehand. A selection that was scrolled out of view is not pulled back.
	/// </summary>
	private void OnFilterChanged()
	{
		bool selectedWasVisible = false;
		if (this.selectedIssueElem != null)
		{
			selectedWasVisible = this.viewBuilder.IsElemVisible(this.selectedIssueElem);
		}
		this.RefreshAllIssuesFilteredState(true);
		if (this.selectedIssueElem != null && selectedWasVisible)
		{
			this.viewBuilder.FocusOnElem(this.selectedIssueElem, 0f, false, false);
		}
	}

	/// <summary>
	/// Chooses between three empty states. If elements exist but all are filtered, the label shows
	/// the current filters string. If there are no elements and a sync is running, the loading
	/// indicator shows. If there are no elements and no sync, the label shows the no-issues text.
	/// When any element passes the filter, both are hidden. The layout is refreshed only when
	/// either visibility actually flipped.
	/// </summary>
	private void RefreshNoElementsLabel()
	{
		bool labelWasEnabled = this.noElementsLabel.enabled;
		bool loaderWasEnabled = this.issuesIsLoadingIndicator.enabled;
		bool allFiltered;
		// An empty list counts as all filtered so that it reaches the empty-state branches.
		if (this.markers.Any<MarkerElement2>())
		{
			allFiltered = this.markers.TrueForAll((MarkerElement2 m) => m.isFiltered);
		}
		else
		{
			allFiltered = true;
		}
		bool isSyncing = vim.Marker.api.IsSyncingList();
		if (allFiltered)
		{
			if (this.markers.Any<MarkerElement2>())
			{
				this.noElementsLabel.label.text = Singleton<GUIMarkers>.Instance.GetFiltersString();
				this.noElementsLabel.setEnabled(true);
				this.issuesIsLoadingIndicator.setEnabled(false);
			}
			else if (isSyncing)
			{
				this.issuesIsLoadingIndicator.setEnabled(true);
				this.noElementsLabel.setEnabled(false);
			}
			else
			{
				this.noElementsLabel.label.text = UserText.ThereAreNoIssues;
				this.noElementsLabel.setEnabled(true);
				this.issuesIsLoadingIndicator.setEnabled(false);
			}
		}
		else
		{
			this.issuesIsLoadingIndicator.setEnabled(false);
			this.noElementsLabel.setEnabled(false);
		}
		if (labelWasEnabled != this.noElementsLabel.enabled || loaderWasEnabled != this.issuesIsLoadingIndicator.enabled)
		{
			this.container.refreshRect();
		}
	}

	/// <summary>
	/// Writes each element's filter result twice: on the component as IsPassedFilter and inverted
	/// on the element as isFiltered. The count text is recomputed on every call, including the
	/// single-element calls from CreateMarker and SelectMarkerInternal.
	/// </summary>
	private void RefreshIssuesFilteredState(List<MarkerElement2> pmarkers)
	{
		foreach (MarkerElement2 markerElement in pmarkers)
		{
			bool isPassedFilter = this.filter.PassFilter(markerElement);
			markerElement.markerComponent.IsPassedFilter.Value = isPassedFilter;
			markerElement.isFiltered = !isPassedFilter;
		}
		this.RefreshIssuesCountText();
	}

	/// <summary>
	/// Returns the list to the top when the scene closes.
	/// </summary>
	private void OnBeforeSceneUnload()
	{
		this.scrollView.scrollPosition = Vector2.zero;
	}

	/// <summary>
	/// Every 0.4 seconds compares the 3D camera with the best look transform for the selected
	/// issue, falling back to the camera saved in its selected data. The highlight turns STRONG
	/// while the camera sits at that view and WEAK once it moves. Only the WEAK and STRONG states
	/// are switched, so a NONE highlight set by SelectMarkerInternal for a selected clash is left
	/// alone.
	/// </summary>
	private IEnumerator CheckThatUserStillInMarkerPosition()
	{
		float checkTime = 0.4f;
		while (true)
		{
			if (SceneBuilder.Instance != null && this.selectedIssueElem != null && this.selectedIssueElem.markerComponent != null && UnityHelpers.Camera3d != null)
			{
				bool cameraMoved = false;
				Transform transform = UnityHelpers.Camera3d.transform;
				vim.Marker.CameraTransform camera = this.selectedIssueElem.markerComponent.selectedData.Camera;
				BestLookAt2DIssue.LookTransform bestLookTransform = Singleton<Markers2>.Instance.TryGetBestIssueLookPosition(this.selectedIssueElem.markerComponent);
				if (bestLookTransform == null && camera != null)
				{
					bestLookTransform = new BestLookAt2DIssue.LookTransform
					{
						bestPos = TypeHelper.ToV3(camera.Position),
						forward = TypeHelper.ToV3(camera.Forward),
					};
				}
				// With no look transform at all, cameraMoved stays false, so a WEAK highlight is
				// raised to STRONG.
				if (bestLookTransform != null)
				{
					cameraMoved = (!this.SamePosition(transform, bestLookTransform) || !this.SameRotation(transform, bestLookTransform));
				}
				if (this.selectedIssueElem.highlight == MarkerElement2.eHighlight.WEAK && !cameraMoved)
				{
					this.selectedIssueElem.SetHighlight(MarkerElement2.eHighlight.STRONG);
				}
				else if (this.selectedIssueElem.highlight == MarkerElement2.eHighlight.STRONG && cameraMoved)
				{
					this.selectedIssueElem.SetHighlight(MarkerElement2.eHighlight.WEAK);
				}
			}
			yield return new WaitForSeconds(checkTime);
		}
	}

	/// <summary>
	/// Compares each axis separately against a tolerance of 0.0001. Example: a difference of
	/// 0.00005 on x counts as the same position, while 0.0002 does not.
	/// </summary>
	private bool SamePosition(Transform ctransform, BestLookAt2DIssue.LookTransform look)
	{
		float tolerance = 0.0001f;
		Vector3 delta = ctransform.position - look.bestPos;
		return Mathf.Abs(delta.x) < tolerance && Mathf.Abs(delta.y) < tolerance && Mathf.Abs(delta.z) < tolerance;
	}

	/// <summary>
	/// If the target forward vector's absolute dot product with up exceeds 0.864, the rotation is
	/// always treated as the same. Otherwise the forward vectors are compared per axis within
	/// 0.0001. Example: a target forward of (0,-1,0) gives 1, so any camera rotation matches.
	/// </summary>
	private bool SameRotation(Transform ctransform, BestLookAt2DIssue.LookTransform look)
	{
		Vector3 delta = ctransform.forward - look.forward;
		float tolerance = 0.0001f;
		return Mathf.Abs(Vector3.Dot(look.forward, Vector3.up)) > 0.864 || (Mathf.Abs(delta.x) < tolerance && Mathf.Abs(delta.y) < tolerance && Mathf.Abs(delta.z) < tolerance);
	}

	/// <summary>
	/// Outside clash mode this counts elements that pass the filter, and in any select mode
	/// (delete, export, multi-edit) also the selected ones among them. Example: 10 elements, 7
	/// unfiltered and 3 of those selected in delete mode gives ShowSelectedView(3, 7). In clash
	/// mode it shows the clash count instead.
	/// </summary>
	private void RefreshIssuesCountText()
	{
		if (!this.isClashGroupMode)
		{
			int selectedCount = 0;
			int unfilteredCount = 0;
			bool inSelectMode = this.currentMode != MarkerElement2.State.NORMAL;
			foreach (MarkerElement2 markerElement in this.markers)
			{
				if (!markerElement.isFiltered)
				{
					unfilteredCount++;
					if (inSelectMode && markerElement.IsSelected())
					{
						selectedCount++;
					}
				}
			}
			if (inSelectMode)
			{
				this.issuesCountLabel.ShowSelectedView(selectedCount, unfilteredCount);
				return;
			}
			this.issuesCountLabel.ShowNormalView(unfilteredCount);
			return;
		}
		else
		{
			this.issuesCountLabel.ShowClashView(this.ClashesList.Count);
		}
	}

	/// <summary>
	/// A double-click is the same component clicked in consecutive frames. Example: clicks in frame
	/// 100 and frame 101 form a double-click, but frame 100 then frame 102 is two single clicks.
	/// sameIssueClicked is set only for the duration of MarkerClicked, so SelectMarkerInternal can
	/// report a re-click of the current issue. The current clash mode is passed along with the
	/// click.
	/// </summary>
	private void OnMarkerAreaClicked(MarkerElement2 marker)
	{
		if (this.lastMarkerClick == marker.markerComponent && Time.frameCount - this.lastFrameCountClick == 1)
		{
			this.HandleonAreaDoubleClicked(marker);
			return;
		}
		this.lastFrameCountClick = Time.frameCount;
		this.lastMarkerClick = marker.markerComponent;
		if (this.selectedIssueElem == marker)
		{
			this.sameIssueClicked = true;
		}
		Markers2.IssueClick issueClick = new Markers2.IssueClick(marker.markerComponent, false, this.isClashGroupMode, null);
		Singleton<Markers2>.Instance.MarkerClicked(issueClick, true, Markers2.Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR);
		this.sameIssueClicked = false;
	}

	private void HandleonAreaDoubleClicked(MarkerElement2 marker)
	{
		Singleton<Markers2>.Instance.MarkerDoubleClickedInGUI(marker.markerComponent);
	}

	/// <summary>
	/// The back action on the count bar toggles the group closed through the same path as clicking
	/// the group icon.
	/// </summary>
	private void HandleClashClickBack()
	{
		if (this.isClashGroupMode && this.selectedIssueElem != null)
		{
			this.HandleClashGroupClicked(this.selectedIssueElem);
		}
	}

	/// <summary>
	/// Always asks Markers2 for the opposite of the current clash mode.
	/// </summary>
	private void HandleClashGroupClicked(MarkerElement2 marker)
	{
		bool openClashMode = !this.isClashGroupMode;
		Singleton<Markers2>.Instance.MarkerClashGroupIconClickedInGUI(marker.markerComponent, openClashMode);
	}

	/// <summary>
	/// Matches by component reference, not by GUID.
	/// </summary>
	public bool Contains(MarkerComponent comp)
	{
		return this.markers.FindIndex((MarkerElement2 m) => m.markerComponent == comp) >= 0;
	}

	/// <summary>
	/// Does nothing if the component has no element in this list.
	/// </summary>
	public void HandleCommentsReaded(MarkerComponent comp)
	{
		MarkerElement2 markerElement = this.FindBy(comp);
		if (markerElement != null)
		{
			markerElement.Refresh(comp);
			comp.RefreshLastCheckedNotifications();
		}
	}

	/// <summary>
	/// Components without an element are skipped. Each removed element loses its view first. If the
	/// selection was removed it is cleared with markersListChanged false, because FireListChanged
	/// follows anyway. OnMultiSelectedMarkersChanged fires only if a removed element was picked in
	/// multi-select mode.
	/// </summary>
	public void DeleteMarkers(List<MarkerComponent> comps)
	{
		bool selectedRemoved = false;
		bool multiSelectedRemoved = false;
		foreach (MarkerComponent comp in comps)
		{
			int index = this.markers.FindIndex((MarkerElement2 m) => m.markerComponent == comp);
			if (index >= 0)
			{
				MarkerElement2 markerElement = this.markers[index];
				this.viewBuilder.RemoveView(markerElement);
				if (this.selectedIssueElem == markerElement)
				{
					selectedRemoved = true;
				}
				if (this.IsInMultiSelectMode() && markerElement.IsSelected())
				{
					multiSelectedRemoved = true;
				}
				this.markers.RemoveAt(index);
			}
		}
		if (selectedRemoved)
		{
			this.ClearSelectedMarkerInternal(false);
		}
		this.RefreshNoElementsLabel();
		this.FireListChanged();
		if (multiSelectedRemoved && this.OnMultiSelectedMarkersChanged != null)
		{
			this.OnMultiSelectedMarkersChanged();
		}
		this.RefreshIssuesCountText();
	}

	/// <summary>
	/// Prefers the first eligible element after the selection, then the last one before it.
	/// Eligible means unfiltered and not excluded. With no selection, or a selection no longer
	/// listed, it takes the first eligible element. Example: list A B C D, C selected, excluding C
	/// and D, finds nothing forward and then B backward. If nothing is eligible the selection stays
	/// as it is.
	/// </summary>
	public void SelectNextMarker(List<MarkerComponent> excludeMarkers)
	{
		Predicate<MarkerElement2> predicate = (MarkerElement2 m) => !m.isFiltered && !excludeMarkers.Contains(m.markerComponent);
		MarkerElement2 markerElement = null;
		if (this.selectedIssueElem == null)
		{
			markerElement = this.markers.Find(predicate);
		}
		else
		{
			int selectedIndex = this.markers.FindIndex((MarkerElement2 m) => m == this.selectedIssueElem);
			if (selectedIndex >= 0)
			{
				int nextIndex = this.markers.FindIndex(selectedIndex + 1, predicate);
				if (nextIndex >= 0)
				{
					markerElement = this.markers[nextIndex];
				}
				else if (selectedIndex > 0)
				{
					// selectedIndex is greater than 0 here, so selectedIndex - 1 is a valid start index
					// for the backward search.
					int previousIndex = this.markers.FindLastIndex(selectedIndex - 1, predicate);
					if (previousIndex >= 0)
					{
						markerElement = this.markers[previousIndex];
					}
				}
			}
			else
			{
				markerElement = this.markers.Find(predicate);
			}
		}
		if (markerElement != null)
		{
			this.SelectMarkerInternalNoClash(markerElement, false);
		}
	}

	/// <summary>
	/// Refreshes each changed element that is listed and records its isFiltered value beside it at
	/// the same index. Filters are then recomputed only for those elements, to detect any that
	/// flipped.
	/// </summary>
	public void HandleMarkersChanged(List<Markers2.IssueChange> changes)
	{
		List<MarkerElement2> changedElements = new List<MarkerElement2>();
		List<bool> wasFiltered = new List<bool>();
		foreach (Markers2.IssueChange issueChange in changes)
		{
			MarkerElement2 markerElement = this.FindBy(issueChange.issue);
			if (markerElement != null)
			{
				markerElement.Refresh(issueChange.issue);
				changedElements.Add(markerElement);
				wasFiltered.Add(markerElement.isFiltered);
			}
		}
		if (changedElements.Count > 0)
		{
			this.RefreshIssuesFilteredState(changedElements);
			bool filteredChanged = false;
			for (int i = 0; i < changedElements.Count; i++)
			{
				if (changedElements[i].isFiltered != wasFiltered[i])
				{
					filteredChanged = true;
					break;
				}
			}
			this.RefreshNoElementsLabel();
			// A reorder also counts as a visible list change.
			filteredChanged |= this.TryMoveChangedElementsUpInList(changedElements);
			bool clashListRefreshed = false;
			Guid guid;
			// In clash mode, a change to the selected issue's Clash field re-runs the selection
			// with a forced clash-list refresh. That path raises OnStateChanged itself, so
			// FireListChanged is skipped to avoid a second event.
			if (this.TryGetSelectedIssueGuid(out guid) && this.isClashGroupMode)
			{
				Markers2.IssueChange selectedIssueChange = changes.Find((Markers2.IssueChange ch) => ch.issue.data.GUID == guid);
				if (selectedIssueChange != null && (selectedIssueChange.fields & vim.Marker.Field.Clash) != vim.Marker.Field.NONE)
				{
					this.SelectMarkerInternal(this.selectedIssueElem, this.isClashGroupMode, this.selectedClashId, true, filteredChanged);
					clashListRefreshed = true;
				}
			}
			if (filteredChanged && !clashListRefreshed)
			{
				this.FireListChanged();
			}
		}
	}

	/// <summary>
	/// Acts only while the tracker screen and this list are visible, and only when the sort uses
	/// unread-first, last update date or last comment date. The selected element is never moved.
	/// Any other element moves up if, under unread-first, its notifications changed, or if a date
	/// used by the sort changed. Returns true if anything moved.
	/// </summary>
	public bool TryMoveChangedElementsUpInList(List<MarkerElement2> elems)
	{
		bool moved = false;
		if (Singleton<IssueTrackerScreen>.Instance.Visible && this.isVisible())
		{
			bool unreadFirst = this.MarkerComparer.IsUnreadFirst();
			bool byUpdateDate = this.MarkerComparer.HasSortingOfType(SortingType.LastUpdateDate);
			bool byCommentDate = this.MarkerComparer.HasSortingOfType(SortingType.LastCommentDate);
			if (!(unreadFirst || byUpdateDate || byCommentDate))
			{
				return false;
			}
			for (int i = 0; i < elems.Count; i++)
			{
				MarkerElement2 markerElement = elems[i];
				if (markerElement != this.selectedIssueElem)
				{
					bool changed;
					if (!unreadFirst || !markerElement.markerComponent.CheckHasNotificationsChanged())
					{
						changed = (byUpdateDate && markerElement.markerComponent.CheckUpdateDateChanged()) || (byCommentDate && markerElement.markerComponent.CheckCommentDateChanged());
					}
					else
					{
						changed = true;
					}
					// Called on every examined element after its checks, whether or not it moves.
					markerElement.markerComponent.RefreshCheckableValuesFromData();
					if (changed)
					{
						moved |= this.TryMoveIssueHigherInTheList(markerElement);
					}
				}
			}
		}
		return moved;
	}

	/// <summary>
	/// Scans from the top and moves the element to the first index whose element does not rank
	/// above it, so moves only ever go upward. Reaching the element itself means no move. Example:
	/// [A,B,C,D] with C after A but not after B becomes [A,C,B,D].
	/// </summary>
	private bool TryMoveIssueHigherInTheList(MarkerElement2 marker)
	{
		for (int i = 0; i < this.markers.Count; i++)
		{
			MarkerElement2 markerElement = this.markers[i];
			if (markerElement == marker)
			{
				return false;
			}
			if (this.MarkerComparer.Compare(marker, markerElement) <= 0)
			{
				return this.MoveMarkerToPosition(marker, i);
			}
		}
		return false;
	}

	/// <summary>
	/// Removes and then reinserts the element, clamping the index to the shortened list. The
	/// selected element is refocused. For other elements, the view compensates the scroll for the
	/// move from the old index to the new one.
	/// </summary>
	private bool MoveMarkerToPosition(MarkerElement2 marker, int i)
	{
		int currentIndex = this.markers.IndexOf(marker);
		if (currentIndex >= 0)
		{
			this.markers.RemoveAt(currentIndex);
			i = Mathf.Clamp(i, 0, this.markers.Count);
			this.markers.Insert(i, marker);
			if (marker == this.selectedIssueElem)
			{
				this.viewBuilder.FocusOnElem(marker, 0f, false, false);
			}
			else
			{
				this.viewBuilder.CompensateFromElementMove(currentIndex, i);
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Checkbox toggles also set the shift-click anchor.
	/// </summary>
	private void OnMarkerSelectClick(MarkerElement2 marker, bool isSelected)
	{
		this.lastMarkerToggled = marker;
		this.RefreshIssuesCountText();
		if (this.IsInMultiSelectMode() && this.OnMultiSelectedMarkersChanged != null)
		{
			this.OnMultiSelectedMarkersChanged();
		}
	}

	/// <summary>
	/// Filtered elements are left out even if they are selected, so the delete acts only on what
	/// passes the filter.
	/// </summary>
	public List<MarkerElement2> GetSelected()
	{
		return this.markers.FindAll((MarkerElement2 m) => !m.isFiltered && m.IsSelected());
	}

	public bool IsInDeleteMode()
	{
		return this.currentMode == MarkerElement2.State.DELETE;
	}

	/// <summary>
	/// currentMode is set before ToggleTopSelectViewPart because that method refreshes the count
	/// text, which reads currentMode to choose the selected view.
	/// </summary>
	public void ShowDeleteView()
	{
		this.currentMode = MarkerElement2.State.DELETE;
		this.barDeleteMarkers.setEnabled(true);
		this.barDeleteMarkers.container.refreshRect();
		this.ToggleTopSelectViewPart(true);
		this.markers.ForEach(delegate(MarkerElement2 m)
		{
			m.RefreshState(MarkerElement2.State.DELETE, false);
		});
	}

	/// <summary>
	/// Does nothing unless delete mode is active.
	/// </summary>
	public void HideDeleteView()
	{
		if (!this.IsInDeleteMode())
		{
			return;
		}
		this.currentMode = MarkerElement2.State.NORMAL;
		this.markers.ForEach(delegate(MarkerElement2 m)
		{
			m.RefreshState(MarkerElement2.State.NORMAL, false);
		});
		this.ToggleTopSelectViewPart(false);
		this.barDeleteMarkers.setEnabled(false);
	}

	/// <summary>
	/// Lays out in rows of 48 units. Select modes use 2 top rows (y 96, bottom margin 192) and the
	/// normal view uses 3 (y 144, bottom margin 240). The search bar is hidden while selecting.
	/// </summary>
	private void ToggleTopSelectViewPart(bool selected)
	{
		int topRows = selected ? 2 : 3;
		this.scrollContainer.setY((float)(topRows * 48));
		this.searchBar.setEnabled(!selected);
		this.scrollContainer.setMargin(new RectOffset(0, 0, 0, (topRows + 2) * 48));
		this.RefreshIssuesCountText();
		this.scrollContainer.container.refreshRect();
	}

	/// <summary>
	/// Marks every element, filtered ones included, but GetSelected ignores filtered ones when
	/// deleting.
	/// </summary>
	private void HandleDeleteSelectAll()
	{
		this.markers.ForEach(delegate(MarkerElement2 m)
		{
			m.ToggleSelectForDelete(true);
		});
		this.RefreshIssuesCountText();
	}

	/// <summary>
	/// Only raises OnDeleteDone. Leaving delete mode is left to its listeners.
	/// </summary>
	private void OnDeleteCancel()
	{
		if (this.OnDeleteDone != null)
		{
			this.OnDeleteDone();
		}
	}

	/// <summary>
	/// The selection is taken when the button is clicked, before confirmation. If confirmed,
	/// deletion goes through Markers2. OnDeleteDone fires whether the user confirms or declines,
	/// and fires straight away with no dialog when nothing is selected.
	/// </summary>
	private void DeleteSelected()
	{
		List<MarkerElement2> dmarkers = this.GetSelected();
		Action<bool> action = delegate(bool ok)
		{
			if (ok)
			{
				List<MarkerComponent> comps = dmarkers.ConvertAll((MarkerElement2 m) => m.markerComponent);
				Singleton<Markers2>.Instance.DeleteMarkers(comps);
			}
			if (this.OnDeleteDone != null)
			{
				this.OnDeleteDone();
			}
		};
		if (dmarkers.Count > 0)
		{
			string subject = string.Format(UserText.DeleteIssues, dmarkers.Count);
			MessageBoxPopup.Instance.ShowConfirmation(subject, action);
			return;
		}
		if (this.OnDeleteDone != null)
		{
			this.OnDeleteDone();
		}
	}

	public bool IsInMultiSelectMode()
	{
		return this.currentMode == MarkerElement2.State.MULTI_EDIT;
	}

	/// <summary>
	/// Entering multi-select clears every element's pick, unlike export mode, which starts with
	/// everything selected.
	/// </summary>
	public void ShowMultiSelectView()
	{
		this.currentMode = MarkerElement2.State.MULTI_EDIT;
		this.barMultiSelectMarkers.setEnabled(true);
		this.ToggleTopSelectViewPart(true);
		this.barMultiSelectMarkers.container.refreshRect();
		this.markers.ForEach(delegate(MarkerElement2 m)
		{
			m.ToggleMultiSelect(false);
		});
		this.RefreshIssuesCountText();
	}

	public void HideMultiSelectView()
	{
		if (!this.IsInMultiSelectMode())
		{
			return;
		}
		this.currentMode = MarkerElement2.State.NORMAL;
		this.markers.ForEach(delegate(MarkerElement2 m)
		{
			m.RefreshState(this.currentMode, false);
		});
		this.barMultiSelectMarkers.setEnabled(false);
		this.ToggleTopSelectViewPart(false);
	}

	/// <summary>
	/// Shows or hides the bar only; currentMode is untouched.
	/// </summary>
	public void ToggleMultiSelectBar(bool visible)
	{
		this.barMultiSelectMarkers.setEnabled(visible);
		this.barMultiSelectMarkers.container.refreshRect();
	}

	/// <summary>
	/// Picks every element, filtered ones included.
	/// </summary>
	private void FireMultiSelectPickAllClicked()
	{
		this.markers.ForEach(delegate(MarkerElement2 m)
		{
			m.ToggleMultiSelect(true);
		});
		if (this.OnMultiSelectedMarkersChanged != null)
		{
			this.OnMultiSelectedMarkersChanged();
		}
		this.RefreshIssuesCountText();
	}

	private void FireMultiSelectStartEdit()
	{
		if (this.OnMultiSelectStartEdit != null)
		{
			this.OnMultiSelectStartEdit();
		}
	}

	private void FireMultiSelectCancelClicked()
	{
		if (this.OnMultiSelectCancel != null)
		{
			this.OnMultiSelectCancel();
		}
	}

	public bool IsInExportMode()
	{
		return this.currentMode == MarkerElement2.State.EXPORT;
	}

	/// <summary>
	/// Every element starts selected for export.
	/// </summary>
	public void ShowExportView()
	{
		this.currentMode = MarkerElement2.State.EXPORT;
		this.barExportSelectMarkers.setEnabled(true);
		this.ToggleTopSelectViewPart(true);
		this.barExportSelectMarkers.container.refreshRect();
		this.markers.ForEach(delegate(MarkerElement2 m)
		{
			m.ToggleSelectForExport(true);
		});
		this.RefreshIssuesCountText();
	}

	public void HideExportView()
	{
		if (!this.IsInExportMode())
		{
			return;
		}
		this.currentMode = MarkerElement2.State.NORMAL;
		this.markers.ForEach(delegate(MarkerElement2 m)
		{
			m.RefreshState(this.currentMode, false);
		});
		this.barExportSelectMarkers.setEnabled(false);
		this.ToggleTopSelectViewPart(false);
	}

	private void OnExportDoneClicked()
	{
		if (this.OnExportDone != null)
		{
			this.OnExportDone();
		}
		this.RefreshIssuesCountText();
	}

	private void OnExportUnselectClicked()
	{
		this.markers.ForEach(delegate(MarkerElement2 m)
		{
			m.ToggleSelectForExport(false);
		});
		this.RefreshIssuesCountText();
	}

	/// <summary>
	/// Unselects first, so OnExportDone listeners see no element selected for export.
	/// </summary>
	private void OnExportCancelClicked()
	{
		this.OnExportUnselectClicked();
		this.OnExportDoneClicked();
	}

	/// <summary>
	/// Clears the views, then the list, then the selection. The selection step fires OnStateChanged
	/// with markersListChanged true only when something was selected.
	/// </summary>
	private void Clear()
	{
		this.viewBuilder.Clear();
		this.markers.Clear();
		this.ClearSelectedMarker();
	}

	/// <summary>
	/// Each new component is inserted at its sorted place, and CreateMarker skips components whose
	/// GUID is already listed. Afterwards the first unfiltered element is selected if none is,
	/// otherwise the list-changed event fires.
	/// </summary>
	public void AddNewMarkers(List<MarkerComponent> markerComps)
	{
		foreach (MarkerComponent markerComp in markerComps)
		{
			MarkerElement2 markerElement = this.CreateMarker(markerComp);
			if (markerElement != null)
			{
				// BinarySearch relies on the markers list being sorted by MarkerComparer. An equal
				// match returns that index, and the new element is inserted before it. A miss
				// returns the complement of the insertion point, so ~index gives that point, e.g. -3
				// becomes 2.
				int index = this.markers.BinarySearch(markerElement, this.MarkerComparer);
				if (index < 0)
				{
					index = ~index;
					this.markers.Insert(index, markerElement);
				}
				else
				{
					this.markers.Insert(index, markerElement);
				}
			}
		}
		this.RefreshNoElementsLabel();
		if (this.selectedIssueElem == null)
		{
			this.SelectFirstMarker(true);
			return;
		}
		this.FireListChanged();
	}

	/// <summary>
	/// Returns null for a GUID that is already listed. It subscribes this list to the element's
	/// events and applies the current mode, so elements added during a select mode show the
	/// matching state. isFiltered is also set before the element is placed in the list.
	/// </summary>
	private MarkerElement2 CreateMarker(MarkerComponent markerComp)
	{
		if (this.markers.Exists((MarkerElement2 m) => m.markerComponent.data.GUID == markerComp.data.GUID))
		{
			return null;
		}
		MarkerElement2 markerElement = new MarkerElement2(markerComp);
		markerElement.onSelect += new Action<MarkerElement2, bool>(this.OnMarkerSelectClick);
		markerElement.onAreaClicked += new Action<MarkerElement2>(this.OnMarkerAreaClicked);
		markerElement.onAreaSelectShiftClicked += new Action<MarkerElement2>(this.HandleAreaSelectShiftClicked);
		markerElement.onAreaDoubleClicked += new Action<MarkerElement2>(this.HandleonAreaDoubleClicked);
		markerElement.onClashGroupClicked += new Action<MarkerElement2>(this.HandleClashGroupClicked);
		markerElement.RefreshState(this.currentMode, false);
		this.RefreshIssuesFilteredState(new List<MarkerElement2>
		{
			markerElement
		});
		return markerElement;
	}

	/// <summary>
	/// Acts only in delete, export or multi-select mode. The range runs from the last toggled
	/// element, or the selection if there is none, to the clicked one. UIHelper.ShiftToggle
	/// supplies the range and the state to apply, and the mode-specific toggle is applied to each
	/// element in it. The clicked element becomes the next anchor.
	/// </summary>
	private void HandleAreaSelectShiftClicked(MarkerElement2 clickedMarker)
	{
		if (this.IsInDeleteMode() || this.IsInExportMode() || this.IsInMultiSelectMode())
		{
			MarkerElement2 markerElement = this.lastMarkerToggled ?? this.selectedIssueElem;
			bool toggleState;
			List<MarkerElement2> range;
			UIHelper.ShiftToggle<MarkerElement2>(this.markers, markerElement, clickedMarker, out range, out toggleState);
			Action<MarkerElement2> action = delegate(MarkerElement2 m)
			{
			};
			if (this.IsInDeleteMode())
			{
				action = delegate(MarkerElement2 m)
				{
					m.ToggleSelectForDelete(toggleState);
				};
			}
			else if (this.IsInExportMode())
			{
				action = delegate(MarkerElement2 m)
				{
					m.ToggleSelectForExport(toggleState);
				};
			}
			else if (this.IsInMultiSelectMode())
			{
				action = delegate(MarkerElement2 m)
				{
					m.ToggleMultiSelect(toggleState);
				};
			}
			range.ForEach(action);
			this.RefreshIssuesCountText();
			this.lastMarkerToggled = clickedMarker;
		}
		if (this.IsInMultiSelectMode() && this.OnMultiSelectedMarkersChanged != null)
		{
			this.OnMultiSelectedMarkersChanged();
		}
	}

	/// <summary>
	/// After sorting, every element's checkable baseline is refreshed from its data, and the view
	/// refocuses on the selection.
	/// </summary>
	public void SortMarkers(bool fireChange = true)
	{
		this.markers.Sort(this.MarkerComparer);
		this.markers.ForEach(delegate(MarkerElement2 m)
		{
			m.markerComponent.RefreshCheckableValuesFromData();
		});
		this.viewBuilder.FocusOnElem(this.selectedIssueElem, 0f, false, false);
		if (fireChange)
		{
			this.FireListChanged();
		}
	}

	/// <summary>
	/// Selects the first unfiltered element. If every element is filtered nothing is selected and
	/// no event fires.
	/// </summary>
	private void SelectFirstMarker(bool markersListChanged)
	{
		if (!this.markers.Any<MarkerElement2>())
		{
			return;
		}
		MarkerElement2 markerElement = this.markers.Find((MarkerElement2 m) => !m.isFiltered);
		if (markerElement != null)
		{
			this.SelectMarkerInternalNoClash(markerElement, markersListChanged);
		}
	}

	/// <summary>
	/// Reports the visible list as changed in the resulting ChangeData.
	/// </summary>
	public void ClearSelectedMarker()
	{
		this.ClearSelectedMarkerInternal(true);
	}

	private void ClearSelectedMarkerInternal(bool markersListChanged)
	{
		this.SelectMarkerInternalNoClash(null, markersListChanged);
	}

	/// <summary>
	/// Re-selecting the current issue keeps its clash mode and clash. Any other issue is selected
	/// without clash mode.
	/// </summary>
	public void SelectIssueAndPreserveCurrentClashModeIfTheSame(MarkerComponent comp)
	{
		MarkerElement2 markerElement = this.FindBy(comp);
		if (markerElement == null)
		{
			return;
		}
		if (this.selectedIssueElem != null && this.selectedIssueElem.markerComponent == comp)
		{
			this.SelectMarkerInternal(markerElement, this.isClashGroupMode, this.selectedClashId, false, false);
			return;
		}
		this.SelectMarkerInternalNoClash(markerElement, false);
	}

	/// <summary>
	/// Opening starts at the clash id that MarkersHelper.CreateClashId builds from the issue's
	/// selected data and 0. Closing passes no clash.
	/// </summary>
	public void ToggleClashMode(MarkerComponent comp, bool openClashMode)
	{
		MarkerElement2 markerElement = this.FindBy(comp);
		if (markerElement == null)
		{
			return;
		}
		ClashId clashId = null;
		if (openClashMode)
		{
			clashId = MarkersHelper.CreateClashId(comp.selectedData, 0);
		}
		this.SelectMarkerInternal(markerElement, openClashMode, clashId, false, false);
	}

	/// <summary>
	/// Components without an element here are ignored.
	/// </summary>
	public void SelectMarker(MarkerComponent comp, bool openClashMode, ClashId clashId)
	{
		MarkerElement2 markerElement = this.FindBy(comp);
		if (markerElement == null)
		{
			return;
		}
		this.SelectMarkerInternal(markerElement, openClashMode, clashId, false, false);
	}

	private void SelectMarkerInternalNoClash(MarkerElement2 marker, bool markersListChanged)
	{
		this.SelectMarkerInternal(marker, false, null, false, markersListChanged);
	}

	/// <summary>
	/// Central selection step that every selection path reaches, including clearing with null. It
	/// applies the new issue, the clash mode and the clash, then reports the differences in one
	/// ChangeData.
	/// </summary>
	private void SelectMarkerInternal(MarkerElement2 marker, bool openClashMode, ClashId clashId, bool forceRefreshClashList, bool markersListChanged)
	{
		MarkerElement2 previousElem = this.selectedIssueElem;
		ClashModel previousClash = this.selectedClash;
		bool wasClashGroupMode = this.isClashGroupMode;
		// Clearing when nothing is selected returns early and fires no event.
		if (this.selectedIssueElem == marker && marker == null)
		{
			return;
		}
		// Clash mode opens only for an issue that has clashes. Asking for it on any other issue
		// selects that issue normally.
		openClashMode = openClashMode && marker != null && MarkersHelper.HasClashes(marker.markerComponent.selectedData);
		bool sameIssue = this.selectedIssueElem == marker;
		// The previous element loses its highlight, its open group and its selected flag.
		if (!sameIssue && this.selectedIssueElem != null)
		{
			this.selectedIssueElem.SetHighlight(MarkerElement2.eHighlight.NONE);
			this.selectedIssueElem.ToggleClashGroup(false);
			this.selectedIssueElem.markerComponent.IsSelectedInMainList.Value = false;
		}
		this.selectedIssueElem = marker;
		this.lastMarkerToggled = this.selectedIssueElem;
		if (this.selectedIssueElem != null)
		{
			this.selectedIssueElem.markerComponent.IsSelectedInMainList.Value = true;
			this.selectedIssueElem.ToggleClashGroup(openClashMode);
			if (openClashMode)
			{
				// The list scroll position is saved only on entering clash mode, not when moving
				// between groups, so leaving restores the pre-clash position.
				if (!wasClashGroupMode)
				{
					this.lastScrollposWhenOpenClashGroup = this.viewBuilder.GetScrollPosition();
				}
				IssueFiltersPanel issueFiltersPanel = Singleton<IssueFiltersPanel>.Instance;
				HashSet<Guid> customIssues = new HashSet<Guid>
				{
					this.selectedIssueElem.markerComponent.data.GUID
				};
				// Restricts the issue filters to this one GUID while the group is open. The
				// restriction is removed at the end of this method once clash mode ends.
				issueFiltersPanel.SetCustomIssuesFilter(customIssues);
				this.OpenClashGroup(this.selectedIssueElem, clashId, forceRefreshClashList);
			}
			else
			{
				this.CloseClashGroup();
			}
			// With a clash selected the issue row is not highlighted. The camera coroutine never
			// changes a NONE highlight.
			if (this.selectedClash == null)
			{
				this.selectedIssueElem.SetHighlight(MarkerElement2.eHighlight.STRONG);
			}
			else
			{
				this.selectedIssueElem.SetHighlight(MarkerElement2.eHighlight.NONE);
			}
			Singleton<Markers2>.Instance.SyncComments(this.selectedIssueElem.markerComponent.data, null);
			Singleton<FeaturesHlp>.Instance.FlyMode = true;
			// Centering with a 0.2 offset applies only to selections that did not come from the
			// arrows, were not made in clash mode and do not open a group.
			bool centerIssue = !this.selectedIssueByArrow && !wasClashGroupMode && !this.selectedIssueElem.isClashGroupOpened;
			if (wasClashGroupMode && !this.selectedIssueElem.isClashGroupOpened)
			{
				this.viewBuilder.SetScrollPosition(this.lastScrollposWhenOpenClashGroup);
				this.lastScrollposWhenOpenClashGroup = 0f;
			}
			this.viewBuilder.FocusOnElem(this.selectedIssueElem, centerIssue ? 0.2f : 0f, false, this.selectedIssueByArrow);
			// Reset here so each arrow-driven selection affects only one focus.
			this.selectedIssueByArrow = false;
		}
		else
		{
			this.CloseClashGroup();
		}
		bool clashModeChanged = wasClashGroupMode != this.isClashGroupMode;
		bool issueChanged = previousElem != this.selectedIssueElem;
		// When the mode flips, or the group issue changes within clash mode, the scroll view
		// height is set to elemHeight (117) in clash mode and to 1 otherwise. All filter states
		// and the empty label are then recomputed.
		if (clashModeChanged || (this.isClashGroupMode && issueChanged))
		{
			if (this.isClashGroupMode)
			{
				this.scrollView.setHeight(elemHeight);
			}
			else
			{
				this.scrollView.setHeight(1f);
			}
			this.RefreshIssuesFilteredState(this.markers);
			this.RefreshNoElementsLabel();
		}
		if (clashModeChanged)
		{
			this.RefreshIssuesCountText();
		}
		this.clashesFilterContainer.setEnabled(this.isClashGroupMode);
		this.issuesFilterContainer.setEnabled(!this.isClashGroupMode);
		// Combines a click-reported repeat with an internal one, then clears the click flag.
		bool reportSameIssue = this.sameIssueClicked || sameIssue;
		this.sameIssueClicked = false;
		// Filter state is recomputed for the previous and the new element after their selection
		// flags changed.
		if (previousElem != null)
		{
			this.RefreshIssuesFilteredState(new List<MarkerElement2>
			{
				previousElem
			});
		}
		if (marker != null)
		{
			this.RefreshIssuesFilteredState(new List<MarkerElement2>
			{
				marker
			});
		}
		if (this.OnStateChanged != null)
		{
			// visibleClashListChanged is always true on this path. visibleMarkersListChanged is
			// true if the clash mode flipped or the caller reported a list change.
			GUIMarkersList.ChangeData changeData = new GUIMarkersList.ChangeData(this.selectedIssueElem, this.selectedClashId, issueChanged, previousClash != this.selectedClash, clashModeChanged, clashModeChanged || markersListChanged, true, reportSameIssue);
			changeData.previousIssueWasNull = (previousElem == null);
			this.OnStateChanged(changeData);
		}
		// Clears the custom filter only after listeners have seen the change.
		if (wasClashGroupMode && !this.isClashGroupMode)
		{
			Singleton<IssueFiltersPanel>.Instance.ClearCustomClusterFilter();
		}
	}

	/// <summary>
	/// The clash to select is applied after the list is refreshed for the group issue.
	/// </summary>
	private void OpenClashGroup(MarkerElement2 clashGroupIssue, ClashId clashToSelect, bool forceRefreshClashList)
	{
		this.clashList.IsVisible = true;
		this.clashList.Refresh(clashGroupIssue.markerComponent, forceRefreshClashList);
		this.clashList.SelectClash(clashToSelect);
	}

	private void CloseClashGroup()
	{
		this.clashList.IsVisible = false;
		this.clashList.Clear();
	}

	/// <summary>
	/// Reports only that the visible clash list changed.
	/// </summary>
	private void ClashList_OnListFilterChanged()
	{
		if (this.OnStateChanged != null)
		{
			this.OnStateChanged(new GUIMarkersList.ChangeData(this.selectedIssueElem, this.selectedClashId, false, false, false, false, true, false));
		}
	}

	/// <summary>
	/// The click is passed to Markers2 with the clash id, and only while a group is open.
	/// </summary>
	private void ClashList_OnClashClicked(ClashModel clash)
	{
		if (this.selectedIssueElem == null || !this.isClashGroupMode)
		{
			return;
		}
		Markers2.IssueClick issueClick = new Markers2.IssueClick(this.selectedIssueElem.markerComponent, false, true, clash.id);
		Singleton<Markers2>.Instance.MarkerClicked(issueClick, true, Markers2.Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR);
	}

	private void ClashList_OnClashDoubleClicked(ClashModel clash)
	{
		if (this.selectedIssueElem == null || !this.isClashGroupMode || clash == null)
		{
			return;
		}
		Singleton<Markers2>.Instance.ClashDoubleClickedInGUI(this.selectedIssueElem.markerComponent, clash.id);
	}

	/// <summary>
	/// Linear search by component reference. A null component returns null.
	/// </summary>
	private MarkerElement2 FindBy(MarkerComponent comp)
	{
		if (comp == null)
		{
			return null;
		}
		return this.markers.Where((MarkerElement2 m) => m.markerComponent == comp).FirstOrDefault<MarkerElement2>();
	}

	/// <summary>
	/// Root panel. Its enabled state is what isVisible reports and what CanUseHotkeys checks.
	/// </summary>
	[SerializeField]
	private iGUIElement container;

	[SerializeField]
	private iGUIElement barDeleteMarkers;

	[SerializeField]
	private iGUIElement barExportSelectMarkers;

	[SerializeField]
	private iGUIElement barMultiSelectMarkers;

	[SerializeField]
	private iGUIElement searchBar;

	/// <summary>
	/// Count bar. It also raises OnClashClickBack, which closes the clash group.
	/// </summary>
	[SerializeField]
	private GUIIssuesListBar issuesCountLabel;

	[SerializeField]
	private iGUIElement scrollContainer;

	/// <summary>
	/// Renders from the markers list linked in Awake.
	/// </summary>
	[SerializeField]
	private MarkerListViewBuilder viewBuilder;

	[SerializeField]
	private iGUIScrollView scrollView;

	[SerializeField]
	private iGUILabel noElementsLabel;

	[SerializeField]
	private Element exportDoneButton;

	[SerializeField]
	private Element exportUnselectButton;

	[SerializeField]
	private Element exportCancelButton;

	[SerializeField]
	private Element multiSelectStartEditButton;

	[SerializeField]
	private Element multiSelectPickAllButton;

	[SerializeField]
	private Element multiSelectCancelButton;

	/// <summary>
	/// While enabled it blocks arrow hotkeys. It is toggled by ToggleBlock.
	/// </summary>
	[SerializeField]
	private Element blockArea;

	[SerializeField]
	private Element deleteSelectedButton;

	[SerializeField]
	private Element deleteCancelButton;

	[SerializeField]
	private Element deleteSelectAllButton;

	/// <summary>
	/// Shown only when the list is empty and a sync is running.
	/// </summary>
	[SerializeField]
	private Element issuesIsLoadingIndicator;

	/// <summary>
	/// The issue and clash filter panels are swapped by clash mode in SelectMarkerInternal.
	/// </summary>
	[SerializeField]
	private iGUIPanel issuesFilterContainer;

	[SerializeField]
	private iGUIPanel clashesFilterContainer;

	[SerializeField]
	private GUIClashList clashList;

	/// <summary>
	/// NORMAL, DELETE, EXPORT or MULTI_EDIT. Changed only by the Show and Hide view methods, and
	/// read by RefreshIssuesCountText and CreateMarker.
	/// </summary>
	private MarkerElement2.State currentMode = MarkerElement2.State.NORMAL;

	/// <summary>
	/// Kept in MarkerComparer order by SortMarkers and binary-search inserts.
	/// TryMoveIssueHigherInTheList only moves elements upward.
	/// </summary>
	private List<MarkerElement2> markers = new List<MarkerElement2>();

	/// <summary>
	/// Scroll view height applied while a clash group is open.
	/// </summary>
	private const float elemHeight = 117f;

	/// <summary>
	/// Issue filter. Requests join it through AddFilter and leave through RemoveFilter.
	/// </summary>
	private FilterImpl<MarkerElement2> filter = new FilterImpl<MarkerElement2>();

	private ConsumersQueueAll queue;

	/// <summary>
	/// Set before arrow-driven clicks and reset in SelectMarkerInternal after focusing.
	/// </summary>
	private bool selectedIssueByArrow;

	private bool sameIssueClicked;

	/// <summary>
	/// Together with lastMarkerClick, detects a double-click as two clicks in consecutive frames.
	/// </summary>
	private int lastFrameCountClick;

	private MarkerComponent lastMarkerClick;

	/// <summary>
	/// Scroll position saved on entering clash mode, restored and zeroed on leaving it.
	/// </summary>
	private float lastScrollposWhenOpenClashGroup;

	/// <summary>
	/// Snapshot passed with OnStateChanged, holding the new selection, its clash id and flags for
	/// what changed.
	/// </summary>
	public class ChangeData
	{
		public ChangeData(MarkerElement2 issue, ClashId clashId, bool selectedIssueChanged, bool selectedClashChanged, bool clashModeChanged, bool visibleMarkersListChanged, bool visibleClashListChanged, bool sameIssueClicked = false)
		{
			this.issue = issue;
			this.clashId = clashId;
			this.selectedIssueChanged = selectedIssueChanged;
			this.selectedClashChanged = selectedClashChanged;
			this.clashModeChanged = clashModeChanged;
			this.visibleMarkersListChanged = visibleMarkersListChanged;
			this.visibleClashListChanged = visibleClashListChanged;
			this.sameIssueClicked = sameIssueClicked;
		}

		/// <summary>
		/// Set only by SelectMarkerInternal. It stays false in the events from FireListChanged and
		/// ClashList_OnListFilterChanged.
		/// </summary>
		public bool previousIssueWasNull;

		public MarkerElement2 issue { get; private set; }

		public ClashId clashId { get; private set; }

		public bool selectedIssueChanged { get; private set; }

		public bool selectedClashChanged { get; private set; }

		public bool clashModeChanged { get; private set; }

		public bool visibleMarkersListChanged { get; private set; }

		public bool visibleClashListChanged { get; private set; }

		public bool sameIssueClicked { get; private set; }

		/// <summary>
		/// True when either the issue or the clash selection changed.
		/// </summary>
		public bool SelectedChanged
		{
			get
			{
				return this.selectedIssueChanged || this.selectedClashChanged;
			}
		}
	}
}

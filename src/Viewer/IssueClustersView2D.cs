/*
 * Maintains the on-screen clusters of issue markers for a 2D sheet, mapping each issue id to the
 * cluster that holds it, so a cluster of several issues appears once per id. Refresh reconciles
 * against a new issue list. Ids no longer present leave their clusters, unseen ids get
 * single-issue clusters at once, and then a clustering run is requested whose result arrives
 * through OnClustersFound. That result is applied only if its process id is still the latest; each
 * reported group then replaces its issues' current clusters with one new cluster, and the
 * selection is re-resolved by issue id. Zoom and radius changes also start runs. Init has to run
 * before Start, which wires the radius logic that Init creates to the toolbar slider.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;

public partial class IssueClustersView2D : MonoBehaviour
{
	public event Action<IssueCluster, Vector2> OnClusterClicked = (a,b) => { };
	public event Action<IssueCluster, Vector2> OnClusterDoubleClicked = (a,b) => { };

	[SerializeField] private Transform regularParent;
	[SerializeField] private Transform parentForSelected;

	[SerializeField] Marker2D markerPrefab;
    [SerializeField] Stamp2D stampPrefab;
	[SerializeField] Cluster2D clusterPrefab;

    /// <summary>
    /// Several ids can map to one cluster, so walking Values repeats that cluster; the cluster's
    /// flag field is used to handle each one once.
    /// </summary>
    private Dictionary<string, IssueCluster> id2cluster = new Dictionary<string, IssueCluster>();

    private Rect currentImgRect;

    private ClusterRadiusLogic clusterRadiusLogic;

    /// <summary>
    /// This is the last list given to Refresh; radius changes recluster it without a new Refresh.
    /// </summary>
    private List<IssueSheetCache.MarkerCreateData> currentRawData = new List<IssueSheetCache.MarkerCreateData>();

    private IssuesClasterization2D clusterization;
    /// <summary>
    /// The selected issue is kept by id rather than by cluster, because reclustering replaces
    /// cluster objects.
    /// </summary>
    private bool hasSelectedIssue;
    private SheetIssuePins.IssueInfo currentSelectedIssue;

    private IssueCluster selectedCluster;

    /// <summary>
    /// This is incremented for every clustering request; OnClustersFound ignores any result tagged
    /// with an older value.
    /// </summary>
    private int currentProccessId;
    /// <summary>
    /// Set by Refresh so that the pooled-instance relocation runs once, on the first accepted
    /// clustering result after it.
    /// </summary>
    private bool firstClusterInfoAfterRefresh;

    public void Init()
	{
        clusterization = new IssuesClasterization2D();
        clusterization.OnClustersFound += Clusterization_OnClustersFound;

		clusterRadiusLogic = new ClusterRadiusLogic();
		clusterRadiusLogic.OnRadiusChanged += HandleClusterRadiusChanged;
	}

    void Start()
	{
        InitRadiusLogic();

		// Each bubble kind gets its own pool; IssueCluster spawns its bubbles from these.
		ObjectPool.CreatePool(markerPrefab.gameObject);
		ObjectPool.CreatePool(clusterPrefab.gameObject);
        ObjectPool.CreatePool(stampPrefab.gameObject);
    }

    public void ReactivateSelectedClusterAnimation()
    {
        selectedCluster?.RefreshAppearance();
    }

    private void InitRadiusLogic()
    {
        MainBottomToolbar bottomToolbar = Singleton<MainBottomToolbar>.Instance;
        ui.FloatHorizontalSliderExtented clusterSlider;
        iGUIActionSliderValueChanged2 onClusterSliderChanged;
        bottomToolbar.GetClusterSlider(out clusterSlider, out onClusterSliderChanged);
        clusterRadiusLogic.SetSlider(clusterSlider, onClusterSliderChanged);
    }

    public void Refresh(List<IssueSheetCache.MarkerCreateData> refreshList, Rect imgRect, bool delayClusterisationResults)
    {
		firstClusterInfoAfterRefresh = true;

        this.currentRawData = refreshList;
        this.currentImgRect = imgRect;

        int changedClusterCount = 0;

		//первый проход: удалялем из сущетсующих кластеров удалились из системы точки
		List<IssueCluster> changedClusters = new List<IssueCluster>();
		// The keys are copied because DeleteIdFromCluster removes map entries during the loop.
		foreach (string key in id2cluster.Keys.ToList())
        {
            // True when the id is still in the new list; such a cluster is left untouched in this
            // pass.
            bool keepRemove = refreshList.Exists(info => info.GetId() == key);
            if (!keepRemove)
            {
                var cluster = DeleteIdFromCluster(key);
                if (cluster != null)
                    changedClusters.Add(cluster);
            }
        }

        // changedClusters holds a cluster once per removed id. For example, if ids a and b of a
        // cluster {a, b, c} are removed, it is listed twice but refreshed and counted once.
        changedClusters.ForEach(cl => cl.flag = true);
        for (int i = 0; i < changedClusters.Count; i++)
        {
            var cluster = changedClusters[i];
            if (!cluster.flag) continue;

            cluster.flag = false;

            changedClusterCount++;
            cluster.RefreshAppearance();
            // A cluster left with one issue moves to that issue's position; one left empty
            // recycles its bubble in RefreshAppearance.
            cluster.RefreshBubblePositionIfSingle(false);
        }

		//второй проход: добавляем новые точки в кластеры
		//вначале просто добавим как однокластерные системы, потом второй проход кластеризации автоматически добавит кластера
        int addedCount = 0;
		for (int i = 0; i < refreshList.Count; i++)
		{
			IssueSheetCache.MarkerCreateData info = refreshList[i];

			string id = info.GetId();
			// Ids already mapped keep their current cluster; only unseen ids get a new
			// single-issue cluster at their own position.
			if (!id2cluster.ContainsKey(id))
            {
                IssueCluster marker = new IssueCluster(new IssueClusterInfo(new List<IssueSheetCache.MarkerCreateData>() { info }, info.pos), markerPrefab, stampPrefab, clusterPrefab, regularParent, parentForSelected);
				marker.RefreshAppearance();
                marker.RefreshBubble2dPosition();
				id2cluster[id] = marker;
				addedCount++;
			}
        }

		// The selected id may now map to a different cluster or to none, so selection is resolved
		// again.
		RefreshSelectedCluster();

		// If the list has the same ids as before, no run is requested.
		if (changedClusterCount > 0 || addedCount>0)
        {
            currentProccessId++;
            clusterization.Run(currentProccessId, currentRawData, clusterRadiusLogic.currentRadius, currentImgRect.size, delayClusterisationResults);
        }
    }

	public void RefreshClustersViewDueToIssuesChange(List<MarkerComponent> issues)
	{
		for (int i = 0; i < issues.Count; i++)
		{
			// Clusters are looked up by ids built with no clash id; found clusters are only
			// redrawn, and their positions are not recomputed.
			string id = SheetIssuePins.IssueInfo.GetId(issues[i], null);
			if (id2cluster.TryGetValue(id, out IssueCluster cluster))
            {
				cluster.RefreshAppearance();
			}
		}
	}

    public void HandleZoomChanged(Rect imgRect)
	{
		this.currentImgRect = imgRect;

		currentProccessId++;
		// Zoom sends only the new image size; the issue list and radius stay those of the earlier
		// runs.
		clusterization.HandleZoomChanged(currentProccessId, currentImgRect.size);
	}

    public void Clear()
    {
        clusterization.StopAndClear();
        ClearSelection();

		// A cluster mapped under several ids gets Recycle more than once; after the first call
		// currentBubble is null, so the later calls do nothing.
		foreach (var kv in id2cluster)
		{
            kv.Value.Recycle();
		}
		id2cluster.Clear();
    }

    public int GetClusterCount()
    {
        // This counts ids, not distinct clusters: a cluster of three issues counts as three.
        return id2cluster.Count;
    }

	/// <summary>
	/// Null clears the selection; otherwise the issue is stored with its clash id, and its cluster,
	/// if it has one now, becomes selected.
	/// </summary>
	public void SelectIssue(MarkerComponent issue, ClashId clashId) {
		if (issue == null) {
			hasSelectedIssue = false;
		} else {
			hasSelectedIssue = true;
			currentSelectedIssue = new SheetIssuePins.IssueInfo(issue, clashId);
		}
		RefreshSelectedCluster();
	}

	public void ClearSelection()
	{
		SelectIssue(null, null);
	}

	private void HandleClusterRadiusChanged()
    {
        currentProccessId++;
        clusterization.Run(currentProccessId, currentRawData, clusterRadiusLogic.currentRadius, currentImgRect.size);
    }

    private void RefreshSelectedCluster()
    {
        // If the selected issue currently has no cluster, the selection is dropped.
        bool foundAndShown = false;
        if (hasSelectedIssue)
        {
            string currentSelectedId = currentSelectedIssue.GetId();
            if(id2cluster.TryGetValue(currentSelectedId, out var cluster))
            {
                SelectCluster(cluster);
                foundAndShown = true;
            }
        }

		if (!foundAndShown)
		    SelectCluster(null);
	}

    private void SelectCluster(IssueCluster marker)
    {
        // Selecting the same cluster again does nothing, so the running pulse isn't restarted.
        if (this.selectedCluster != marker)
        {
            // Stopping first resets the old cluster's scale to 1 before it loses selection.
            StopScaleAnimation();

            if (this.selectedCluster != null)
            {
				this.selectedCluster.ToggleSelection(false);
            }

			this.selectedCluster = marker;
            if (this.selectedCluster != null)
            {
				this.selectedCluster.ToggleSelection(true);
            }

			// This also starts when marker is null; SetScale then has no cluster to apply to.
			StartScaleAnimation();
		}
    }

	Coroutine scaleRoutine = null;
	public void StartScaleAnimation()
	{
		StopScaleAnimation();
        // The coroutine reports each step through SetScale, which applies it to whichever cluster
        // is selected at that moment.
        scaleRoutine = StartCoroutine(MarkerPulseAnimation.Scale(1, 1.2f, SetScale));
	}

	public void StopScaleAnimation()
	{
        if(scaleRoutine!=null)
        {
            StopCoroutine(scaleRoutine);
            scaleRoutine = null;
            // The scale is reset to 1 only when an animation was running.
            SetScale(1);
        }
	}

    private void SetScale (float scale)
    {
        selectedCluster?.SetScale(scale);
	}

    private void Clusterization_OnClustersFound(int finishedProcId, List<IssuesClasterization2D.Cluster> newClusters, Vector2 imgSize)
    {
        // Drops the result of any run superseded by a later Refresh, zoom or radius change.
        if (finishedProcId != currentProccessId) return;

        bool clusterSelected = false;
		for (int i = 0; i < newClusters.Count; i++)
        {
            // The |= still reassembles every group and ends true if any of them built a new
            // cluster, which may now hold the selected id.
            clusterSelected |= Reassemble(newClusters[i], imgSize);
		}

        if (clusterSelected)
        {
            RefreshSelectedCluster();
		}

        if (firstClusterInfoAfterRefresh)
        {
            firstClusterInfoAfterRefresh = false;
			RelocateUnusedPrefabsToGlobalTransform(markerPrefab.gameObject, true);
			RelocateUnusedPrefabsToGlobalTransform(stampPrefab.gameObject, true);
			RelocateUnusedPrefabsToGlobalTransform(clusterPrefab.gameObject, false);
        }
	}

    /// <summary>
    /// Counts distinct clusters whose kind matches the prefab, that is single ones for markers and
    /// stamps and multi-issue ones for cluster bubbles. It then hands that count and the regular
    /// parent to the pool.
    /// </summary>
    private void RelocateUnusedPrefabsToGlobalTransform(GameObject prefab, bool isSingleViewPrefab)
    {
		int insidePrefabCount = 0;

        List<IssueCluster> clusters = id2cluster.Values.ToList();
        // Flags let each cluster be counted once. For example, clusters {a, b} and {c} give three
        // map values but only two clusters, and a count of 1 for the cluster prefab.
        for (int i = 0; i < clusters.Count; i++)
        {
            clusters[i].flag = true;
        }

		for (int i = 0; i < clusters.Count; i++)
		{
			IssueCluster marker = clusters[i];
            if (!marker.flag) continue;

            marker.flag = false;

			if (marker.IsSingle()==isSingleViewPrefab)
                insidePrefabCount++;
		}

		ObjectPool.RelocateInstancesToGlobalTransformIfTheyInThePassedParent(regularParent, prefab, insidePrefabCount);
	}

    /// <summary>
    /// Removes the id from its cluster's shared issue list and from the map, and returns that
    /// cluster so the caller can redraw it. Nothing is redrawn here, and null is returned for an
    /// unmapped id.
    /// </summary>
    private IssueCluster DeleteIdFromCluster(string id)
    {
        if (id2cluster.TryGetValue(id, out var cluster))
        {
            List<IssueSheetCache.MarkerCreateData> infos = cluster.issueClusterInfo.issuesInfo;
            int index = infos.FindIndex(issue => issue.GetId() == id);
            if (index >= 0)
            {
                infos.RemoveAt(index);
            }
            else
            {
                Debug.LogError("id is not in the cluster");
            }

            id2cluster.Remove(id);

            return cluster;
        }
        return null;
    }

    /// <summary>
    /// Returns true only when a new cluster was built.
    /// </summary>
    private bool Reassemble(IssuesClasterization2D.Cluster clusterData, Vector2 imgSize)
    {
        // An issue reported alone that already sits alone needs no new cluster, so its bubble
        // stays untouched.
        if (SameSingleClusterExists(clusterData)) return false;

        // Only ids still in the map are kept; with none left, nothing changes.
        List<IssueSheetCache.MarkerCreateData> issuesInfo = FilterByExistingIds(clusterData.issuesInfo);
        if (issuesInfo.Count() == 0) return false;

        // The old clusters lose these issues first. Any left empty recycle their bubble, and any
        // left with one issue move to it.
        var touchedClusters = RemoveIdsFromCurrentClusters(issuesInfo);
        foreach (var cluster in touchedClusters)
        {
            cluster.RefreshAppearance();
            cluster.RefreshBubblePositionIfSingle(false);
		}
	    // The pixel position becomes a fraction of the image: posPx (300, 150) on a 600x300 image
	    // gives (0.5, 0.5).
	    Vector2 newPos = new Vector2 (clusterData.posPx.x / imgSize.x, clusterData.posPx.y / imgSize.y);
	    IssueClusterInfo newInfo = new IssueClusterInfo(issuesInfo, newPos);
	    IssueCluster newCluster = new IssueCluster(newInfo, markerPrefab, stampPrefab, clusterPrefab, regularParent, parentForSelected);
	    newCluster.RefreshAppearance();
	    newCluster.RefreshBubble2dPosition();
		// Every member id now points at the new cluster.
		for (int i = 0; i < newInfo.issuesInfo.Count; i++)
		{
			string id = newInfo.issuesInfo[i].GetId();
			id2cluster[id] = newCluster;
		}
		return true;
    }

	public List<IssueSheetCache.MarkerCreateData> FilterByExistingIds(List<IssueSheetCache.MarkerCreateData> list)
	{
		var result = new List<IssueSheetCache.MarkerCreateData>();
		foreach (var issueInfo in list) {
			if (id2cluster.ContainsKey(issueInfo.GetId())) {
				result.Add(issueInfo);
			}
		}
		return result;
	}

	private bool SameSingleClusterExists(IssuesClasterization2D.Cluster clusterData)
    {
        if (clusterData.issuesInfo.Count == 1 && id2cluster.TryGetValue(clusterData.issuesInfo[0].GetId(), out var cluster) && cluster.issueClusterInfo.issuesInfo.Count == 1)
            return true;
        return false;
    }

	/// <summary>
	/// A set is used so that a cluster losing several ids is refreshed only once by the caller.
	/// </summary>
	private HashSet<IssueCluster> RemoveIdsFromCurrentClusters(List<IssueSheetCache.MarkerCreateData> issuesInfo)
    {
        HashSet<IssueCluster> visitedClusters = new HashSet<IssueCluster>();

        for (int i = 0; i < issuesInfo.Count; i++)
        {
            string id = issuesInfo[i].GetId();

            IssueCluster currentCluster = DeleteIdFromCluster(id);
            if (currentCluster!=null)
              visitedClusters.Add(currentCluster);
        }

        return visitedClusters;
    }

    public bool ClickAction (Vector2 mousepos)
    {
        IssueCluster cluster = GetClusterUnderMouse(mousepos);
        if (cluster != null)
        {
            // The event gets issueClusterInfo.pos even for single clusters, whose bubble is drawn
            // at the issue's own position instead.
            OnClusterClicked(cluster, cluster.issueClusterInfo.pos);
        }
        return cluster != null;
    }

	public bool DoubleClickAction(Vector2 mousepos)
	{
		IssueCluster cluster = GetClusterUnderMouse(mousepos);
		if (cluster != null)
		{
			OnClusterDoubleClicked(cluster, cluster.issueClusterInfo.pos);
		}
		return cluster != null;
	}

	private IssueCluster GetClusterUnderMouse(Vector2 mousepos)
	{
		// UI coordinates are converted to screen space. The first cluster hit in map order wins,
		// and a cluster under several ids is tested once per id.
		mousepos = UnityHelpers.AdoptUIToScreen(mousepos);

		foreach (var kv in id2cluster)
		{
			if (kv.Value.IsClicked(mousepos))
				return kv.Value;
		}
		return null;
	}

}

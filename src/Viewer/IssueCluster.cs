/*
 * Shows one group of issues on a 2D sheet as at most one pooled bubble. A group with a single
 * issue gets a stamp or a marker, a group of several gets a cluster bubble with per-status counts,
 * and an empty group gets none. RefreshAppearance picks the kind and reuses or spawns the bubble
 * through EnsureBubbleCreated, then reparents it under the selected or regular container and
 * reapplies the current scale. Each kind has its own cached instance, but only currentBubble is
 * live. IssueClusterInfo holds its issue list by reference, so the owning view edits that list in
 * place and then calls RefreshAppearance.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class IssueClustersView2D
{
    public class IssueCluster
    {
        public IssueClusterInfo issueClusterInfo;

        private Stamp2D stampPrefab;
        private Marker2D markerPrefab;
        private Cluster2D clusterPrefab;

        private ISheetBubble currentBubble;
        private Transform bubblesContainer;
        private Transform selectedBubbleContainer;

        private bool isSelected;
        /// <summary>
        /// This is a scratch mark that the owning view uses to visit each cluster once while
        /// walking lists that repeat it; this class never reads it.
        /// </summary>
        public bool flag;
        /// <summary>
        /// The scale is kept here so a bubble spawned later, for example after a kind switch during
        /// the pulse animation, gets the last scale that was set.
        /// </summary>
        private float currentBubbleScale = 1f;

        public IssueCluster(IssueClusterInfo issueClusterInfo, Marker2D markerPrefab, Stamp2D stampPrefab, Cluster2D clusterPrefab, Transform bubblesContainer, Transform selectedBubbleContainer)
		{
            this.issueClusterInfo = issueClusterInfo;
			this.stampPrefab = stampPrefab;
			this.markerPrefab = markerPrefab;
			this.clusterPrefab = clusterPrefab;
            this.bubblesContainer = bubblesContainer;
			this.selectedBubbleContainer = selectedBubbleContainer;
		}

        /// <summary>
        /// True for exactly one issue; an empty cluster counts as not single.
        /// </summary>
        public bool IsSingle() {
            return issueClusterInfo.issuesInfo.Count == 1;
        }

        public void SetScale(float scale) {
            currentBubbleScale = scale;
			currentBubble?.SetScale(currentBubbleScale);
		}

        public void RefreshAppearance()
        {
			// Selected clusters live under their own container. The parent is chosen before the
			// branch so a newly spawned bubble and a reused one end up under the same parent.
			Transform parentBubbleObject = isSelected ? selectedBubbleContainer : bubblesContainer;

			List<IssueSheetCache.MarkerCreateData> infos = issueClusterInfo.issuesInfo;

			// An emptied cluster, such as one whose last issue was removed by the view, drops its
			// bubble and keeps none.
			if (infos.Count == 0)
			{
                Recycle();
			}
			else if (infos.Count == 1)
			{
				IssueSheetCache.MarkerCreateData info = infos[0];
				// The fill color comes from the status table keyed by the issue's status; a stamp
				// also gets its own stamp color.
				Color c = MarkersHelper.statuses[info.marker.data.Status].color;

				if (StampsHelper.IsStamp(info.marker.data))
				{
					Stamp2D stamp = EnsureBubbleCreated(stampPrefab, StampSetter, StampGetter, parentBubbleObject);
					Color sc = StampsHelper.GetStampColor(info.marker.data);

					stamp.Refresh(c, isSelected, sc);
					stamp.SetText(StampsHelper.GetABR(info.marker.data));
				}
				else
				{
					Marker2D currMarker = EnsureBubbleCreated(markerPrefab, RegularSetter, RegularGetter, parentBubbleObject);
					Marker2D.ViewMode viewMode = GetViewMode(info);

					currMarker.RefreshViewMode(viewMode);
					currMarker.Refresh(c, isSelected);
				}
			}
			else
			{
				// Counts per status for the cluster bubble. For example, issues Open, Open and
				// Solved give open 2, inReview 0, close 0 and solved 1. A status outside these
				// four adds to none of the counts.
				int open = 0;
				int close = 0;
				int inReview = 0;
				int solved = 0;

				for (int i = 0; i < infos.Count; i++)
				{
					switch (infos[i].marker.data.Status)
					{
						case vim.Marker.StatusEnum.Open:
							open++;
							break;
						case vim.Marker.StatusEnum.InReview:
							inReview++;
							break;
						case vim.Marker.StatusEnum.Close:
							close++;
							break;
						case vim.Marker.StatusEnum.Solved:
							solved++;
							break;
					}
				}

                Cluster2D cluster = EnsureBubbleCreated(clusterPrefab, ClusterSetter, ClusterGetter, parentBubbleObject);
				cluster.RefreshView(isSelected, open, inReview, close, solved);
			}

            // This runs after every branch. It is skipped after Recycle, and it moves a reused
            // bubble to the other container when selection toggles.
            if (currentBubble != null)
            {
                currentBubble.EnsureParentIs(parentBubbleObject);
                currentBubble.SetScale(currentBubbleScale);
            }
        }

        /// <summary>
        /// There is one cached instance per bubble kind; the getter and setter pairs let the
        /// generic EnsureBubbleCreated read and store the right field.
        /// </summary>
        private Stamp2D stampIntance;
        private Stamp2D StampGetter() {
			return stampIntance;
		}

        private void StampSetter(Stamp2D inst) {
            stampIntance = inst; 
        }

        private Marker2D markerIntance;
		private Marker2D RegularGetter() {
			return markerIntance;
		}

		private void RegularSetter(Marker2D inst) {
			markerIntance = inst;
		}

		private Cluster2D clusterIntance;
		private Cluster2D ClusterGetter()
		{
			return clusterIntance;
		}

		private void ClusterSetter(Cluster2D inst)
		{
			clusterIntance = inst;
		}

		/// <summary>
		/// Returns the live bubble of kind T, recycling whatever else is shown. For example, a
		/// cluster that drops from two issues to one has no current marker, so its cluster bubble
		/// is recycled and a marker is spawned.
		/// </summary>
		private T EnsureBubbleCreated<T>(T prefab, Action<T> setter, Func<T> getter, Transform parentTransform) where T : MonoBehaviour, ISheetBubble
        {
            T result = getter();

            // Switching kind recycles the old bubble first, so only one bubble is ever shown per
            // cluster. A cached instance that is not the current bubble has been recycled, so a new
            // one is spawned in its place.
            if (result == null || !object.ReferenceEquals(result, currentBubble))
            {
                Recycle();
                result = CreateBubble(prefab, parentTransform);

                setter(result);

				currentBubble = result;
            }

            return result;
        }

        private T CreateBubble<T>(T prefab, Transform parentTransform) where T : MonoBehaviour, ISheetBubble
        {
            bool isNew;
            // Spawns from the pool under the given parent. An instance that already existed is
            // reparented through its container transform with worldPositionStays false, so it
            // keeps its local layout values.
            T bubble = ObjectPool.MySpawn(prefab.gameObject, parentTransform, out isNew).GetComponent<T>();
            if (!isNew)
            {
				bubble.containerTransform.SetParent(parentTransform, false);
            }
            return bubble;
        }

        public void Recycle() {
            if (currentBubble != null)
            {
                // Clearing currentBubble makes the next EnsureBubbleCreated spawn afresh, even
                // though the cached instance of that kind is still set.
                currentBubble.CallRecycle(false);
                currentBubble = null;
            }
        }

        public void RefreshBubblePositionIfSingle(bool strongUpdate)
        {
            if (IsSingle())
            {
                RefreshBubble2dPosition();
            }
        }

        public void RefreshBubble2dPosition()
        {
            if (currentBubble != null)
            {
                Vector2 pos;
                // A single issue is drawn at its own position and a group at the cluster position;
                // Reassemble sets the latter as a fraction of the image size.
                if (IsSingle())
                    pos = issueClusterInfo.issuesInfo[0].pos;
                else
                    pos = issueClusterInfo.pos;

                currentBubble.SetPosition2D(pos);
            }
            else
            {
                // This is logged, not thrown; it is reached when the cluster has no bubble, for
                // example after it was emptied and recycled.
                Debug.LogError("currentBubble == null");
            }
        }


        public void ToggleSelection(bool select)
        {
            this.isSelected = select;
            // Re-running RefreshAppearance moves the bubble between containers and redraws it in
            // its selected or unselected state.
            RefreshAppearance();
        }

        /// <summary>
        /// A cluster without a bubble, such as an empty one, can't be hit.
        /// </summary>
        public bool IsClicked(Vector2 pos) {
            if (currentBubble != null)
            {
                return currentBubble.IsClicked(pos);
            }
            return false;
        }

        /// <summary>
        /// This reads selectedData, while RefreshAppearance takes color and stamp checks from data.
        /// Clash info wins: several clash items with no clash id on the issue give CLASH_MULTI,
        /// otherwise CLASH_SINGLE. Without a clash, a marker created on the sheet is ISSUE_2D, one
        /// with a camera is ISSUE_3D, and anything else stays ISSUE.
        /// </summary>
        private Marker2D.ViewMode GetViewMode(IssueSheetCache.MarkerCreateData issueData)
        {
            Marker2D.ViewMode result = Marker2D.ViewMode.ISSUE;

            vim.Marker marker = issueData.marker.selectedData;

			if (marker.clash != null)
			{
                if (issueData.clashId == null && marker.clash.Items != null && marker.clash.Items.Count() > 1)
                    result = Marker2D.ViewMode.CLASH_MULTI;
                else
					result = Marker2D.ViewMode.CLASH_SINGLE;
			}
			else if (MarkersHelper.IsMarkerCreatedOnSheet(marker))
				result = Marker2D.ViewMode.ISSUE_2D;
			else if (marker.Camera != null)
				result = Marker2D.ViewMode.ISSUE_3D;
            return result;
        }
    }

    /// <summary>
    /// pos is used for drawing only when the list holds more than one issue; single clusters use
    /// their issue's own position.
    /// </summary>
    public struct IssueClusterInfo
    {
        public List<IssueSheetCache.MarkerCreateData> issuesInfo;
        public Vector2 pos;

        public IssueClusterInfo(List<IssueSheetCache.MarkerCreateData> issuesInfo, Vector2 pos)
        {
            this.issuesInfo = issuesInfo;
            this.pos = pos;
        }
    }
}

/*
 * Shows a possibly long list of models as radio items in a scroll view, creating views only for
 * rows near the visible window. A refresh comes from FireRefreshRequest or from a scroll change
 * found in LateUpdate. It walks Models in order, gives each unfiltered model a y position below
 * the static items, and spawns or reuses a pooled view for each row inside the window. It then
 * releases every cached view that was not repainted in that frame. Views live in model2viewCache
 * keyed by model id, and the content height is kept in heightCache until the view is reset.
 */
using System.Collections.Generic;
using ui5;
using UnityEngine;

namespace ui.common
{
    public sealed class DynamicRadioGroup : RadioGroup
    {
        public class NodeSearchRequest : SearchRequest<IUnique<ulong>>
        {
            #region implemented abstract members of SearchRequest

            /// <summary>
            /// An inactive request lets everything through; an active one keeps only INamed items
            /// whose lowercased title contains StringRequestLower, so models without a title never
            /// match.
            /// </summary>
            public override bool MatchFilter(IUnique<ulong> item)
            {
                if (!IsActive)
                {
                    return true;
                }

                var namedItem = item as INamed;
                return namedItem != null
                       && namedItem.Title.ToLower().Contains(StringRequestLower);
            }

            #endregion

            public NodeSearchRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId)
            {
            }
        }

        [Header("Elements settings")]
        [SerializeField]
        private int maxElementsCount = 6;

        [SerializeField]
        private float elemHeight = 30;

        [SerializeField]
        private float minElemWidth = 150;

        [SerializeField]
        private float maxElemWidth = 300;

        [SerializeField]
        private float spaceBetweenElements = 9;
        
        [Header("Scroll settings")]
        [SerializeField]
        private iGUIScrollViewExtented scrollView;

        [Header("Scroll settings")]
        [SerializeField]
        private float updateInterval = 0.2f;

        [SerializeField]
        private RadioGroupItem viewPrefab;

        private float previousScrollPosition = -1f;

        private float scrollCurrentTime;

        private float heightGap;

        private float heightCache;
        
        private ICollection<IUnique<ulong>> models;

        private void ResetHeight()
        {
            heightCache = 0;
        }

        public bool IsVisible
        {
            get { return base.IsVisible; }
            // Toggling Holder.enabled shows or hides the group; if the group is not visible
            // afterwards, all spawned rows go back to the pool, and a refresh is queued either
            // way.
            set
            {
                if (Holder.enabled == value)
                {
                    return;
                }

                Holder.enabled = value;

                if (!IsVisible)
                {
                    ResetView();
                }

                FireRefreshRequest();
            }
        }

        public float ViewWidth
        {
            // Width is capped by maxElemWidth.
            get { return (Mathf.Min(scrollView.rect.width, maxElemWidth)); }
        }

        public float ViewHeight
        {
            get { return (Mathf.Min(scrollView.rect.height, MaxViewHeight)); }
        }

        /// <summary>
        /// Height of maxElementsCount rows with gaps between them: the defaults 6, 30 and 9 give
        /// 6*30 + 5*9 = 225.
        /// </summary>
        public float MaxViewHeight
        {
            get { return maxElementsCount * elemHeight + spaceBetweenElements * (maxElementsCount - 1); }
        }

        /// <summary>
        /// Widest estimated title among INamed models, clamped to minElemWidth..maxElemWidth; 0
        /// with no models, and minElemWidth when none is INamed.
        /// </summary>
        public float EstimateWidth()
        {
            if (models == null || models.Count == 0)
            {
                return 0;
            }

            var estimateWidth = 0f;
            foreach (var node in Models)
            {
                var namedModel = node as INamed;
                if (namedModel == null)
                {
                    continue;
                }
                
                estimateWidth = Mathf.Max(estimateWidth, viewPrefab.holder.EstimateWidth(namedModel.Title));
            }

            estimateWidth = Mathf.Min(maxElemWidth, estimateWidth);
            estimateWidth = Mathf.Max(minElemWidth, estimateWidth);
            return estimateWidth;
        }

        public float EstimateHeight()
        {
            if (models == null || models.Count == 0)
            {
                return 0;
            }

            // Same formula for the current count: 3 models give 2*9 + 3*30 = 108. Filtered models
            // still count here.
            return Mathf.Min(spaceBetweenElements * (models.Count - 1) + models.Count * elemHeight, MaxViewHeight);
        }

        protected override void RefreshImpl()
        {
            base.RefreshImpl();

            // Rows are repainted before obsolete ones are released, because the release step looks
            // for rows that stamped the current frame.
            RefreshNodes();
            ReleaseObsoleteNodes();
        }

        private void RefreshNodes()
        {
            var currentTopLine = scrollView.scrollPosition.y;
            var gap = heightGap;
            var availableHeight = ViewHeight + heightGap;

            var topLine = currentTopLine - gap;
            var bottomLine = currentTopLine + availableHeight;

            var calculatedAreaHeight = RefreshNodes(topLine, bottomLine);

            scrollView.setAreaHeight(calculatedAreaHeight);
            // If the content is now shorter than the scroll offset, the scroll jumps to the new
            // end and another pass is queued to fill the rows there.
            if (scrollView.areaHeight < currentTopLine)
            {
                scrollView.setVerticalScrollPosition(calculatedAreaHeight);
                FireRefreshRequest();
            }
        }

        private float RefreshNodes(float minY, float maxY)
        {
            // Dynamic rows start below the static items, each counted as elemHeight tall; sibling
            // indexes for dynamic rows start at 1.
            var y = elemHeight * items.Length;

            var siblingIndex = 1;
            if (models != null)
            {
                foreach (var node in models)
                {
                    y = RefreshNode(node, y, minY, maxY, ref siblingIndex);
                }
            }

            // While rows exist the cached height only grows, so a shorter filtered list keeps the
            // larger height until ResetHeight; with no height at all it drops to 0.
            if (y > 0)
            {
                var commonPadding = scrollView.padding.top + scrollView.padding.bottom;
                heightCache = Mathf.Max(y + commonPadding, heightCache);
            }
            else
            {
                ResetHeight();
            }

            return heightCache;
        }

        private float RefreshNode(IUnique<ulong> model, float y, float minY, float maxY, ref int siblingIndex)
        {
            // Filtered models take no space. Rows outside the window still advance y, so later
            // rows keep their positions. Example: y 0 gives top 9 and bottom 39 with the defaults.
            if (IsNodeFiltered != null && IsNodeFiltered(model))
            {
                return y;
            }

            var top = spaceBetweenElements + y;
            var bottom = top + elemHeight;
            if (bottom < minY || top > maxY)
            {
                return bottom;
            }

            RepaintNode(model, top, siblingIndex++);

            return bottom;
        }
        private void RepaintNode(IUnique<ulong> model, float y, int siblingIndex)
        {
            var nodeView = Spawn(model);
            if (nodeView == null)
            {
                return;
            }

            var isSelected = (long) model.Id == SelectedItemId;
            nodeView.Selected = isSelected;
            
            // Models that do not implement INamed get an empty title.
            var namedModel = model as INamed;
            var title = namedModel != null ? namedModel.Title : string.Empty;
            var width = scrollView.rect.width - scrollView.padding.horizontal;
            nodeView.Repaint(y, width, siblingIndex, title);
        }

        public ICollection<IUnique<ulong>> Models
        {
            get { return models; }
            set
            {
                // Only a different collection instance resets the views; changing the same
                // collection in place needs FireRefreshRequest before it shows up.
                if (models == value)
                {
                    return;
                }

                models = value;

                ResetView();
                FireRefreshRequest();
            }
        }

        public IUnique<ulong> FindModel(ulong id)
        {
            if (models == null || models.Count == 0)
            {
                return null;
            }

            foreach (var node in models)
            {
                if (node.Id == id)
                {
                    return node;
                }
            }
            
            return null;
        }

        #region Handlers

        /// <summary>
        /// Each subscriber can hide a model from the list; with several subscribers only the last
        /// one's result is used, as with any multicast Func.
        /// </summary>
        public event System.Func<IUnique<ulong>, bool> IsNodeFiltered;

        #endregion

        #region Monobehavior functions

        protected override void Start()
        {
            base.Start();

            viewPrefab.CreatePool(8);
        }

        protected override void LateUpdate()
        {
            if (!IsVisible)
            {
                return;
            }

            // A scroll change only adds to a pending refresh; base.LateUpdate then runs it.
            doesNeedRefresh |= WasScrollChanged(Time.deltaTime);
            base.LateUpdate();
        }

        #endregion

        private bool WasScrollChanged(float delta)
        {
            // Checks the scroll offset at most once per updateInterval, about every 12 frames at
            // 0.2 s and 60 fps. The timer starts at 0, so the first call checks at once, and the
            // starting previousScrollPosition of -1 makes that check count as a change for a
            // scroll at 0.
            scrollCurrentTime -= delta;
            if (scrollCurrentTime > 0)
            {
                return false;
            }

            scrollCurrentTime = updateInterval;

            var topLine = scrollView.scrollPosition.y;
            var isEqual = Mathf.Approximately(previousScrollPosition - topLine, 0f);
            if (isEqual)
            {
                return false;
            }

	        previousScrollPosition = scrollView.scrollPosition.y;
            return true;
        }

        private RadioGroupItem Build()
        {
            return viewPrefab.Spawn<RadioGroupItem>();
        }

        private void ReleaseNodes()
        {
            foreach (var node in model2viewCache)
            {
                node.Value.Release();
            }
            
            model2viewCache.Clear();
            ResetHeight();
        }

        private List<KeyValuePair<long, RadioGroupItem>> obsoleteNodes = new List<KeyValuePair<long, RadioGroupItem>>();
        private void ReleaseObsoleteNodes()
        {
            // A row not repainted in this frame's refresh was outside the window or filtered. Keys
            // are collected first because a dictionary cannot change while it is being enumerated.
            foreach (var node in model2viewCache)
            {
                if (node.Value.WasRenderedInFrame < Time.renderedFrameCount)
                {
                    obsoleteNodes.Add(node);
                }
            }

            if (obsoleteNodes.Count == 0)
            {
                return;
            }

            foreach (var node in obsoleteNodes)
            {
                node.Value.Release();
                model2viewCache.Remove(node.Key);
            }

            obsoleteNodes.Clear();
        }

        public void ResetView()
        {
            ReleaseNodes();
        }

        private Dictionary<long, RadioGroupItem> model2viewCache = new Dictionary<long, RadioGroupItem>(); 
        public override RadioGroupItem GetView(long id)
        {
            var view = base.GetView(id);
            if (view != null)
            {
                return view;
            }

            return GetDynamicView(id);
        }

        private RadioGroupItem GetDynamicView(long nodeId)
        {
            RadioGroupItem model;
            if (model2viewCache.TryGetValue(nodeId, out model))
            {
                return model;
            }

            return null;
        }

        private RadioGroupItem Spawn(IUnique<ulong> model)
        {
            if (model == null)
            {
                return null;
            }

            var view = GetView((long) model.Id);
            if (view != null)
            {
                return view;
            }

            // New views come from the pool. Each is reset so that no click handler from an earlier
            // use remains, given the model id, and placed under the scroll view without keeping
            // its world position, then cached and hooked to the click handler.
            view = Build();
            if (view == null)
            {
                return null;
            }

            view.Reset();
            view.Id = (long) model.Id;
            view.transform.SetParent(scrollView.transform, false);
            model2viewCache.Add((long) model.Id, view);
            InitializeHandlers(view);
            return view;
        }

        private void InitializeHandlers(RadioGroupItem view)
        {
            view.OnAction += OnActionHandler;
        }
    }
}

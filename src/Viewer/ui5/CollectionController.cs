/*
 * Base for virtualized vertical lists where only rows near the viewport get views. LateUpdate
 * polls the scroll position at most once per updateInterval seconds. When the position moved or
 * FireRefreshRequest set doesNeedRefresh, it runs Refresh. Refresh asks the subclass to lay out
 * rows inside a band around the view and sizes the content from the result. It then scrolls to a
 * pending top or center index, if one exists, and releases views left over from earlier frames.
 * TopOffset is measured in pixels from the content top, and each row is elemHeight tall.
 */
using System;
using System.Collections;
using aux;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UI2;
using Debug = UnityEngine.Debug;
using ui;

namespace ui5
{
    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(UINavigationController)), RequireComponent(typeof(UnityEngine.UI.Selectable))]
    public abstract class CollectionController : MonoBehaviour
    {
        [SerializeField]
        float minScrollSensitivity = 35f;

        [NonSerialized]
        protected RectTransform holder;

        [NonSerialized]
        Selectable focusHandler;

        [Space()]
        [SerializeField]
        protected int extraRowsCount = 2;

        [SerializeField]
        protected float updateInterval = 0.2f;
        /// <summary>
        /// -1 lies outside the 0..1 normalized range, so the first poll always reports movement.
        /// </summary>
        float lastUpdatePosition = -1f;
        /// <summary>
        /// Start replaces this with extraRowsCount * elemHeight, which is 2 * 48 = 96 with the
        /// defaults.
        /// </summary>
        float heightGap = 100f;

        [Header("Scroll settings")]
        [SerializeField] MyScroll scrollView;
        float scrollCurrentTime;

        [Space()]
        [SerializeField]
        protected float elemHeight = 48f;

        [Header("Node prefab settings")]
        [SerializeField]
        protected NodeViewBuilder nodeViewBuilder;

        [Header("Keyboard navigation")]
        [SerializeField]
        protected KeyCode upKey = KeyCode.UpArrow;

        [SerializeField]
        protected KeyCode downKey = KeyCode.DownArrow;

        [SerializeField]
        protected KeyCode centerKey = KeyCode.Space;

        public UINavigationController NavigationController { get; private set; }

        [Header("Model settings")]
        [SerializeField]
        bool doesNeedRefresh;

        public bool IsVisible { get { return UIHelper.IsVisible(holder); } }

        public virtual void Reset()
        {
            ResetCaches();
            ResetView();
            ReleaseNodes();
        }

        protected virtual void ResetView()
        {
            ResetTopAndCenteredIndexes();
        }

        protected void ResetScroll()
        {
            this.TopOffset = 0f;
            this.ContentHolder.anchoredPosition = Vector2.zero;
            this.ContentHolder.sizeDelta = Vector2.zero;
        }

        public void ShowElement(int indx)
        {
            // Row index maps linearly to an offset, so index 10 gives 480; the rebuild waits for
            // the next LateUpdate.
            float offset = this.CalculateScrollPosition(indx);
            this.TopOffset = offset;
            this.FireRefreshRequest();
        }

        public void ShowElementWithDelay(int indx)
        {
            StartCoroutine(this.ShowElementCrt(indx));
        }

        IEnumerator ShowElementCrt(int indx)
        {
            // Waits one frame before scrolling.
            yield return null;
            ShowElement(indx);
        }

        float CalculateScrollPosition(int indx)
        {
            return indx * this.elemHeight;
        }

        protected float TopOffset
        {
            get { return UIHelper.TopOffset(this.scrollView, this.Viewport); }
            set
            {
                // Writes within float tolerance are skipped, which avoids a scroll update that
                // changes nothing.
                if (Mathf.Approximately(this.TopOffset, value))
                    return;
                UIHelper.SetTopOffset(this.scrollView, this.Viewport, value);
            }
        }

        protected RectTransform ContentHolder { get { return this.scrollView.content; } }

        protected RectTransform Viewport { get { return this.scrollView.viewport; } }

        public float ViewHeight { get { return this.Viewport.rect.height; } }

        protected virtual bool Refresh()
        {
            // A hidden collection returns before RefreshNodes clears doesNeedRefresh, so the
            // request stays pending until it is visible again.
            if (!this.IsVisible)
            {
                return false;
            }


            this.RefreshNodes();
            // In ListController, views whose WasRenderedInFrame is older than the current frame
            // are released, so this must run after RefreshNodes has stamped the rows it placed.
            this.ReleaseObsoleteNodes();
            return true;
        }

        protected virtual void RefreshNodes()
        {
            if(!this.doesNeedRefresh)
            {
                return;
            }

            this.doesNeedRefresh = false;

            // A pending top index takes precedence over a center index; -1 means none is pending.
            int centerNodeIndexNow = this.IndexOfElementThatWillBePlacedInTopNextRefresh
                    != -1 
                ? this.IndexOfElementThatWillBePlacedInTopNextRefresh
                : this.IndexOfElementThatWillBePlacedInCenterNextRefresh;

            // With a pending index, the band is built around that row's offset instead of the
            // current scroll position.
            float currentTopOffset = centerNodeIndexNow != -1
                ? this.CalculateScrollPosition(centerNodeIndexNow)
                : this.TopOffset;

            // Example with ViewHeight 400, heightGap 96 and pending index 10: the offset is 480,
            // the band is -16..976, and it reaches a full view upward because centering scrolls up
            // by half a view. With no pending index and TopOffset 200, the band is 104..696.
            float heightRange_extraHeight = centerNodeIndexNow != -1
                ? this.ViewHeight + this.heightGap
                : this.heightGap;

            float heightOfVisibleArea = this.ViewHeight + this.heightGap;

            float _topEdge = currentTopOffset - heightRange_extraHeight;
            float _bottomEdge = currentTopOffset + heightOfVisibleArea;

            float fullContentHeightReal = this.RefreshNodes(_topEdge, _bottomEdge);
            this.ContentHolder.sizeDelta = new Vector2(this.ContentHolder.sizeDelta.x, fullContentHeightReal);

            if (centerNodeIndexNow != -1)
            {
                // Centering subtracts half the view, so 480 - 200 = 280 puts row 10's top at
                // mid-view. Clearing the indexes afterwards makes the jump happen only once.
                this.TopOffset = this.IndexOfElementThatWillBePlacedInTopNextRefresh != -1
                    ? currentTopOffset
                    : currentTopOffset - this.ViewHeight * 0.5f;
                this.ResetTopAndCenteredIndexes();
            }

            // If the content shrank below the current offset, the view moves to the last page and
            // another pass is requested so rows exist there.
            if (this.ContentHolder.sizeDelta.y < currentTopOffset)
            {
                this.TopOffset = fullContentHeightReal - this.ViewHeight;
                this.FireRefreshRequest();
            }
        }

        protected abstract float RefreshNodes(float minY, float maxY);

        /// <summary>
        /// Returns true only when the row lies fully inside the band. Rows grow downward, so a
        /// row's top is -anchoredPosition.y. Otherwise, offset is negative by the overshoot above
        /// the band (top 90, edge 100 gives -10) or positive by the overshoot below it. A row
        /// sticking out on both ends reports only the top overshoot.
        /// </summary>
        protected static bool IsViewInRenderedArea(RectTransform rect, float topEdge, float bottomEdge, out float offset)
        {
            offset = 0f;
            if (rect == null)
            {
                return false;
            }

            var top = -rect.anchoredPosition.y;
            var bottom = top + rect.sizeDelta.y;
            bool isOn = (top >= topEdge) && (bottom <= bottomEdge);

            if(!isOn)
            {
                if (top < topEdge)
                {
                    offset = top - topEdge;
                    return isOn;
                }

                if(bottom > bottomEdge)
                {
                    offset = bottom - bottomEdge;
                }
            }
            return isOn;
        }

        protected abstract int IndexOfElementThatWillBePlacedInTopNextRefresh { get; }

        protected abstract int IndexOfElementThatWillBePlacedInCenterNextRefresh { get; }

        protected abstract void ResetTopAndCenteredIndexes();

        protected virtual void PlaceViewInVisibleArea(NodeView nodeView, bool isForwardScrolling)
        {
            if (nodeView == null)
            {
                return;
            }
            
            // A threshold of zero makes the edges exactly the viewport.
            float destinationThreshold = 0f;

            float topEdge = this.TopOffset + destinationThreshold;
            float bottomEdge = this.TopOffset + this.ViewHeight - destinationThreshold;

            RectTransform viewRect = nodeView.rect;
            float offset = 0f;

            var inVisibleArea = IsViewInRenderedArea(viewRect, topEdge, bottomEdge, out offset);

            if(!inVisibleArea)
            {
                // Scrolls just enough to align the row with the nearest viewport edge.
                this.TopOffset += offset;
            }
        }

        protected abstract void ReleaseNodes();
        protected abstract void ReleaseObsoleteNodes();
        protected abstract void ResetCaches();

        public void FireRefreshRequest()
        {
            this.doesNeedRefresh = true;
        }

        #region overrides

        protected virtual void Awake()
        {
            this.focusHandler = GetComponent<Selectable>();
            this.NavigationController = GetComponent<UINavigationController>();
            this.holder = transform as RectTransform;
        }

        protected virtual void Start()
        {
            // Computed here, not in Awake, so inspector values for extraRowsCount and elemHeight
            // are already applied.
            this.heightGap = this.extraRowsCount * this.elemHeight;
            this.scrollView.scrollSensitivity = this.minScrollSensitivity;
            this.scrollView.act += this.FocusCollection;
            // Keyboard navigation is active only while IsFocused holds.
            this.NavigationController.IsActiveExternal = this.IsFocused;
            this.NavigationController.OnKeyWasPressed += this.OnKeyPressedHandler;
        }

        protected virtual void LateUpdate()
        {
            if(!this.IsVisible)
            {
                return;
            }
            var wasChanged = this.WasScrollChanged(Time.deltaTime);

            // The flag is ORed so a FireRefreshRequest survives a frame without scrolling.
            this.doesNeedRefresh |= (ScrollChangingDirectionEnum.None != wasChanged);
            
            if (this.doesNeedRefresh)
            {
                this.Refresh();
            }
        }

        protected enum ScrollChangingDirectionEnum
        {
            None,
            Up,
            Down
        }

        private ScrollChangingDirectionEnum WasScrollChanged(float delta)
        {
            // The countdown throttles the checks, for example to once per 0.2 s with the default
            // interval.
            this.scrollCurrentTime -= delta;
            if (this.scrollCurrentTime > 0f)
            {
                return ScrollChangingDirectionEnum.None;
            }

            this.scrollCurrentTime = this.updateInterval;

            float currScrollPosition = this.scrollView.verticalNormalizedPosition;
            var direction = this.lastUpdatePosition - currScrollPosition;
            if(Mathf.Approximately(direction, 0f))
            {
                return ScrollChangingDirectionEnum.None;
            }

            // Clamps overscroll outside 0..1 back into range before recording the position.
            this.scrollView.verticalNormalizedPosition = Mathf.Clamp01(currScrollPosition);
            this.lastUpdatePosition = this.scrollView.verticalNormalizedPosition;

            var sb = this.scrollView.verticalScrollbar.direction;

            // Down is returned only when the position decreased and the scrollbar runs
            // BottomToTop; any other movement reports Up. LateUpdate only compares the result with
            // None.
            if (!(direction < 0) || sb != Scrollbar.Direction.BottomToTop)
            {
                return ScrollChangingDirectionEnum.Up;
            }

            return ScrollChangingDirectionEnum.Down;
        }

        #endregion

        #region Navigation

        public void FocusCollection()
        {
            this.FocusCollection(this.focusHandler);
        }

        protected void FocusCollection(Selectable focusHandler)
        {
            // Selecting while the EventSystem is already mid-selection makes Unity log an error,
            // so that case is skipped.
            if (EventSystem.current != null && !EventSystem.current.alreadySelecting)
                EventSystem.current.SetSelectedGameObject(focusHandler != null ? focusHandler.gameObject : null);
        }

        protected virtual void OnKeyPressedHandler()
        {

        }

        protected virtual bool IsFocused()
        {
            // Focus requires the collection to be visible, no input field focused in the last two
            // frames, and focus inside this holder.
            return IsVisible && !UIHelper.IsSomeInputFieldFocusedLastTwoFrames && UIHelper.IsElementInChildrenFocused(this.holder);
        }

        public virtual void OnViewDidAppear()
        {
            this.FocusCollection();

        }

        #endregion
    }
}

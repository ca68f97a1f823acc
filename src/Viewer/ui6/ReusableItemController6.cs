/*
 * Virtualized vertical list over a ScrollRect: only items within the viewport plus a margin of
 * extraRowsCount rows get a view, and the others are released. LinkList supplies the items and
 * marks the list dirty. Update then rebuilds when the dirty flag is set or, every updateInterval
 * seconds, when the scroll position has moved. RefreshElementsVisibility lays out unfiltered items
 * at a fixed height with spacing between top and bottom padding, then sets the content height. A
 * holder must be linked before the list is active or before Release or FocusOnElement is called.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

namespace ui6 {
    using UnityEngine.Events;

    public class ReusableItemController6 : MonoBehaviour {
        [System.NonSerialized] private bool isEnabled;
        [SerializeField] protected ScrollRect scrollView;
        /// <summary>
        /// Number of rows kept alive beyond the viewport on each side.
        /// </summary>
        [SerializeField] protected int extraRowsCount = 2;
        [SerializeField] protected float updateInterval = 0.2f;
        [SerializeField] protected float elemHeight = 48f;
        [SerializeField] bool listIsDirty;
        [SerializeField] protected int top, bottom, spacing;

        protected IDrawableElementsHolder holder;
        float scrollCurrentTime;
        float lastUpdatePosition = -1f;
        float renderDistance = 100f;

        RectTransform content;
        RectTransform scrollViewTransform;

        protected virtual void Awake() {
            scrollViewTransform = (scrollView.transform as RectTransform);
            content = scrollView.content;
            // Margin in pixels; for example, 2 rows of 48 give 96 above and 96 below the viewport.
            renderDistance = extraRowsCount * elemHeight;
        }

        public float GetHeightForXElements(int elements) {
            // For example, top 8, bottom 8, spacing 4 and 3 rows give 8 + 8 + 144 + 8 = 168; zero
            // rows give top + bottom - spacing.
            return top + bottom + elements * elemHeight + (elements - 1) * spacing;
        }

        public bool IsActive {
            get {
                return isEnabled;
            }
            set {
                isEnabled = value;
                if (isEnabled) {
                    // Update skips all work while inactive, so enabling forces a rebuild on the
                    // next frame.
                    SetDirty();
                }
            }
        }

        public void LinkList(IDrawableElementsHolder holder) {
            this.holder = holder;
            SetDirty();
        }

        public void SetDirty() {
            listIsDirty = true;
        }

        public void Release() {
            for (int i = 0; i < holder.Count; i++) {
                holder.Get(i).Release();
            }
        }

        protected virtual void Update() {
            if (!isEnabled) {
                return;
            }

            // The timer counts down between polls; a dirty list bypasses it.
            scrollCurrentTime -= Time.deltaTime;

            if (listIsDirty || scrollCurrentTime <= 0) {
                scrollCurrentTime = updateInterval;
                float currPos = scrollView.verticalNormalizedPosition;
                // If the position moved by less than 0.0001 and nothing is dirty, the rebuild
                // waits for the next interval.
                if (!listIsDirty && System.Math.Abs(lastUpdatePosition - currPos) < 0.0001f) {
                    return;
                }

                // Elastic scrolling can leave the position outside 0..1; it is clamped back before
                // being cached and used.
                if (currPos < 0f || currPos > 1f) {
                    scrollView.verticalNormalizedPosition = Mathf.Clamp01(currPos);
                }

                lastUpdatePosition = scrollView.verticalNormalizedPosition;

                RefreshElementsVisibility();
            }
        }

        /// <summary>
        /// The row index counts only unfiltered items before elem, matching how
        /// RefreshElementsVisibility lays them out. elem is matched by reference, and nothing
        /// happens if it is absent.
        /// </summary>
        public void FocusOnElement(IDrawable elem) {
            int activeCnt = 0;
            bool finded = false;
            for (int i = 0; i < holder.Count; i++) {
                IDrawable itm = holder.Get(i);
                if (itm == elem) {
                    finded = true;
                    break;
                }
                if (!itm.isFiltered) {
                    activeCnt++;
                }
            }
            if (finded) {
                ShowElement(activeCnt);
            }
        }

        public void ShowElement(int indx) {
            StartCoroutine(ShowElementCrt(indx));
        }

        IEnumerator ShowElementCrt(int indx) {
            //delay
            yield return null;

            float minOffset = scrollView.TopOffset();
            float viewH = scrollView.viewport.rect.height;
            float maxOffset = minOffset + viewH;

            // For example, with top 8, index 3, height 48 and spacing 4, the row spans 164..212.
            // If the viewport covers 0..150, the offset becomes 212 - 150 = 62, which aligns the
            // row's bottom with the viewport's bottom.
            float elemMinOffset = top + indx * elemHeight + spacing * indx;
            float elemMaxOffset = elemMinOffset + elemHeight;

            if (elemMinOffset < minOffset) {
                SetTopOffsetNow(elemMinOffset);
            } else if (elemMaxOffset > maxOffset) {
                SetTopOffsetNow(elemMaxOffset - viewH);
            }


            // Marks the list dirty so that newly exposed rows get views on the next Update.
            SetDirty();
        }

        public void SetTopOffsetNow(float offset) {
            scrollView.SetTopOffset(scrollViewTransform, offset);
        }

        public float GetBottomOffset() {
            return scrollView.BottomOffset(scrollViewTransform);
        }

        public void SetBottomOffset(float offset) {
            scrollView.SetBottomOffset(scrollViewTransform, offset);
        }

        public float GetContentHeight() {
            return content.sizeDelta.y;
        }

        void RefreshElementsVisibility() {
            float cOffset = scrollView.TopOffset();

            float topRenderEdge = cOffset - renderDistance;
            float bottomRenderEdge = cOffset + scrollViewTransform.rect.height + renderDistance;

            float topElemOffset = top;
            bool isFirstElem = true;

            for (int i = 0; i < holder.Count; i++) {
                IDrawable elem = holder.Get(i);
                // Filtered items lose their view and take no space, so the rows after them close
                // up.
                if (elem.isFiltered) {
                    elem.Release();
                    continue;
                }

                // Spacing goes only between laid-out rows, never before the first one.
                if (!isFirstElem) {
                    topElemOffset += spacing;
                }

                float minElemOffset = topElemOffset;
                float maxElemOffset = topElemOffset + elemHeight;
                // A row that overlaps the extended window, even partly, keeps or gets a view;
                // views are created lazily under content.
                if (maxElemOffset < topRenderEdge || minElemOffset > bottomRenderEdge) {
                    elem.Release();
                } else {
                    if (!elem.IsViewExist) {
                        elem.Create(content);
                    }
                    elem.SetPosition(0f, topElemOffset);
                }

                topElemOffset = maxElemOffset;
                isFirstElem = false;
            }

            // With no visible rows this is top + bottom. listIsDirty takes SetAreaHeight's return
            // value, so a true result schedules another pass on the next Update.
            float requiredHeight = topElemOffset + bottom;
            listIsDirty = UIHelper.SetAreaHeight(requiredHeight, scrollView, content, scrollViewTransform);
        }
    }
}

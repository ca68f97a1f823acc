/*
 * Keeps one NodeView per node id in a cache. Spawn returns the cached view or builds one through
 * nodeViewBuilder, parents it under the content and caches it. After each refresh, views not
 * rendered this frame are released and dropped from the cache. The focused index serves as the
 * center target, and no top target is ever pending. ListNodeView reports left clicks as the row's
 * node id.
 */
using System.Collections.Generic;
using ui;
using UnityEngine;
using aux;

namespace ui5
{
    public abstract class ListController : CollectionController
    {
        /// <summary>
        /// Stale entries are gathered here first because removing from model2viewCache while
        /// enumerating it would throw.
        /// </summary>
        List<KeyValuePair<int /*nodeId*/, NodeView /*nodeView*/>> obsoleteNodes = new List<KeyValuePair<int, NodeView>>();
        Dictionary<int /*nodeId*/, NodeView /*nodeView*/> model2viewCache = new Dictionary<int, NodeView>();

        protected int _focusedElementIndex;

        protected override int IndexOfElementThatWillBePlacedInTopNextRefresh 
        {
            get { return -1; }
        }

        protected override int IndexOfElementThatWillBePlacedInCenterNextRefresh
        {
            get { return this._focusedElementIndex; }
        }

        protected override void ResetTopAndCenteredIndexes()
        {
            // -1 marks that no centering is pending.
            this._focusedElementIndex = -1;
        }

        protected override void ReleaseNodes()
        {
            foreach (var p in model2viewCache)
            {
                p.Value.Release();
            }

            model2viewCache.Clear();
        }

        protected override void ReleaseObsoleteNodes()
        {
            foreach (var p in model2viewCache)
            {
                // Compares against the frame stamp that NodeView.Refresh writes, so any view not
                // refreshed this frame counts as stale.
                if(p.Value.WasRenderedInFrame < Time.renderedFrameCount)
                {
                    this.obsoleteNodes.Add(p);
                }
            }

            if(obsoleteNodes.Count != 0)
            {
                foreach (var p in this.obsoleteNodes)
                {
                    p.Value.Release();
                    model2viewCache.Remove(p.Key);
                }
                this.obsoleteNodes.Clear();
            }
        }

        protected abstract void Initialize(NodeView view);

        protected NodeView GetView(int nodeId)
        {
            NodeView view;
            if (this.model2viewCache.TryGetValue(nodeId, out view))
                return view;

            return null;
        }

        protected NodeView Spawn(int nodeId, int viewId)
        {
            NodeView view = GetView(nodeId);
            if (view != null)
                return view;

            // If the builder returns null, nothing is cached and the caller receives null.
            view = this.nodeViewBuilder.Build(viewId);
            if(view == null)
            {
                return null;
            }
            // Passing false keeps the view's local layout instead of preserving its world
            // position.
            view.transform.SetParent(this.ContentHolder, false);
            view.Controller = this;
            this.Initialize(view);
            model2viewCache.Add(nodeId, view);
            return view;
        }
    }

    public abstract class ListNodeView : NodeView
    {
        protected int NodeId { get; set; }

        public abstract bool Refresh(int nodeId);

        public event System.Action<int> OnWasClicked;

        protected void FireWasClicked(UnityEngine.EventSystems.PointerEventData eventData)
        {
            this.FocusCollection();
            // Any button press focuses the collection, but only a left click raises OnWasClicked.
            if (this.OnWasClicked != null && eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left)
                this.OnWasClicked(this.NodeId);
        }

        protected override void Start()
        {
            base.Start();
            this.clickArea.onPointerClickWasOccurred += this.FireWasClicked;
        }

        public override void Release()
        {
            base.Release();
            // Dropping the subscribers keeps a pooled view from calling old listeners after it is
            // reused.
            this.OnWasClicked = null;
        }
    }
}

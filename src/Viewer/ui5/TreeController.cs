/*
 * Drives a tree-shaped list of Unity UI rows. TreeController keeps one TreeNodeView per INode in
 * model2viewCache: Spawn builds views through the inherited builder, and the controller releases
 * them one at a time, all at once, or when a frame passes without them being rendered. Derived
 * controllers supply selection, tree indexing, node ranges and handler wiring. They also override
 * the empty key handlers that OnKeyPressedHandler dispatches to. TreeNodeView turns click-area
 * pointer callbacks into node-level events carrying its Node, and on Release drops its controller
 * and listeners so the view can be reused.
 */
using System.Collections.Generic;
using ui;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    using aux;
    using UI2;

    /// <summary>
    /// Tree variant: views keyed by INode, with top or center jumps and arrow/enter key handlers.
    /// </summary>
    public abstract class TreeController : CollectionController
    {
        /// <summary>
        /// Left, right and the two activate keys are set in the Inspector; the up, down and center
        /// keys come from the base class and are also checked in OnKeyPressedHandler.
        /// </summary>
        [Header("Keyboard navigation")]
        [SerializeField]
        protected KeyCode leftKey = KeyCode.LeftArrow;

        [SerializeField]
        protected KeyCode rightKey = KeyCode.RightArrow;

        [SerializeField]
        protected KeyCode activateKey = KeyCode.Return;

        [SerializeField]
        protected KeyCode altActivateKey = KeyCode.KeypadEnter;

        /// <summary>
        /// Scratch list that ReleaseObsoleteNodes fills and empties; it is kept as a field so each
        /// call reuses the same list.
        /// </summary>
        List<KeyValuePair<INode /*model*/, TreeNodeView /*nodeView*/>> obsoleteNodes = new List<KeyValuePair<INode, TreeNodeView>>();
        /// <summary>
        /// Holds one view per model node; Spawn adds entries, and ReleaseNode, ReleaseNodes and
        /// ReleaseObsoleteNodes remove them, each releasing the view first.
        /// </summary>
        protected Dictionary<INode /*model*/, TreeNodeView /*nodeView*/> model2viewCache = new Dictionary<INode, TreeNodeView>();

        /// <summary>
        /// Backing values for the two override properties below; ResetTopAndCenteredIndexes sets
        /// both to -1, and they are protected so derived controllers can set them.
        /// </summary>
        protected int _indexOfEelementThatWillBePlacedInTopNextRefresh;
        protected int _indexOfEelementThatWillBePlacedInCenterNextRefresh;

        public abstract bool IsNodeSelected(INode node);

        protected abstract int GetNodeIndexInTree(INode node);
        protected abstract System.Collections.Generic.ICollection<INode> GetNodes(INode node1, INode node2);

        protected virtual int GetNodeIndexInUnfoldedTree(INode node)
        {
            // Example: a node at child index 2 under a parent at index 0 under a parentless root
            // gives 1 + 3 + 1 = 5.
            int result = 1;
            // Adds each ancestor's child index plus one; this counts ancestor positions, not the
            // rows of expanded siblings.
            for (var parent = node.Parent; parent != null; parent = node.Parent)
            {
                int indx = parent.IndexOf(node);
                if (indx == -1)
                {
                    // -1 when a node is missing from its parent's children.
                    return -1;
                }

                result += indx + 1;
                // Moving node up one level makes the loop's update step read the grandparent, so
                // the walk ends at an ancestor with no Parent.
                node = parent;
            }
            return result;
        }

        protected override int IndexOfElementThatWillBePlacedInTopNextRefresh 
        {
            get { return this._indexOfEelementThatWillBePlacedInTopNextRefresh; }
        }

        protected override int IndexOfElementThatWillBePlacedInCenterNextRefresh
        {
            get { return this._indexOfEelementThatWillBePlacedInCenterNextRefresh; }
        }

        protected override void ResetTopAndCenteredIndexes()
        {
            _indexOfEelementThatWillBePlacedInCenterNextRefresh = -1;
            _indexOfEelementThatWillBePlacedInTopNextRefresh = -1;
        }

        protected override void ReleaseObsoleteNodes()
        {
            // Views not refreshed this frame are collected, then released after enumeration ends.
            foreach(var p in model2viewCache)
            {
                // A view whose last render frame is earlier than the current renderedFrameCount
                // was not refreshed this frame.
                if(p.Value.WasRenderedInFrame < Time.renderedFrameCount)
                {
                    this.obsoleteNodes.Add(p);
                }
            }

            if(obsoleteNodes.Count != 0)
            {
                // Removing entries from model2viewCache inside the first loop would invalidate its
                // enumerator, hence this second pass over the scratch list.
                foreach (var p in this.obsoleteNodes)
                {
                    p.Value.Release();
                    this.model2viewCache.Remove(p.Key);
                }
                this.obsoleteNodes.Clear();
            }
        }

        /// <summary>
        /// Null nodes and nodes without a cached view are ignored, so a second call for the same
        /// node does nothing.
        /// </summary>
        protected void ReleaseNode(INode node)
        {
            if(node == null)
            {
                return;
            }

            TreeNodeView view = null;
            if(!model2viewCache.TryGetValue(node, out view))
            {
                return;
            }

            view.Release();
            model2viewCache.Remove(node);
        }

        protected override void ReleaseNodes()
        {
            // Every view is released first, and the dictionary is cleared only after the loop so
            // the enumeration stays valid.
            foreach (var p in model2viewCache)
            {
                p.Value.Release();
            }

            model2viewCache.Clear();
        }

        /// <summary>
        /// Reads only the cache and never builds a view; returns null for a null node or for a node
        /// with no view.
        /// </summary>
        public TreeNodeView GetView(INode node)
        {
            if (node == null)
                return null;

            TreeNodeView view;
            if (this.model2viewCache.TryGetValue(node, out view))
                return view;

            return null;
        }

        /// <summary>
        /// Returns the cached view for node if there is one, otherwise builds one with viewId; the
        /// result is null only when the build fails.
        /// </summary>
        protected TreeNodeView Spawn(INode node, int viewId, Transform container)
        {
            TreeNodeView view = GetView(node);

			// The disposer reparents the view on every return path, including cached views, so a
			// node can be moved to a new container.
			using (new ActionDisposer(() =>
            {
                // Skipped when building failed and the view is null.
                if (view == null)
                    return;
                view.transform.SetParent(container, false);
            }))
            {
                if (view != null)
                {
                    return view;
                }

                // The result is cast with as, so a view of another type counts as a failed build
                // and is not cached. Because a cached view returned earlier, the Add below cannot
                // meet a duplicate key.
                view = this.nodeViewBuilder.Build(viewId) as TreeNodeView;
                if(view == null)
                {
                    return null;
                }
                // The view's Release clears this link again.
                view.Controller = this;
                // Cached before handlers are set up, so handlers can already find the view through
                // GetView.
                this.model2viewCache.Add(node, view);
                this.InitializeHandlers(view);

                return view;
            }
        }

        /// <summary>
        /// Uses ContentHolder as the default container.
        /// </summary>
        protected TreeNodeView Spawn(INode node, int viewId)
        {
            return this.Spawn(node, viewId, this.ContentHolder);
        }

        protected abstract void InitializeHandlers(TreeNodeView view);

        /// <summary>
        /// Only the first matching key in this chain is handled per call, so with Up and Down both
        /// held, Up wins.
        /// </summary>
        protected override void OnKeyPressedHandler()
        {
            // Up and Down use GetKey, so holding them repeats on every key event; the other keys
            // need a fresh press.
            if(Input.GetKey(upKey))
            {
                this.UpKeyPressedHandler();
            }
            else if (Input.GetKey(downKey))
            {
                this.DownKeyPressedHandler();
            }
            else if (Input.GetKeyDown(leftKey))
            {
                this.LeftKeyPressedHandler();
            }
            else if (Input.GetKeyDown(rightKey))
            {
                this.RightKeyPressedHandler();
            }
            else if (Input.GetKeyDown(this.centerKey))
            {
                this.CenterKeyPressedHandler();
            }
            else if (Input.GetKeyDown(this.activateKey) || Input.GetKeyDown(this.altActivateKey))
            {
                this.ActivateKeyPressHandler();
            }
        }

        /// <summary>
        /// All six handlers are empty here, so a key press does nothing until a derived controller
        /// overrides the matching handler.
        /// </summary>
        protected virtual void UpKeyPressedHandler()
        {
        }

        protected virtual void DownKeyPressedHandler()
        {
        }

        protected virtual void RightKeyPressedHandler()
        {
        }

        protected virtual void LeftKeyPressedHandler()
        {
        }

        protected virtual void CenterKeyPressedHandler()
        {

        }

        protected virtual void ActivateKeyPressHandler()
        {
        }
    }

    /// <summary>
    /// Row view bound to one INode; its events forward pointer input from clickArea with Node
    /// attached.
    /// </summary>
    public abstract class TreeNodeView : NodeView
    {
        public event System.Action<INode, UnityEngine.EventSystems.PointerEventData> OnPointerDownWasOccurred;
        public event System.Action<INode, UnityEngine.EventSystems.PointerEventData> OnPointerUpWasOccurred;
        public event System.Action<INode, UnityEngine.EventSystems.PointerEventData.InputButton> OnWasClicked;
        public event System.Action<INode> OnWasDoubleClicked;

        /// <summary>
        /// Passed as the first argument of every event below; the setter is protected, so only
        /// derived views change it.
        /// </summary>
        public INode Node { get; protected set; }

        public abstract bool Refresh(INode node);

        protected void FireOnPointerDownWasOccurred(UnityEngine.EventSystems.PointerEventData data)
        {
            // Pressing on a row focuses the collection so that keyboard navigation follows.
            FocusCollection();
            if (this.OnPointerDownWasOccurred != null)
                this.OnPointerDownWasOccurred(this.Node, data);
        }

        protected void FireOnPointerUpWasOccurred(UnityEngine.EventSystems.PointerEventData data)
        {
            if (OnPointerUpWasOccurred != null)
                this.OnPointerUpWasOccurred(this.Node, data);
        }

        /// <summary>
        /// A click focuses the collection, as a pointer down does, and passes on only which button
        /// was used.
        /// </summary>
        protected void FireWasClicked(UnityEngine.EventSystems.PointerEventData data)
        {
            this.FocusCollection();
            if (this.OnWasClicked != null)
                this.OnWasClicked(this.Node, data.button);
        }

        protected void FireWasDoubleClicked(UnityEngine.EventSystems.PointerEventData data)
        {
            if(this.OnWasDoubleClicked != null)
            {
                // Double clicks are reported only for the left button.
                if(data.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left)
                {
                    this.OnWasDoubleClicked(this.Node);
                }
            }
        }

        /// <summary>
        /// The four clickArea callbacks are subscribed once here; Release clears only the outward
        /// events, not these subscriptions.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            this.clickArea.onPointerDownWasOccurred += this.FireOnPointerDownWasOccurred;
            this.clickArea.onPointerUpWasOccurred += this.FireOnPointerUpWasOccurred;
            this.clickArea.onPointerClickWasOccurred += this.FireWasClicked;
            this.clickArea.onPointerDoubleClickWasOccurred += this.FireWasDoubleClicked;
        }

        public override void Release()
        {
            base.Release();
            // Listeners and controller are cleared so a pooled view carries no link to its last
            // node's handlers.
            this.Controller = null;
            this.OnPointerDownWasOccurred = null;
            this.OnPointerUpWasOccurred = null;
            this.OnWasClicked = null;
            this.OnWasDoubleClicked = null;
        }
    }
}

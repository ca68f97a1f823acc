/*
 * A radio item built on a ToggleButton: its selection is the button's on state, its title is the
 * button's title, and its id is a serialized value that defaults to -1. Awake resolves the button
 * and forwards title changes, and Start hooks clicks to OnAction. The Repaint overloads place the
 * item in its parent and stamp the rendered frame, which DynamicRadioGroup compares to drop stale
 * rows.
 */
using System;
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(ToggleButton), typeof(StyleController))]
    public class RadioGroupItem : MonoBehaviour
    {
        public ToggleButton holder;

        [SerializeField]
        private long _index = -1;

        private StyleController styleController;
        
        public virtual float ItemHeight
        {
			get { return holder.rect.height; }
        }

        public long Id
        {
            get { return _index; }
            set { _index = value; }
        }

        public string Title
        {
            get { return holder.Title; }
            set { holder.Title = value; }
        }

        public event Action<string> OnTitleWasChanged;

        #region MonoBehaviour

        protected virtual void Awake()
		{
            if (holder == null)
            {
                holder = GetComponent<ToggleButton>();
            }

            holder.TitleChanged += (value) =>
            {
                if (OnTitleWasChanged != null)
                {
                    OnTitleWasChanged(value);
                }
            };

            styleController = holder.GetComponent<StyleController>();            
        }

        protected virtual void Start()
        {
            holder.clickCallback += Action;
        }
        
        #endregion
        
        /// <summary>
        /// Clears styles and click subscribers before handing the object back to the pool.
        /// </summary>
        public virtual void Release()
        {
            Reset();
            this.Recycle(true);
        }
        
        public virtual void Reset()
        {
            if (styleController != null)
            {
                styleController.Reset();
            }
            
            // Dropping every OnAction subscriber keeps a reused view from calling handlers from
            // its previous use.
            OnAction = null;
        }

        public bool Selected
        {
            get { return holder.IsOn; }
            set
            {
                // On or Off is called only when the state actually changes.
                if (Selected == value)
                {
                    return;
                }

                if (value)
                {
                    holder.On();
                }
                else
                {
                    holder.Off();
                }
            }
        }

        protected virtual void Action()
        {
            if (OnAction != null)
            {
                OnAction(this);
            }
        }

        public event Action<RadioGroupItem> OnAction;

        public int WasRenderedInFrame { get; private set; }

        public virtual void Repaint(float y, int siblingIndex, string title)
        {
            // Keeps the button's current width.
            Repaint(y, holder.rect.width, siblingIndex, title);
        }

        public virtual void Repaint(float y, float width, int siblingIndex, string title)
        {
            Title = title;
            // The object name becomes index and title: sibling index 2 with title "Home" gives
            // "2.Home".
            name = string.Format("{0}.{1}", siblingIndex, Title);
            Repaint(y, width, siblingIndex);
        }

        protected virtual void Repaint(float y, float width, int siblingIndex)
        {
            // The item is pinned to x 0 with the given y and width, and moved to siblingIndex in
            // the hierarchy.
            var rect = holder.rect;
            rect.y = y;
            rect.x = 0;
            rect.width = width;
            holder.setPositionAndSize(rect);
            transform.SetSiblingIndex(siblingIndex);

            if (styleController != null)
            {
                styleController.RefreshStyle();
            }

            // This stamp marks the item as in use for the current frame.
            WasRenderedInFrame = Time.renderedFrameCount;
        }
    }
}

/*
 * Base for one row in a CollectionController. Refresh sets the row's sibling order, highlight,
 * left indent and vertical position. It also stamps the current rendered frame, which
 * ListController uses to find stale rows. Release recycles the view into the pool, renames it and
 * clears Controller.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui;

namespace ui5
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class NodeView : MonoBehaviour
    {
        [SerializeField]
        LayoutGroup contentElement;

        [SerializeField]
        protected ColorToggle5 backgroundColorToggle;
        [SerializeField]
        protected Area5 clickArea;

        public RectTransform rect { get; protected set; }
        public CollectionController Controller { get; set; }

        public int WasRenderedInFrame { get; private set; }

        #region Get-Set

        void RefreshY(float y)
        {
            // CollectionController reads a row's top as -anchoredPosition.y, so rows lower in the
            // list need more negative y.
            var anchoredPosition = this.rect.anchoredPosition;
            anchoredPosition.y = y;
            this.rect.anchoredPosition = anchoredPosition;
        }

        void RefreshPadding(int left)
        {
            var rect = this.contentElement.padding;
            rect.left = left;
            this.contentElement.padding = rect;
            // Re-running horizontal layout applies the new indent at once.
            this.contentElement.SetLayoutHorizontal();
        }

        void RefreshHighlighting(bool isHighlighted)
        {
            if (isHighlighted)
            {
                this.backgroundColorToggle.On();
            }
            else
            {
                this.backgroundColorToggle.Off();
            }
        }

		public virtual void Refresh(float y, int siblingIndex, int contentOffsetX, bool isHighlighted)
		{
            this.rect.SetSiblingIndex(siblingIndex);
            this.RefreshHighlighting(isHighlighted);
            this.RefreshPadding(contentOffsetX);
            this.RefreshY(y);

            this.WasRenderedInFrame = Time.renderedFrameCount;
        }
        #endregion

        #region Monobehaviour

        protected virtual void Awake()
        {
            this.rect = this.transform as RectTransform;
        }

        protected virtual void Start()
        {

        }

        #endregion

        #region Pool

        public virtual void Release()
        {
            this.Recycle(true);
            this.UnityObjectName = "TreeNodeView pool object";
            this.Controller = null;
        }

        protected string UnityObjectName
        {
            get
            {
                return this.name;
            }

            set
            {
                // Sibling index 7 gives a name such as "007: TreeNodeView pool object".
                this.name = string.Format("{0:000}: {1}", this.rect.GetSiblingIndex(), value);
            }
        }

        #endregion

        protected void FocusCollection()
        {
            // Controller is cleared by Release, so this needs a view that has not been released.
            this.Controller.FocusCollection();
        }
    }
}

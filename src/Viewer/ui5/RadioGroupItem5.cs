/*
 * Base item view for radio groups, bound to a required ButtonToggle5 on the same object. Awake
 * forwards the toggle's click to OnAction and seeds SiblingIndex from the transform. Start makes
 * any change of SiblingIndex or IsSelected set a repaint flag, which LateUpdate consumes only
 * while the toggle is visible. RepaintImpl moves the transform to the given sibling index,
 * switches the toggle on or off, and stamps the rendered frame number that groups compare to find
 * stale views. Release drops OnAction subscribers and resets that stamp.
 */
namespace ui5
{
    using System;
    using UnityEngine;

    [RequireComponent(typeof(ButtonToggle5))]
    public class RadioGroupItem5 : MonoBehaviour
    {
        /// <summary>
        /// Stays ulong.MaxValue until it is set in the inspector or through Id.
        /// </summary>
        [SerializeField]
        private ulong _id = ulong.MaxValue;
        
        private bool doesNeedRepaint;

        public bool IsVisible
        {
            get
            {
                return UIHelper.IsVisible(this.holder.Rect);
            }
        }

        public ButtonToggle5 holder { get; private set; }

        protected virtual void Awake()
        {
            this.holder = this.GetComponent<ButtonToggle5>();
            this.holder.clickCallback += this.FireAction;
            this.SiblingIndex.Value = this.transform.GetSiblingIndex();
        }

        protected virtual void Start()
        {
            // Subscribing in Start means the SiblingIndex value set in Awake raises nothing, so
            // the explicit request below makes sure the first LateUpdate repaints once.
            this.SiblingIndex.OnChanged += _ => this.FireRepaintRequest();
            this.IsSelected.OnChanged += _ => this.FireRepaintRequest();
            this.FireRepaintRequest();
        }

        protected virtual void LateUpdate()
        {
            // While hidden, the pending flag is kept, so the repaint runs once the item becomes
            // visible again.
            if (!this.IsVisible)
            {
                return;
            }
            if (this.doesNeedRepaint)
            {
            // проверка необходимости перерисовки
                this.doesNeedRepaint = false;
                // The flag is cleared before Repaint, so a request raised during Repaint stays
                // pending for a later frame.
                this.Repaint();
            }
        }

        public virtual void Release()
        {
            this.OnAction = null;

            // int.MinValue is below any Time.renderedFrameCount, so a released view counts as not
            // rendered in the current frame.
            this.WasRenderedInFrame = int.MinValue;
        }

        public EventedProperty<int> SiblingIndex = new EventedProperty<int>();

        public EventedProperty<bool> IsSelected = new EventedProperty<bool>();

        public event Action<RadioGroupItem5> OnAction;

        protected void FireRepaintRequest()
        {
            this.doesNeedRepaint = true;
        }

        protected virtual void FireAction()
        {
            if (this.OnAction != null)
            {
                this.OnAction(this);
            }
        }

        public int WasRenderedInFrame { get; private set; }

        protected virtual void Repaint()
        {
            this.RepaintImpl(this.SiblingIndex.Value, this.IsSelected.Value);
        }

      public virtual void RepaintImpl(int siblingIndex, bool isSelected)
        {
            this.transform.SetSiblingIndex(siblingIndex);
            if (isSelected)
            {
                this.holder.On();
            }
            else
            {
                this.holder.Off();
            }

            WasRenderedInFrame = Time.renderedFrameCount;
        }

        public ulong Id
        {
            get
            {
                return this._id;
            }
            set
            {
                this._id = value;
            }
        }
    }
}

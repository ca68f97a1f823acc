/*
 * Abstract base for single-choice groups: it holds the selected id, the item models, and a
 * pending-repaint flag that subclasses paint through Repaint. Item views are wired in with
 * Initialize, so their clicks reach OnActionHandler and come out as OnItemWasClicked. Changing the
 * selection raises OnSelectedItemWasChanged. While the holder is hidden, repaints are postponed
 * through the flag and carried out by LateUpdate. Awake must run before any visibility check,
 * because it sets Holder.
 */
namespace ui5
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.EventSystems;

    [RequireComponent(typeof(RectTransform))]
    public abstract class RadioGroupBase5 : UIBehaviour
    {
        protected IList<IUnique<ulong>> models = new List<IUnique<ulong>>();

        /// <summary>
        /// ulong.MaxValue means nothing is selected; items also default their id to it.
        /// </summary>
        private ulong _selectedItemId = ulong.MaxValue;

        /// <summary>
        /// Linear search that returns the first model with a matching id, so with duplicate ids
        /// only the first is found; returns null when the list is empty or nothing matches.
        /// </summary>
        public IUnique<ulong> FindModel(ulong id)
        {
            if (this.models == null || this.models.Count == 0)
            {
                return null;
            }

            foreach (var model in this.models)
            {
                if (model.Id == id)
                {
                    return model;
                }
            }

            return null;
        }

       protected bool doesNeedRepaint;
       public event Action OnSelectedItemWasChanged;

        public ulong SelectedItemId
        {
            get
            {
                return this._selectedItemId;
            }

            // Setting a new selection notifies listeners first and then repaints immediately when
            // visible, otherwise on the next LateUpdate in which the holder is visible.
            set
            {
                // Setting the same id again raises no event and triggers no repaint.
                if (this._selectedItemId == value)
                {
                    return;
                }

                this._selectedItemId = value;
                this.FireOnSelectedItemWasChanged();
                if (UIHelper.IsVisible(this.Holder))
                {
                    this.Repaint();
                }
                else
                {
                    this.FireRepaintRequest();
                }
            }
        }

         protected void FireOnSelectedItemWasChanged()
         {
             if (this.OnSelectedItemWasChanged != null)
             {
                 this.OnSelectedItemWasChanged();
             }
         }

         public event Action<ulong> OnItemWasClicked;

         protected void FireOnOnItemWasClicked(ulong id)
         {
             if (this.OnItemWasClicked != null)
             {
                 this.OnItemWasClicked(id);
             }
         }

         public RectTransform Holder { get; private set; }

        protected override void Awake()
        {
            // Holder is assigned only here, so a subclass overriding Awake must call base.Awake
            // first, as RadioGroup5 does.
            this.Holder = this.GetComponent<RectTransform>();
        }

        protected override void Start()
        {
            // Start only requests the repaint, so the first paint waits for a LateUpdate in which
            // the holder is visible.
            this.FireRepaintRequest();
        }

        protected virtual void LateUpdate()
        {
            if (!UIHelper.IsVisible(this.Holder))
            {
                return;
            }

            // The flag stays set while hidden, so a group that became hidden repaints once it is
            // shown again.
            if (this.doesNeedRepaint)
            {
                this.Repaint();
                this.doesNeedRepaint = false;
            }
        }

        protected abstract void Repaint();

        protected virtual void OnActionHandler(RadioGroupItem5 view)
        {
            // RadioGroup5 may set the selection before calling this, so listeners can already read
            // the new SelectedItemId.
            this.FireOnOnItemWasClicked(view.Id);
        }

        /// <summary>
        /// Release clears any earlier OnAction subscribers, so each view reports clicks to one
        /// group only.
        /// </summary>
        protected virtual void Initialize(RadioGroupItem5 view)
        {
            if (view == null)
            {
                return;
            }

            view.Release();
            view.OnAction += this.OnActionHandler;
        }

        public void FireRepaintRequest()
        {
            this.doesNeedRepaint = true;
        }
    }
}

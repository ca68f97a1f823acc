/*
 * Holds a fixed set of radio items and tracks the selected one by id, with -1 meaning none.
 * Changes do not repaint at once: FireRefreshRequest only sets doesNeedRefresh, and LateUpdate,
 * while the group is visible, clears the flag and runs RefreshImpl, which sets each item's
 * Selected from SelectedItemId. Clicks arrive through OnActionHandler, which raises
 * OnItemWasClicked and, when selection on click is on, changes the selection. The item's look then
 * follows on the next visible LateUpdate.
 */
using System;
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(Area))]
    public class RadioGroup : MonoBehaviour
    {
        [SerializeField]
        protected RadioGroupItem[] items;

        [SerializeField]
        private bool IsSelectItemOnClick = true;
        
        protected bool doesNeedRefresh;

        private long _selectedItemId = -1;

        public Area Holder { get; protected set; }

        /// <summary>
        /// Visibility comes from the transform through UIHelper and gates all LateUpdate work.
        /// </summary>
        public bool IsVisible
        {
            get { return UIHelper.IsVisible(transform); }
        }

        public bool Passive
        {
            // Getter and setter both use the holder's Passive flag (read through Interactable, as
            // Area's Passive getter is private).
            get { return !Holder.Interactable; }
            set { Holder.Passive = value; }
        }

        public virtual RadioGroupItem GetView(long id)
        {
            if (items == null || items.Length == 0)
            {
                return null;
            }

            foreach (RadioGroupItem item in items)
            {
                if (item.Id == id)
                {
                    return item;
                }
            }

            return null;
        }

        public RadioGroupItem SelectedItem
        {
            // Null when no item has the selected id, including the initial -1.
            get { return GetView(_selectedItemId); }
        }

        public void FireRefreshRequest()
        {
            doesNeedRefresh = true;
        }

        private bool Refresh()
        {
            if (!doesNeedRefresh)
            {
                return false;
            }

            // The flag is cleared before RefreshImpl, so a request made during the refresh queues
            // another pass instead of being lost.
            doesNeedRefresh = false;
            RefreshImpl();
            return true;
        }

        protected virtual void RefreshImpl()
        {
            if (items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }

                item.Selected = item.Id == SelectedItemId;
            }
        }

        public long SelectedItemId
        {
            get { return _selectedItemId; }
            set
            {
                // Setting the same id does nothing, so no event is raised twice.
                if (_selectedItemId == value)
                {
                    return;
                }

                _selectedItemId = value;
                FireRefreshRequest();

                if (OnSelectedItemWasChanged != null)
                {
                    OnSelectedItemWasChanged(_selectedItemId);
                }
            }
        }

        #region Handlers

        public event Action<long> OnSelectedItemWasChanged;

        #endregion

        #region MonoBehaviour methods

        protected virtual void Awake()
        {
            Holder = GetComponent<Area>();
        }

        protected virtual void Start()
        {
            Holder.clickCallback += () => {};
            InitializeItems();
        }

        private void InitializeItems()
        {
            if (items == null)
            {
                return;
            }

            foreach(var item in items)
            {
                item.OnAction += OnActionHandler;
                // When the selected item's title changes, the selection-changed event is raised
                // again with the same id.
                item.OnTitleWasChanged += (value) =>
                {
                    if (!item.Selected)
                    {
                        return;
                    }

                    if (OnSelectedItemWasChanged != null)
                    {
                        OnSelectedItemWasChanged(item.Id);
                    }
                };

                // Items already on at start are announced through OnSelectedItemWasChanged.
                if (!item.Selected)
                {
                    continue;
                }

                if (OnSelectedItemWasChanged != null)
                {
                    OnSelectedItemWasChanged(item.Id);
                }
            }

            FireRefreshRequest();
        }

        protected virtual void LateUpdate()
        {
            if (!IsVisible)
            {
                return;
            }

            Refresh();
        }

        #endregion

        public event Action<long> OnItemWasClicked;

        protected virtual void OnActionHandler(RadioGroupItem item)
        {
            // Click subscribers hear of every click, even when IsSelectItemOnClick is off.
            if (OnItemWasClicked != null)
            {
                OnItemWasClicked(item != null ? item.Id : -1);
            }

            if (IsSelectItemOnClick)
            {
                SelectedItemId = item.Id;
            }
        }
    }
}

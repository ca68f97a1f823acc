/*
 * Implements a drop-down list of scenes taken from a DBMediator. The selected item tracks the
 * database's applied grid-and-layers scene id and the list tracks its ordered scenes; clicking an
 * item writes that id back to the scene manager and collapses the list. A search field feeds a
 * filter that hides items that don't match. Repaints are deferred through a dirty flag handled in
 * Update, LateUpdate collapses the list when a click lands outside it, and both run only while the
 * expand toggle is visible.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;
using static vim.Marker;

namespace ui5
{
    public sealed class ScenesCombobox : MonoBehaviour
    {
        public EventedProperty<DBMediator> DBModel = new EventedProperty<DBMediator>();

        [SerializeField] CanvasGroup comboboxBlocker = null;
        [SerializeField] MultistateCheckbox5 expandElement = null;
        [SerializeField] Text expandTitleElement = null;
        [SerializeField] SimpleFilterViewImpl5 searchElement = null;
        [SerializeField] Canvas itemsHolder = null;
        [SerializeField] DynamicRadioGroup5 itemsGroupElement = null;

        FilterImpl<IUnique<ulong>> listFilter = new FilterImpl<IUnique<ulong>>();

        bool _doesNeedRepaint;
        bool _isExpanded;

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (IsExpanded == value) { return; }

                _isExpanded = value;
                FireRepaintRequest();
            }
        }

        /// <summary>
        /// True only on a frame where the left or right button goes down, the middle button does
        /// not, and the pointer is outside both the item list and the expand toggle.
        /// </summary>
        private bool IsExternalClick
        {
            get
            {
                if (!(Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) || Input.GetMouseButtonDown(2)) { return false; }
                if (RectTransformUtility.RectangleContainsScreenPoint(itemsGroupElement.Holder, Input.mousePosition)) { return false; }
                if (RectTransformUtility.RectangleContainsScreenPoint(expandElement.transform as RectTransform, Input.mousePosition)) { return false; }

                return true;
            }
        }

        private void Repaint()
        {
            // The combobox can be opened only when a project is loaded, OP.MARKER_MAP_VIEW is
            // enabled for it and the database has scenes; otherwise the list stays closed and the
            // blocker disables input.
            bool isViewEnabled = LoadedProject.Instance != null &&
                LoadedProject.Instance.IsEnable(OP.MARKER_MAP_VIEW) &&
                DBModel.Value.Scenes != null;

            comboboxBlocker.interactable = isViewEnabled;
            expandElement.State = isViewEnabled && IsExpanded ? 1 : 0;

            itemsHolder.enabled = isViewEnabled && IsExpanded;

            // The title is taken from the selected model when that model implements INamed, and is
            // empty otherwise.
            var selectedScene = itemsGroupElement.FindModel(itemsGroupElement.SelectedItemId) as INamed;
            expandTitleElement.text = selectedScene != null ? selectedScene.Title : string.Empty;
        }

        public void FireRepaintRequest()
        {
            _doesNeedRepaint = true;
            // Also asks the item group to repaint, so filter changes reach the list.
            itemsGroupElement.FireRepaintRequest();
        }

        /// <summary>
        /// Writes the collapsed, disabled state straight to the widgets rather than going through
        /// IsExpanded and the deferred repaint.
        /// </summary>
        public void ResetView()
        {
            comboboxBlocker.interactable = false;
            _isExpanded = false;
            expandElement.State = 0;
            itemsHolder.enabled = false;
        }

        void Start()
        {
            DBModel.OnChanged += model =>
            {
                // A null database leaves the current list and subscriptions as they are.
                if (model == null)
                {
                    return;
                }

                DBMediator dbModel = model;

                // These handlers keep the selection and the item list in step with later changes;
                // the two assignments after them load the current values once.
                dbModel.AppliedGridAndLayersSceneId.OnChanged += id =>
                    itemsGroupElement.SelectedItemId = id;

                dbModel.OrderedScenes.OnChanged += items =>
                    itemsGroupElement.Models = items;

                itemsGroupElement.SelectedItemId = (ulong)(model != null ? (long)model.AppliedGridAndLayersSceneId.Value : -1);
                itemsGroupElement.Models = model != null ? model.OrderedScenes.Value : null;
            };

            expandElement.Area.onPointerClickWasOccurred += data =>
            {
                IsExpanded = !IsExpanded;
            };

            itemsGroupElement.OnItemWasClicked += id =>
            {
                Scene.vimRoot.DBScenesManager.AppliedGridAndLayersSceneId = id;

                IsExpanded = false;
            };

            //initializae filter
            DynamicRadioGroup5.NodeSearchRequest request = new DynamicRadioGroup5.NodeSearchRequest(searchElement);
            listFilter.ConnectRequest(request);
            
            listFilter.OnFilterChanged += FireRepaintRequest;
            // The group asks, item id by item id, whether to hide an item; an item is hidden when
            // it fails the filter.
            itemsGroupElement.IsNodeFiltered += id => !listFilter.PassFilter(id);
        }

        void Update()
        {
            if (!UIHelper.IsVisible(expandElement.Area)) { return; }

            if (_doesNeedRepaint)
            {
                Repaint();
                _doesNeedRepaint = false;
            }
        }

        void LateUpdate()
        {
            if (!UIHelper.IsVisible(expandElement.Area)) { return; }

            // Clicks on the list or on the toggle are excluded by IsExternalClick and left to
            // their own handlers.
            if (IsExpanded && IsExternalClick)
            {
                IsExpanded = false;
            }
        }
    }
}

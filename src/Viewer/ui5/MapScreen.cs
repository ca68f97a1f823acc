/*
 * Drives a map screen's 2D overlay. It mirrors a MapModel's eye-level offset, rooms and grid flags
 * into three two-state checkboxes, passes the model's scene database to a scenes combobox and the
 * model itself to a levels controller, and raises close and zoom events for an outside owner to
 * handle. Changes to the model, to its contents or to the cursor only set a dirty flag. Update,
 * which runs only while the screen is visible, repaints at most once per frame and picks the mouse
 * cursor every frame. Hiding the screen clears the model and resets every child view.
 */
using application.logic;
using application.notifying;
using aux;
using iGUI;
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using vim;
using static vim.Marker;

namespace ui5
{
    public sealed class MapScreen : Screen5
    {
        /// <summary>
        /// Assigning a new value runs the handler wired in Start, which hooks the model's change
        /// event and re-targets the child controllers.
        /// </summary>
        public EventedProperty<MapModel> Model = new EventedProperty<MapModel>();

        public event Action OnCloseWasClicked;
        public event Action OnZooomInWasClicked;
        public event Action OnZoomOutWasClicked;

        [Space]
        [SerializeField] ScenesCombobox scenesController = null;
        [SerializeField] LevelsController levelsController = null;
        [SerializeField] MapRoomsPresenter roomsPresenter = null;

        [Space]
        [Header("Zoom")]
        [SerializeField] Area5 zoomInElement = null;
        [SerializeField] Area5 zoomOutElement = null;

        [Header("Map state")]
        [SerializeField] MultistateCheckbox5 eyeLevelOffsetElement = null;
        [SerializeField] MultistateCheckbox5 roomsElement = null;
        [SerializeField] MultistateCheckbox5 gridElement = null;

        [Header("Common")]
        [SerializeField] Area5 closeElement = null;

        /// <summary>
        /// Dirty flag set by FireRepaintRequest and cleared by Update after Repaint, so several
        /// requests in one frame cost a single repaint.
        /// </summary>
        bool doesNeedRepaint;

        /// <summary>
        /// Holds the cursor chosen on the previous frame. It is fed back into DetermineCursorState
        /// so a drag keeps its grab cursor, and every change to it requests a repaint, which is
        /// where the cursor is applied.
        /// </summary>
        private EventedProperty<CursorManager.CURSOR> CursorState = new EventedProperty<CursorManager.CURSOR>(CursorManager.CURSOR.eNONE);

        public static MapScreen Instance
        {
            get { return Singleton<MapScreen>.Instance; }
        }

        public void FireRepaintRequest()
        {
            doesNeedRepaint = true;
        }

        private void FireOnCloseWasClicked()
        {
            if (OnCloseWasClicked != null)
            {
                OnCloseWasClicked();
            }
        }

        private void FireOnZooomInWasClicked()
        {
            if (OnZooomInWasClicked != null)
            {
                OnZooomInWasClicked();
            }
        }

        private void FireOnZoomOutWasClicked()
        {
            if (OnZoomOutWasClicked != null)
            {
                OnZoomOutWasClicked();
            }
        }

        private void Repaint()
        {
            // With a null model all three toggles show state 0.
            eyeLevelOffsetElement.State = Model.Value != null && Model.Value.IsEyeOffsetEnabled.Value ? 1 : 0;
            roomsElement.State = Model.Value != null && Model.Value.AreRoomsEnabled.Value ? 1 : 0;
            gridElement.State = Model.Value != null && Model.Value.IsGridEnabled.Value ? 1 : 0;

            CursorManager.SetCursor(CursorState.Value);
        }

        /// <summary>
        /// This is not driven by the dirty flag: the caller supplies the camera the rooms are drawn
        /// for and decides when to call it.
        /// </summary>
        public void Repaint3d(Camera camera)
        {
            roomsPresenter.Repaint(Model.Value, camera);
        }

        public IList<TriggerData> Hotkeys
        {
            get
            {
                List<TriggerData> result = new List<TriggerData>();
                // Escape and M are bound to the same close action.
                result.Add(new TriggerData("Close Escape", FireOnCloseWasClicked, KeyCode.Escape));
                result.Add(new TriggerData("Close M", FireOnCloseWasClicked, KeyCode.M));

                return result;
            }
        }

        protected override void Start()
        {
            base.Start();

            // The new model's OnWasChanged is hooked so later edits inside it request a repaint;
            // when the value is null, both child controllers receive null.
            Model.OnChanged += value =>
            {
                if (value != null)
                {
                    value.OnWasChanged += FireRepaintRequest;
                }

                DBMediator dbModel = value != null ? value.DBModel : null;
                scenesController.DBModel.Value = dbModel;
                levelsController.Model = value;

                FireRepaintRequest();
            };

            CursorState.OnChanged += value => FireRepaintRequest();

            // Clicks flip the flag on the model, not on the checkbox; the checkbox state is only
            // ever written in Repaint, from the model.
            eyeLevelOffsetElement.Area.onPointerClickWasOccurred += data =>
            {
                if (Model.Value != null)
                {
                    Model.Value.IsEyeOffsetEnabled.Value = !Model.Value.IsEyeOffsetEnabled.Value;
                }
            };

            roomsElement.Area.onPointerClickWasOccurred += data =>
            {
                if (Model.Value != null)
                {
                    Model.Value.AreRoomsEnabled.Value = !Model.Value.AreRoomsEnabled.Value;
                }
            };

            gridElement.Area.onPointerClickWasOccurred += data =>
            {
                if (Model.Value != null)
                {
                    Model.Value.IsGridEnabled.Value = !Model.Value.IsGridEnabled.Value;
                }
            };

            closeElement.onPointerClickWasOccurred += data =>
            {
                FireOnCloseWasClicked();
            };

            zoomInElement.onPointerClickWasOccurred += data =>
            {
                FireOnZooomInWasClicked();
            };

            zoomOutElement.onPointerClickWasOccurred += data =>
            {
                FireOnZoomOutWasClicked();
            };
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }

        void Update()
        {
            if (!IsVisible) { return; }

            // Evaluated on every visible frame because it polls mouse buttons and hover state
            // rather than reacting to events.
            CursorState.Value = DetermineCursorState(CursorState.Value);

            if (doesNeedRepaint)
            {
                Repaint();
                doesNeedRepaint = false;
            }
        }

        protected override void ViewDidAppear()
        {
            base.ViewDidAppear();
            FireRepaintRequest();
            scenesController.FireRepaintRequest();
        }

        protected override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
            // Clearing the model goes through the OnChanged handler, which passes null to the
            // scenes and levels controllers and requests a repaint.
            Model.Value = null;
            scenesController.ResetView();
            levelsController.Reset();
            roomsPresenter.ReleaseViews();
            // Applied directly because Update, which normally applies the cursor through Repaint,
            // stops running once the screen is hidden.
            CursorState.Value = CursorManager.CURSOR.eNONE;
            CursorManager.SetCursor(CursorState.Value);
        }

        /// <summary>
        /// Example: a drag starts on the map, so the state is HAND_HOLD, and the pointer then
        /// crosses a hovered UI element while the button is held. The first test is skipped because
        /// the state is HAND_HOLD, so the cursor stays HAND_HOLD. After the button is released it
        /// becomes HAND, and on the next frame over the element it drops to NONE.
        /// </summary>
        private static CursorManager.CURSOR DetermineCursorState(CursorManager.CURSOR cursorState)
        {
            if ((UIHelper.IsSomeInputFieldFocusedOrAnyElementHovered) && cursorState != CursorManager.CURSOR.eHAND_HOLD)
            {
                return CursorManager.CURSOR.eNONE;
            }

            if (Input.GetMouseButton(0) || Input.GetMouseButton(1))
            {
                return CursorManager.CURSOR.eHAND_HOLD;
            }

            return CursorManager.CURSOR.eHAND;
        }
    }
}

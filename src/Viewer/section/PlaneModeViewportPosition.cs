/*
 * Section mode for placing a sheet viewport against a section plane and saving the moved crop box.
 * It starts either from an existing viewport, whose section plane and shift are restored, or from
 * a cut plane, from which a viewport is estimated using the current view. Activate makes sure the
 * sheet has a data record and an outline, then puts the sheet on the plane in reposition mode.
 * Done is enabled only while a plane cut is present and the sheet exists. On Done, the sheet's
 * offset moves the crop box origin, a binding is created if the sheet has none, and the sheet
 * stays in the scene after Close.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using static ralveto.Project;
using ui;
using vim;
using aux;
using homeCAD;

namespace section
{
    public class PlaneModeViewportPosition: IMode
    {
        // Input
        private SViewPort viewport;
        /// <summary>
        /// Sheet size scaled so its larger side is 1.
        /// </summary>
        private Vector2 sheetSizeLessOne;
        SheetEditInput input;
        private Sheet sheetDoc;

        // Models
        public bool IsVisible => true;
        public bool AllowsSheetApartFromPlaneCut => false;
        public bool IsClearSectionVisible => false;
        public event Action<SheetEditInput, SViewPort, Marker.Bind3d> OnDone = (a, b, c) => { };

        public event Action<SheetEditInput> OnCancel = (SheetEditInput a) => { };

        protected Context context { get; private set; }
        protected SectionPlaneModel plane { get; private set; }
        
        // UI
        protected IPlaneUIViewportPosition view { get; private set; }
        private AllTrueProps doneActive;
        /// <summary>
        /// Set only by the cut-plane constructor; used when no viewport is given.
        /// </summary>
        private Plane cutPlane;
        /// <summary>
        /// Cleared by Done, so Close leaves the placed sheet in the scene.
        /// </summary>
        bool clearSheetOnExit = true;

        public PlaneModeViewportPosition(Context context, SheetEditInput input, SViewPort viewportData)
        {
            this.viewport = viewportData;
            Init(context, input);
        }

        public PlaneModeViewportPosition(Context context, SheetEditInput input, Plane cutPlane)
        {
            this.cutPlane = cutPlane;
            Init(context, input);
        }

        void Init(Context context, SheetEditInput input)
        {
            this.context = context;
            plane = context.plane;
            view = context.view;
            this.input = input;
            sheetDoc = input.sheetDoc;

            Subscribe();
        }

        public void Activate()
        {

            // E.g. a 420 by 297 sheet has 420 as its larger side and a scaled size of 1 by about
            // 0.707.
            float maxSize = Mathf.Max(input.size.x, input.size.y);
            sheetSizeLessOne = input.size / maxSize;

            if (sheetDoc.sheet == null)
            {
                SSheet sSheet = SSheet.Create(ProjectHelper.Name(sheetDoc), sheetDoc.UUID);
                sheetDoc.UpdateSSheet(sSheet);
            }

            // A missing outline defaults to the rectangle from the origin to the scaled size.
            if (sheetDoc.sheet.outline == null)
            {
                sheetDoc.sheet.outline = new BoundingBox2
                {
                    minPt = Vector2.zero.ToVimVector2d(),
                    maxPt = sheetSizeLessOne.ToVimVector2d()
                };
            }

            var sheetBounadry = sheetDoc.sheet.outline;
            // Rect takes a position and a size, so the size is max minus min.
            Rect sheetBoundaryRect = 
                new Rect(sheetBounadry.minPt.ToVector2(), sheetBounadry.maxPt.ToVector2() - sheetBounadry.minPt.ToVector2());


            // With no viewport, one is estimated from the current view, the port UV, the outline
            // and the cut plane. Otherwise the existing viewport's plane and shift are restored
            // before the sheet is placed.
            if (viewport == null)
            {
                viewport = SheetsHelper.EstimateSheetPortFromCurentView(sheetDoc, input.portUV,
                    sheetBoundaryRect, cutPlane);
            }
            else
            {
                SheetsHelper.GetSheetPlaneExtended(sheetDoc, viewport, out Plane sectionPlane, out Vector3 planeShift);
                this.plane.SetSectionPlane(sectionPlane, planeShift);
            }
                        
            plane.SetSheetWithReposition(sheetDoc, viewport, true);
            plane.ToggleInteractable(true);
            view.Show();

        }

        public void Close()
        {
            Unsubscribe();
            plane.DisableSheetRepositionMode();
            plane.ToggleInteractable(false);

            if (clearSheetOnExit)
            {
                plane.ClearSheet();
            }
        }

        void Subscribe()
        {
            Unsubscribe();

            // Done is interactable only while both the plane-cut property and the sheet-exists
            // property are true.
            doneActive = new AllTrueProps(SceneBuilder.IsPlaneCutPresentProp, plane.IsSheetExists);
            doneActive.SetHandlerAndRefresh<bool>(HandleDoneActiveChange);
            
            view.done.onClick.AddListener(HandleDone);
            view.cancel.onClick.AddListener(HandleCancel);
        }

        void HandleDoneActiveChange(bool active)
        {
            view.done.interactable = active;
        }

        void Unsubscribe()
        {
            // doneActive is null before the first Subscribe, so it is checked first. It is also
            // set back to null so a later Subscribe builds a fresh one.
            if (doneActive != null)
            {
                doneActive.OnChanged -= HandleDoneActiveChange;
                doneActive.UnsubscribeAndClear();
                doneActive = null;
            }

            view.done.onClick.RemoveListener(HandleDone);
            view.cancel.onClick.RemoveListener(HandleCancel);
        }
                
        void HandleDone()
        {
            //calculate new crop box here
            Vector3 moveDelta = plane.GetSheetOriginOffset();
            
            // The crop origin is taken to world space, shifted by the sheet's offset, then taken
            // back to sheet space. For example, a world origin of (1, 0, 2) with an offset of
            // (0.5, 0, 0) becomes (1.5, 0, 2) before the inverse transform.
            Vector3d transformenCrop = sheetDoc.transform.TransformPoint(viewport.cropBox.transform.Orig);

            transformenCrop = (transformenCrop.ToVector3().ToV3() + moveDelta).ToVimVector3d();

            viewport.cropBox.transform.Orig = sheetDoc.transform.TransformPointInv(transformenCrop);

            Marker.Bind3d sheetBind = null;
            // A binding is built only for a sheet without one; otherwise null is passed on.
            if (!sheetDoc.HasBinding)
            {
                sheetBind = (new SceneBinding(sheetDoc,viewport)).GetBind();
            }
            clearSheetOnExit = false; //we don't need to clear scene because new sheet will be created
            OnDone(input, viewport, sheetBind);
        }

        /// <summary>
        /// Passes back the same input the mode was created with.
        /// </summary>
        private void HandleCancel()
        {
            OnCancel(input);
        }

        public void HandleClippingModeChanged() { 
        }

        public void ClearCut()
        {
            plane.Clear();
        }

    }
    
}

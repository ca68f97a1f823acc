/*
 * Section mode for adjusting the upper and lower limits of a sheet viewport with a section box.
 * Construction puts the box into single-face moving, shows the bounds UI and hooks up the box and
 * buttons. Activate then fits the box to the viewport's finite bounds and splits it into two
 * independently moved planes around the sheet center. Each finished box update rewrites the bound
 * labels, and Done reports both bounds relative to the sheet center. Close unhooks everything and
 * clears the box and the scene sheet.
 */
using System;
using UnityEngine;
using aux;
using ui;
using vim;
using static ralveto.Project;
using homeCAD;

namespace section
{
    public class BoxModeEditViewportBounds: IMode
    {
        //Input data 
        SheetEditInput inputData;
        SViewPort viewport;

        //Module
        SectionBoxModel box;
        
        //View
        ISectionBoxUIEditViewportBounds view;

        //Local
        Vector3 sheetCenter;

        public bool IsVisible => true;
        public bool AllowsSheetApartFromPlaneCut => true;
        public bool IsClearSectionVisible => false;
        /// <summary>
        /// Empty default handlers let the events be raised without a null check.
        /// </summary>
        public event Action OnCancel = () => { };
        public event Action<float, float> OnDone = (a, b) => { };

        public BoxModeEditViewportBounds(Context context, SheetEditInput inputData,  SViewPort viewport)
        {
            this.inputData = inputData;
            this.viewport = viewport;
            this.box = context.box;
            this.view = context.view;
            this.sheetCenter = SheetsHelper.GetSheetCenter(inputData.sheetDoc, viewport);

            box.SetMode(SectionBoxModel.Mode.MOVE_ONE_FACE);
            view.Show();
            Subscribe();
        }

        public void Activate()
        {
            //calculate initial bounds for box to just fit viewport - use crop box
            //calculate bounds
            SheetsHelper.CalculateFiniteViewportBounds(inputData.sheetDoc, viewport, out double upperBound, out double lowerBound);

            // Bounds arrive as doubles and are narrowed to float for the box.
            box.CreateBoxOverSheetAndFlyCamera(inputData.sheetDoc, viewport, (float)upperBound, (float)lowerBound);
            box.ToggleInteractable(true);
            box.Activate2IndividualPlanesMode(sheetCenter);
        }

        public void Close()
        {
            Unsubscribe();
            box.ActivateNormalMoveMode();
            box.ToggleInteractable(false);
            Singleton<SceneSheet>.Instance.Clear();
            box.Clear();
        }
        public void HandleClippingModeChanged()
        {
        }

        /// <summary>
        /// Unsubscribing first keeps a repeated call from registering the handlers twice.
        /// </summary>
        void Subscribe()
        {
            Unsubscribe();
            box.OnFinishUpdate += Box_OnFinishUpdate;
            view.cancel.onClick.AddListener(HandleCancel);
            view.done.onClick.AddListener(HandleDone);
        }

        void Unsubscribe()
        {
            box.OnFinishUpdate -= Box_OnFinishUpdate;
            view.cancel.onClick.RemoveListener(HandleCancel);
            view.done.onClick.RemoveListener(HandleDone);
        }

        void HandleCancel()
        {
            OnCancel();
        }

        void Box_OnFinishUpdate()
        {
            // Signed distances of each bound from the sheet center, formatted in ruler units.
            string upperBound = RulerMesurment.GetDistanceTextWithSign(box.GetUpperBound(sheetCenter), RulerMesurment.LabelMode.RULER);
            view.boundsUpperText.text = string.Format("Upper bound: {0}", upperBound);

            string lowerBound = RulerMesurment.GetDistanceTextWithSign(box.GetLowerBound(sheetCenter), RulerMesurment.LabelMode.RULER);
            view.boundsLowerText.text = string.Format("Lower bound: {0}", lowerBound);
        }

        void HandleDone()
        {
            // Both values are measured from the same sheet center and passed on as upper, then
            // lower.
            var up = box.GetUpperBound(sheetCenter);
            var down = box.GetLowerBound(sheetCenter);
            OnDone(up, down);
        }

        public void ClearCut()
        {
            box.Clear();
        }
    }
}

/*
 * A ruler edit strategy that measures the closest distance between two scene objects picked by
 * raycasting motion input. Activate switches the ruler to distance display, hides it and
 * subscribes to motion and cancel events, and Deactivate undoes this. After two distinct objects
 * are hit, a coroutine runs the measurement step by step with progress and cancel, then places the
 * ruler ends on the closest point pair.
 */
using System.Collections;
using System.Collections.Generic;
using MotionInput;
using RulerSystem.Stub;
using RulerSystem.Visualization;
using UnityEngine;

namespace RulerSystem.Editor
{
    public sealed class TwoObjectsStrategy : RulerEditStrategy
    {
        [SerializeField]
        MotionBase _motion = null;
        [SerializeField]
        RulerEndpointStrategy _endpointStrategy = null;
        [SerializeField]
        ObjectHightlighterBase _objectHightlighter = null;
        [SerializeField]
        RulerProgressGUI _progressGUI = null;

        SceneBuilder.Obj firstObject = null;
        SceneBuilder.Obj secondObject = null;
        EditorRulerData _rulerData = null;

        /// <summary>
        /// Set by the progress GUI's cancel event or by Deactivate. The coroutine resets it when it
        /// starts and checks it after each step.
        /// </summary>
        bool cancel = false;
        bool firstObjectInteractedLast = true;

        #region RulerEditStrategy

        public override void Activate(EditorRulerData data)
        {
            _rulerData = data;

            data.Ruler.CurrentDisplayLogic = new DistanceRulerDisplayLogic(data.Ruler);
            _rulerData.RulerVisualizator.FirstEndpointStrategy = _endpointStrategy;
            _rulerData.RulerVisualizator.SecondEndpointStrategy = _endpointStrategy;
            data.RulerVisualizator.Show = false;
            data.Ruler.ShowLabel = false;

            _motion.enabled = true;
            _motion.MotionEvent += MotionEventHandler;
            _progressGUI.GuiCancelEvent += HandleCancelProgress;


            firstObject = null;
            secondObject = null;

            _motion.enabled = true;

        }

        public override void Deactivate()
        {
            _rulerData.Ruler.ShowLabel = true;
            _motion.enabled = false;
            _motion.MotionEvent -= MotionEventHandler;
            _progressGUI.GuiCancelEvent -= HandleCancelProgress;

            firstObject = null;
            secondObject = null;
            _objectHightlighter.RemoveHighLight();

            // Flags any measurement still running, so it stops at its next step instead of setting
            // the ruler after deactivation.
            HandleCancelProgress();
            _motion.enabled = false;
        }

       
        void MotionEventHandler(object sender, MotionEventData data)
        {
            // While both objects are set, which includes the whole measurement, input is ignored.
            // This also stops a second coroutine from starting.
            if (firstObject != null && secondObject != null) return;
            SceneBuilder.RaycastHitObj hitInfo;
            if (SceneBuilder.Instance.Raycast(data.ray, out hitInfo))
            {
                var obj = hitInfo.obj as SceneBuilder.Obj;
                if (obj != null)
                {
                    if (firstObject==null)
                    {
                        firstObject = obj;
                        firstObjectInteractedLast = true;
                    }

                    // On the click that fills the first slot, firstObject equals obj, so that same
                    // hit cannot also become the second object.
                    if ((secondObject == null) && (firstObject != obj))
                    {
                        secondObject = obj;
                        firstObjectInteractedLast = false;
                    }

                    HighlightObjects();
                }
            }
            if (firstObject!=null && secondObject!=null)
            {
                StartCoroutine(CalculateDistance());
            }
        }

        IEnumerator CalculateDistance()
        {
            yield return new WaitForEndOfFrame();

            cancel = false;
            _progressGUI.Visible = true;
            _progressGUI.SetProgress(0f);
            var output = new TrianlgesHelper.Output();
            // Each step yields a partial result and waits for the end of a frame, so the work
            // spreads over frames and a cancel is seen between steps. The last result kept holds
            // the final closest points.
            foreach (var item in TrianlgesHelper.MesureDistance(firstObject, secondObject))
            {
                yield return new WaitForEndOfFrame();
                if (cancel)
                {
                    // On cancel, the selection and highlight are cleared so that picking starts
                    // over, and the ruler is left unchanged.
                    firstObject = null;
                    secondObject = null;
                    _objectHightlighter.RemoveHighLight();
                    ExitFromProgressGui();
                    yield break;
                }
                output = item;
                _progressGUI.SetProgress(output.progress);
            }
            ExitFromProgressGui();

            _rulerData.Ruler.ShowLabel = true;
            _rulerData.RulerVisualizator.Show = true;
            _rulerData.Ruler.SetPoints(new RulerEndpoint(output.minPoint1, false, true, default(Quaternion?)), new RulerEndpoint(output.minPoint2, false, true, default(Quaternion?)), firstObjectInteractedLast);
            firstObject = null;
            secondObject = null;
        }

        void HandleCancelProgress()
        {
            cancel = true;
        }
        void ExitFromProgressGui()
        {
            _progressGUI.Visible = false;
        }


        void HighlightObjects()
        {
            var objects = new List<ObjectHighlighter.HighlightData>();
            objects.Add(new ObjectHighlighter.HighlightData(firstObject, Color.green));
            objects.Add(new ObjectHighlighter.HighlightData(secondObject, Color.green));
            _objectHightlighter.HighLightObjects(objects);
        }

        /// <summary>
        /// Objects are picked with separate motion events, so this strategy never reports a drag.
        /// </summary>
        public override bool IsDragging()
        {
            return false;
        }

        #endregion
    }
} 

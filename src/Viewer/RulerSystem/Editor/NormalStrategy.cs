/*
 * Edit strategy that measures along a surface normal. A click on empty space, or a drag from a
 * handle, raycasts the scene and puts the first endpoint at the hit. A second ray cast along the
 * hit normal then finds the opposite surface for the second endpoint. Activate subscribes both the
 * drag and click motions and sets DistanceRulerDisplayLogic; Deactivate unsubscribes and disables
 * them. Whichever handle starts the drag, both endpoints are rebuilt from the new hit.
 */
using MotionInput;
using MotionInput.RayCast;
using RulerSystem.Visualization;
using UnityEngine;

namespace RulerSystem.Editor
{
    public sealed class NormalStrategy : RulerEditStrategy
    {
        [SerializeField]
        private ContinuousMotionBase _dragMotion;
        [SerializeField]
        private RulerEndpointStrategy _endpointStrategy;
        [SerializeField]
        private MotionBase _clickMotion;
        [SerializeField]
        private RaycasterBase _picker;
        [SerializeField]
        private RaycasterBase _sceneCaster;
        /// <summary>
        /// Start offset along the normal, so the second ray begins just off the surface it leaves
        /// rather than on it.
        /// </summary>
        public const float ignoreHitOffset = 0.01f;
        private EditorRulerData _rulerData;
        private PointSelectedType _mode;
        private bool _isDragging;

        public override void Activate( EditorRulerData rulerData )
        {
            _rulerData = rulerData;
            _rulerData.RulerVisualizator.FirstEndpointStrategy = _endpointStrategy;
            _rulerData.RulerVisualizator.SecondEndpointStrategy = _endpointStrategy;
            _rulerData.Ruler.CurrentDisplayLogic = new DistanceRulerDisplayLogic( _rulerData.Ruler );
            _dragMotion.MotionStartEvent += DragStartHandler;
            _dragMotion.MotionEvent += MotionDragHandler;
            _dragMotion.MotionStopEvent += DragStopEvent;
            _clickMotion.MotionEvent += ClickMotionHandler;
            _dragMotion.enabled = true;
            _clickMotion.enabled = true;
            _rulerData.RulerVisualizator.Show = true;
        }

        private void DragStopEvent( object sender, MotionEventData e )
        {
            _isDragging = false;
        }

        public override void Deactivate()
        {
            _dragMotion.MotionStartEvent -= DragStartHandler;
            _dragMotion.MotionEvent -= MotionDragHandler;
            _dragMotion.MotionStopEvent -= DragStopEvent;
            _clickMotion.MotionEvent -= ClickMotionHandler;
            _dragMotion.enabled = false;
            _clickMotion.enabled = false;
            _isDragging = false;
        }

        private void DragStartHandler( object sender, MotionEventData data )
        {
            var selectedObject = _picker.GetObject( data.ray );
            _mode = GetSelectPointType( _rulerData, selectedObject );

            if (_mode == PointSelectedType.NoPoint)
            {
                _dragMotion.CancelMotion();
            }
        }

        private void ClickMotionHandler( object sender, MotionEventData data )
        {
            var selectedObject = _picker.GetObject( data.ray );

            // Clicks that land on any object _picker returns, handles included, are ignored; only
            // the rest place a new ruler.
            if ( ! selectedObject )
            {
                DragByRay( data.ray, PointSelectedType.FirstPoint );
            }
        }

        private void MotionDragHandler( object sender, MotionEventData data )
        {
            DragByRay( data.ray, _mode );
        }

        private void DragByRay( Ray ray, PointSelectedType mode )
        {
            if ( _sceneCaster.Raycast( ray, out var newHit ) )
            {
                // An exact Vector3 match with the current first point means the hit has not moved,
                // so the ruler is left as it is.
                if ( Equals( newHit.point, _rulerData.Ruler.FirstEndpoint.Point ) )
                {
                    return;
                }

                var newPoint = CalculateSecondPoint( out var secondPoint, newHit.point, newHit.normal );
                var firstEndpoint = new RulerEndpoint( newHit.point, false, true );
                // The second endpoint's first flag is true only when the normal ray found no
                // opposite surface.
                var secondEndpoint = new RulerEndpoint( secondPoint, ! newPoint, true );
                _rulerData.Ruler.SetPoints( firstEndpoint, secondEndpoint, true );
                _isDragging = true;
            }
        }

        private bool CalculateSecondPoint( out Vector3 hitPoint, Vector3 startPoint, Vector3 direction )
        {
            var ray = new Ray(startPoint + direction * ignoreHitOffset, direction);
            var result = _sceneCaster.Raycast( ray, out var newHit );
            // For a floor hit at (0,0,0) with normal up, the ray starts at (0,0.01,0); a ceiling 3
            // units above yields (0,3,0), and with nothing above the end falls back to (0,1,0),
            // one normal length away.
            hitPoint = result ? newHit.point : startPoint + direction;

            return result;
        }

        public override bool IsDragging()
        {
            return _isDragging;
        }
    }
}

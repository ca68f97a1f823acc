/*
 * Edit strategy for a point-to-point distance ruler whose ends snap to the corners of model
 * triangles. Activate sets DistanceRulerDisplayLogic, rebuilds both endpoints at their current
 * positions and subscribes to the drag motion. A drag start picks the handle object nearest the
 * ray and records which endpoint it is, cancelling the motion otherwise. Each motion event then
 * moves only that endpoint, either to the raycast hit or to the nearest corner of the hit
 * triangle. Deactivate undoes the subscriptions.
 */
using MotionInput;
using MotionInput.RayCast;
using RulerSystem.Visualization;
using UnityEngine;

namespace RulerSystem.Editor
{
    public sealed class NearestPointsStrategy : RulerEditStrategy
    {
        /// <summary>
        /// Snap radius per unit of hit distance, tunable in the inspector from 0 to 0.05; 0.013 at
        /// a hit 20 units away gives a radius of 0.26.
        /// </summary>
        [Range( 0f, 0.05f )]
        [SerializeField]
        private float snapCorrectionK = 0.013f;
        [SerializeField]
        private LayerRaycasterObjectProvider _objectPicker;
        [SerializeField]
        private ContinuousMotionBase _dragMotion;
        [SerializeField]
        private RulerEndpointStrategy _notSnapStrategy;
        [SerializeField]
        private RulerEndpointStrategy _snapStrategy;
        [SerializeField]
        private PolygonRaycasterBase _polygonRaycaster;

        private PointSelectedType _mode;
        private EditorRulerData _data;
        private float _snapDistance;
        private bool _isDragging;

        public override bool IsDragging()
        {
            return _isDragging;
        }

        public override void Activate( EditorRulerData data )
        {
            data.RulerVisualizator.FirstEndpointStrategy = _notSnapStrategy;
            data.RulerVisualizator.SecondEndpointStrategy = _notSnapStrategy;
            _dragMotion.MotionStartEvent += MotionStartHandler;
            _dragMotion.MotionEvent += DragMotionEventHandler;
            _dragMotion.MotionStopEvent += DragStopHandler;
            _dragMotion.enabled = true;
            _data = data;

            _data.Ruler.CurrentDisplayLogic = new DistanceRulerDisplayLogic( _data.Ruler );
            // Rebuilding both endpoints with the same flags keeps their positions but clears flags
            // set by a previous strategy, such as the second endpoint SlopeStrategy builds.
            _data.Ruler.FirstEndpoint = new RulerEndpoint( _data.Ruler.FirstEndpoint.Point , false, true, null);
            _data.Ruler.SecondEndpoint = new RulerEndpoint( _data.Ruler.SecondEndpoint.Point , false, true, null);

            data.RulerVisualizator.Show = true;
        }

        private void DragStopHandler( object sender, MotionEventData e )
        {
            _isDragging = false;
        }

        public override void Deactivate()
        {
            _dragMotion.MotionStartEvent -= MotionStartHandler;
            _dragMotion.MotionEvent -= DragMotionEventHandler;
            _dragMotion.MotionStopEvent -= DragStopHandler;
            _dragMotion.enabled = false;
            _data = null;
            _isDragging = false;
        }

        private void MotionStartHandler( object sender, MotionEventData data )
        {
            var obj = _objectPicker.GetObjectNearestToRay( data.ray );
            _mode = GetSelectPointType( _data, obj );

            if (_mode == PointSelectedType.NoPoint)
            {
                _dragMotion.CancelMotion();
            }
        }

        private void DragMotionEventHandler( object sender, MotionEventData data )
        {
            Vector3 position;
            var snapped = false;
            
            if (GetNearestPosition( data, out position, out snapped ))
            {
                var newEndpoint = new RulerEndpoint(position, false, true, null);

                // Only the grabbed end is replaced and the other is passed back unchanged; that
                // end's visualizator style switches to the snap style while a snap applies.
                if ( _mode == PointSelectedType.FirstPoint )
                {
                    _data.Ruler.SetPoints( newEndpoint, _data.Ruler.SecondEndpoint, true );
                    _data.RulerVisualizator.FirstEndpointStrategy = snapped ? _snapStrategy : _notSnapStrategy;
                }
                else
                {
                    _data.Ruler.SetPoints( _data.Ruler.FirstEndpoint, newEndpoint, false );
                    _data.RulerVisualizator.SecondEndpointStrategy = snapped ? _snapStrategy : _notSnapStrategy;
                }

                _isDragging = true;
            }
        }

        private bool GetNearestPosition( MotionEventData data, out Vector3 result, out bool snapped )
        {
            // A miss leaves the ruler untouched, because DragMotionEventHandler writes only on
            // true.
            if ( ! _polygonRaycaster.Raycast( data.ray, out var hit, out var p1, out var p2, out var p3 ) )
            {
                snapped = false;
                result = Vector3.zero;

                return false;
            }

            // Picks the triangle corner with the smallest squared distance to the hit; on a tie
            // the earlier corner wins, so p1 beats an equally near p2.
            var nearestPosition = p1;
            var dist = ( hit.point - p1 ).sqrMagnitude;
            var newDist = ( hit.point - p2 ).sqrMagnitude;

            if ( newDist < dist )
            {
                dist = newDist;
                nearestPosition = p2;
            }

            newDist = ( hit.point - p3 ).sqrMagnitude;

            if ( newDist < dist )
            {
                dist = newDist;
                nearestPosition = p3;
            }

            _snapDistance = hit.distance * snapCorrectionK;
            // The squared corner distance is compared with the linear radius: with radius 0.26, a
            // corner 0.5 away (0.25) snaps and the ruler end jumps to it; otherwise the raw hit
            // point is used.
            snapped = dist <= _snapDistance;
            result = snapped ? nearestPosition : hit.point;

            return true;
        }
    }
}

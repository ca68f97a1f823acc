/*
 * Edit strategy for a spot-height ruler: the first endpoint sits on the model surface and the
 * second straight below it at y = 0. Activate installs SpotCoordinatesRulerDisplayLogic and
 * subscribes to the drag motion. A drag may only begin on one of the two handle objects. Each
 * motion event then raycasts the model's triangles, snaps to the nearest triangle corner when
 * close enough, and rewrites both endpoints together. Deactivate unsubscribes and disables the
 * drag motion, so Activate and Deactivate must be paired.
 */
using MotionInput;
using MotionInput.RayCast;
using RulerSystem.Visualization;
using UnityEngine;

namespace RulerSystem.Editor
{
    public sealed class ElevationStrategy : RulerEditStrategy
    {
        [SerializeField]
        private RaycasterBase _objectPicker;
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
        /// <summary>
        /// Surfaces with dot(normal, up) at or below this count as facing downward; a ceiling with
        /// normal (0,-1,0) gives -1, while a wall gives 0 and a floor gives 1, both above it.
        /// </summary>
        private const float CeilSlopeThreshold = -0.1f;

        public override bool IsDragging()
        {
            return _isDragging;
        }

        public override void Activate( EditorRulerData data )
        {
            data.RulerVisualizator.FirstEndpointStrategy = _notSnapStrategy;
            _dragMotion.MotionStartEvent += MotionStartHandler;
            _dragMotion.MotionEvent += DragMotionEventHandler;
            _dragMotion.MotionStopEvent += DragStopHandler;
            _dragMotion.enabled = true;
            _data = data;
            var point = _data.Ruler.FirstEndpoint.Point;
            _data.Ruler.CurrentDisplayLogic = new SpotCoordinatesRulerDisplayLogic( _data.Ruler );
            var first = new RulerEndpoint( point, false, true, null );
            // The first endpoint is built before y is zeroed, so it keeps the surface point; only
            // the second endpoint drops onto the y = 0 plane.
            point.y = 0f;
            var second = new RulerEndpoint( point, false, false, null );
            _data.Ruler.SetPoints( first, second, true );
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
            var obj = _objectPicker.GetObject( data.ray );
            _mode = GetSelectPointType( _data, obj );

            // Either handle starts the same edit, because the motion handler moves the surface
            // point without looking at _mode.
            if (_mode == PointSelectedType.NoPoint)
            {
                _dragMotion.CancelMotion();
            }
        }

        private void DragMotionEventHandler( object sender, MotionEventData data )
        {
            if ( GetNearestPosition( data, out var position, out var snapped, out var rot ) )
            {
                var first = new RulerEndpoint( position, false, true, rot );
                position.y = 0f;
                var second = new RulerEndpoint( position, false, false );
                _data.Ruler.SetPoints( first, second, true );
                _data.RulerVisualizator.FirstEndpointStrategy = snapped ? _snapStrategy : _notSnapStrategy;
                _isDragging = true;
            }
        }

        private bool GetNearestPosition( MotionEventData data, out Vector3 result, out bool snapped, out Quaternion rot )
        {
            if ( _polygonRaycaster.Raycast( data.ray, out var hit, out var p1, out var p2, out var p3 ) )
            {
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

                // The snap radius grows with hit distance and is compared with the squared corner
                // distance: a hit 20 units away gives 0.26, so a corner 0.4 away (squared 0.16)
                // snaps and one 0.6 away (0.36) does not.
                _snapDistance = hit.distance * 0.013f;
                snapped = dist <= _snapDistance;
                result = snapped ? nearestPosition : hit.point;

                // Surfaces that do not face down past the threshold keep the identity rotation;
                // downward-facing hits give the first endpoint the fixed alternative rotation.
                rot = Vector3.Dot( hit.normal, Vector3.up ) > CeilSlopeThreshold ?
                    Quaternion.identity :
                    new Quaternion( 90f, 0f, 0f, 0f );

                return true;
            }

            snapped = false;
            result = Vector3.zero;
            rot = Quaternion.identity;

            return false;
        }
    }
}

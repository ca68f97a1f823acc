/*
 * Edit strategy that shows the slope of the surface under the pointer: the first endpoint sits on
 * the hit and the second at the hit plus the downhill gradient vector. Activate installs
 * SlopeRulerDisplayLogic and the depth-ignoring material for the line and second endpoint, then
 * subscribes to the drag motion. A drag must start on a handle. After that, each motion event
 * recomputes both endpoints from a triangle raycast.
 */
using System;
using MotionInput;
using MotionInput.RayCast;
using RulerSystem.Visualization;
using UnityEngine;

namespace RulerSystem.Editor
{
    public sealed class SlopeStrategy : RulerEditStrategy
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
        [SerializeField]
        private Material _ignoreDepthMaterial;
        private PointSelectedType _mode;
        private EditorRulerData _data;
        /// <summary>
        /// Limit on the absolute y of both the normal and the gradient: a normal at or above it
        /// counts as flat ground, and a gradient at or above it counts as a vertical wall.
        /// </summary>
        private const float SlopeThreshold = 0.9999f;
        private bool _isDragging;
        private float _snapDistance;

        public override bool IsDragging()
        {
            return _isDragging;
        }

        public override void Activate( EditorRulerData data )
        {
            data.RulerVisualizator.FirstEndpointStrategy = _notSnapStrategy;
            data.RulerVisualizator.SecondEndpointStrategy = _notSnapStrategy;
            data.RulerVisualizator.LineMaterial = _ignoreDepthMaterial;
            data.RulerVisualizator.SecondEndpointMaterial = _ignoreDepthMaterial;
            _dragMotion.MotionStartEvent += MotionStartHandler;
            _dragMotion.MotionEvent += DragMotionEventHandler;
            _dragMotion.MotionStopEvent += DragStopHandler;
            _dragMotion.enabled = true;
            _data = data;
            var point = _data.Ruler.FirstEndpoint.Point;

            _data.Ruler.CurrentDisplayLogic = new SlopeRulerDisplayLogic( _data.Ruler );
            _data.Ruler.FirstEndpoint = new RulerEndpoint( point, false, true, null );
            // Both endpoints start at the same point until the first drag event computes a
            // gradient.
            _data.Ruler.SecondEndpoint = new RulerEndpoint( point, true, false, null );

            data.RulerVisualizator.Show = true;
        }

        private void DragStopHandler( object sender, MotionEventData e )
        {
            _isDragging = false;
        }

        public override void Deactivate()
        {
            // Restores the label, which drag events may have hidden on steep surfaces.
            _data.Ruler.ShowLabel = true;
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

            if ( _mode == PointSelectedType.NoPoint )
            {
                _dragMotion.CancelMotion();
            }
        }

        private void DragMotionEventHandler( object sender, MotionEventData data )
        {
            if ( GetPositionAndGradient( data, out var position, out var gradient ) )
            {
                var pos = new RulerEndpoint( position, false, true );
                // A vertical wall gives gradient (0,-1,0), so |y| = 1 hides both the label and the
                // second endpoint; a flat floor gives a zero gradient, which hides only the
                // endpoint.
                var useSnapStrategy = Mathf.Abs( gradient.y ) < SlopeThreshold;
                var showEndpoint = ! gradient.Equals( Vector3.zero ) & useSnapStrategy;
                var newPos = position + gradient;
                var grad = new RulerEndpoint( newPos, true, showEndpoint );
                _data.Ruler.SetPoints( pos, grad, true );
                _data.Ruler.ShowLabel = useSnapStrategy;
                _isDragging = true;
            }
        }

        private bool GetPositionAndGradient( MotionEventData data, out Vector3 position, out Vector3 gradient )
        {
            if ( _polygonRaycaster.Raycast( data.ray, out var hit ) )
            {
                position = hit.point;

                if ( Mathf.Abs( hit.normal.y ) < SlopeThreshold )
                {
                    // For a unit normal, normal × (normal × up) equals normal·(normal·up) − up,
                    // which is minus the part of up lying in the surface; it points downhill, and
                    // its length is the sine of the slope angle.
                    var lhs = Vector3.Cross( hit.normal, Vector3.up );

                    gradient = Vector3.Cross( hit.normal, lhs );
                }
                else
                {
                    gradient = Vector3.zero;
                }

                return true;
            }

            position = Vector3.zero;
            gradient = Vector3.zero;

            return false;
        }
    }
}

/*
 * Turns presses of a mouse button into a drag with a start event, a stop event and one move event
 * per frame while the drag lasts. The checks run in LateUpdate, so within a single frame the order
 * is start, then stop, then move.
 */
using System;
using UnityEngine;
using aux;

namespace MotionInput
{
    /// <summary>
    /// Semantic of drag mouse motion:
    /// Start - left mouse pressed
    /// Stop - left mouse released
    /// </summary>
    public sealed class MouseDragMotion : ContinuousMotionBase
    {
        private const int MinMouseButton = 0;
        private const int MaxMouseButton = 10;

        [SerializeField][Range( MinMouseButton, MaxMouseButton )]
        private int _mouseButtonNum;

        private bool _inDrag;

        public override event EventHandler<MotionEventData> MotionStartEvent = delegate { };
        public override event EventHandler<MotionEventData> MotionStopEvent = delegate { };
        public override event EventHandler<MotionEventData> MotionEvent = delegate { };

        public override void CancelMotion()
        {
            // Only the move events end here; a later button release still raises a stop event.
            _inDrag = false;
        }

        private void LateUpdate()
        {
            // If the button is pressed and released in the same frame, start and stop are both
            // raised and no move event is sent, because the flag has already been cleared.
            if ( Input.GetMouseButtonDown( _mouseButtonNum ) )
            {
                _inDrag = true;
                MotionStartEvent( this, CalculateData( false ) );
            }
            if ( Input.GetMouseButtonUp( _mouseButtonNum ) )
            {
                _inDrag = false;
                MotionStopEvent( this, CalculateData( true ) );
            }
            if ( _inDrag )
            {
                // The move event is also raised on the press frame itself, right after the start
                // event.
                MotionEvent( this, CalculateData( true ) );
            }
        }

        /// <summary> Hot fix for OVR cursor through finger to properly raycast </summary>
        private MotionEventData CalculateData(bool includeOffset)
        {
            var mousePos = UnityHelpers.camera3dMousePosition;
            // The start ray never gets the offset; only stop and move rays shift 45 screen pixels
            // up during a finger touch, so a start ray can differ from the first move ray in the
            // same frame.
            if (includeOffset && InputHelper.IsCurrentFingerTouch)
                mousePos.y += 45f;
            return new MotionEventData( UnityHelpers.Camera3d.ScreenPointToRay( mousePos ) );
        }
    }
}

/*
 * Raises a motion event on the frame the configured mouse button goes down. The event carries a
 * ray from the 3D camera through the mouse position that UnityHelpers supplies, and the button
 * number is limited to 0–10 in the Inspector.
 */
using System;
using UnityEngine;
using aux;

namespace MotionInput
{
    public sealed class MouseClickMotion : MotionBase
    {
        private const int MinMouseButton = 0;
        private const int MaxMouseButton = 10;

        [SerializeField][Range( MinMouseButton, MaxMouseButton )]
        private int _mouseButtonNum;

        public override event EventHandler<MotionEventData> MotionEvent = delegate { };

        private void Update()
        {
            if ( Input.GetMouseButtonDown( _mouseButtonNum ) )
            {
                var ray = UnityHelpers.Camera3d.ScreenPointToRay( UnityHelpers.camera3dMousePosition );
                MotionEvent( this, new MotionEventData( ray ) );
            }
        }
    }
}

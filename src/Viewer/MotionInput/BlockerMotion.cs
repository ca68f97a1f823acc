/*
 * Passes a wrapped motion's events on only when the raycaster finds nothing along the event's ray,
 * so a motion aimed at a detected object is swallowed. The handler is attached in Awake and
 * detached in OnDestroy, and a disabled component drops every event.
 */
using System;
using MotionInput.RayCast;
using UnityEngine;

namespace MotionInput
{
    public sealed class BlockerMotion : MotionBase
    {
        [SerializeField]
        private RaycasterBase _raycaster;

        [SerializeField]
        private MotionBase _motion;

        public override event EventHandler<MotionEventData> MotionEvent = delegate { };

        private void Awake()
        {
            _motion.MotionEvent += MotionEventHandler;
        }

        private void OnDestroy()
        {
            _motion.MotionEvent -= MotionEventHandler;
        }

        private void MotionEventHandler( object sender, MotionEventData data )
        {
            if ( !enabled )
                return;

            RaycastHit hit;
            if ( !_raycaster.Raycast( data.ray, out hit ) )
            {
                // The event is re-raised with this component as sender, so listeners cannot tell
                // which wrapped motion produced it.
                MotionEvent( this, data );
            }
        }
    }
}

/*
 * Gates only the start of a wrapped continuous motion. If the start ray hits something, the inner
 * motion is cancelled instead of the start being passed on, while its stop and move events are
 * always forwarded. Enabling or disabling this component enables or disables the inner motion as
 * well.
 */
using System;
using MotionInput.RayCast;
using UnityEngine;

namespace MotionInput
{
    /// <summary>
    /// Blocker works as follow:
    /// Motion internally cancel itself if Raycaster detects some object.
    /// </summary>
    public class StartMotionBlocker : ContinuousMotionBase
    {
        [SerializeField]
        private ContinuousMotionBase _motion;
        [SerializeField]
        private RaycasterBase _raycaster;

        public override event EventHandler<MotionEventData> MotionStartEvent = delegate { };
        public override event EventHandler<MotionEventData> MotionStopEvent = delegate { };
        public override event EventHandler<MotionEventData> MotionEvent = delegate { };

        private void Awake()
        {
            _motion.MotionStartEvent += MotionStartHandler;
            // Stop events pass on unfiltered, so releasing after a blocked start still raises a
            // stop without a matching start.
            _motion.MotionStopEvent += ( x, y ) => MotionStopEvent( this, y );
            // These lambdas are never unsubscribed.
            _motion.MotionEvent += ( x, y ) => MotionEvent( this, y );
        }

        public override void CancelMotion()
        {
            _motion.CancelMotion();
        }

        private void OnEnable()
        {
            _motion.enabled = true;
        }

        private void OnDisable()
        {
            // Cancelling before disabling ends any drag in progress, so re-enabling cannot resume
            // it.
            _motion.CancelMotion();
            _motion.enabled = false;
        }

        private void MotionStartHandler( object sender, MotionEventData data )
        {
            RaycastHit hit;
            if ( !_raycaster.Raycast( data.ray, out hit ) )
            {
                MotionStartEvent( this, data );
            }
            else
            {
                // In the drag motions shown, cancelling clears the drag flag, so no move events
                // follow this blocked start.
                _motion.CancelMotion();
            }
        }
    }
}

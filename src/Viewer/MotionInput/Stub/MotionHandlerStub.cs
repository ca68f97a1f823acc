/*
 * Debug helper that logs the ray of each event from an optional plain motion and an optional
 * continuous motion. Continuous-motion events are labeled START, STOP or plain. Handlers are
 * attached in Awake only for references that are set, and they are never detached.
 */
using UnityEngine;

namespace MotionInput.Stub
{
    public sealed class MotionHandlerStub : MonoBehaviour
    {
        public MotionBase motion;
        public ContinuousMotionBase continuousMotion;

        private void Awake()
        {
            if ( motion )
            {
                motion.MotionEvent += Motion_MotionEvent;
            }
            if ( continuousMotion )
            {
                // The continuous motion's move events go to a separate labeled handler, so they
                // are distinguishable from the plain motion's unlabeled log lines.
                continuousMotion.MotionEvent += ContinuousMotion_MotionEvent;
                continuousMotion.MotionStartEvent += ContinuousMotion_MotionStartEvent;
                continuousMotion.MotionStopEvent += ContinuousMotion_MotionStopEvent;
            }
        }

        private void ContinuousMotion_MotionStopEvent( object sender, MotionEventData e )
        {
            Debug.Log( "Continuous motion STOP " + e.ray );
        }

        private void ContinuousMotion_MotionStartEvent( object sender, MotionEventData e )
        {
            Debug.Log( "Continuous motion START " + e.ray );
        }

        private void ContinuousMotion_MotionEvent( object sender, MotionEventData e )
        {
            Debug.Log( "Continuous motion " + e.ray );
        }

        private void Motion_MotionEvent( object sender, MotionEventData e )
        {
            Debug.Log( e.ray );
        }
    }
}

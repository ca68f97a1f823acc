/*
 * Throttles a wrapped motion so that at most one event passes per delay window, measured from the
 * last event that passed. Events inside the window are dropped and do not extend it.
 */
using System;
using UnityEngine;

namespace MotionInput
{
    /// <summary>
    /// Class provides some sort of filtering of incoming motion events,
    /// passes only first event in some time, others are ignored.
    /// </summary>
    public sealed class MotionTimeFilter : MotionBase
    {
        private const float MinDelayTime = 0.1f;
        private const float MaxDelayTime = 4f;

        [SerializeField]
        private MotionBase _motion;

        [SerializeField][Range( MinDelayTime, MaxDelayTime )]
        private float _motionDelay = MinDelayTime;

        private float _lastEventTime;

        public override event EventHandler<MotionEventData> MotionEvent = delegate { };

        private void Awake()
        {
            _motion.MotionEvent += MotionEventHandler;
            // Backdating the timestamp by one delay lets the first event after startup pass at
            // once.
            _lastEventTime = -_motionDelay;
        }

        private void OnDestroy()
        {
            if ( _motion )
                _motion.MotionEvent -= MotionEventHandler;
        }

        private void MotionEventHandler( object sender, MotionEventData e )
        {
            // The test is strict and uses the last passed event. With a 0.5 s delay and a pass at
            // 2.0 s, an event at 2.4 s gives 0.4 and is dropped, while one at 2.6 s passes and
            // becomes the new reference.
            if ( enabled && Time.time - _lastEventTime > _motionDelay )
            {
                MotionEvent( this, e );
                _lastEventTime = Time.time;
            }
        }
    }
}

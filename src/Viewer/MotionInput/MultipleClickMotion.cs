/*
 * Fires once when a wrapped motion produces the configured number of events, with each event
 * following the previous one within the click delay. The fired event carries the ray of the final
 * click. Counting restarts after a success or after a gap that is too long.
 */
using System;
using UnityEngine;

namespace MotionInput
{
    public sealed class MultipleClickMotion : MotionBase
    {
        private const int MinClickCount = 2;
        private const int MaxClickCount = 5;

        private const float MinDelay = 0.1f;
        private const float MaxDelay = 1.0f;

        [SerializeField]
        private MotionBase _motion;

        [SerializeField][Range( MinClickCount, MaxClickCount )]
        private int _clickCount = MinClickCount;

        [SerializeField][Range( MinDelay, MaxDelay )]
        private float _clickDelay = MinDelay;

        private int _currentClickCount;
        private float _lastClickTime;

        public override event EventHandler<MotionEventData> MotionEvent = delegate { };

        private void Awake()
        {
            _motion.MotionEvent += MotionEventHandler;
            ResetClicks();
        }

        private void OnDestroy()
        {
            if ( _motion )
                _motion.MotionEvent -= MotionEventHandler;
        }

        private void MotionEventHandler( object sender, MotionEventData e )
        {
            if ( !enabled )
                return;

            // The gap is measured between consecutive clicks, not from the first one, so a slow
            // series restarts the count at this click.
            if ( Time.time - _lastClickTime > _clickDelay )
            {
                _currentClickCount = 0;
            }

            _currentClickCount++;

            // Example with a count of 2 and a delay of 0.3 s: a click at 1.0 s counts 1, and a
            // click at 1.2 s (gap 0.2) reaches 2, resets the count and fires.
            if ( _currentClickCount == _clickCount )
            {
                ResetClicks();
                MotionEvent( this, e );
            }

            // This overwrites the backdated time that ResetClicks set. After a success, a quick
            // further click therefore starts a new series at 1 rather than being treated
            // specially.
            _lastClickTime = Time.time;
        }

        private void ResetClicks()
        {
            _currentClickCount = 0;
            // The backdating ensures that the first click always starts a fresh count.
            _lastClickTime = -_clickDelay;
        }
    }
}

/*
 * Merges the events of every listed motion into one MotionEvent that is re-raised with this
 * component as sender. Handlers are attached in Awake and detached in OnDestroy. While the
 * component is disabled, incoming events are dropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MotionInput
{
    /// <summary>
    /// Simple class that provides merging of several motions into one
    /// </summary>
    public sealed class MotionComposite : MotionBase
    {
        /// <summary>
        /// Each entry must be non-null when Awake runs, because the subscription loop does not
        /// check for missing entries.
        /// </summary>
        [SerializeField]
        private List<MotionBase> _motionsList = new List<MotionBase>();

        public override event EventHandler<MotionEventData> MotionEvent = delegate { };

        private void Awake()
        {
            _motionsList.ForEach( x => x.MotionEvent += MotionEventHandler );
        }

        private void OnDestroy()
        {
            _motionsList.ForEach( x =>
            {
                // Unity's overloaded bool test skips motions that were destroyed before this
                // component.
                if ( x )
                    x.MotionEvent -= MotionEventHandler;
            } );
        }

        private void MotionEventHandler( object sender, MotionEventData e )
        {
            if ( enabled )
                MotionEvent( this, e );
        }
    }
}

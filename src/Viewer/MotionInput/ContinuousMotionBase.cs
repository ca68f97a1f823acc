/*
 * Adds start and stop events and a cancel hook for motions that last over several frames, such as
 * drags.
 */
using System;

namespace MotionInput
{
    public abstract class ContinuousMotionBase : MotionBase
    {
        public abstract event EventHandler<MotionEventData> MotionStartEvent;
        public abstract event EventHandler<MotionEventData> MotionStopEvent;

        public abstract void CancelMotion();
    }
}

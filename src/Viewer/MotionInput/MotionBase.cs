using System;
using UnityEngine;

namespace MotionInput
{
    /// <summary>
    /// Carries the ray used to pick what a motion points at.
    /// </summary>
    public sealed class MotionEventData : EventArgs
    {
        public readonly Ray ray;

        public MotionEventData( Ray ray )
        {
            this.ray = ray;
        }
    }

    /// <summary>
    /// Base class of all motion components.
    /// MotionEvent should provides main functionality.
    /// This class will be used by MotionHandler, but can be
    /// used as-is.
    /// </summary>
    public abstract class MotionBase : MonoBehaviour
    {
        public abstract event EventHandler<MotionEventData> MotionEvent;
    }
}

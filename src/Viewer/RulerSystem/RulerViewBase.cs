/*
 * Abstract contract for a ruler mode panel: it reports requests for a new ruler and mode changes,
 * and accepts a mode set from outside.
 */
using System;
using RulerSystem.Editor;
using UnityEngine;

namespace RulerSystem
{
    public abstract class RulerViewBase : MonoBehaviour
    {
        public abstract event Action NewRulerEvent;
        public abstract event Action<RulerEditStrategy> ModeChangedEvent;

        public abstract void SetMode(RulerEditStrategy strategy);
    }
}

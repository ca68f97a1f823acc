/*
 * Abstract contract for a ruler editor: the edited ruler data, the active edit strategy, and the
 * events raised when editing starts, stops, or the strategy changes.
 */
using System;
using UnityEngine;

namespace RulerSystem.Editor
{
    public abstract class RulerEditorBase : MonoBehaviour
    {
        public abstract event Action<RulerEditStrategy> StrategyChangedEvent;
        public abstract event Action<EditorRulerData> StopModificationEvent;
        public abstract event Action<EditorRulerData> StartModificationEvent;
        public abstract EditorRulerData RulerData { get; set; }
        public abstract RulerEditStrategy EditStrategy { get; set; }
    }
}

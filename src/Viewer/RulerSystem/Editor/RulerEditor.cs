/*
 * Owns the ruler being edited and the active edit strategy, and keeps the two paired. Changing
 * either one deactivates the strategy and resets the ruler and its visualizator before the new
 * pair is activated. StopModificationEvent fires for the outgoing ruler before it is replaced, and
 * StartModificationEvent fires after the new one is active, so listeners such as
 * EditorStatCollector see sessions in order.
 */
using System;
using UnityEngine;

namespace RulerSystem.Editor
{
    public sealed class RulerEditor : RulerEditorBase
    {
        /// <summary>
        /// The no-op initial handlers keep Invoke from running on a null delegate when nothing else
        /// has subscribed.
        /// </summary>
        public override event Action<EditorRulerData> StopModificationEvent = a => { };
        public override event Action<EditorRulerData> StartModificationEvent = a => { };
        public override event Action<RulerEditStrategy> StrategyChangedEvent = a => { };

        public override EditorRulerData RulerData
        {
            get
            {
                return _rulerData;
            }
            set
            {
                if ( _rulerData == value )
                {
                    return;
                }

                if ( _rulerData )
                {
                    DeactivateStrategy();
                    StopModificationEvent.Invoke( _rulerData );
                }

                _rulerData = value;

                if ( _rulerData )
                {
                    ActivateStrategy( _rulerData );
                    StartModificationEvent.Invoke( _rulerData );
                }
            }
        }

        public override RulerEditStrategy EditStrategy
        {
            get
            {
                return _rulerEditStrategy;
            }
            set
            {
                if ( _rulerEditStrategy == value )
                {
                    return;
                }

                // Deactivation acts only when both a strategy and a ruler are set, so switching
                // strategy with no ruler just swaps the reference.
                DeactivateStrategy();
                _rulerEditStrategy = value;

                if ( RulerData )
                {
                    ActivateStrategy( _rulerData );
                }

                StrategyChangedEvent.Invoke( _rulerEditStrategy );
            }
        }

        private EditorRulerData _rulerData;
        [SerializeField]
        private RulerEditStrategy _rulerEditStrategy;

        private void ActivateStrategy( EditorRulerData data )
        {
            if ( _rulerEditStrategy )
            {
                _rulerEditStrategy.Activate (data );
                // Changed() runs after Activate, so it sees the endpoints and display logic the
                // strategy has just set.
                _rulerData.Ruler.Changed();
            }
        }

        private void DeactivateStrategy()
        {
            if ( _rulerEditStrategy && _rulerData )
            {
                _rulerEditStrategy.Deactivate();
                _rulerData.RulerVisualizator.Reset();
                _rulerData.Ruler.Reset();
            }
        }
    }
}

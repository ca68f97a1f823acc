/*
 * Reports ruler usage to Statistics: which strategy was used in each editing session and how long
 * the session lasted. Awake hooks the editor's start, stop and strategy-change events. A start
 * stamps the time and subscribes to the ruler's change event. The first ruler change then sends
 * the strategy's stat name once, and a stop sends the elapsed seconds and unsubscribes. _firstSend
 * is the gate these handlers share.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;


namespace RulerSystem.Editor
{
    public sealed class EditorStatCollector : MonoBehaviour
    {
        [SerializeField]
        private RulerEditorBase _rulerEditor;
        /// <summary>
        /// Filled in the constructor, so lookups in RulerChangedHandler never see it empty;
        /// strategies with no entry, such as ElevationStrategy and SlopeStrategy, send no type stat
        /// but still close the gate.
        /// </summary>
        private readonly Dictionary<Type, string> _statNamesDict;
        private const string StatName = "type";
        private const StatActionType ActionType = StatActionType.RULER_START;
        private bool _firstSend;
        private DateTime _startTime;

        private void Awake()
        {
            _rulerEditor.StartModificationEvent += StartModificationHandler;
            _rulerEditor.StopModificationEvent += StopModificationHandler;
            _rulerEditor.StrategyChangedEvent += StrategyChangedEvent;

            if ( _rulerEditor.RulerData )
            {
                _rulerEditor.RulerData.Ruler.RulerChangedEvent += RulerChangedHandler;
            }
        }

        private void StrategyChangedEvent( RulerEditStrategy strategy )
        {
            _firstSend = false;
        }

        private void StartModificationHandler( EditorRulerData data )
        {
            _startTime = DateTime.UtcNow;
            data.Ruler.RulerChangedEvent += RulerChangedHandler;
        }

        private void StopModificationHandler( EditorRulerData data )
        {
            // Reopening the gate here and on strategy change lets the next session or strategy
            // report its type again.
            _firstSend = false;
            SendTimeStat();
            data.Ruler.RulerChangedEvent -= RulerChangedHandler;
        }

        private void RulerChangedHandler( object sender, RulerEventData data )
        {
            if ( !_firstSend && _rulerEditor.EditStrategy )
            {
                var type = _rulerEditor.EditStrategy.GetType();

                if ( _statNamesDict.ContainsKey( type ) )
                {
                    Statistics.AddStat( ActionType, StatName, _statNamesDict[type] );
                }

                _firstSend = true;
            }
        }

        private void SendTimeStat()
        {
            // Measured from the last StartModificationHandler call; RulerEditor raises the stop
            // event before it swaps rulers, so this is the outgoing session's time.
            var tSpan = DateTime.UtcNow - _startTime;
            var time = tSpan.TotalSeconds.ToString();
            Statistics.AddStat( StatActionType.RULER_START, new Dictionary<string, string>{{"duration", time}} );
        }

        public EditorStatCollector()
        {
            _statNamesDict = new Dictionary<Type, string>();
            _statNamesDict.Add( typeof( NormalStrategy ), "Laser" );
            _statNamesDict.Add( typeof( TwoObjectsStrategy ), "Objects" );
            _statNamesDict.Add( typeof( NearestPointsStrategy ), "Points" );
        }
    }
}

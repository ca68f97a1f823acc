/*
 * Scriptable-object highlighter that remembers the last highlight request and forwards every
 * request to the ObjectHighlighter singleton.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RulerSystem.Stub
{
    [CreateAssetMenu( menuName = "Scriptable Objects/Ruler/Stub/ObjectHightlighter" )]
    public sealed class ObjectHightlighter : ObjectHightlighterBase
    {
        public override List<ObjectHighlighter.HighlightData> CurrentData
        {
            get
            {
                // Returns a fresh copy on each call, while HighLightObjects keeps the caller's
                // list itself, so later edits the caller makes to that list appear in later
                // copies.
                return new List<ObjectHighlighter.HighlightData>( _data );
            }
        }

        public override void HighLightObjects( List<ObjectHighlighter.HighlightData> data )
        {
            _data = data;
            aux.Singleton<ObjectHighlighter>.Instance.HighLightObjects( data );
        }

        public override void RemoveHighLight()
        {
            _data = new List<ObjectHighlighter.HighlightData>();
            aux.Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();
        }

        private List<ObjectHighlighter.HighlightData> _data = new List<ObjectHighlighter.HighlightData>();
    }
}

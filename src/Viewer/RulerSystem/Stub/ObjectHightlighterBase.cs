/*
 * Abstract ScriptableObject contract for highlighting objects from a list of
 * ObjectHighlighter.HighlightData, removing the highlight and reading the current data.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RulerSystem.Stub
{
    public abstract class ObjectHightlighterBase : ScriptableObject
    {
        public abstract void HighLightObjects(List<ObjectHighlighter.HighlightData> data);
        public abstract void RemoveHighLight();
        public abstract List<ObjectHighlighter.HighlightData> CurrentData { get; }
    }
}

/*
 * Abstract component contract for rulers: two endpoints, a change event carrying an endpoint
 * snapshot, and display queries that implementations route through a swappable display logic.
 */
using UnityEngine;

namespace RulerSystem
{
    public abstract class RulerBase : MonoBehaviour
    {
        public abstract void SetPoints(RulerEndpoint firstPoint, RulerEndpoint secondPoint, bool firstIsInteracted);

        public abstract RulerEndpoint FirstEndpoint { get; set; }

        public abstract RulerEndpoint SecondEndpoint { get; set; }

        /// <summary>
        /// Not abstract and unset by default; an implementation must assign it before any display
        /// member is read, as Ruler does in Awake.
        /// </summary>
        public IRulerDisplayLogic CurrentDisplayLogic { get; set; }

        public abstract RulerEventData RulerData { get; }

        public abstract event System.EventHandler<RulerEventData> RulerChangedEvent;

        public abstract bool ShowLabel { get; set; }

        public abstract bool DeltaIsEnabled { get; }

        public abstract bool TextIsEnabled { get; }

        public abstract Vector3 TextPosition { get; }

        public abstract string DisplayValue { get; }

        public abstract void GetDisplayDelta(out string x, out string y, out string z);

        /// <summary>
        /// Сбрасывает невидимость сторон угломера
        /// </summary>
        public abstract void Reset();

        /// <summary>
        /// Forces a change notification after edits that bypass the endpoint setters.
        /// </summary>
        public abstract void Changed();
    }
}

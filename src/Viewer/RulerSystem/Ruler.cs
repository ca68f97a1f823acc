/*
 * Concrete ruler component that stores two endpoints and hands value, delta and visibility
 * decisions to its current display logic. It raises RulerChangedEvent with a fresh endpoint
 * snapshot whenever the endpoints change or Changed is called. Awake installs the distance logic,
 * so display members must not be read before Awake runs, and the logic can be swapped afterwards
 * through CurrentDisplayLogic. The label sits at whichever endpoint the last SetPoints call marked
 * as interacted last.
 */
using UnityEngine;

namespace RulerSystem
{
    public sealed class Ruler : RulerBase
    {
        private RulerEndpoint _firstEndpoint;
        private RulerEndpoint _secondEndpoint;
        private bool _showLabel = true;

        /// <summary>
        /// Only SetPoints sets this; the single-endpoint setters leave it alone, so TextPosition
        /// keeps the previously chosen end.
        /// </summary>
        private bool _firstIsInteractedLast;


        private void Awake()
        {
            CurrentDisplayLogic = new DistanceRulerDisplayLogic(this);
        }

        public override RulerEndpoint FirstEndpoint
        {
            get { return _firstEndpoint; }
            set
            {
                _firstEndpoint = value;
                RiseUpdateEvent();
            }
        }

        public override RulerEndpoint SecondEndpoint
        {
            get { return _secondEndpoint; }
            set
            {
                _secondEndpoint = value;
                RiseUpdateEvent();
            }
        }

        /// <summary>
        /// Writes the fields directly rather than through the properties so both ends change
        /// together and only one event is raised.
        /// </summary>
        public override void SetPoints(RulerEndpoint firstPoint, RulerEndpoint secondPoint, bool firstPointIneractedLast)
        {
            _firstEndpoint = firstPoint;
            _secondEndpoint = secondPoint;
            _firstIsInteractedLast = firstPointIneractedLast;
            RiseUpdateEvent();
        }

        public override RulerEventData RulerData
        {
            // RulerEndpoint is a struct, so the event data holds copies that later endpoint edits
            // do not alter.
            get { return new RulerEventData(FirstEndpoint, SecondEndpoint); }
        }

        public override bool ShowLabel
        {
            get { return _showLabel; }
            set { _showLabel = value; }
        }

        public override bool DeltaIsEnabled
        {
            get
            {
               return CurrentDisplayLogic.NeedToShowDelta;
            }
        }

        public override bool TextIsEnabled
        {
            get
            {
                // The label needs both the caller's flag and the logic's own condition; distance
                // logic, for example, hides it while an end is open.
                return ShowLabel && CurrentDisplayLogic.NeedToShowValue;
            }
        }

        public override Vector3 TextPosition
        {
            get
            {
                return _firstIsInteractedLast ? FirstEndpoint.Point : SecondEndpoint.Point;
            }
        }

        public override string DisplayValue
        {
            get 
            { 
                return CurrentDisplayLogic.DisplayValue; 
            }
        }

        public override void GetDisplayDelta(out string x, out string y, out string z)
        {
            CurrentDisplayLogic.GetDisplayDelta(out x, out y, out z);
        }

        /// <summary>
        /// The no-op starting handler lets RiseUpdateEvent invoke the event without checking for
        /// subscribers.
        /// </summary>
        public override event System.EventHandler<RulerEventData> RulerChangedEvent = (s, args) => { };

        /// <summary>
        /// Raises no event; listeners only learn of the restored visibility once Changed is called.
        /// </summary>
        public override void Reset()
        {
            _firstEndpoint.Visible = _secondEndpoint.Visible = true;
        }

        public override void Changed()
        {
            RiseUpdateEvent();
        }

        private void RiseUpdateEvent()
        {
            RulerChangedEvent(this, RulerData);
        }
    }
}

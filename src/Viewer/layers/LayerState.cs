/*
 * Holds a layer's id, title and its visible, opaque and passive flags, and mirrors each flag onto
 * an optional LayerElement view. For every flag, the Silence property stores the value and pushes
 * it to View without notice. The plain property sets the value through the Silence property and
 * raises changed only when the value really changed. Assigning View does not push the current
 * flags; each flag reaches the view only on its next set.
 */
using System;
using UnityEngine;

namespace layers
{
    public class LayerState
    {
        public string Title { get; private set; }
        public int Id { get; private set; }

        bool visible;
        public event Action changed;
        public bool VisibleSilence
        {
            get { return visible; }
            set
            {
                visible = value;
                if (View != null)
                {
                    View.Visible = visible;
                }
            }
        }

        /// <summary>
        /// The old value is read first, so setting the same value, for example true over true,
        /// still updates the view but fires no changed event.
        /// </summary>
        public bool Visible {
            get { return VisibleSilence; }
            set
            {
                var oldValue = VisibleSilence;
                VisibleSilence = value;
                if (oldValue == VisibleSilence)
                {
                    return;
                }
                if (changed != null)
                {
                    changed();
                }
            }
        }

        bool opaque;
        public bool OpaqueSilence
        {
            get { return opaque; }
            set
            {
                opaque = value;
                if (View != null)
                {
                    View.Opaque = opaque;
                }
            }
        }

        public bool Opaque
        {
            get { return OpaqueSilence; }
            set
            {
                var oldValue = OpaqueSilence;
                OpaqueSilence = value;
                if (oldValue == OpaqueSilence)
                {
                    return;
                }
                if (changed != null)
                {
                    changed();
                }
            }
        }

        bool passive;
        public bool PassiveSilence
        {
            get { return passive; }
            set
            {
                passive = value;
                if (View != null)
                {
                    View.Passive = passive;
                }
            }
        }

        public bool Passive {
            get { return PassiveSilence; }
            set
            {
                var oldValue = PassiveSilence;
                PassiveSilence = value;
                if (oldValue == PassiveSilence)
                {
                    return;
                }
                if (changed != null)
                {
                    changed();
                }
            }
        }

        public LayerElement View { get; set; }

        /// <summary>
        /// All three flags start true and are set on the fields, so construction neither touches a
        /// view nor raises changed.
        /// </summary>
        public LayerState(int id, string title)
        {
            visible = true;
            opaque = true;
            passive = true;
            Id = id;
            Title = title;
        }
    }
}

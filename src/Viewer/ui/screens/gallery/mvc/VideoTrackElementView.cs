/*
 * Image element view with an added duration label; Reset clears it and Refresh fills it from a
 * duration in milliseconds.
 */
namespace ui.screens.gallery.mvc
{
    using UnityEngine;
    using System;
    using aux;

    /// <summary>
    /// Element view.
    /// </summary>
    public class VideoTrackElementView : ImageElementView
    {
        [SerializeField]
        ui.common.Element durationElement;

        public override void Reset()
        {
            base.Reset();
            durationElement.Title = String.Empty;
        }

        /// <summary>
        /// Refreshes visual informations in elements.
        /// </summary>
        public void Refresh(int duration)
        {
            // Milliseconds are cut to whole seconds: 90500 becomes 90, shown as 00:01:30.
            TimeSpan ts = TimeSpan.FromSeconds((int)(0.001 * duration));
            durationElement.Title = string.Format("{0}", ts);
            
        }

    }
}

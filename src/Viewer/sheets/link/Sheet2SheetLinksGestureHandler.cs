/*
 * Adapts the sheet links to the gesture interface. Only click and hover are forwarded, and only
 * while a links object exists and is visible. Every other gesture returns false or does nothing,
 * so the links never take presses, drags, the wheel or zoom.
 */
using UnityEngine;

namespace link
{
    /// <summary>The gestures of the sheet links: a click follows a link, hovering highlights it.</summary>
    public class Sheet2SheetLinksGestureHandler : IGestureHandler
    {
        readonly Sheet2SheetLinks links;

        public Sheet2SheetLinksGestureHandler(Sheet2SheetLinks links)
        {
            this.links = links;
        }

        /// <summary>
        /// Checked before each forwarded call, so a null or hidden links object makes Click and
        /// Hover return false without touching it.
        /// </summary>
        bool Active { get { return links != null && links.Visible; } }

        public bool Click(Vector2 mouse) { return Active && links.Click(mouse); }
        public bool Hover(Vector2 mouse) { return Active && links.UpdateHoveringCursor(mouse); }
        public bool BlockMouseDown(Vector2 mouse) { return false; }
        public bool DoubleClick(Vector2 mouse) { return false; }
        public bool Press(Vector2 mouse) { return false; }
        public bool DragStart(Vector2 mouseFrom, Vector2 delta) { return false; }
        public void Drag(Vector2 mouseFrom, Vector2 delta) { }
        public void FinishDrag() { }
        public bool Wheel(Vector2 center, float value) { return false; }
        public bool ZoomGesture(Vector2 center, float value) { return false; }
    }
}

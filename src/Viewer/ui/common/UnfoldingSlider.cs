using System;
using UnityEngine;

namespace ui.common
{
    /// <summary>
    /// A jog slider that unfolds from its button: a click unfolds or folds it. While unfolded, holding the
    /// mouse on it and moving sideways gives a value modifier from -1 (left edge) to 1 (right edge) that the
    /// owner applies to its value; releasing the mouse returns it to 0.
    /// </summary>
    public class UnfoldingSlider : Area
    {
        private bool isUnfolded;
        private float valueModifier;
        private bool dragging;

        public event Action<bool> OnIsUnfoldedWasChandged;
        public event Action<float> OnValueModifierWasChandged;

        public bool IsUnfolded
        {
            get { return isUnfolded; }
            set
            {
                if (isUnfolded == value)
                    return;
                isUnfolded = value;
                if (!isUnfolded)
                    StopDrag();
                if (OnIsUnfoldedWasChandged != null)
                    OnIsUnfoldedWasChandged(isUnfolded);
            }
        }

        public float ValueModifier
        {
            get { return valueModifier; }
            private set
            {
                value = Mathf.Clamp(value, -1f, 1f);
                if (Mathf.Approximately(valueModifier, value))
                    return;
                valueModifier = value;
                if (OnValueModifierWasChandged != null)
                    OnValueModifierWasChandged(valueModifier);
            }
        }

        protected override bool ProcessClick(EventWrapper currentEvent)
        {
            if (Active)
                IsUnfolded = !IsUnfolded;
            return base.ProcessClick(currentEvent);
        }

        private void Update()
        {
            if (!isUnfolded || !Active)
            {
                StopDrag();
                return;
            }
            var rect = getAbsoluteRect();
            var mouse = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y);
            if (Input.GetMouseButtonDown(0) && rect.Contains(mouse))
                dragging = true;
            if (!dragging)
                return;
            if (!Input.GetMouseButton(0))
            {
                StopDrag();
                return;
            }
            float half = rect.width / 2f;
            ValueModifier = half > 0f ? (mouse.x - rect.center.x) / half : 0f;
        }

        private void StopDrag()
        {
            dragging = false;
            ValueModifier = 0f;
        }
    }
}

using System;
using iGUI;

namespace ui
{
    /// <summary>
    /// A horizontal float slider that also reports its value as a float (OnValueChanged) and can be
    /// set without notifying.
    /// </summary>
    public class FloatHorizontalSliderExtented : iGUIFloatHorizontalSlider
    {
        bool silent;

        public event Action<float> OnValueChanged;

        protected virtual void Awake()
        {
            valueChangeCallback += HandleValueChanged;
        }

        void HandleValueChanged(iGUIElement caller)
        {
            if (!silent && OnValueChanged != null)
            {
                OnValueChanged(value);
            }
        }

        /// <summary>Sets the value without raising valueChangeCallback or OnValueChanged.</summary>
        public void SetValueSilent(float newValue)
        {
            var callback = valueChangeCallback;
            valueChangeCallback = null;
            silent = true;
            try
            {
                setValue(newValue);
            }
            finally
            {
                silent = false;
                valueChangeCallback = callback;
            }
        }
    }
}

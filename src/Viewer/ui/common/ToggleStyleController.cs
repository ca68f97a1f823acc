using System;
using UnityEngine;

namespace ui.common
{
    /// <summary>
    /// The style of a toggle button: one style for off and one for on (the button's CurrentState),
    /// each with its normal, hover and passive colours. Every colour change is also reported
    /// (ColorsChanged), so a holder can follow it.
    /// </summary>
    public class ToggleStyleController : StyleController
    {
        [SerializeField]
        protected StyleData _onStyleData = new StyleData();

        public event Action<Color, Color> ColorsChanged;

        MultistateButton Button
        {
            get { return GetComponent<MultistateButton>(); }
        }

        bool IsOn
        {
            get
            {
                var button = Button;
                return button != null && button.CurrentState != 0;
            }
        }

        public override StyleData styleData
        {
            get { return IsOn ? _onStyleData : _styleData; }
        }

        protected override void Initialize()
        {
            base.Initialize();
            var button = Button;
            if (button != null)
            {
                button.CurrentStateChanged += state => RefreshStyle();
            }
        }

        protected override void OnValidate()
        {
            base.OnValidate();
            if (_onStyleData == null)
                _onStyleData = new StyleData();
        }

        protected override void SetColor(Color labelColor, Color backgroundColor)
        {
            base.SetColor(labelColor, backgroundColor);
            if (ColorsChanged != null)
                ColorsChanged(labelColor, backgroundColor);
        }

        /// <summary>Shows the title on the element.</summary>
        public new void SetTitle(string title)
        {
            base.SetTitle(title);
        }
    }
}

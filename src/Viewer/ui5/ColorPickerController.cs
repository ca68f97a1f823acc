using System;
using UnityEngine;

namespace ui5
{
    /// <summary>
    /// The colour wheel of the colour picker: hue and saturation picked on the wheel give the base
    /// colour (full brightness), the brightness multiplies it. Color is the resulting colour.
    /// </summary>
    public sealed class ColorPickerController : MonoBehaviour
    {
        [SerializeField] uCP.GetColorInRect wheel;

        Color baseColor = Color.white;
        float brightness = 1f;
        float alpha = 1f;

        /// <summary>Hue or saturation changed on the wheel.</summary>
        public event Action OnBaseColorWasChanged;
        /// <summary>The colour was set as a whole.</summary>
        public event Action OnColorWasChanged;
        public event Action OnBrightnessWasChanged;

        public Color BaseColor { get { return baseColor; } }

        public float Brightness
        {
            get { return brightness; }
            set
            {
                brightness = Mathf.Clamp01(value);
                if (OnBrightnessWasChanged != null)
                    OnBrightnessWasChanged();
            }
        }

        public Color Color
        {
            get
            {
                var color = baseColor * brightness;
                color.a = alpha;
                return color;
            }
            set
            {
                var hsv = (uCP.HSV)value;
                alpha = value.a;
                brightness = hsv.v;
                baseColor = new uCP.HSV(hsv.h, hsv.s, 1f, 1f);
                RefreshWheel();
                if (OnColorWasChanged != null)
                    OnColorWasChanged();
            }
        }

        /// <summary>Sets the colour from a base colour (any brightness) and a brightness.</summary>
        public void SetColor(Color baseColor, float brightness)
        {
            var hsv = (uCP.HSV)baseColor;
            alpha = baseColor.a;
            // A black base colour has no hue: the wheel keeps its own.
            if (hsv.v > 0.001f)
                this.baseColor = new uCP.HSV(hsv.h, hsv.s, 1f, 1f);
            this.brightness = Mathf.Clamp01(brightness);
            RefreshWheel();
            if (OnColorWasChanged != null)
                OnColorWasChanged();
        }

        void Start()
        {
            if (wheel != null)
                wheel.OnColorWasChanged += HandleWheelChanged;
            RefreshWheel();
        }

        void HandleWheelChanged()
        {
            var hsv = (uCP.HSV)wheel.Color;
            baseColor = new uCP.HSV(hsv.h, hsv.s, 1f, 1f);
            if (alpha <= 0f)
                alpha = 1f;
            if (OnBaseColorWasChanged != null)
                OnBaseColorWasChanged();
        }

        void RefreshWheel()
        {
            if (wheel != null)
                wheel.Color = baseColor;
        }
    }

    /// <summary>
    /// A text field of the colour picker: one channel (0..255) for the red, green or blue axis, the
    /// hex code RRGGBB for no axis. A valid entry changes the colour; an invalid one is reverted.
    /// </summary>
    public sealed class ColorInputField : ColorPropertyController
    {
        [SerializeField] UnityEngine.UI.InputField field;

        protected override void Start()
        {
            base.Start();
            if (field != null)
                field.onEndEdit.AddListener(HandleEndEdit);
        }

        protected override void Refresh()
        {
            if (field != null)
                field.SetTextWithoutNotify(Format(Color));
        }

        string Format(Color color)
        {
            if (property == uCP.ColorAxis.None)
                return ToByte(color.r).ToString("X2") + ToByte(color.g).ToString("X2") + ToByte(color.b).ToString("X2");
            return ToByte(uCP.HSV.Get(color, property)).ToString();
        }

        static int ToByte(float channel)
        {
            return Mathf.Clamp(Mathf.RoundToInt(channel * 255f), 0, 255);
        }

        void HandleEndEdit(string text)
        {
            Color parsed;
            if (TryParse(text, out parsed))
                ChangeModel(parsed);
            else
                Refresh();
        }

        bool TryParse(string text, out Color color)
        {
            color = Color;
            text = (text ?? string.Empty).Trim();
            if (property == uCP.ColorAxis.None)
            {
                if (text.StartsWith("#"))
                    text = text.Substring(1);
                int rgb;
                if (text.Length != 6 || !int.TryParse(text, System.Globalization.NumberStyles.HexNumber, null, out rgb))
                    return false;
                color = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, color.a);
                return true;
            }
            int value;
            if (!int.TryParse(text, out value) || value < 0 || value > 255)
                return false;
            color = uCP.HSV.Set(color, property, value / 255f);
            return true;
        }
    }
}

/*
 * Holds a colour as hue, saturation, value and alpha, and converts it to and from Unity's Color
 * with RGBToHSV and HSVToRGB, carrying alpha across itself. Get and Set read or write the one
 * channel a ColorAxis names: red, green, blue and alpha directly on the Color, and hue, saturation
 * and value through a round trip into HSV.
 */
using UnityEngine;

namespace uCP
{
    /// <summary>A colour as hue, saturation, value (brightness) and alpha, each 0..1.</summary>
    public struct HSV
    {
        public float h;
        public float s;
        public float v;
        public float a;

        public HSV(float h, float s, float v, float a = 1f)
        {
            this.h = h;
            this.s = s;
            this.v = v;
            this.a = a;
        }

        public static explicit operator HSV(Color color)
        {
            float h, s, v;
            // RGBToHSV gives no alpha, so the next line takes it from color.a.
            Color.RGBToHSV(color, out h, out s, out v);
            return new HSV(h, s, v, color.a);
        }

        public static implicit operator Color(HSV hsv)
        {
            // HSVToRGB returns a colour with alpha 1, so hsv.a replaces it.
            var color = Color.HSVToRGB(hsv.h, hsv.s, hsv.v);
            color.a = hsv.a;
            return color;
        }

        /// <summary>The channel of the colour the axis names (0 for None).</summary>
        public static float Get(Color color, ColorAxis axis)
        {
            var hsv = (HSV)color;
            switch (axis)
            {
                case ColorAxis.Red: return color.r;
                case ColorAxis.Green: return color.g;
                case ColorAxis.Blue: return color.b;
                case ColorAxis.Hue: return hsv.h;
                case ColorAxis.Saturation: return hsv.s;
                case ColorAxis.Value: return hsv.v;
                case ColorAxis.Alpha: return color.a;
                default: return 0f;
            }
        }

        /// <summary>The colour with the channel the axis names set to value (unchanged for None).</summary>
        public static Color Set(Color color, ColorAxis axis, float value)
        {
            // The value is clamped first for every axis, so 1.3 becomes 1 and -0.2 becomes 0.
            value = Mathf.Clamp01(value);
            switch (axis)
            {
                case ColorAxis.Red: color.r = value; return color;
                case ColorAxis.Green: color.g = value; return color;
                case ColorAxis.Blue: color.b = value; return color;
                case ColorAxis.Alpha: color.a = value; return color;
                // Each HSV case returns through the implicit operator, which keeps the alpha. A
                // hue change on a gray (saturation 0) leaves the colour the same.
                case ColorAxis.Hue: { var hsv = (HSV)color; hsv.h = value; return hsv; }
                case ColorAxis.Saturation: { var hsv = (HSV)color; hsv.s = value; return hsv; }
                case ColorAxis.Value: { var hsv = (HSV)color; hsv.v = value; return hsv; }
                default: return color;
            }
        }
    }
}

// Stand-in for AutoCAD's colours (Autodesk.AutoCAD.Colors): index (ACI), true colour, ByLayer/ByBlock,
// and transparency. Index colours resolve to RGB through a computed palette (the first nine are the
// standard ones, 10-249 a hue wheel, 250-255 greys).
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// Unlike AutoCAD's ColorMethod, this stub has no LayerOff (0xC6) or LayerFrozen (0xC7)
    /// members; the values it does define match AutoCAD's.
    /// </summary>
    public enum ColorMethod : byte
    {
        ByLayer = 0xC0,
        ByBlock = 0xC1,
        ByColor = 0xC2,
        ByAci = 0xC3,
        ByPen = 0xC4,
        Foreground = 0xC5,
        None = 0xC8,
    }

    public struct EntityColor
    {
        public ColorMethod ColorMethod { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public short ColorIndex { get; }

        public EntityColor(byte red, byte green, byte blue) { ColorMethod = ColorMethod.ByColor; Red = red; Green = green; Blue = blue; ColorIndex = 0; }
        public EntityColor(ColorMethod method, short index)
        {
            ColorMethod = method; ColorIndex = index;
            var c = Color.AciToRgb(index);
            Red = c.R; Green = c.G; Blue = c.B;
        }

        public bool IsByLayer { get { return ColorMethod == ColorMethod.ByLayer; } }
        public bool IsByBlock { get { return ColorMethod == ColorMethod.ByBlock; } }
        public bool IsByColor { get { return ColorMethod == ColorMethod.ByColor; } }
        public bool IsByAci { get { return ColorMethod == ColorMethod.ByAci; } }
    }

    public class Color
    {
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        readonly System.Drawing.Color rgb;

        Color(ColorMethod method, short index, System.Drawing.Color rgb) { ColorMethod = method; ColorIndex = index; this.rgb = rgb; }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            // ByLayer and ByBlock carry the index 256 and 0; as a colour they show as white.
            return new Color(colorMethod, colorIndex, AciToRgb(colorIndex));
        }

        public static Color FromRgb(byte red, byte green, byte blue)
        {
            return new Color(ColorMethod.ByColor, 0, System.Drawing.Color.FromArgb(red, green, blue));
        }

        public System.Drawing.Color ColorValue { get { return rgb; } }
        public byte Red { get { return rgb.R; } }
        public byte Green { get { return rgb.G; } }
        public byte Blue { get { return rgb.B; } }
        public bool IsByAci { get { return ColorMethod == ColorMethod.ByAci; } }
        public bool IsByLayer { get { return ColorMethod == ColorMethod.ByLayer; } }
        public bool IsByBlock { get { return ColorMethod == ColorMethod.ByBlock; } }
        public bool IsByColor { get { return ColorMethod == ColorMethod.ByColor; } }
        public EntityColor EntityColor
        {
            get { return ColorMethod == ColorMethod.ByColor ? new EntityColor(rgb.R, rgb.G, rgb.B) : new EntityColor(ColorMethod, ColorIndex); }
        }

        internal static System.Drawing.Color AciToRgb(short index)
        {
            switch (index)
            {
                case 1: return System.Drawing.Color.FromArgb(255, 0, 0);
                case 2: return System.Drawing.Color.FromArgb(255, 255, 0);
                case 3: return System.Drawing.Color.FromArgb(0, 255, 0);
                case 4: return System.Drawing.Color.FromArgb(0, 255, 255);
                case 5: return System.Drawing.Color.FromArgb(0, 0, 255);
                case 6: return System.Drawing.Color.FromArgb(255, 0, 255);
                case 8: return System.Drawing.Color.FromArgb(128, 128, 128);
                case 9: return System.Drawing.Color.FromArgb(192, 192, 192);
            }
            if (index >= 250 && index <= 255)
            {
                int g = 51 + (index - 250) * 204 / 5;
                return System.Drawing.Color.FromArgb(g, g, g);
            }
            if (index >= 10 && index <= 249)
            {
                double hue = (index / 10 - 1) * 15.0;
                int variant = index % 10;
                double value = new[] { 1.0, 0.65, 0.5, 0.3, 0.15 }[variant / 2];
                double saturation = variant % 2 == 0 ? 1.0 : 0.5;
                return Hsv(hue, saturation, value);
            }
            return System.Drawing.Color.FromArgb(255, 255, 255);
        }

        static System.Drawing.Color Hsv(double h, double s, double v)
        {
            double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
            double r = 0, g = 0, b = 0;
            if (h < 60) { r = c; g = x; } else if (h < 120) { r = x; g = c; } else if (h < 180) { g = c; b = x; }
            else if (h < 240) { g = x; b = c; } else if (h < 300) { r = x; b = c; } else { r = c; b = x; }
            return System.Drawing.Color.FromArgb((int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
        }
    }

    public struct Transparency
    {
        public byte Alpha { get; }
        public Transparency(byte alpha) { Alpha = alpha; }
    }

    public class EntityColorCollection : List<EntityColor> { }
    public class TransparencyCollection : List<Transparency> { }
}

// Stand-in for Xamarin.Forms: Color.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Xamarin.Forms
{
    [TypeConverter(typeof(ColorTypeConverter))]
    public struct Color : IEquatable<Color>
    {
        readonly bool isDefault;
        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }

        public Color(double r, double g, double b, double a)
        {
            R = Clamp(r); G = Clamp(g); B = Clamp(b); A = Clamp(a); isDefault = false;
        }
        public Color(double r, double g, double b) : this(r, g, b, 1) { }
        public Color(double value) : this(value, value, value, 1) { }
        Color(bool isDefault) { R = G = B = A = -1; this.isDefault = isDefault; }

        static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        public static Color Default => new Color(true);
        public bool IsDefault => isDefault;
        public static readonly Color Transparent = new Color(1, 1, 1, 0);

        public double Hue { get { ToHsl(out var h, out _, out _); return h; } }
        public double Saturation { get { ToHsl(out _, out var s, out _); return s; } }
        public double Luminosity { get { ToHsl(out _, out _, out var l); return l; } }

        void ToHsl(out double h, out double s, out double l)
        {
            double max = Math.Max(R, Math.Max(G, B)), min = Math.Min(R, Math.Min(G, B));
            l = (max + min) / 2; h = s = 0;
            if (max == min) return;
            var d = max - min;
            s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
            if (max == R) h = (G - B) / d + (G < B ? 6 : 0);
            else if (max == G) h = (B - R) / d + 2;
            else h = (R - G) / d + 4;
            h /= 6;
        }

        public static Color FromRgba(double r, double g, double b, double a) => new Color(r, g, b, a);
        public static Color FromRgb(double r, double g, double b) => new Color(r, g, b, 1);
        public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
        public static Color FromRgb(int r, int g, int b) => FromRgba(r, g, b, 255);
        public static Color FromUint(uint argb) => FromRgba((int)((argb >> 16) & 0xff), (int)((argb >> 8) & 0xff), (int)(argb & 0xff), (int)(argb >> 24));

        public static Color FromHsla(double h, double s, double l, double a = 1)
        {
            h = Clamp(h); s = Clamp(s); l = Clamp(l);
            if (s == 0) return new Color(l, l, l, a);
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
            double f(double t) { if (t < 0) t += 1; if (t > 1) t -= 1; if (t < 1 / 6.0) return p + (q - p) * 6 * t; if (t < 0.5) return q; if (t < 2 / 3.0) return p + (q - p) * (2 / 3.0 - t) * 6; return p; }
            return new Color(f(h + 1 / 3.0), f(h), f(h - 1 / 3.0), a);
        }

        public static Color FromHex(string hex)
        {
            // A null string gives Default in this stub, whereas Xamarin.Forms' FromHex reads the
            // string's length first and so throws on null.
            if (hex == null) return Default;
            hex = hex.Trim();
            if (hex.StartsWith("#")) hex = hex.Substring(1);
            int Hx(char c) => Convert.ToInt32(c.ToString(), 16);
            try
            {
                switch (hex.Length)
                {
                    case 3: return FromRgb(Hx(hex[0]) * 17, Hx(hex[1]) * 17, Hx(hex[2]) * 17);
                    case 4: return FromRgba(Hx(hex[1]) * 17, Hx(hex[2]) * 17, Hx(hex[3]) * 17, Hx(hex[0]) * 17);
                    case 6: return FromUint(0xFF000000 | Convert.ToUInt32(hex, 16));
                    case 8: return FromUint(Convert.ToUInt32(hex, 16));
                }
            }
            catch (FormatException) { }
            return Default;
        }

        public string ToHex()
        {
            int C(double v) => (int)Math.Round(v * 255);
            return $"#{C(A):X2}{C(R):X2}{C(G):X2}{C(B):X2}";
        }

        internal static readonly Dictionary<string, Color> Named = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
        static Color()
        {
            foreach (var f in typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (f.FieldType == typeof(Color)) Named[f.Name] = (Color)f.GetValue(null);
            Named["Default"] = Default;
        }

        public bool Equals(Color other) => isDefault == other.isDefault && R == other.R && G == other.G && B == other.B && A == other.A;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(R, G, B, A, isDefault);
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        public override string ToString() => isDefault ? "[Color: Default]" : string.Format(CultureInfo.InvariantCulture, "[Color: A={0}, R={1}, G={2}, B={3}, Hue={4}, Saturation={5}, Luminosity={6}]", A, R, G, B, Hue, Saturation, Luminosity);

        /// <summary>
        /// Only the named colors below exist here, so Named resolves only these names plus
        /// "Default". Xamarin.Forms defines the full set of web color names, such as Purple or
        /// Navy, and those are missing from this stub.
        /// </summary>
        public static readonly Color Azure = FromUint(0xFFF0FFFF);
        public static readonly Color Black = FromUint(0xFF000000);
        public static readonly Color Blue = FromUint(0xFF0000FF);
        public static readonly Color Coral = FromUint(0xFFFF7F50);
        public static readonly Color DarkGray = FromUint(0xFFA9A9A9);
        public static readonly Color DarkRed = FromUint(0xFF8B0000);
        public static readonly Color Gold = FromUint(0xFFFFD700);
        public static readonly Color Goldenrod = FromUint(0xFFDAA520);
        public static readonly Color Gray = FromUint(0xFF808080);
        public static readonly Color Green = FromUint(0xFF008000);
        public static readonly Color LightGray = FromUint(0xFFD3D3D3);
        public static readonly Color LightGreen = FromUint(0xFF90EE90);
        public static readonly Color LightYellow = FromUint(0xFFFFFFE0);
        public static readonly Color Lime = FromUint(0xFF00FF00);
        public static readonly Color Orange = FromUint(0xFFFFA500);
        public static readonly Color Pink = FromUint(0xFFFFC0CB);
        public static readonly Color Red = FromUint(0xFFFF0000);
        public static readonly Color Snow = FromUint(0xFFFFFAFA);
        public static readonly Color Wheat = FromUint(0xFFF5DEB3);
        public static readonly Color White = FromUint(0xFFFFFFFF);
        public static readonly Color WhiteSmoke = FromUint(0xFFF5F5F5);
        public static readonly Color Yellow = FromUint(0xFFFFFF00);
    }
}

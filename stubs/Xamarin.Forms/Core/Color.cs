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
        public static Color Accent { get; set; } = FromRgb(0x33, 0xB5, 0xE5);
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

        public Color WithAlpha(double alpha) => isDefault ? this : new Color(R, G, B, alpha);
        public Color MultiplyAlpha(double alpha) => isDefault ? this : new Color(R, G, B, A * alpha);
        public Color WithLuminosity(double l) => FromHsla(Hue, Saturation, l, A);
        public Color WithHue(double h) => FromHsla(h, Saturation, Luminosity, A);
        public Color WithSaturation(double s) => FromHsla(Hue, s, Luminosity, A);
        public Color AddLuminosity(double delta) => FromHsla(Hue, Saturation, Luminosity + delta, A);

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

        public static readonly Color AliceBlue = FromUint(0xFFF0F8FF);
        public static readonly Color AntiqueWhite = FromUint(0xFFFAEBD7);
        public static readonly Color Aqua = FromUint(0xFF00FFFF);
        public static readonly Color Aquamarine = FromUint(0xFF7FFFD4);
        public static readonly Color Azure = FromUint(0xFFF0FFFF);
        public static readonly Color Beige = FromUint(0xFFF5F5DC);
        public static readonly Color Bisque = FromUint(0xFFFFE4C4);
        public static readonly Color Black = FromUint(0xFF000000);
        public static readonly Color BlanchedAlmond = FromUint(0xFFFFEBCD);
        public static readonly Color Blue = FromUint(0xFF0000FF);
        public static readonly Color BlueViolet = FromUint(0xFF8A2BE2);
        public static readonly Color Brown = FromUint(0xFFA52A2A);
        public static readonly Color BurlyWood = FromUint(0xFFDEB887);
        public static readonly Color CadetBlue = FromUint(0xFF5F9EA0);
        public static readonly Color Chartreuse = FromUint(0xFF7FFF00);
        public static readonly Color Chocolate = FromUint(0xFFD2691E);
        public static readonly Color Coral = FromUint(0xFFFF7F50);
        public static readonly Color CornflowerBlue = FromUint(0xFF6495ED);
        public static readonly Color Cornsilk = FromUint(0xFFFFF8DC);
        public static readonly Color Crimson = FromUint(0xFFDC143C);
        public static readonly Color Cyan = FromUint(0xFF00FFFF);
        public static readonly Color DarkBlue = FromUint(0xFF00008B);
        public static readonly Color DarkCyan = FromUint(0xFF008B8B);
        public static readonly Color DarkGoldenrod = FromUint(0xFFB8860B);
        public static readonly Color DarkGray = FromUint(0xFFA9A9A9);
        public static readonly Color DarkGreen = FromUint(0xFF006400);
        public static readonly Color DarkKhaki = FromUint(0xFFBDB76B);
        public static readonly Color DarkMagenta = FromUint(0xFF8B008B);
        public static readonly Color DarkOliveGreen = FromUint(0xFF556B2F);
        public static readonly Color DarkOrange = FromUint(0xFFFF8C00);
        public static readonly Color DarkOrchid = FromUint(0xFF9932CC);
        public static readonly Color DarkRed = FromUint(0xFF8B0000);
        public static readonly Color DarkSalmon = FromUint(0xFFE9967A);
        public static readonly Color DarkSeaGreen = FromUint(0xFF8FBC8F);
        public static readonly Color DarkSlateBlue = FromUint(0xFF483D8B);
        public static readonly Color DarkSlateGray = FromUint(0xFF2F4F4F);
        public static readonly Color DarkTurquoise = FromUint(0xFF00CED1);
        public static readonly Color DarkViolet = FromUint(0xFF9400D3);
        public static readonly Color DeepPink = FromUint(0xFFFF1493);
        public static readonly Color DeepSkyBlue = FromUint(0xFF00BFFF);
        public static readonly Color DimGray = FromUint(0xFF696969);
        public static readonly Color DodgerBlue = FromUint(0xFF1E90FF);
        public static readonly Color Firebrick = FromUint(0xFFB22222);
        public static readonly Color FloralWhite = FromUint(0xFFFFFAF0);
        public static readonly Color ForestGreen = FromUint(0xFF228B22);
        public static readonly Color Fuchsia = FromUint(0xFFFF00FF);
        public static readonly Color Gainsboro = FromUint(0xFFDCDCDC);
        public static readonly Color GhostWhite = FromUint(0xFFF8F8FF);
        public static readonly Color Gold = FromUint(0xFFFFD700);
        public static readonly Color Goldenrod = FromUint(0xFFDAA520);
        public static readonly Color Gray = FromUint(0xFF808080);
        public static readonly Color Green = FromUint(0xFF008000);
        public static readonly Color GreenYellow = FromUint(0xFFADFF2F);
        public static readonly Color Honeydew = FromUint(0xFFF0FFF0);
        public static readonly Color HotPink = FromUint(0xFFFF69B4);
        public static readonly Color IndianRed = FromUint(0xFFCD5C5C);
        public static readonly Color Indigo = FromUint(0xFF4B0082);
        public static readonly Color Ivory = FromUint(0xFFFFFFF0);
        public static readonly Color Khaki = FromUint(0xFFF0E68C);
        public static readonly Color Lavender = FromUint(0xFFE6E6FA);
        public static readonly Color LavenderBlush = FromUint(0xFFFFF0F5);
        public static readonly Color LawnGreen = FromUint(0xFF7CFC00);
        public static readonly Color LemonChiffon = FromUint(0xFFFFFACD);
        public static readonly Color LightBlue = FromUint(0xFFADD8E6);
        public static readonly Color LightCoral = FromUint(0xFFF08080);
        public static readonly Color LightCyan = FromUint(0xFFE0FFFF);
        public static readonly Color LightGoldenrodYellow = FromUint(0xFFFAFAD2);
        public static readonly Color LightGray = FromUint(0xFFD3D3D3);
        public static readonly Color LightGreen = FromUint(0xFF90EE90);
        public static readonly Color LightPink = FromUint(0xFFFFB6C1);
        public static readonly Color LightSalmon = FromUint(0xFFFFA07A);
        public static readonly Color LightSeaGreen = FromUint(0xFF20B2AA);
        public static readonly Color LightSkyBlue = FromUint(0xFF87CEFA);
        public static readonly Color LightSlateGray = FromUint(0xFF778899);
        public static readonly Color LightSteelBlue = FromUint(0xFFB0C4DE);
        public static readonly Color LightYellow = FromUint(0xFFFFFFE0);
        public static readonly Color Lime = FromUint(0xFF00FF00);
        public static readonly Color LimeGreen = FromUint(0xFF32CD32);
        public static readonly Color Linen = FromUint(0xFFFAF0E6);
        public static readonly Color Magenta = FromUint(0xFFFF00FF);
        public static readonly Color Maroon = FromUint(0xFF800000);
        public static readonly Color MediumAquamarine = FromUint(0xFF66CDAA);
        public static readonly Color MediumBlue = FromUint(0xFF0000CD);
        public static readonly Color MediumOrchid = FromUint(0xFFBA55D3);
        public static readonly Color MediumPurple = FromUint(0xFF9370DB);
        public static readonly Color MediumSeaGreen = FromUint(0xFF3CB371);
        public static readonly Color MediumSlateBlue = FromUint(0xFF7B68EE);
        public static readonly Color MediumSpringGreen = FromUint(0xFF00FA9A);
        public static readonly Color MediumTurquoise = FromUint(0xFF48D1CC);
        public static readonly Color MediumVioletRed = FromUint(0xFFC71585);
        public static readonly Color MidnightBlue = FromUint(0xFF191970);
        public static readonly Color MintCream = FromUint(0xFFF5FFFA);
        public static readonly Color MistyRose = FromUint(0xFFFFE4E1);
        public static readonly Color Moccasin = FromUint(0xFFFFE4B5);
        public static readonly Color NavajoWhite = FromUint(0xFFFFDEAD);
        public static readonly Color Navy = FromUint(0xFF000080);
        public static readonly Color OldLace = FromUint(0xFFFDF5E6);
        public static readonly Color Olive = FromUint(0xFF808000);
        public static readonly Color OliveDrab = FromUint(0xFF6B8E23);
        public static readonly Color Orange = FromUint(0xFFFFA500);
        public static readonly Color OrangeRed = FromUint(0xFFFF4500);
        public static readonly Color Orchid = FromUint(0xFFDA70D6);
        public static readonly Color PaleGoldenrod = FromUint(0xFFEEE8AA);
        public static readonly Color PaleGreen = FromUint(0xFF98FB98);
        public static readonly Color PaleTurquoise = FromUint(0xFFAFEEEE);
        public static readonly Color PaleVioletRed = FromUint(0xFFDB7093);
        public static readonly Color PapayaWhip = FromUint(0xFFFFEFD5);
        public static readonly Color PeachPuff = FromUint(0xFFFFDAB9);
        public static readonly Color Peru = FromUint(0xFFCD853F);
        public static readonly Color Pink = FromUint(0xFFFFC0CB);
        public static readonly Color Plum = FromUint(0xFFDDA0DD);
        public static readonly Color PowderBlue = FromUint(0xFFB0E0E6);
        public static readonly Color Purple = FromUint(0xFF800080);
        public static readonly Color Red = FromUint(0xFFFF0000);
        public static readonly Color RosyBrown = FromUint(0xFFBC8F8F);
        public static readonly Color RoyalBlue = FromUint(0xFF4169E1);
        public static readonly Color SaddleBrown = FromUint(0xFF8B4513);
        public static readonly Color Salmon = FromUint(0xFFFA8072);
        public static readonly Color SandyBrown = FromUint(0xFFF4A460);
        public static readonly Color SeaGreen = FromUint(0xFF2E8B57);
        public static readonly Color SeaShell = FromUint(0xFFFFF5EE);
        public static readonly Color Sienna = FromUint(0xFFA0522D);
        public static readonly Color Silver = FromUint(0xFFC0C0C0);
        public static readonly Color SkyBlue = FromUint(0xFF87CEEB);
        public static readonly Color SlateBlue = FromUint(0xFF6A5ACD);
        public static readonly Color SlateGray = FromUint(0xFF708090);
        public static readonly Color Snow = FromUint(0xFFFFFAFA);
        public static readonly Color SpringGreen = FromUint(0xFF00FF7F);
        public static readonly Color SteelBlue = FromUint(0xFF4682B4);
        public static readonly Color Tan = FromUint(0xFFD2B48C);
        public static readonly Color Teal = FromUint(0xFF008080);
        public static readonly Color Thistle = FromUint(0xFFD8BFD8);
        public static readonly Color Tomato = FromUint(0xFFFF6347);
        public static readonly Color Turquoise = FromUint(0xFF40E0D0);
        public static readonly Color Violet = FromUint(0xFFEE82EE);
        public static readonly Color Wheat = FromUint(0xFFF5DEB3);
        public static readonly Color White = FromUint(0xFFFFFFFF);
        public static readonly Color WhiteSmoke = FromUint(0xFFF5F5F5);
        public static readonly Color Yellow = FromUint(0xFFFFFF00);
        public static readonly Color YellowGreen = FromUint(0xFF9ACD32);
    }
}

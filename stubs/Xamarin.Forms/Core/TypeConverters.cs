// Stand-in for Xamarin.Forms: TypeConverter infrastructure and the converters for the value types set from XAML strings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Property | AttributeTargets.Delegate | AttributeTargets.Method | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public sealed class TypeConverterAttribute : Attribute
    {
        public TypeConverterAttribute() { ConverterTypeName = ""; }
        public TypeConverterAttribute(string typeName) { ConverterTypeName = typeName; }
        public TypeConverterAttribute(Type type) { ConverterTypeName = type.AssemblyQualifiedName; ConverterType = type; }
        public string ConverterTypeName { get; }
        public Type ConverterType { get; }
        public static readonly TypeConverterAttribute Default = new TypeConverterAttribute();
        public override bool Equals(object obj) => obj is TypeConverterAttribute t && t.ConverterTypeName == ConverterTypeName;
        public override int GetHashCode() => ConverterTypeName?.GetHashCode() ?? 0;
    }

    public abstract class TypeConverter
    {
        [Obsolete("ConvertFrom is obsolete as of version 2.2.0. Please use ConvertFromInvariantString (string) instead.")]
        public virtual object ConvertFrom(object o) => null;
        [Obsolete("ConvertFrom is obsolete as of version 2.2.0. Please use ConvertFromInvariantString (string) instead.")]
        public virtual object ConvertFrom(CultureInfo culture, object o) => null;
        public virtual object ConvertFromInvariantString(string value) => ConvertFrom(CultureInfo.InvariantCulture, value);
        public virtual string ConvertToInvariantString(object value) => value?.ToString();

        // Stand-in helper: the converter declared on a type or property (null when none).
        public static TypeConverter For(Type type, System.Reflection.MemberInfo member = null)
        {
            var attr = member?.GetCustomAttributes(typeof(TypeConverterAttribute), true).OfType<TypeConverterAttribute>().FirstOrDefault()
                ?? type?.GetCustomAttributes(typeof(TypeConverterAttribute), true).OfType<TypeConverterAttribute>().FirstOrDefault();
            if (attr == null) return null;
            var t = attr.ConverterType ?? Type.GetType(attr.ConverterTypeName);
            return t == null ? null : Activator.CreateInstance(t) as TypeConverter;
        }

        internal static double ParseDouble(string s) => double.Parse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture);
        internal static string[] SplitList(string s) => s.Split(',').Select(x => x.Trim()).ToArray();
        internal Exception Fail(string value, Type t) => new InvalidOperationException($"Cannot convert \"{value}\" into {t}");
    }

    public class ColorTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value == null) throw Fail(value, typeof(Color));
            value = value.Trim();
            if (value.StartsWith("#"))
            {
                var c = Color.FromHex(value);
                if (c.IsDefault) throw Fail(value, typeof(Color));
                return c;
            }
            var lower = value.ToLowerInvariant();
            if (lower.StartsWith("rgb") || lower.StartsWith("hsl"))
            {
                var open = value.IndexOf('('); var close = value.LastIndexOf(')');
                var parts = value.Substring(open + 1, close - open - 1).Split(',').Select(p => p.Trim()).ToArray();
                double Num(string p, double scale) => p.EndsWith("%") ? ParseDouble(p.TrimEnd('%')) / 100 : ParseDouble(p) / scale;
                double a = parts.Length > 3 ? Num(parts[3], 1) : 1;
                if (lower.StartsWith("rgb")) return new Color(Num(parts[0], 255), Num(parts[1], 255), Num(parts[2], 255), a);
                return Color.FromHsla(ParseDouble(parts[0].TrimEnd('%')) / 360, Num(parts[1], 100), Num(parts[2], 100), a);
            }
            if (lower.StartsWith("color.")) value = value.Substring(6);
            if (Color.Named.TryGetValue(value, out var named)) return named;
            throw Fail(value, typeof(Color));
        }
        public override string ConvertToInvariantString(object value) => value is Color c ? c.ToHex() : null;
    }

    public class PointTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var p = SplitList(value);
            if (p.Length == 2) return new Point(ParseDouble(p[0]), ParseDouble(p[1]));
            throw Fail(value, typeof(Point));
        }
    }

    public class RectangleTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var p = SplitList(value);
            if (p.Length == 4) return new Rectangle(ParseDouble(p[0]), ParseDouble(p[1]), ParseDouble(p[2]), ParseDouble(p[3]));
            throw Fail(value, typeof(Rectangle));
        }
    }

    public class BoundsTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var p = SplitList(value);
            double D(string s) => s.Equals("AutoSize", StringComparison.OrdinalIgnoreCase) ? -1 : ParseDouble(s);
            if (p.Length == 2) return new Rectangle(D(p[0]), D(p[1]), -1, -1);
            if (p.Length == 4) return new Rectangle(D(p[0]), D(p[1]), D(p[2]), D(p[3]));
            throw Fail(value, typeof(Rectangle));
        }
    }

    public class ThicknessTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value != null)
            {
                var p = value.Trim().Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (p.Length)
                {
                    case 1: return new Thickness(ParseDouble(p[0]));
                    case 2: return new Thickness(ParseDouble(p[0]), ParseDouble(p[1]));
                    case 4: return new Thickness(ParseDouble(p[0]), ParseDouble(p[1]), ParseDouble(p[2]), ParseDouble(p[3]));
                }
            }
            throw Fail(value, typeof(Thickness));
        }
        public override string ConvertToInvariantString(object value) => value?.ToString();
    }

    public class CornerRadiusTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value != null)
            {
                var p = value.Trim().Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 1) return new CornerRadius(ParseDouble(p[0]));
                if (p.Length == 4) return new CornerRadius(ParseDouble(p[0]), ParseDouble(p[1]), ParseDouble(p[2]), ParseDouble(p[3]));
            }
            throw Fail(value, typeof(CornerRadius));
        }
    }

    public class LayoutOptionsConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var v = value?.Trim() ?? "";
            if (v.StartsWith("LayoutOptions.")) v = v.Substring(14);
            var f = typeof(LayoutOptions).GetField(v, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.IgnoreCase);
            if (f != null) return f.GetValue(null);
            throw Fail(value, typeof(LayoutOptions));
        }
    }

    public class GridLengthTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var v = value?.Trim() ?? "";
            if (v.Equals("auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
            if (v == "*") return GridLength.Star;
            if (v.EndsWith("*")) return new GridLength(ParseDouble(v.TrimEnd('*')), GridUnitType.Star);
            if (double.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) return new GridLength(d);
            throw Fail(value, typeof(GridLength));
        }
    }

    public class FontSizeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var v = value?.Trim() ?? "";
            if (double.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) return d;
            if (v.StartsWith("NamedSize.")) v = v.Substring(10);
            if (Enum.TryParse<NamedSize>(v, true, out var ns)) return Device.GetNamedSize(ns, typeof(VisualElement));
            throw Fail(value, typeof(double));
        }
    }

    public class FontAttributesConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var result = FontAttributes.None;
            foreach (var part in (value ?? "").Split(new[] { ',', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                result |= Enum.TryParse<FontAttributes>(part.Replace("FontAttributes.", ""), true, out var a) ? a : throw Fail(value, typeof(FontAttributes));
            return result;
        }
    }

    public class TextAlignmentConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var v = (value ?? "").Trim().Replace("TextAlignment.", "");
            switch (v.ToLowerInvariant())
            {
                case "start": case "left": return TextAlignment.Start;
                case "center": case "middle": return TextAlignment.Center;
                case "end": case "right": return TextAlignment.End;
            }
            throw Fail(value, typeof(TextAlignment));
        }
    }

    public class KeyboardTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) => Keyboard.FromName((value ?? "").Replace("Keyboard.", ""));
    }

    public class ListStringTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value == null) return null;
            return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        }
        public override string ConvertToInvariantString(object value) => value is IEnumerable<string> l ? string.Join(", ", l) : null;
    }

    public class ImageSourceConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value == null) return null;
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme != "file" ? ImageSource.FromUri(uri) : ImageSource.FromFile(value);
        }
    }

    public class TypeTypeConverter : TypeConverter
    {
        /// <summary>
        /// This stub always throws when given a type name. In Xamarin.Forms, the XAML loader
        /// resolves the type name through the converter's service-provider path instead.
        /// </summary>
        public override object ConvertFromInvariantString(string value) => throw new NotSupportedException("Type names are resolved by the XAML loader.");
    }

    public class ReferenceTypeConverter : TypeConverter
    {
        /// <summary>
        /// This stub always throws when given a reference. In Xamarin.Forms, the reference is
        /// resolved against the XAML name scope while the page loads.
        /// </summary>
        public override object ConvertFromInvariantString(string value) => throw new NotSupportedException("References are resolved by the XAML loader.");
    }
}

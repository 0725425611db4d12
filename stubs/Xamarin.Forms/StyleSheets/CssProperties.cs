// Stand-in for Xamarin.Forms.StyleSheets: CSS property names mapped to bindable properties, and CSS value conversion.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms.StyleSheets
{
    /// <summary>
    /// Xamarin.Forms marks some style properties, such as color, as inherited, so a value reaches
    /// descendants as well; this stub has no such inheritance, and a declaration only reaches
    /// elements that a selector matches.
    /// </summary>
    internal static class CssProperties
    {
        // CSS name -> bindable property names tried on the element, in order.
        static readonly Dictionary<string, string[]> Map = new Dictionary<string, string[]>
        {
            ["color"] = new[] { "TextColor", "Color", "ProgressColor" },
            ["background-color"] = new[] { "BackgroundColor" },
            ["background"] = new[] { "BackgroundColor" },
            ["background-image"] = new[] { "BackgroundImageSource" },
            ["border-color"] = new[] { "BorderColor" },
            ["border-radius"] = new[] { "CornerRadius" },
            ["border-width"] = new[] { "BorderWidth" },
            ["column-gap"] = new[] { "ColumnSpacing" },
            ["row-gap"] = new[] { "RowSpacing" },
            ["direction"] = new[] { "FlowDirection" },
            ["font-size"] = new[] { "FontSize" },
            ["height"] = new[] { "HeightRequest" },
            ["width"] = new[] { "WidthRequest" },
            ["min-height"] = new[] { "MinimumHeightRequest" },
            ["min-width"] = new[] { "MinimumWidthRequest" },
            ["max-lines"] = new[] { "MaxLines" },
            ["margin"] = new[] { "Margin" },
            ["padding"] = new[] { "Padding" },
            ["opacity"] = new[] { "Opacity" },
            ["text-align"] = new[] { "HorizontalTextAlignment" },
            ["text-transform"] = new[] { "TextTransform" },
            ["visibility"] = new[] { "IsVisible" },
            ["-xf-placeholder"] = new[] { "Placeholder" },
            ["-xf-placeholder-color"] = new[] { "PlaceholderColor" },
            ["-xf-max-length"] = new[] { "MaxLength" },
            ["-xf-bar-background-color"] = new[] { "BarBackgroundColor" },
            ["-xf-bar-text-color"] = new[] { "BarTextColor" },
            ["-xf-orientation"] = new[] { "Orientation" },
            ["-xf-spacing"] = new[] { "Spacing" },
            ["-xf-horizontal-scroll-bar-visibility"] = new[] { "HorizontalScrollBarVisibility" },
            ["-xf-vertical-scroll-bar-visibility"] = new[] { "VerticalScrollBarVisibility" },
            ["-xf-thumb-color"] = new[] { "ThumbColor" },
            ["-xf-on-color"] = new[] { "OnColor" },
            ["-xf-separator-color"] = new[] { "SeparatorColor" },
            ["-xf-horizontal-text-alignment"] = new[] { "HorizontalTextAlignment" },
            ["-xf-vertical-text-alignment"] = new[] { "VerticalTextAlignment" },
            ["align-content"] = new[] { "AlignContent" },
            ["align-items"] = new[] { "AlignItems" },
            ["flex-direction"] = new[] { "Direction" },
            ["flex-wrap"] = new[] { "Wrap" },
            ["justify-content"] = new[] { "JustifyContent" },
            ["position"] = new[] { "Position" },
        };

        // CSS name -> attached property of FlexLayout set on its children.
        static readonly Dictionary<string, string> FlexAttached = new Dictionary<string, string>
        {
            ["align-self"] = "AlignSelf", ["flex-basis"] = "Basis", ["flex-grow"] = "Grow", ["flex-shrink"] = "Shrink", ["order"] = "Order",
        };

        public static void Resolve(VisualElement element, string name, string value, Dictionary<BindableProperty, object> values)
        {
            value = Unquote(value.Trim());
            try
            {
                var custom = FromRegistrar(element, name);
                if (custom != null) { values[custom] = Convert(value, custom, element); return; }
                switch (name)
                {
                    case "font-weight":
                    case "font-style":
                        {
                            var bp = Find(element.GetType(), "FontAttributes");
                            if (bp == null) return;
                            var cur = values.TryGetValue(bp, out var v) ? (FontAttributes)v : (FontAttributes)element.GetValue(bp);
                            var flag = name == "font-weight" ? FontAttributes.Bold : FontAttributes.Italic;
                            bool on = name == "font-weight"
                                ? value == "bold" || value == "bolder" || (int.TryParse(value, out var w) && w >= 600)
                                : value == "italic" || value == "oblique";
                            values[bp] = on ? cur | flag : cur & ~flag;
                            return;
                        }
                    case "margin-left": case "margin-top": case "margin-right": case "margin-bottom":
                    case "padding-left": case "padding-top": case "padding-right": case "padding-bottom":
                        {
                            int dash = name.IndexOf('-');
                            var bp = Find(element.GetType(), name.Substring(0, dash) == "margin" ? "Margin" : "Padding");
                            if (bp == null) return;
                            var t = values.TryGetValue(bp, out var v) ? (Thickness)v : (Thickness)element.GetValue(bp);
                            var d = Number(value);
                            switch (name.Substring(dash + 1))
                            {
                                case "left": t.Left = d; break;
                                case "top": t.Top = d; break;
                                case "right": t.Right = d; break;
                                default: t.Bottom = d; break;
                            }
                            values[bp] = t;
                            return;
                        }
                }
                if (FlexAttached.TryGetValue(name, out var flexName))
                {
                    var flex = typeof(VisualElement).Assembly.GetType("Xamarin.Forms.FlexLayout");
                    var bp = flex == null ? null : Find(flex, flexName);
                    if (bp != null) values[bp] = Convert(value, bp, element);
                    return;
                }
                if (!Map.TryGetValue(name, out var candidates)) return;
                foreach (var c in candidates)
                {
                    var bp = Find(element.GetType(), c);
                    if (bp == null) continue;
                    values[bp] = Convert(value, bp, element);
                    return;
                }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                System.Diagnostics.Debug.WriteLine($"CSS: {name}: {value} on {element.GetType().Name}: {ex.Message}");
            }
        }

        static string Unquote(string v) => v.Length > 1 && (v[0] == '"' || v[0] == '\'') && v[v.Length - 1] == v[0] ? v.Substring(1, v.Length - 2) : v;

        static BindableProperty Find(Type t, string name)
        {
            for (var b = t; b != null; b = b.BaseType)
            {
                var f = b.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly)
                        ?? b.GetField(name + "Property", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (f != null && f.GetValue(null) is BindableProperty bp) return bp;
            }
            return null;
        }

        // Custom entries of Xamarin.Forms.Internals.Registrar.StyleProperties (CSS name -> list of StylePropertyAttribute).
        static BindableProperty FromRegistrar(VisualElement element, string name)
        {
            // Xamarin.Forms takes CSS names only from the StyleProperty entries in the registrar.
            // This stub reads those entries first and then falls back to its own fixed name table.
            if (!Internals.Registrar.StyleProperties.TryGetValue(name, out var attrs) || attrs == null) return null;
            foreach (var a in attrs)
            {
                if (a?.TargetType == null || !a.TargetType.IsInstanceOfType(element)) continue;
                if (a.BindableProperty != null) return a.BindableProperty;
                var bp = a.BindablePropertyName == null ? null : Find(a.PropertyOwnerType ?? a.TargetType, a.BindablePropertyName) ?? Find(element.GetType(), a.BindablePropertyName);
                if (bp != null) return bp;
            }
            return null;
        }

        static double Number(string v)
        {
            v = v.Trim().ToLowerInvariant();
            foreach (var unit in new[] { "px", "pt", "dp", "em" }) if (v.EndsWith(unit)) v = v.Substring(0, v.Length - unit.Length);
            return double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static object Convert(string value, BindableProperty bp, VisualElement element)
        {
            var t = Nullable.GetUnderlyingType(bp.ReturnType) ?? bp.ReturnType;
            var lower = value.ToLowerInvariant();
            if (t == typeof(string)) return value;
            if (t == typeof(bool))
                return lower == "true" || lower == "visible" || lower == "1" ? true
                     : lower == "false" || lower == "hidden" || lower == "collapse" || lower == "0" ? (object)false
                     : throw new FormatException(value);
            if (t == typeof(Color)) return new ColorTypeConverter().ConvertFromInvariantString(value);
            if (t == typeof(Thickness) && !value.Contains(","))
            {
                var p = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray();
                switch (p.Length)
                {
                    case 1: return new Thickness(p[0]);
                    case 2: return new Thickness(p[1], p[0]);
                    case 3: return new Thickness(p[1], p[0], p[1], p[2]);
                    case 4: return new Thickness(p[3], p[0], p[1], p[2]);
                }
                throw new FormatException(value);
            }
            if (t == typeof(double) || t == typeof(float) || t == typeof(int) || t == typeof(long))
            {
                double d;
                if (lower.EndsWith("%") && double.TryParse(lower.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) d /= 100;
                else if (!TryNumber(lower, out d)) d = (double)new FontSizeConverter().ConvertFromInvariantString(value);
                return System.Convert.ChangeType(d, t, CultureInfo.InvariantCulture);
            }
            if (t == typeof(TextAlignment))
            {
                if (lower == "justify") lower = "start";
                return new TextAlignmentConverter().ConvertFromInvariantString(lower);
            }
            var prop = bp.DeclaringType?.GetProperty(bp.PropertyName, BindingFlags.Public | BindingFlags.Instance);
            var conv = TypeConverter.For(t, prop);
            if (conv != null)
            {
                try { return conv.ConvertFromInvariantString(value); }
                catch when (t.IsEnum) { }
            }
            if (t.IsEnum)
            {
                var plain = value.Replace("-", "");
                foreach (var n in Enum.GetNames(t))
                    if (string.Equals(n, plain, StringComparison.OrdinalIgnoreCase)) return Enum.Parse(t, n);
                throw new FormatException(value);
            }
            if (t == typeof(CornerRadius) && TryNumber(lower, out var r)) return new CornerRadius(r);
            if (t == typeof(LayoutOptions)) return new LayoutOptionsConverter().ConvertFromInvariantString(value.Replace("-", ""));
            var op = t.GetMethod("op_Implicit", new[] { typeof(string) });
            if (op != null) return op.Invoke(null, new object[] { value });
            throw new FormatException($"{value} for {t.Name}");
        }

        static bool TryNumber(string v, out double d)
        {
            try { d = Number(v); return true; }
            catch (FormatException) { d = 0; return false; }
        }
    }
}

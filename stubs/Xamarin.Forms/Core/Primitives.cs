// Stand-in for Xamarin.Forms: geometry and layout value types (Point, Size, Rectangle, Thickness, CornerRadius, LayoutOptions, GridLength) and small enums.
using System;
using System.Globalization;

namespace Xamarin.Forms
{
    [TypeConverter(typeof(PointTypeConverter))]
    public struct Point
    {
        public double X { get; set; }
        public double Y { get; set; }
        public Point(double x, double y) { X = x; Y = y; }
        public static Point Zero = new Point();
        public bool IsEmpty => X == 0 && Y == 0;
        public Point Offset(double dx, double dy) => new Point(X + dx, Y + dy);
        public double Distance(Point other) => Math.Sqrt(Math.Pow(X - other.X, 2) + Math.Pow(Y - other.Y, 2));
        public static Point operator +(Point p, Size s) => new Point(p.X + s.Width, p.Y + s.Height);
        public static Point operator -(Point p, Size s) => new Point(p.X - s.Width, p.Y - s.Height);
        public static bool operator ==(Point a, Point b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point a, Point b) => !(a == b);
        public override bool Equals(object o) => o is Point p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X={0} Y={1}}}", X, Y);
    }

    public struct Size
    {
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// This stub constructor accepts NaN for width or height, unlike Xamarin.Forms, where Size
        /// throws an ArgumentException for a NaN width or height.
        /// </summary>
        public Size(double width, double height) { Width = width; Height = height; }
        public static readonly Size Zero = default(Size);
        public static bool operator ==(Size a, Size b) => a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(Size a, Size b) => !(a == b);
        public static Size operator +(Size a, Size b) => new Size(a.Width + b.Width, a.Height + b.Height);
        public static Size operator -(Size a, Size b) => new Size(a.Width - b.Width, a.Height - b.Height);
        public static Size operator *(Size a, double v) => new Size(a.Width * v, a.Height * v);
        public override bool Equals(object o) => o is Size s && s == this;
        public override int GetHashCode() => HashCode.Combine(Width, Height);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{Width={0} Height={1}}}", Width, Height);
    }

    public struct SizeRequest
    {
        public Size Request { get; set; }
        public Size Minimum { get; set; }
        public SizeRequest(Size request, Size minimum) { Request = request; Minimum = minimum; }
        public SizeRequest(Size request) { Request = request; Minimum = request; }
    }

    [TypeConverter(typeof(RectangleTypeConverter))]
    public struct Rectangle
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Rectangle(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public Rectangle(Point loc, Size sz) : this(loc.X, loc.Y, sz.Width, sz.Height) { }
        public static Rectangle Zero = new Rectangle();
        public double Left { get => X; set => X = value; }
        public double Top { get => Y; set => Y = value; }
        public double Right => X + Width;
        public double Bottom => Y + Height;
        public Point Location { get => new Point(X, Y); set { X = value.X; Y = value.Y; } }
        public Size Size { get => new Size(Width, Height); set { Width = value.Width; Height = value.Height; } }
        public Point Center => new Point(X + Width / 2, Y + Height / 2);
        public bool IsEmpty => Width <= 0 || Height <= 0;
        public bool Contains(Point p) => p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;
        public bool Contains(double x, double y) => Contains(new Point(x, y));
        public Rectangle Offset(double dx, double dy) => new Rectangle(X + dx, Y + dy, Width, Height);
        public static bool operator ==(Rectangle a, Rectangle b) => a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(Rectangle a, Rectangle b) => !(a == b);
        public override bool Equals(object o) => o is Rectangle r && r == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X={0} Y={1} Width={2} Height={3}}}", X, Y, Width, Height);
    }

    [TypeConverter(typeof(ThicknessTypeConverter))]
    public struct Thickness
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double HorizontalThickness => Left + Right;
        public double VerticalThickness => Top + Bottom;
        public bool IsEmpty => Left == 0 && Top == 0 && Right == 0 && Bottom == 0;
        public static implicit operator Thickness(double uniformSize) => new Thickness(uniformSize);
        public static implicit operator Thickness(Size size) => new Thickness(size.Width, size.Height);
        public static bool operator ==(Thickness a, Thickness b) => a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;
        public static bool operator !=(Thickness a, Thickness b) => !(a == b);
        public override bool Equals(object o) => o is Thickness t && t == this;
        public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", Left, Top, Right, Bottom);
    }

    [TypeConverter(typeof(CornerRadiusTypeConverter))]
    public struct CornerRadius
    {
        public double TopLeft { get; }
        public double TopRight { get; }
        public double BottomLeft { get; }
        public double BottomRight { get; }
        public CornerRadius(double uniformRadius) : this(uniformRadius, uniformRadius, uniformRadius, uniformRadius) { }
        public CornerRadius(double topLeft, double topRight, double bottomLeft, double bottomRight) { TopLeft = topLeft; TopRight = topRight; BottomLeft = bottomLeft; BottomRight = bottomRight; }
        public static implicit operator CornerRadius(double uniformRadius) => new CornerRadius(uniformRadius);
        public static bool operator ==(CornerRadius a, CornerRadius b) => a.TopLeft == b.TopLeft && a.TopRight == b.TopRight && a.BottomLeft == b.BottomLeft && a.BottomRight == b.BottomRight;
        public static bool operator !=(CornerRadius a, CornerRadius b) => !(a == b);
        public override bool Equals(object o) => o is CornerRadius c && c == this;
        public override int GetHashCode() => HashCode.Combine(TopLeft, TopRight, BottomLeft, BottomRight);
    }

    public enum LayoutAlignment { Start = 0, Center = 1, End = 2, Fill = 3 }

    [TypeConverter(typeof(LayoutOptionsConverter))]
    public struct LayoutOptions
    {
        /// <summary>
        /// Any LayoutAlignment value is stored here, even one outside Start to Fill, unlike
        /// Xamarin.Forms, which throws ArgumentOutOfRangeException for an alignment outside that
        /// range.
        /// </summary>
        public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }
        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }
        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
        public static bool operator ==(LayoutOptions a, LayoutOptions b) => a.Alignment == b.Alignment && a.Expands == b.Expands;
        public static bool operator !=(LayoutOptions a, LayoutOptions b) => !(a == b);
        public override bool Equals(object o) => o is LayoutOptions l && l == this;
        public override int GetHashCode() => HashCode.Combine(Alignment, Expands);
        public override string ToString() => Alignment + (Expands ? "AndExpand" : "");
    }

    public enum GridUnitType { Absolute, Star, Auto }

    [TypeConverter(typeof(GridLengthTypeConverter))]
    public struct GridLength
    {
        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public static GridLength Star => new GridLength(1, GridUnitType.Star);
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }
        public GridLength(double value, GridUnitType type)
        {
            if (value < 0 || double.IsNaN(value)) throw new ArgumentException("value is less than 0 or is not a number", nameof(value));
            Value = value; GridUnitType = type;
        }
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public bool IsAbsolute => GridUnitType == GridUnitType.Absolute;
        public bool IsAuto => GridUnitType == GridUnitType.Auto;
        public bool IsStar => GridUnitType == GridUnitType.Star;
        public static implicit operator GridLength(double absoluteValue) => new GridLength(absoluteValue);
        public override bool Equals(object o) => o is GridLength g && g.Value == Value && g.GridUnitType == GridUnitType;
        public override int GetHashCode() => HashCode.Combine(Value, GridUnitType);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0}.{1}", Value, GridUnitType);
    }

    public enum NamedSize { Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption }

    [Flags]
    [TypeConverter(typeof(FontAttributesConverter))]
    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }

    [TypeConverter(typeof(TextAlignmentConverter))]
    public enum TextAlignment { Start, Center, End }
    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
    public enum TextTransform { None, Default, Lowercase, Uppercase }
    public enum FlowDirection { MatchParent = 0, LeftToRight = 1, RightToLeft = 2 }
    public enum Aspect { AspectFit, AspectFill, Fill }
    public enum StackOrientation { Vertical, Horizontal }
    public enum ScrollOrientation { Vertical, Horizontal, Both, Neither }
    public enum ScrollBarVisibility { Default, Always, Never }
    public enum ToolbarItemOrder { Default, Primary, Secondary }
    public enum TargetIdiom { Unsupported, Phone, Tablet, Desktop, TV, Watch }
    public enum OSAppTheme { Unspecified, Light, Dark }
    public enum FlyoutLayoutBehavior { Default = 0, SplitOnLandscape = 1, Split = 2, Popover = 3, SplitOnPortrait = 4 }

    public struct Font
    {
        /// <summary>
        /// Nothing in this stub ever sets these properties, so every Font here is the default one
        /// and IsDefault is always true. Xamarin.Forms builds other fonts through factory methods
        /// such as Font.SystemFontOfSize.
        /// </summary>
        public string FontFamily { get; private set; }
        public double FontSize { get; private set; }
        public NamedSize NamedSize { get; private set; }
        public FontAttributes FontAttributes { get; private set; }
        public bool IsDefault => FontFamily == null && FontSize == 0 && NamedSize == NamedSize.Default && FontAttributes == FontAttributes.None;
        public static Font Default => default(Font);
    }

    [TypeConverter(typeof(KeyboardTypeConverter))]
    public sealed class Keyboard
    {
        readonly string name;
        Keyboard(string name) { this.name = name; }
        public static Keyboard Default { get; } = new Keyboard("Default");
        public static Keyboard Numeric { get; } = new Keyboard("Numeric");
        public static Keyboard Text { get; } = new Keyboard("Text");
        public static Keyboard Url { get; } = new Keyboard("Url");
        /// <summary>
        /// The flags are kept only as text in the name, so nothing can read them back. In
        /// Xamarin.Forms, Create returns a custom keyboard whose flags stay available.
        /// </summary>
        public static Keyboard Create(KeyboardFlags flags) => new Keyboard("Custom:" + flags);
        public override string ToString() => name;
        internal static Keyboard FromName(string name)
        {
            // Only the four static properties declared here can be found, so a name such as Email,
            // Chat, Plain or Telephone throws in this stub. Xamarin.Forms' Keyboard also declares
            // those properties.
            var p = typeof(Keyboard).GetProperty(name.Trim(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            return p?.GetValue(null) as Keyboard ?? throw new InvalidOperationException($"Cannot convert \"{name}\" into {typeof(Keyboard)}");
        }
    }

    [Flags]
    public enum KeyboardFlags { None = 0, CapitalizeSentence = 1, Spellcheck = 2, Suggestions = 4, CapitalizeWord = 8, CapitalizeCharacter = 16, CapitalizeNone = 32, All = -1 }
}

// Stand-in for Mono.Android: Android.Graphics and Android.Graphics.Drawables.
using Android.Content.Res;

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
        public Color(int r, int g, int b) : this(r, g, b, 255) { }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }
        public static Color Transparent => new Color(0, 0, 0, 0);
        public static Color Black => new Color(0, 0, 0);
        public static Color White => new Color(255, 255, 255);
        public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;
        public static bool operator ==(Color a, Color b) => a.ToArgb() == b.ToArgb();
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object obj) => obj is Color c && c == this;
        public override int GetHashCode() => ToArgb();
        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    public class Bitmap : Java.Lang.Object
    {
        public Bitmap(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
        public int ResourceId { get; internal set; }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
            => new Bitmap(dstWidth, dstHeight) { ResourceId = src.ResourceId };
    }

    public class ColorFilter : Java.Lang.Object { }

    public class PorterDuff : Java.Lang.Object
    {
        public enum Mode { Clear, Src, Dst, SrcOver, DstOver, SrcIn, DstIn, SrcOut, DstOut, SrcAtop, DstAtop, Xor, Multiply, Screen }
    }

    public class PorterDuffColorFilter : ColorFilter
    {
        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode) { Color = color; Mode = mode; }
        public Color Color { get; }
        public PorterDuff.Mode Mode { get; }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public virtual int IntrinsicWidth => -1;
        public virtual int IntrinsicHeight => -1;
    }

    public class BitmapDrawable : Drawable
    {
        /// <summary>
        /// The Resources argument is dropped, so the intrinsic size is the bitmap's pixel size.
        /// Android scales that size by the display density taken from those resources.
        /// </summary>
        public BitmapDrawable(Resources res, Bitmap bitmap) { Bitmap = bitmap; }
        public Bitmap Bitmap { get; }
        public override int IntrinsicWidth => Bitmap?.Width ?? -1;
        public override int IntrinsicHeight => Bitmap?.Height ?? -1;
    }
}

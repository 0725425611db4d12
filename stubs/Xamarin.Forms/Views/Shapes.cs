// Stand-in for Xamarin.Forms: Brush/SolidColorBrush and Xamarin.Forms.Shapes (Shape, Line and their enums).
namespace Xamarin.Forms
{
	[TypeConverter(typeof(BrushTypeConverter))]
	public abstract class Brush : BindableObject
	{
		public static Brush Default => new SolidColorBrush(Color.Default);
		public abstract bool IsEmpty { get; }
		public static bool IsNullOrEmpty(Brush brush) => brush == null || brush.IsEmpty;
		public static implicit operator Brush(Color color) => new SolidColorBrush(color);

		public static SolidColorBrush Transparent => new SolidColorBrush(Color.Transparent);
		public static SolidColorBrush Black => new SolidColorBrush(Color.Black);
		public static SolidColorBrush White => new SolidColorBrush(Color.White);
		public static SolidColorBrush Red => new SolidColorBrush(Color.Red);
		public static SolidColorBrush Green => new SolidColorBrush(Color.Green);
		public static SolidColorBrush Blue => new SolidColorBrush(Color.Blue);
		public static SolidColorBrush Gray => new SolidColorBrush(Color.Gray);
		public static SolidColorBrush LightGray => new SolidColorBrush(Color.LightGray);
		public static SolidColorBrush LightGreen => new SolidColorBrush(Color.LightGreen);
		public static SolidColorBrush Goldenrod => new SolidColorBrush(Color.Goldenrod);
	}

	public class SolidColorBrush : Brush
	{
		public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(SolidColorBrush), Color.Default);

		public SolidColorBrush() { }
		public SolidColorBrush(Color color) { Color = color; }

		public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
		public override bool IsEmpty => Color == Color.Default;
		public override bool Equals(object obj) => obj is SolidColorBrush b && b.Color == Color;
		public override int GetHashCode() => Color.GetHashCode();
	}

	public class BrushTypeConverter : TypeConverter
	{
		/// <summary>
		/// In this stub only color strings are handled: every non-null string goes to the color
		/// converter. Xamarin.Forms also parses linear-gradient and radial-gradient strings into
		/// gradient brushes.
		/// </summary>
		public override object ConvertFromInvariantString(string value) =>
			value == null ? null : new SolidColorBrush((Color)new ColorTypeConverter().ConvertFromInvariantString(value));
	}
}

namespace Xamarin.Forms.Shapes
{
	public enum PenLineCap { Flat, Square, Round }
	public enum Stretch { None, Fill, Uniform, UniformToFill }

	public abstract class Shape : View
	{
		public static readonly BindableProperty FillProperty = BindableProperty.Create(nameof(Fill), typeof(Brush), typeof(Shape), null);
		public static readonly BindableProperty StrokeProperty = BindableProperty.Create(nameof(Stroke), typeof(Brush), typeof(Shape), null);
		public static readonly BindableProperty StrokeThicknessProperty = BindableProperty.Create(nameof(StrokeThickness), typeof(double), typeof(Shape), 1.0);
		public static readonly BindableProperty StrokeLineCapProperty = BindableProperty.Create(nameof(StrokeLineCap), typeof(PenLineCap), typeof(Shape), PenLineCap.Flat);
		public static readonly BindableProperty AspectProperty = BindableProperty.Create(nameof(Aspect), typeof(Stretch), typeof(Shape), Stretch.None);

		public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
		public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
		public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
		public PenLineCap StrokeLineCap { get => (PenLineCap)GetValue(StrokeLineCapProperty); set => SetValue(StrokeLineCapProperty, value); }
		public Stretch Aspect { get => (Stretch)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }
	}

	public sealed class Line : Shape
	{
		public static readonly BindableProperty X1Property = BindableProperty.Create(nameof(X1), typeof(double), typeof(Line), 0.0d);
		public static readonly BindableProperty Y1Property = BindableProperty.Create(nameof(Y1), typeof(double), typeof(Line), 0.0d);
		public static readonly BindableProperty X2Property = BindableProperty.Create(nameof(X2), typeof(double), typeof(Line), 0.0d);
		public static readonly BindableProperty Y2Property = BindableProperty.Create(nameof(Y2), typeof(double), typeof(Line), 0.0d);

		public Line() { }
		public Line(double x1, double y1, double x2, double y2) { X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; }

		public double X1 { get => (double)GetValue(X1Property); set => SetValue(X1Property, value); }
		public double Y1 { get => (double)GetValue(Y1Property); set => SetValue(Y1Property, value); }
		public double X2 { get => (double)GetValue(X2Property); set => SetValue(X2Property, value); }
		public double Y2 { get => (double)GetValue(Y2Property); set => SetValue(Y2Property, value); }
	}
}

// Stand-in for SkiaSharp.Views.Forms: SKCanvasView (paints on a real SKSurface on InvalidateSurface), touch args and conversions.
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
	public enum SKTouchAction { Entered, Pressed, Moved, Released, Cancelled, Exited, WheelChanged }
	public enum SKTouchDeviceType { Touch, Mouse, Pen }
	public enum SKMouseButton { Unknown, Left, Middle, Right }

	public class SKPaintSurfaceEventArgs : EventArgs
	{
		public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
		{
			Surface = surface;
			Info = info;
		}
		public SKSurface Surface { get; }
		public SKImageInfo Info { get; }
	}

	public class SKTouchEventArgs : EventArgs
	{
		public SKTouchEventArgs(long id, SKTouchAction type, SKPoint location, bool inContact)
			: this(id, type, SKMouseButton.Left, SKTouchDeviceType.Touch, location, inContact) { }

		public SKTouchEventArgs(long id, SKTouchAction type, SKMouseButton mouseButton, SKTouchDeviceType deviceType, SKPoint location, bool inContact)
		{
			Id = id;
			ActionType = type;
			MouseButton = mouseButton;
			DeviceType = deviceType;
			Location = location;
			InContact = inContact;
		}

		public long Id { get; }
		public SKTouchAction ActionType { get; }
		public SKTouchDeviceType DeviceType { get; }
		public SKMouseButton MouseButton { get; }
		public SKPoint Location { get; }
		public bool InContact { get; }
		public int WheelDelta { get; set; }
		public float Pressure { get; set; } = 1;
		public bool Handled { get; set; }

		public override string ToString() => $"{{ActionType={ActionType}, DeviceType={DeviceType}, Handled={Handled}, Id={Id}, InContact={InContact}, Location={Location}, MouseButton={MouseButton}}}";
	}

	public class SKCanvasView : View
	{
		public static readonly BindableProperty IgnorePixelScalingProperty = BindableProperty.Create(nameof(IgnorePixelScaling), typeof(bool), typeof(SKCanvasView), false);
		public static readonly BindableProperty EnableTouchEventsProperty = BindableProperty.Create(nameof(EnableTouchEvents), typeof(bool), typeof(SKCanvasView), false);

		public bool IgnorePixelScaling { get => (bool)GetValue(IgnorePixelScalingProperty); set => SetValue(IgnorePixelScalingProperty, value); }
		public bool EnableTouchEvents { get => (bool)GetValue(EnableTouchEventsProperty); set => SetValue(EnableTouchEventsProperty, value); }
		public SKSize CanvasSize { get; private set; }

		public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;
		public event EventHandler<SKTouchEventArgs> Touch;

		// Paints now: a real surface of the view's size (400x400 while the view has no size), disposed after the handlers.
		public void InvalidateSurface()
		{
			int w = Width > 0 ? (int)Math.Ceiling(Width) : 400;
			int h = Height > 0 ? (int)Math.Ceiling(Height) : 400;
			var info = new SKImageInfo(w, h, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
			CanvasSize = new SKSize(w, h);
			using (var surface = SKSurface.Create(info))
			{
				if (surface == null)
					return;
				OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
				surface.Canvas.Flush();
			}
		}

		protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);

		protected virtual void OnTouch(SKTouchEventArgs e) => Touch?.Invoke(this, e);

		// Host entry point: a touch on the canvas (ignored unless EnableTouchEvents).
		public void SendTouch(SKTouchEventArgs e)
		{
			if (EnableTouchEvents)
				OnTouch(e);
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
			if (width > 0 && height > 0)
				InvalidateSurface();
		}
	}

	public static class Extensions
	{
		public static Xamarin.Forms.Point ToFormsPoint(this SKPointI point) => new Xamarin.Forms.Point(point.X, point.Y);
		public static Xamarin.Forms.Point ToFormsPoint(this SKPoint point) => new Xamarin.Forms.Point(point.X, point.Y);
		public static SKPoint ToSKPoint(this Xamarin.Forms.Point point) => new SKPoint((float)point.X, (float)point.Y);
		public static Xamarin.Forms.Size ToFormsSize(this SKSizeI size) => new Xamarin.Forms.Size(size.Width, size.Height);
		public static Xamarin.Forms.Size ToFormsSize(this SKSize size) => new Xamarin.Forms.Size(size.Width, size.Height);
		public static SKSize ToSKSize(this Xamarin.Forms.Size size) => new SKSize((float)size.Width, (float)size.Height);
		public static Xamarin.Forms.Rectangle ToFormsRect(this SKRectI rect) => new Xamarin.Forms.Rectangle(rect.Left, rect.Top, rect.Width, rect.Height);
		public static Xamarin.Forms.Rectangle ToFormsRect(this SKRect rect) => new Xamarin.Forms.Rectangle(rect.Left, rect.Top, rect.Width, rect.Height);
		public static SKRect ToSKRect(this Xamarin.Forms.Rectangle rect) => new SKRect((float)rect.Left, (float)rect.Top, (float)rect.Right, (float)rect.Bottom);
		public static Xamarin.Forms.Color ToFormsColor(this SKColor color) => new Xamarin.Forms.Color(color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0, color.Alpha / 255.0);
		public static SKColor ToSKColor(this Xamarin.Forms.Color color) =>
			new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
	}
}

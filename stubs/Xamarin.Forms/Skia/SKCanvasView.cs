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
		public bool Handled { get; set; }

		public override string ToString() => $"{{ActionType={ActionType}, DeviceType={DeviceType}, Handled={Handled}, Id={Id}, InContact={InContact}, Location={Location}, MouseButton={MouseButton}}}";
	}

	public class SKCanvasView : View
	{
		public static readonly BindableProperty EnableTouchEventsProperty = BindableProperty.Create(nameof(EnableTouchEvents), typeof(bool), typeof(SKCanvasView), false);

		public bool EnableTouchEvents { get => (bool)GetValue(EnableTouchEventsProperty); set => SetValue(EnableTouchEventsProperty, value); }
		/// <summary>
		/// The size here is the view's size rounded up to whole pixels with no screen density
		/// applied (a 100.5 by 50 view gives 101 by 50), whereas SkiaSharp's view reports the
		/// canvas in device pixels.
		/// </summary>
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
	}
}

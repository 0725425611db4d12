/*
 * Keeps a crop rectangle in bitmap pixels, starting as the whole bitmap. Each paint recomputes
 * where the bitmap sits on the canvas, dims everything outside the frame, and draws the frame with
 * a circle at each corner. A touch that lands near a corner drags that corner, keyed by touch id.
 * Moves are mapped back to bitmap pixels, clamped and held to a minimum size. CroppedBitmap copies
 * the chosen area out. Touch mapping relies on the rectangle from the last paint.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace PriteTro.Controls
{
    // The crop frame over the photo: drag its corners to choose the part that CroppedBitmap returns.
    public class PhotoCropperCanvasView : SKCanvasView
    {
        /// <summary>
        /// Smallest width and height of the crop, in bitmap pixels.
        /// </summary>
        const float MinSize = 20;
        /// <summary>
        /// Touch radius around each corner, in canvas pixels. The circle drawn there is half this
        /// size.
        /// </summary>
        const float CornerRadius = 30;

        readonly SKBitmap bitmap;
        SKRect crop;                 // in bitmap pixels
        SKRect shown;                // where the bitmap was drawn last time, in canvas pixels
        /// <summary>
        /// Several fingers can each hold a different corner at the same time.
        /// </summary>
        readonly Dictionary<long, int> dragged = new Dictionary<long, int>();   // touch id -> corner 0..3

        public PhotoCropperCanvasView(SKBitmap bitmap)
        {
            this.bitmap = bitmap;
            crop = new SKRect(0, 0, bitmap.Width, bitmap.Height);
            PaintSurface += OnPaint;
            // Without this, Touch events are not raised.
            EnableTouchEvents = true;
            Touch += OnTouch;
        }

        public SKBitmap CroppedBitmap
        {
            get
            {
                // The crop is rounded to whole pixels, and each side is kept at least 1 pixel. The
                // chosen area is then drawn 1:1 into a new bitmap that the caller owns.
                var r = SKRectI.Round(crop);
                var result = new SKBitmap(Math.Max(1, r.Width), Math.Max(1, r.Height));
                using (var canvas = new SKCanvas(result))
                {
                    canvas.DrawBitmap(bitmap, r, new SKRect(0, 0, result.Width, result.Height), new SKSamplingOptions(SKFilterMode.Linear));
                }
                return result;
            }
        }

        void OnPaint(object sender, SKPaintSurfaceEventArgs args)
        {
            var canvas = args.Surface.Canvas;
            canvas.Clear();
            // Recomputed on every paint, so the frame and the touch mapping follow size changes of
            // the view.
            shown = BitmapExtensions.DisplayRect(args.Info.Rect, bitmap.Width, bitmap.Height);
            var frame = toCanvas(crop);
            using (var dim = new SKPaint { Color = new SKColor(0, 0, 0, 0x80) })
            {
                // Four strips that do not overlap: full width above and below the frame, then left
                // and right of it between its top and bottom. The dimming stays even.
                canvas.DrawRect(new SKRect(shown.Left, shown.Top, shown.Right, frame.Top), dim);
                canvas.DrawRect(new SKRect(shown.Left, frame.Bottom, shown.Right, shown.Bottom), dim);
                canvas.DrawRect(new SKRect(shown.Left, frame.Top, frame.Left, frame.Bottom), dim);
                canvas.DrawRect(new SKRect(frame.Right, frame.Top, shown.Right, frame.Bottom), dim);
            }
            using (var line = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 3, IsAntialias = true })
            {
                canvas.DrawRect(frame, line);
                foreach (var p in corners(frame))
                {
                    canvas.DrawCircle(p, CornerRadius / 2, line);
                }
            }
        }

        void OnTouch(object sender, SKTouchEventArgs e)
        {
            switch (e.ActionType)
            {
                case SKTouchAction.Pressed:
                    var cs = corners(toCanvas(crop));
                    for (int i = 0; i < cs.Length; i++)
                    {
                        // Corners are checked in the order 0..3 and the first within CornerRadius
                        // wins. A press away from all corners starts no drag.
                        if (SKPoint.Distance(cs[i], e.Location) <= CornerRadius)
                        {
                            dragged[e.Id] = i;
                            break;
                        }
                    }
                    break;
                case SKTouchAction.Moved:
                    // Moves of touches that did not start on a corner are ignored.
                    if (dragged.TryGetValue(e.Id, out int corner))
                    {
                        moveCorner(corner, toBitmap(e.Location));
                        InvalidateSurface();
                    }
                    break;
                case SKTouchAction.Released:
                case SKTouchAction.Cancelled:
                    dragged.Remove(e.Id);
                    break;
            }
            // Marking every event as handled keeps SkiaSharp sending the later Moved and Released
            // events of that touch.
            e.Handled = true;
        }

        void moveCorner(int corner, SKPoint p)
        {
            // The point is clamped to the bitmap's bounds first.
            float x = Math.Max(0, Math.Min(bitmap.Width, p.X));
            float y = Math.Max(0, Math.Min(bitmap.Height, p.Y));
            var r = crop;
            // Corners 0 and 3 move the left edge, and the others move the right. With Right = 100
            // and MinSize 20, a drag to x = 95 gives Left = min(95, 80) = 80.
            if (corner == 0 || corner == 3) r.Left = Math.Min(x, r.Right - MinSize); else r.Right = Math.Max(x, r.Left + MinSize);
            if (corner == 0 || corner == 1) r.Top = Math.Min(y, r.Bottom - MinSize); else r.Bottom = Math.Max(y, r.Top + MinSize);
            crop = r;
        }

        // corners: 0 top-left, 1 top-right, 2 bottom-right, 3 bottom-left
        static SKPoint[] corners(SKRect r) =>
            new[] { new SKPoint(r.Left, r.Top), new SKPoint(r.Right, r.Top), new SKPoint(r.Right, r.Bottom), new SKPoint(r.Left, r.Bottom) };

        /// <summary>
        /// Canvas pixels per bitmap pixel. Width alone is enough because the stretch is uniform.
        /// Before the first paint, shown is empty and the scale is 1.
        /// </summary>
        float scale => shown.Width > 0 ? shown.Width / bitmap.Width : 1;

        SKRect toCanvas(SKRect r) =>
            new SKRect(shown.Left + r.Left * scale, shown.Top + r.Top * scale, shown.Left + r.Right * scale, shown.Top + r.Bottom * scale);

        /// <summary>
        /// The inverse of toCanvas, using the same shown rectangle and scale.
        /// </summary>
        SKPoint toBitmap(SKPoint p) => new SKPoint((p.X - shown.Left) / scale, (p.Y - shown.Top) / scale);
    }
}

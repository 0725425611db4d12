/*
 * Draws a bitmap at the largest size that keeps its proportions, centred in a destination
 * rectangle. DisplayRect does the placement math, and PhotoCropperCanvasView calls it too so that
 * its touch mapping matches the drawn picture.
 */
using SkiaSharp;

namespace PriteTro.Controls
{
    public enum BitmapStretch
    {
        Uniform
    }

    public enum BitmapAlignment
    {
        Center
    }

    public static class BitmapExtensions
    {
        public static void DrawBitmap(this SKCanvas canvas, SKBitmap bitmap, SKRect dest, BitmapStretch stretch, BitmapAlignment horizontal, BitmapAlignment vertical, SKPaint paint = null)
        {
            // The bitmap goes into the DisplayRect area with linear filtering.
            canvas.DrawBitmap(bitmap, DisplayRect(dest, bitmap.Width, bitmap.Height), new SKSamplingOptions(SKFilterMode.Linear), paint);
        }

        // The largest rectangle with the bitmap's proportions, centred in dest.
        internal static SKRect DisplayRect(SKRect dest, float width, float height)
        {
            // For a 200x100 dest and a 400x100 bitmap, scale = min(0.5, 1) = 0.5, so w = 200 and h
            // = 50. That gives x = dest.Left and y = dest.Top + 25, with equal bars above and
            // below.
            float scale = System.Math.Min(dest.Width / width, dest.Height / height);
            float w = width * scale, h = height * scale;
            float x = dest.Left + (dest.Width - w) / 2, y = dest.Top + (dest.Height - h) / 2;
            return new SKRect(x, y, x + w, y + h);
        }
    }
}

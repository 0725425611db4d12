/*
 * On every paint it clears the canvas and draws one bitmap scaled to fit and centred on the whole
 * canvas. CroppedBitmap is just the bitmap given to the constructor.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace PriteTro.Controls
{
    // Draws the photo under the cropper frame.
    public class PhotoCropperCanvasImage : SKCanvasView
    {
        public PhotoCropperCanvasImage(SKBitmap bitmap)
        {
            CroppedBitmap = bitmap;
            PaintSurface += (s, args) =>
            {
                var canvas = args.Surface.Canvas;
                canvas.Clear();
                canvas.DrawBitmap(CroppedBitmap, args.Info.Rect, BitmapStretch.Uniform, BitmapAlignment.Center, BitmapAlignment.Center);
            };
        }

        public SKBitmap CroppedBitmap { get; }
    }
}

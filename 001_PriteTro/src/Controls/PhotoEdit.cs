/*
 * Gets a photo from the camera or the gallery and decodes it off the UI thread. Every RotateFoto
 * call decodes the given file again, so rotations do not add up. show keeps the file and builds
 * both canvases over one shared bitmap. Any failure, including an unreadable image, is reported
 * through Tools.DisplayError, and the earlier photo and canvases stay as they were.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;
using PriteTro.Services;
using Xamarin.Essentials;

namespace PriteTro.Controls
{
    // Gets a photo (gallery or camera) and builds the image and cropper canvases for EditFoto.
    public class PhotoEdit
    {
        public FileResult photo;
        public PhotoCropperCanvasView cropperCanvas;
        public PhotoCropperCanvasImage imageCanvas;

        public async Task GetPhoto(string source)
        {
            try
            {
                // Only "camera" captures. Any other source opens the gallery.
                var file = source == "camera" ? await MediaPicker.CapturePhotoAsync() : await MediaPicker.PickPhotoAsync();
                // The picker returns null when the user cancels, and then nothing changes.
                if (file != null)
                {
                    show(file, await Task.Run(() => decode(file, 0)));
                }
            }
            catch (Exception e)
            {
                Tools.DisplayError(e.Message);
            }
        }

        // Turns the original file by the given angle (0, 90, 180 or 270 degrees clockwise).
        public async Task RotateFoto(FileResult file, int degrees)
        {
            try
            {
                show(file, await Task.Run(() => decode(file, degrees)));
            }
            catch (Exception e)
            {
                Tools.DisplayError(e.Message);
            }
        }

        static SKBitmap decode(FileResult file, int degrees)
        {
            SKBitmap bitmap;
            using (var stream = File.OpenRead(file.FullPath))
            {
                bitmap = SKBitmap.Decode(stream);
            }
            if (bitmap == null)
            {
                // This is caught by the caller's catch and shown as an error message.
                throw new InvalidDataException($"Cannot read image '{file.FileName}'");
            }
            // Brings any angle into 0..359. For example, -90 becomes 270.
            degrees = ((degrees % 360) + 360) % 360;
            if (degrees != 0)
            {
                // A quarter turn swaps width and height, so a 400x300 photo turned 90 degrees
                // becomes 300x400.
                bool swap = degrees == 90 || degrees == 270;
                var rotated = new SKBitmap(swap ? bitmap.Height : bitmap.Width, swap ? bitmap.Width : bitmap.Height);
                using (var canvas = new SKCanvas(rotated))
                {
                    // Rotates about the centres. For the 400x300 case it moves to (150, 200) in
                    // the new bitmap, turns, then moves back by (-200, -150) so the old centre
                    // lands there.
                    canvas.Translate(rotated.Width / 2f, rotated.Height / 2f);
                    canvas.RotateDegrees(degrees);
                    canvas.Translate(-bitmap.Width / 2f, -bitmap.Height / 2f);
                    canvas.DrawBitmap(bitmap, 0, 0);
                }
                // The unrotated bitmap is no longer needed once it has been copied.
                bitmap.Dispose();
                bitmap = rotated;
            }
            return bitmap;
        }

        void show(FileResult file, SKBitmap bitmap)
        {
            photo = file;
            imageCanvas = new PhotoCropperCanvasImage(bitmap);
            // Both canvases share one bitmap instance, so the frame and the picture under it line
            // up.
            cropperCanvas = new PhotoCropperCanvasView(bitmap);
        }
    }
}

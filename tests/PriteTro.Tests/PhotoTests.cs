/*
 * Exercises the photo editor against the shared server's photo card, partly by driving the host as
 * a user and partly by calling PhotoEdit and PhotoCropperCanvasView directly. The constructor
 * writes a JPEG with four coloured quadrants, which every pick in these tests supplies. NoPhoto
 * deletes the photo stored for the card's row first, because tests share the server and a previous
 * test may have saved one. Stored downloads and decodes that photo. Shown recomputes from the
 * cropper's screen text where the photo lies, so touches can land on its corners. The last two
 * tests work on the controls without a host.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using PriteTro.Controls;
using PriteTro.Example;
using PriteTro.Resources;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xunit;
using static PriteTro.Tests.UserSteps;

namespace PriteTro.Tests
{
    // Issue 8 through the host as a user: the photo card, the photo editor's menu, gallery/camera, cropper, rotation, save, delete, cancel.
    public class PhotoTests : IClassFixture<ServerFixture>, IDisposable
    {
        /// <summary>
        /// These are the button texts as the screen shows them; the steps tap buttons by their
        /// visible text.
        /// </summary>
        const string Gallery = "Выбрать из галереи", Camera = "Сделать фото", Delete = "Удалить Фото", Cancel = "Отмена", CancelCrop = "Отменить", Save = "Сохранить";
        readonly ServerFixture server;
        readonly string dir = Path.Combine(Path.GetTempPath(), "pritetro-photo-" + Guid.NewGuid().ToString("N"));
        readonly string jpeg;

        // a 120x80 JPEG in four quadrants: red, lime / blue, yellow
        public PhotoTests(ServerFixture server)
        {
            this.server = server;
            Directory.CreateDirectory(dir);
            // The bitmap is 120x80 and each rectangle fills a 60x40 quadrant.
            using var bmp = new SKBitmap(120, 80);
            using (var c = new SKCanvas(bmp))
                foreach (var (x, y, color) in new[] { (0, 0, SKColors.Red), (60, 0, SKColors.Lime), (0, 40, SKColors.Blue), (60, 40, SKColors.Yellow) })
                    using (var paint = new SKPaint { Color = color }) c.DrawRect(x, y, 60, 40, paint);
            using var f = File.Create(jpeg = Path.Combine(dir, "quads.jpg"));
            // Quality 100 keeps the quadrant colours close enough for the channel tolerances used
            // below.
            SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Jpeg, 100).SaveTo(f);
        }

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        // logs in as anna and opens the photo card
        string OpenCard(Host host)
        {
            Login(host, server.Url);
            return Run(host, "tap close_gray", "tap Photo card", "wait");
        }

        /// <summary>
        /// Going back and reopening makes the card load its photo again from the server.
        /// </summary>
        string Reopen(Host host) => Run(host, "back", "tap Photo card", "wait");

        HttpClient Http()
        {
            // The caller owns and disposes the client.
            var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("anna:anna123")));
            return http;
        }

        // the photo the server stored for the card's row (null when none)
        SKBitmap Stored()
        {
            using var http = Http();
            // "ph1" is the card's row. A 404 means no photo is stored and yields null, anything
            // else is decoded as an image.
            var r = http.GetAsync(server.Url + "mobileservice/photo/ph1").Result;
            return r.StatusCode == HttpStatusCode.NotFound ? null : SKBitmap.Decode(r.Content.ReadAsByteArrayAsync().Result);
        }

        // the server's row starts without a photo (tests share the server)
        void NoPhoto()
        {
            using var http = Http();
            // The multipart request carries the mode, code and aux_p fields of a photo_delete
            // action for row ph1.
            var form = new MultipartFormDataContent { { new StringContent("action"), "mode" }, { new StringContent("photo_delete"), "code" }, { new StringContent("id=ph1"), "aux_p" } };
            http.PostAsync(server.Url + "mobileservice/web/basic-list.xml", form).Wait();
            // The test only starts once the server confirms that no photo remains for the row.
            Assert.Null(Stored());
        }

        /// <summary>
        /// JPEG loss shifts channels, so lime is accepted as a strong green with weak red and blue.
        /// </summary>
        static void Lime(SKColor c) => Assert.True(c.Green > 200 && c.Red < 60 && c.Blue < 60, "lime, not " + c);

        // where the cropper shows the photo: uniform, centred in its canvas ("canvas WxH image wxh" on the screen)
        static SKRect Shown(string screen)
        {
            // The cropper's line gives the canvas size and then the image size in pixels.
            var m = Regex.Match(screen, @"PhotoCropperCanvasImage canvas (\d+)x(\d+) image (\d+)x(\d+)");
            Assert.True(m.Success, screen);
            float[] v = Enumerable.Range(1, 4).Select(i => float.Parse(m.Groups[i].Value)).ToArray();
            // The image is scaled uniformly to fit. For a 400x400 canvas and an 80x120 image, s =
            // min(5, 3.33) = 3.33, so the image is 266.7x400 with its left edge at 66.7 and its
            // top at 0.
            float s = Math.Min(v[0] / v[2], v[1] / v[3]), w = v[2] * s, h = v[3] * s;
            return SKRect.Create((v[0] - w) / 2, (v[1] - h) / 2, w, h);
        }

        [Fact]
        public void PickRotateCropAndSaveStoresTheCroppedTurnedPhotoAndTheCardShowsIt()
        {
            NoPhoto();
            using var host = new Host(dir);
            Assert.Contains("Label#photoInfo \"No photo\"", OpenCard(host));
            var menu = Run(host, "tap photo");
            foreach (var b in new[] { "Photo of Anna", Gallery, Camera, Delete, Cancel }) Assert.Contains(b, menu);
            Assert.Contains("-- picking a file", Run(host, "tap " + Gallery));
            // Picking the JPEG from the gallery opens the cropper on it.
            Assert.Contains("PhotoCropperCanvasView canvas", Run(host, "file " + jpeg));
            var turned = Run(host, "tap rotate");
            Assert.Contains("PhotoCropperCanvasView canvas", turned);
            // A quarter turn swaps the sides, so 120x80 becomes 80x120.
            Assert.Contains("image 80x120", turned);
            var r = Shown(turned);   // drag the top-left corner to the middle: the lower right quarter, once the upper right one
            // Invariant formatting keeps '.' as the decimal separator whatever the test machine's
            // culture is.
            var cropped = Run(host, FormattableString.Invariant($"touch PhotoCropperCanvasView {r.Left} {r.Top} {r.MidX} {r.MidY}"));
            // With the top-left corner moved to the centre, the frame covers half of each side of
            // 80x120, that is 40x60.
            Assert.Matches(@"PhotoCropperCanvasView canvas \d+x\d+ image 40x60", cropped);
            Assert.Contains("-- alert \"" + Language.Info + "\": Photo saved: 40x60", Run(host, "tap " + Save, "wait"));
            using (var saved = Stored())
            {
                Assert.Equal((40, 60), (saved.Width, saved.Height));
                // Pixel (20,30) is the centre of the 40x60 crop and must be lime.
                Lime(saved.GetPixel(20, 30));
            }
            // This dismisses the alert, closes the editor and cancels the menu, so that the card
            // can be reopened.
            Run(host, "tap OK", "tap Закрыть", "tap " + Cancel);
            var card = Reopen(host);
            Assert.Contains("Label#photoInfo \"quads.png: PNG 40x60,", card);   // sent as the PNG it is
            Assert.Matches(@"Image#photo \(image \d+ bytes\) \(tap\)", card);
        }

        [Fact]
        public void DeleteRemovesTheStoredPhotoAndTheCardShowsNone()
        {
            NoPhoto();
            using var host = new Host(dir);
            OpenCard(host);
            Run(host, "tap photo", "tap " + Camera, "file " + jpeg, "tap " + Save, "wait", "tap OK", "tap Закрыть", "tap " + Cancel);
            using (var saved = Stored()) Assert.Equal((120, 80), (saved.Width, saved.Height));   // the camera's shot, uncropped
            Assert.Contains("quads.png: PNG 120x80", Reopen(host));
            var deleted = Run(host, "tap photo", "tap " + Delete, "wait");
            Assert.Contains("-- alert \"" + Language.Info + "\": Photo deleted", deleted);
            Assert.DoesNotContain(Gallery, deleted);   // the menu closed
            Assert.Null(Stored());
            var card = Run(host, "tap OK", "back", "tap Photo card", "wait");
            // Without a stored photo the card falls back to the nophoto image.
            Assert.Contains("Image#photo nophoto.png (tap)", card);
            Assert.Contains("Label#photoInfo \"No photo\"", card);
            // A second delete finds nothing on the server and shows the server's message.
            Assert.Contains("there is no photo to delete", Run(host, "tap photo", "tap " + Delete, "wait"));
            Run(host, "tap OK");   // alerts outlive the host
        }

        [Fact]
        public void CancelAtTheMenuThePickerOrTheCropperChangesNothing()
        {
            NoPhoto();
            using var host = new Host(dir);
            var card = OpenCard(host);
            // Cancel at the menu must give back exactly the card screen it started from.
            Assert.Equal(card, Run(host, "tap photo", "tap " + Cancel));
            // A cancelled pick returns to the menu without opening the cropper.
            var menu = Run(host, "tap photo", "tap " + Gallery, "file cancel");
            Assert.Contains(Gallery, menu);
            Assert.DoesNotContain("PhotoCropperCanvasView", menu);
            // Leaving the cropper after a rotation returns to the menu and discards the turn.
            var back = Run(host, "tap " + Gallery, "file " + jpeg, "tap rotate", "tap " + CancelCrop);
            Assert.Contains(Gallery, back);
            Assert.DoesNotContain("PhotoCropperCanvasView", back);
            Assert.Equal(card, Run(host, "tap " + Cancel));
            Assert.Null(Stored());
            // Reloading from the server gives the same card, so nothing was stored.
            Assert.Equal(card, Reopen(host));
        }

        [Fact]
        public async System.Threading.Tasks.Task RotationTurnsTheOriginalBy180270And0Degrees()
        {
            var file = new Xamarin.Essentials.FileResult(jpeg);
            // Each case gives the expected size and top-left colour. At 180 degrees the yellow
            // bottom-right quadrant comes to the top-left. At 270 degrees the sides swap and lime
            // comes to the top-left. At 0 degrees red stays in place.
            foreach (var (deg, w, h, topLeft) in new[] { (180, 120, 80, SKColors.Yellow), (270, 80, 120, SKColors.Lime), (0, 120, 80, SKColors.Red) })
            {
                // A fresh editor for each angle makes every turn start from the original file
                // rather than from the previous result.
                var edit = new PhotoEdit();
                await edit.RotateFoto(file, deg);
                var b = edit.imageCanvas.CroppedBitmap;
                Assert.Equal((w, h), (b.Width, b.Height));
                // Pixel (5,5) lies well inside the top-left quadrant; each channel may differ by
                // under 40 to allow for JPEG loss.
                var c = b.GetPixel(5, 5);
                Assert.True(Math.Abs(c.Red - topLeft.Red) < 40 && Math.Abs(c.Green - topLeft.Green) < 40 && Math.Abs(c.Blue - topLeft.Blue) < 40, $"{deg}: {c}");
            }
        }

        [Fact]
        public void TheCropFrameMovesOnlyFromACornerAndStaysInsideThePhoto()
        {
            // The photo here is 120x80, so the fit in a 400x400 canvas gives s = min(3.33, 5) =
            // 3.33, 400x266.7 shown, top = (400 - 266.7) / 2 = 66.7.
            var crop = new PhotoCropperCanvasView(new SKBitmap(120, 80));
            crop.InvalidateSurface();   // 400x400 without a size: the photo at 0,66.7 - 400,333.3
            // Each drag uses the same touch id for press, move and release; the release is
            // reported as no longer in contact.
            void Drag(float x, float y, float x2, float y2)
            {
                crop.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Pressed, new SKPoint(x, y), true));
                crop.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Moved, new SKPoint(x2, y2), true));
                crop.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Released, new SKPoint(x2, y2), false));
            }
            Drag(200, 200, 300, 300);   // the middle is no corner
            // Pressing in the middle of the frame changes nothing, so the crop keeps the full
            // width.
            Assert.Equal(120, crop.CroppedBitmap.Width);
            // The press at (400,333) hits the bottom-right corner, and moving past the photo is
            // limited to its edges, which keeps the full 120x80.
            Drag(400, 333, 500, 500);   // beyond the photo: clamped
            Assert.Equal((120, 80), (crop.CroppedBitmap.Width, crop.CroppedBitmap.Height));
            // Pulling the top-left corner past the opposite one stops at the smallest frame the
            // cropper allows, 20x20 photo pixels.
            Drag(0, 67, 400, 400);      // over the opposite corner: the smallest frame
            Assert.Equal((20, 20), (crop.CroppedBitmap.Width, crop.CroppedBitmap.Height));
        }
    }
}

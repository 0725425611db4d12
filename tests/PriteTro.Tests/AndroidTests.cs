/*
 * Exercises the Android host end to end. Each fact opens a Host on its own temporary folder and
 * acts through UserSteps commands or through calls wrapped in host.Invoke and host.Await. It then
 * reads back the screen text, the native web view's sent headers, notifications, files and the
 * shared server's log. xUnit builds one instance per fact, so dir differs per fact while
 * ServerFixture is shared by the whole class.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using PriteTro.Controls;
using PriteTro.Droid;
using PriteTro.Example;
using PriteTro.Resources;
using Xamarin.Forms;
using Xunit;
using static PriteTro.Tests.UserSteps;
using AndroidPlatform = Xamarin.Forms.Platform.Android.Platform;

namespace PriteTro.Tests
{
    // Issue 11 (the Android part) and issue 4 item 6 (web page items), through the host as a user and a device would.
    public class AndroidTests : IClassFixture<ServerFixture>, IDisposable
    {
        readonly ServerFixture server;
        /// <summary>
        /// A GUID per instance, so the downloads and stored data of different facts never share a
        /// folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "pritetro-android-" + Guid.NewGuid().ToString("N"));

        public AndroidTests(ServerFixture server) => this.server = server;

        public void Dispose()
        {
            // Notifications are cleared so that a later fact's notification checks see only its
            // own. Delete errors are ignored so that a file still held open cannot fail the fact
            // during cleanup.
            NotificationManager.FromContext(null).CancelAll();
            try { Directory.Delete(dir, true); } catch { }
        }

        // logs in and closes the welcome pages: the home page
        string LogIn(Host host)
        {
            // Logs in against the fixture's URL and taps through the two welcome steps. The
            // assertion stops a fact right here if they did not end on the items page.
            Login(host, server.Url);
            var home = Run(host, "tap Next", "tap " + Language.StartUsing);
            Assert.StartsWith("== ItemsPage", home);
            return home;
        }

        /// <summary>
        /// Takes the first element of the top page that has a native web view. First throws when
        /// none does, so a web page item must already be open.
        /// </summary>
        static Android.Webkit.WebView Web(Host host) => host.Invoke(() =>
            Screen.Nodes(Screen.TopPage(out _)).Select(n => Screen.NativeWeb(n.Element)).First(w => w != null));

        [Fact]
        public void AWebPageItemLoadsWithTheHeadersAndSessionKeepsThemOnLinksDownloadsAndShowsErrors()
        {
            using var host = new Host(dir);
            LogIn(host);
            var page = Run(host, "tap Hello page");
            Assert.StartsWith("== PortholePage \"Hello page\"", page);
            Assert.Contains("toolbar: [refresh.png]", page);
            Assert.Contains($"PumpedWebView#portholeView {server.Url}pages/hello.html \"Hello, Anna Petrova\"", page);
            Assert.DoesNotContain("ActivityIndicator", page);                 // the busy indicator is gone once the page is there

            var web = Web(host);
            // Only the Basic scheme of the auth header is checked; its credentials are not
            // decoded.
            Assert.StartsWith("Basic ", web.SentHeaders["Authorization"]);
            Assert.Equal("PriteTro", web.SentHeaders["x-mirirel-app"]);
            // The cookie must carry the same session id that storage holds after login, read on
            // the host inside Invoke.
            Assert.Contains("SessionID=" + host.Invoke(() => Data.Storage.Setting(Data.SettingType.wtsession)), web.SentHeaders["Cookie"]);
            Assert.EndsWith(" Xamarin/PriteTro", web.SentHeaders["User-Agent"]);
            // the backend's page may use the microphone (SettingType.Backend is wturl)
            Assert.NotEmpty(host.Invoke(() => web.RequestPermission(Android.Webkit.PermissionRequest.ResourceAudioCapture)).Granted);

            // a link on the same server keeps the headers; the refresh button loads the page again
            Assert.Contains("\"Hello, Anna Petrova\"", Run(host, "link hello.html", "tap refresh.png"));
            // Checked again after the link and the refresh, so the app header is kept on later
            // loads and not only on the first.
            Assert.Equal("PriteTro", web.SentHeaders["x-mirirel-app"]);

            // a download link saves the file into the app's folder; the page stays
            var download = Run(host, "link /mobileservice/file/r_notes");
            Assert.Contains("-- notification", download);
            Assert.Contains("notes.txt: Download complete", download);
            Assert.Contains("pages/hello.html \"Hello, Anna Petrova\"", download);
            // The download is written under dir, in Download, so Dispose removes it. Reading its
            // start checks that the content arrived, not just a file name.
            Assert.StartsWith("Notes of the company.", File.ReadAllText(Path.Combine(dir, "Download", "notes.txt")));

            // a page that does not exist: the error
            var missing = host.Run("link /pages/nope.html");
            Assert.Contains("-- alert \"" + Language.Error + "\": " + Language.Main_LoadData_Error, missing);
            Run(host, "tap " + Language.OK);

            // a relative address opened without a server address is a bad URL, shown in the page
            var bad = host.Invoke(() => { var p = new Views.PortholePage(new Models.Item { Description = "x", RURL = "http://[bad" }); p.SetItem(); return ((HtmlWebViewSource)p.FindByName<WebView>("portholeView").Source).Html; });
            // The cast to HtmlWebViewSource just above already requires the page to show inline
            // HTML instead of an address; this checks which text it shows.
            Assert.StartsWith("BAD URL", bad);
        }

        [Fact]
        public void AVideoOfThePageGoesFullScreenAndBack()
        {
            using var host = new Host(dir);
            LogIn(host);
            Run(host, "tap Hello page");
            var native = Web(host);
            // Handing the native view a custom view stands for a page video asking for full
            // screen.
            host.Invoke(() => native.ShowCustomView(new Android.Views.View(native.Context)));
            var full = host.Show();
            Assert.Contains("(modal) (full screen)", full);
            host.Invoke(() => native.HideCustomView());
            // After HideCustomView the same page is on top again and the activity has left
            // full-screen mode.
            Assert.StartsWith("== PortholePage \"Hello page\"", Run(host, "show"));
            Assert.False(host.Activity.IsFullScreen);
            Assert.False(host.Invoke(() => App.MainPageInstance.IsGestureEnabled));   // back on the page: the menu's swipe stays off
        }

        [Fact]
        public void APushInFrontIsAToastInTheBackgroundANotificationWithBadgeThatOpensItsItem()
        {
            using var host = new Host(dir);
            LogIn(host);
            // As the assertions show, a push is title|message|item|badge. In the foreground it
            // becomes only a toast and posts no notification.
            var front = Run(host, "push |The canteen is open|d_news|2");
            Assert.Contains("-- toast: The canteen is open", front);
            Assert.DoesNotContain("-- notification", front);

            // Moves the app to the background, where pushes turn into notifications with a badge.
            Run(host, "sleep");
            var note = Run(host, "push News|The menu changed|w_hello|3");
            Assert.Contains("-- notification 0: News: The menu changed (badge 3)", note);
            Assert.Contains("-- badge: 3", note);
            // a second push replaces it; its tap opens what the second one names
            Assert.Contains("-- notification 0: Mirirel Mobile Ixsario: Second (badge 4)", Run(host, "push |Second|d_news|4"));
            // The second push reused id 0 and replaced the first. Tapping opens the latest push's
            // item (d_news, the News detail page) rather than w_hello, removes the notification
            // and leaves the activity resumed.
            var opened = Run(host, "tapnotification 0");
            Assert.StartsWith("== ItemDetailPage \"News\"", opened);
            Assert.DoesNotContain("-- notification 0", opened);
            Assert.True(host.Activity.IsResumed);

            // a notification tapped after the app was closed starts the activity anew, which opens what travel names
            host.Invoke(() =>
            {
                host.Activity.Finish();
                // A new MegaActivity with a travel extra stands for a notification tap after the
                // app was closed. The finished activity must no longer be MegaActivity.Instance.
                host.Activity.StartActivity(new Intent(host.Activity, typeof(MegaActivity)).PutExtra("travel", "about"));
            });
            Assert.StartsWith("== AboutPage", Run(host, "show"));
            Assert.NotSame(host.Activity, MegaActivity.Instance);
        }

        [Fact]
        public void ANewPushTokenIsSentWithTheNextLogin()
        {
            // Unique per run, so the server log cannot match a token left by another fact sharing
            // the fixture.
            var token = "tok-" + Guid.NewGuid().ToString("N");
            using var host = new Host(dir);
            Run(host, "token " + token);
            // The token may not be stored at once, so this polls up to 50 times, 100 ms apart
            // (about 5 s), before the firm check below.
            for (int i = 0; i < 50 && host.Await(() => Data.Storage.RetrievePushToken()) != token; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal(token, host.Await(() => Data.Storage.RetrievePushToken()));
            LogIn(host);
            Assert.Contains("login anna: ", server.Log);
            // The logged login must carry the stored token in its pc value, so the token went out
            // with the next login.
            Assert.Contains(" pc=" + token, server.Log);
        }

        [Fact]
        public void ACallerScansAQrCodeImageThroughTheServiceOrGetsNullWhenCancelled()
        {
            // The QR image is made at test time from a known text, so the scan result can be
            // compared exactly; the finally block deletes it.
            var png = Path.Combine(Path.GetTempPath(), "pritetro-qr-" + Guid.NewGuid().ToString("N") + ".png");
            var writer = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new ZXing.Common.EncodingOptions { Width = 200, Height = 200 } };
            var pixels = writer.Write("PRITETRO-42");
            using (var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(pixels.Width, pixels.Height, SkiaSharp.SKColorType.Bgra8888)))
            {
                // The bitmap is sized from the writer's output with a 32-bit BGRA layout, so the
                // raw pixel bytes copy in one block.
                System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
                using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                File.WriteAllBytes(png, data.ToArray());
            }
            try
            {
                using var host = new Host(dir);
                // Each call starts a new ScanAsync through the dependency service; its task stays
                // pending until a scan step answers it.
                Task<string> Scan() => host.Invoke(() => DependencyService.Get<IQrScanningService>().ScanAsync("Point at the code", "Hold still"));
                var scan = Scan();
                Assert.Equal("Point at the code", ZXing.Mobile.MobileBarcodeScanner.Scanning.TopText);
                Run(host, "scan " + png);
                Assert.Equal("PRITETRO-42", host.Await(() => scan));

                scan = Scan();
                // A scan step without a file cancels the open scan, which yields null. After that
                // no scan is open, so another scan step is refused.
                Run(host, "scan");
                Assert.Null(host.Await(() => scan));
                Assert.Contains("! no scan is open", host.Run("scan x"));
            }
            finally { File.Delete(png); }
        }

        [Fact]
        public void TheEntryEditorAndImageButtonRenderersApplyImageAlignmentAndTint()
        {
            using var host = new Host(dir);
            var page = host.Invoke(() =>
            {
                var p = new ContentPage
                {
                    Title = "Renderers",
                    Content = new StackLayout
                    {
                        Children =
                        {
                            new PumpedEntry { AutomationId = "search", Image = "search_white", ImageAlign = PumpedEntry.ImageAlignment.Right },
                            new PumpedImageButton { AutomationId = "star", Source = "star.png", TintColor = Color.Red },
                            new Editor { AutomationId = "notes" }
                        }
                    }
                };
                // Navigated to through the app, so the host renders it with the app's own
                // renderers.
                App.MainPageInstance.DoNavigate(p, true);
                return p;
            });
            var screen = Run(host, "show");
            Assert.Contains("PumpedEntry#search \"\" (image right)", screen);
            Assert.Contains("PumpedImageButton#star star.png (tint #FFFF0000)", screen);
            // Changing TintColor after rendering must update the shown tint, not only the first
            // one.
            host.Invoke(() => ((PumpedImageButton)((StackLayout)page.Content).Children[1]).TintColor = Color.Blue);
            Assert.Contains("(tint #FF0000FF)", Run(host, "show"));
            // For the plain Editor, GetRenderer must give the app's PumpedEditorRenderer, which
            // makes the native control's background transparent.
            var editor = host.Invoke(() => AndroidPlatform.GetRenderer(((StackLayout)page.Content).Children[2]));
            Assert.Equal("PumpedEditorRenderer", editor.GetType().Name);
            Assert.Equal(Android.Graphics.Color.Transparent, ((Xamarin.Forms.Platform.Android.EditorRenderer)editor).Control.BackgroundColor);
        }

        [Fact]
        public void PermissionResultsAreHandedOn()
        {
            using var host = new Host(dir);
            // The activity must pass the result on; Xamarin.Essentials' record is matched by the
            // same request code and permission.
            host.Invoke(() => host.Activity.OnRequestPermissionsResult(7, new[] { "android.permission.CAMERA" }, new[] { Permission.Granted }));
            Assert.Contains(Xamarin.Essentials.Platform.PermissionResults, r => r.RequestCode == 7 && r.Permissions[0] == "android.permission.CAMERA");
        }
    }
}

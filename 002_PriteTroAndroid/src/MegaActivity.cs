/*
 * Hosts the app as its Android activity. OnCreate records the activity as Instance and initializes
 * Xamarin.Essentials and Xamarin.Forms. On Android 8 and later it creates the notification
 * channel, then loads App. Both the launching intent and each later intent pass through GoTravel,
 * which turns a "travel" extra into navigation. The activity also keeps a full-screen flag for web
 * video and hands web downloads to the system download manager. Permission results are forwarded
 * to Xamarin.Essentials.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Webkit;
using Xamarin.Forms.Platform.Android;
using PriteTro.Data;
using PriteTro.Services;

namespace PriteTro.Droid
{
    /// <summary>
    /// The listed configuration changes are handled by the running activity instead of recreating
    /// it, so rotation or a theme switch does not reload the Forms app.
    /// </summary>
    [Activity(Label = "PriteTro", Theme = "@style/MainTheme", MainLauncher = true,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    public class MegaActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Holds the most recently created activity, for code that needs an Android context from
        /// outside.
        /// </summary>
        public static MegaActivity Instance;

        public bool IsFullScreen { get; private set; }

        protected override void OnCreate(Bundle bundle)
        {
            // Set before base.OnCreate, so code run during creation can already reach the
            // activity.
            Instance = this;
            base.OnCreate(bundle);
            global::Xamarin.Essentials.Platform.Init(this, bundle);
            global::Xamarin.Forms.Forms.Init(this, bundle);

            // Notification channels exist only from API 26 (O); earlier versions post without one.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channel = new NotificationChannel(AppConstants.NotificationChannelName, "PriteTro", NotificationImportance.Default);
                NotificationManager.FromContext(this).CreateNotificationChannel(channel);
            }

            LoadApplication(new App());
            // Handles a launch that came from tapping a notification.
            GoTravel(Intent);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // Replacing Intent makes later reads see the newest intent instead of the launching
            // one.
            Intent = intent;
            GoTravel(intent);
        }

        // A push's "travel" names an item id (opened over the current page) or else a menu route.
        private void GoTravel(Intent intent)
        {
            // A null intent or a missing extra gives null, and nothing happens.
            var travel = intent?.GetStringExtra("travel");
            if (!string.IsNullOrEmpty(travel))
                global::Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    // The value is tried as an item id first; only when NavigateToItem returns
                    // false is it used as a menu route.
                    if (!await App.MainPageInstance.NavigateToItem(travel)) await App.MainPageInstance.NavigateFromMenuBlind(travel);
                });
        }

        // A web page's video in full screen: the window hides the status bar meanwhile.
        public void setFullScreen(bool on)
        {
            IsFullScreen = on;
        }

        // A web page's download: the system's download manager fetches it with the page's cookies and user agent
        // (and the login for the app's server) into the app's Download folder.
        public void DownloadIntention(string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
        {
            // The file name comes from the URL, the Content-Disposition header and the MIME type.
            var name = URLUtil.GuessFileName(url, contentDisposition, mimetype);
            var request = new DownloadManager.Request(global::Android.Net.Uri.Parse(url))
                .AddRequestHeader("Cookie", CookieManager.Instance.GetCookie(url))
                .AddRequestHeader("User-Agent", userAgent)
                .SetMimeType(mimetype)
                .SetTitle(name)
                .SetNotificationVisibility(DownloadVisibility.VisibleNotifyCompleted)
                .SetDestinationInExternalFilesDir(this, global::Android.OS.Environment.DirectoryDownloads, name);
            // The Authorization header is added only when the URL's host and port match the stored
            // Backend. A missing Backend becomes "", which fails to parse, so no header is sent.
            if (System.Uri.TryCreate(Storage.Setting(SettingType.Backend) ?? "", System.UriKind.Absolute, out var backend)
                && System.Uri.TryCreate(url, System.UriKind.Absolute, out var u) && u.Authority == backend.Authority)
                request.AddRequestHeader("Authorization", $"{Connector.AuthScheme} {Connector.CachedAuthString}");
            ((DownloadManager)GetSystemService(DownloadService)).Enqueue(request);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Xamarin.Essentials gets the result first, so its pending permission requests
            // complete.
            global::Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}

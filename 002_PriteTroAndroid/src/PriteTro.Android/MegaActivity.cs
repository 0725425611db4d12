using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Xamarin.Forms.Platform.Android;

namespace PriteTro.Droid
{
    [Activity(Label = "PriteTro", Theme = "@style/MainTheme", MainLauncher = true,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    public class MegaActivity : FormsAppCompatActivity
    {
        public static MegaActivity Instance;

        // The "travel" extra of the intent that started or re-used the activity (a tapped push notification).
        public string Travel;

        public bool IsFullScreen { get; private set; }

        protected override void OnCreate(Bundle bundle)
        {
            Instance = this;
            base.OnCreate(bundle);
            global::Xamarin.Forms.Forms.Init(this, bundle);

            if ((int)Build.VERSION.SdkInt >= 26)
            {
                var channel = new NotificationChannel("PriteTroChannel", "PriteTro", NotificationImportance.Default);
                NotificationManager.FromContext(this).CreateNotificationChannel(channel);
            }

            Travel = Intent?.GetStringExtra("travel");
            LoadApplication(new App());
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            Intent = intent;
            Travel = intent?.GetStringExtra("travel");
        }

        public void setFullScreen(bool on)
        {
            IsFullScreen = on;
        }

        public void DownloadIntention(string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
        {
            StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(url)));
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}

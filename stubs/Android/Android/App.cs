// Stand-in for Mono.Android: Android.App (Activity, Application, Service, notifications, PendingIntent, DownloadManager, attributes).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    public class Activity : ContextWrapper
    {
        // The activity on top (the one the system created or resumed last).
        internal static Activity Current { get; private set; }

        public Intent Intent { get; set; }
        public bool IsResumed { get; private set; }
        public string Title { get; set; }

        // Host entries: what the system does to start, pause, resume an activity and to deliver a new intent.
        public void PerformCreate(Bundle savedInstanceState)
        {
            Current = this;
            Intent ??= new Intent(this, GetType());
            OnCreate(savedInstanceState);
            OnStart();
            PerformResume();
        }

        public void PerformPause() { IsResumed = false; OnPause(); }
        public void PerformResume() { Current = this; IsResumed = true; OnResume(); }
        public void PerformNewIntent(Intent intent)
        {
            if (IsResumed) PerformPause();
            OnNewIntent(intent);
            PerformResume();
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { Current = this; }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnNewIntent(Intent intent) { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        public void RunOnUiThread(Action action) => Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(action);

        /// <summary>
        /// Android's finish() later runs onPause, onStop and onDestroy on the activity and resumes
        /// the one below it. This stub runs none of those callbacks: it only clears IsResumed and
        /// Current at once.
        /// </summary>
        public virtual void Finish()
        {
            IsResumed = false;
            if (Current == this) Current = null;
        }
    }

    public class Application : ContextWrapper
    {
        private static readonly Application app = new Application();

        // The current activity, or the application itself when no activity runs (e.g. a push service process).
        public static Context Context => (Context)Activity.Current ?? app;
    }

    public class Service : ContextWrapper { }

    public enum Importance
    {
        Foreground = 100, ForegroundService = 125, Visible = 200, Perceptible = 230, Service = 300, TopSleeping = 325,
        CantSaveState = 350, Cached = 400, Gone = 1000
    }

    public class ActivityManager : Java.Lang.Object
    {
        public class RunningAppProcessInfo : Java.Lang.Object
        {
            public Importance Importance { get; set; }
        }

        // Foreground while an activity is resumed; otherwise the process only hosts a (push) service.
        public static void GetMyMemoryState(RunningAppProcessInfo outState)
        {
            outState.Importance = Activity.Current?.IsResumed == true ? Importance.Foreground : Importance.Service;
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000, NoCreate = 0x20000000, CancelCurrent = 0x10000000, UpdateCurrent = 0x8000000,
        Immutable = 0x4000000, Mutable = 0x2000000
    }

    public class PendingIntent : Java.Lang.Object
    {
        private static readonly List<PendingIntent> live = new List<PendingIntent>();

        private PendingIntent(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            Context = context; RequestCode = requestCode; Intent = intent; Flags = flags;
        }

        public Context Context { get; }
        public int RequestCode { get; }
        public Intent Intent { get; private set; }
        public PendingIntentFlags Flags { get; }

        // As the system does: a live PendingIntent with the same request code and an equal intent (extras not compared)
        // is handed back as it is, unless UpdateCurrent (extras replaced) or CancelCurrent (a new one) is given.
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            lock (live)
            {
                var old = live.FirstOrDefault(p => p.RequestCode == requestCode && p.Intent.FilterEquals(intent));
                if (old != null)
                {
                    if (flags.HasFlag(PendingIntentFlags.CancelCurrent)) old.Cancel();
                    else if (flags.HasFlag(PendingIntentFlags.UpdateCurrent)) { old.Intent = new Intent(intent); return old; }
                    else return old;
                }
                if (flags.HasFlag(PendingIntentFlags.NoCreate)) return null;
                var pi = new PendingIntent(context, requestCode, new Intent(intent), flags);
                live.Add(pi);
                return pi;
            }
        }

        public void Cancel()
        {
            lock (live) live.Remove(this);
        }

        public void Send()
        {
            if (Flags.HasFlag(PendingIntentFlags.OneShot)) Cancel();
            Application.Context.StartActivity(new Intent(Intent));
        }
    }

    [Flags]
    public enum NotificationFlags { AutoCancel = 16, OngoingEvent = 2 }

    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }

    public class Notification : Java.Lang.Object
    {
        public const string ExtraTitle = "android.title";
        public const string ExtraText = "android.text";

        public int Id { get; internal set; }
        public Bundle Extras { get; } = new Bundle();
        public int Icon { get; set; }
        public int Number { get; set; }
        public string ChannelId { get; set; }
        public NotificationFlags Flags { get; set; }
        public PendingIntent ContentIntent { get; set; }
        public bool ShowWhen { get; set; } = true;
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id; Name = name; Importance = importance;
        }

        public string Id { get; }
        public string Name { get; set; }
        public string Description { get; set; }
        public NotificationImportance Importance { get; set; }
    }

    // One manager per process (the system's status bar): the notifications shown now, the channels created.
    public class NotificationManager : Java.Lang.Object
    {
        private static readonly NotificationManager instance = new NotificationManager();
        public static readonly List<Notification> Notifications = new List<Notification>();
        public static readonly List<NotificationChannel> Channels = new List<NotificationChannel>();

        public static NotificationManager FromContext(Context context) => instance;

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (Channels)
            {
                Channels.RemoveAll(c => c.Id == channel.Id);
                Channels.Add(channel);
            }
        }

        public NotificationChannel GetNotificationChannel(string channelId)
        {
            lock (Channels) return Channels.FirstOrDefault(c => c.Id == channelId);
        }

        // Shows the notification, replacing the one with the same id. From API 26 on, a notification whose channel
        // was not created is dropped, as on a device.
        public void Notify(int id, Notification notification)
        {
            if ((int)Build.VERSION.SdkInt >= 26 && GetNotificationChannel(notification.ChannelId) == null) return;
            notification.Id = id;
            lock (Notifications)
            {
                Notifications.RemoveAll(n => n.Id == id);
                Notifications.Add(notification);
            }
        }

        // The system's own notifications (e.g. a finished download) need no channel of the app.
        internal void NotifyAsSystem(int id, Notification notification)
        {
            notification.Id = id;
            lock (Notifications)
            {
                Notifications.RemoveAll(n => n.Id == id);
                Notifications.Add(notification);
            }
        }

        public void Cancel(int id)
        {
            lock (Notifications) Notifications.RemoveAll(n => n.Id == id);
        }

        public void CancelAll()
        {
            lock (Notifications) Notifications.Clear();
        }

        // Host entry: the user taps the notification with this id (its content intent is sent, AutoCancel removes it).
        public static void Tap(int id)
        {
            Notification n;
            lock (Notifications) n = Notifications.FirstOrDefault(x => x.Id == id);
            if (n == null) return;
            if (n.Flags.HasFlag(NotificationFlags.AutoCancel)) instance.Cancel(id);
            n.ContentIntent?.Send();
        }
    }

    public enum DownloadVisibility { Visible = 0, VisibleNotifyCompleted = 1, Hidden = 2, VisibleNotifyOnlyCompletion = 3 }

    // The system's download service: an HTTP GET with the request's headers, saved to its destination
    // (the app's files folder); a finished download shows a notification.
    public class DownloadManager : Java.Lang.Object
    {
        private static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { UseCookies = false });
        private static int running;
        private static long lastId = 1000;
        internal static readonly DownloadManager Instance = new DownloadManager();

        // Host-facing: downloads under way.
        public static int Running => System.Threading.Volatile.Read(ref running);

        public class Request : Java.Lang.Object
        {
            public Request(Android.Net.Uri uri) { Uri = uri; }
            public Android.Net.Uri Uri { get; }
            public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
            public string Destination { get; private set; }
            public string Title { get; private set; }
            public string MimeType { get; private set; }
            public DownloadVisibility Visibility { get; private set; }

            /// <summary>
            /// A header added twice keeps only its last value here, while Android's request keeps
            /// every header pair it is given.
            /// </summary>
            public Request AddRequestHeader(string header, string value) { if (value != null) Headers[header] = value; return this; }
            public Request SetTitle(string title) { Title = title; return this; }
            public Request SetMimeType(string mimeType) { MimeType = mimeType; return this; }
            public Request SetNotificationVisibility(DownloadVisibility visibility) { Visibility = visibility; return this; }
            public Request SetDestinationInExternalFilesDir(Context context, string dirType, string subPath)
            {
                // The context is ignored and the path lies under the app data folder. Android puts
                // the file in the app's external files directory for dirType.
                Destination = System.IO.Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory ?? "", dirType ?? "", subPath);
                return this;
            }
        }

        public long Enqueue(Request request)
        {
            var id = System.Threading.Interlocked.Increment(ref lastId);
            System.Threading.Interlocked.Increment(ref running);
            System.Threading.Tasks.Task.Run(async () =>
            {
                string text;
                try
                {
                    var msg = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, request.Uri.ToString());
                    foreach (var h in request.Headers) msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using var response = await http.SendAsync(msg);
                    response.EnsureSuccessStatusCode();
                    var path = request.Destination ?? System.IO.Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory, "Download", Android.Webkit.URLUtil.GuessFileName(request.Uri.ToString(), null, null));
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                    System.IO.File.WriteAllBytes(path, await response.Content.ReadAsByteArrayAsync());
                    text = "Download complete";
                }
                catch (Exception)
                {
                    text = "Download unsuccessful";
                }
                // Any visibility but Hidden gives a completion notification here, and nothing is
                // shown while the download runs. On Android, Visible shows a notification only
                // while the download is in progress and none after it completes.
                if (request.Visibility != DownloadVisibility.Hidden)
                {
                    var n = new Notification { Flags = NotificationFlags.AutoCancel };
                    n.Extras.PutString(Notification.ExtraTitle, request.Title ?? Android.Webkit.URLUtil.GuessFileName(request.Uri.ToString(), null, null));
                    n.Extras.PutString(Notification.ExtraText, text);
                    NotificationManager.FromContext(null).NotifyAsSystem((int)id, n);
                }
                System.Threading.Interlocked.Decrement(ref running);
            });
            return id;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
    }
}

// Stand-in for AndroidX: NotificationCompat, ContextCompat, AppCompatActivity, AppCompatImageButton.
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;

namespace AndroidX.Core.App
{
    public class NotificationCompat : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            private readonly Notification n = new Notification();

            /// <summary>
            /// The context argument is ignored in this stub; the AndroidX builder keeps it and uses
            /// it when building the notification.
            /// </summary>
            public Builder(Context context, string channelId) { n.ChannelId = channelId; }

            public Builder SetContentTitle(string title) { n.Extras.PutString(Notification.ExtraTitle, title); return this; }
            public Builder SetContentText(string text) { n.Extras.PutString(Notification.ExtraText, text); return this; }
            public Builder SetSmallIcon(int icon) { n.Icon = icon; return this; }
            public Builder SetAutoCancel(bool autoCancel)
            {
                n.Flags = autoCancel ? n.Flags | NotificationFlags.AutoCancel : n.Flags & ~NotificationFlags.AutoCancel;
                return this;
            }
            public Builder SetShowWhen(bool show) { n.ShowWhen = show; return this; }
            public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
            public Builder SetNumber(int number) { n.Number = number; return this; }
            public Builder SetChannelId(string channelId) { n.ChannelId = channelId; return this; }

            public Notification Build()
            {
                var copy = new Notification { Icon = n.Icon, Number = n.Number, ChannelId = n.ChannelId, Flags = n.Flags, ContentIntent = n.ContentIntent, ShowWhen = n.ShowWhen };
                foreach (var key in n.Extras.KeySet()) copy.Extras.PutString(key, n.Extras.GetString(key));
                return copy;
            }
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// A null context falls back to Application.Context here, unlike AndroidX, where a null
        /// context makes the call throw.
        /// </summary>
        public static Drawable GetDrawable(Context context, int id) => (context ?? Application.Context).Resources.GetDrawable(id);
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Activity { }
}

namespace AndroidX.AppCompat.Widget
{
    public class AppCompatImageButton : Android.Widget.ImageButton
    {
        public AppCompatImageButton(Context context) : base(context) { }
    }
}

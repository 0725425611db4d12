/*
 * Receives Firebase Cloud Messaging messages and new tokens. The body and title come from the
 * notification payload; without one, the body comes from the data key "message". If the app is in
 * the foreground, the text is shown as a long toast. Otherwise a tappable notification is posted
 * that reopens MegaActivity, with an optional "travel" extra and a badge count. New tokens are
 * stored through Storage.SavePushToken.
 */
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;
using Firebase.Messaging;
using PriteTro.Services;
using Storage            = PriteTro.Data.Storage;

namespace PriteTro.Droid
{
    [Service]
    [IntentFilter(new string[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MirirelFirebaseService : FirebaseMessagingService
    {
        public override void OnMessageReceived(RemoteMessage message)
        {
            base.OnMessageReceived(message);

            // msgTitle keeps this default unless a notification payload supplies a non-empty
            // title, so data-only messages always get the default.
            string travel = null,
                   msgBody = null,
                  msgTitle = "Mirirel Mobile Ixsario";

            RemoteMessage.Notification notification = message.GetNotification();
            if (notification != null)
            {
                msgBody = notification.Body;
                if (!string.IsNullOrEmpty(notification.Title))
                    msgTitle = notification.Title;
            }
            else
                message.Data.TryGetValue("message", out msgBody);

            var ProcessInfo = new ActivityManager.RunningAppProcessInfo();
            ActivityManager.GetMyMemoryState(ProcessInfo);
            // Only the Foreground importance level counts here; every other state, including
            // visible ones, gets a notification instead of a toast.
            if (ProcessInfo.Importance == Importance.Foreground)
            {
                SendMessageToMainPage(msgBody);
            }
            else
            { 
                message.Data.TryGetValue("travel", out travel);

                // A missing or non-numeric badge leaves 0, because TryParse writes 0 on failure.
                // That value skips all badge handling later. For example, "3" gives 3 and "x"
                // gives 0.
                int badge = 0;
                if (message.Data.TryGetValue("badge", out var badgeText))
                {
                    int.TryParse(badgeText, out badge);
                }

                SendLocalNotification(msgBody, msgTitle, travel, badge);
            }
        }
        
        public override void OnNewToken(string token)
        {
            base.OnNewToken(token);
            Storage.SavePushToken(token);
        }

        private void SendLocalNotification(string body, string title, string travel, int badge)
        {
            Intent intent = new Intent(this, typeof(MegaActivity));
            // SingleTop with ClearTop reuses a MegaActivity already on the stack instead of
            // creating another copy.
            intent.AddFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTop);

            if (travel != null)
                intent.PutExtra("travel", travel);

            // Request code 0 with UpdateCurrent means each new notification overwrites the extras
            // of the previous pending intent. OneShot lets it fire once.
            PendingIntent pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.OneShot | PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);

            var notificationBuilder = new NotificationCompat.Builder(this, AppConstants.NotificationChannelName)
                .SetContentTitle(title)
                .SetSmallIcon(Resource.Drawable.icons8_camel_48)
                .SetContentText(body)
                .SetAutoCancel(true)
                .SetShowWhen(false)
                .SetContentIntent(pendingIntent);

            // Counts of 0 or less set neither the notification number nor the launcher badge.
            if (badge > 0)
            {
                notificationBuilder.SetNumber(badge);
                new Fork().SetBadge(badge);
            }

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                notificationBuilder.SetChannelId(AppConstants.NotificationChannelName);
            }

            NotificationManager notificationManager = NotificationManager.FromContext(this);
            // The fixed id 0 makes each notification replace the previous one instead of adding
            // another.
            notificationManager.Notify(0, notificationBuilder.Build());
        }

        private void SendMessageToMainPage(string body)
        {
            Tools.Toast(body, true);
        }
    }
}

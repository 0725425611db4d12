// Stand-in for Xamarin.Firebase.Messaging: FirebaseMessagingService and RemoteMessage.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;

namespace Firebase.Messaging
{
    public class RemoteMessage : Java.Lang.Object
    {
        private readonly Notification notification;

        // Host entry: a message as FCM delivers it (data payload, and an optional notification payload).
        public RemoteMessage(IDictionary<string, string> data, Notification notification = null)
        {
            Data = data ?? new Dictionary<string, string>();
            this.notification = notification;
        }

        public IDictionary<string, string> Data { get; }
        public Notification GetNotification() => notification;

        public class Notification : Java.Lang.Object
        {
            public Notification(string title, string body) { Title = title; Body = body; }
            public string Title { get; }
            public string Body { get; }
        }
    }

    public class FirebaseMessagingService : Service
    {
        public const string MessagingEvent = "com.google.firebase.MESSAGING_EVENT";

        public virtual void OnMessageReceived(RemoteMessage message) { }
        public virtual void OnNewToken(string token) { }

        // Host entries: FCM creates the app's service (the class with an intent filter for MESSAGING_EVENT)
        // and calls it on a worker thread.
        public static Task Deliver(RemoteMessage message) => Task.Run(() => Create()?.OnMessageReceived(message));
        public static Task DeliverToken(string token) => Task.Run(() => Create()?.OnNewToken(token));

        /// <summary>
        /// Each delivery reflects over the loaded assemblies and builds a fresh service instance,
        /// and no Service lifecycle callback such as OnCreate runs on it, unlike Android, which
        /// creates the service and calls OnCreate before handing it messages.
        /// </summary>
        private static FirebaseMessagingService Create()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                var type = types.FirstOrDefault(t => typeof(FirebaseMessagingService).IsAssignableFrom(t) && !t.IsAbstract
                    && t.GetCustomAttributes(typeof(IntentFilterAttribute), false).Cast<IntentFilterAttribute>().Any(f => f.Actions?.Contains(MessagingEvent) == true));
                if (type != null) return (FirebaseMessagingService)Activator.CreateInstance(type);
            }
            return null;
        }
    }
}

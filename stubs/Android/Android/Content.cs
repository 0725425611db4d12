// Stand-in for Mono.Android: Android.Content (Context, Intent), Android.Content.PM and Android.Content.Res.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        // The package name of the app (the stand-in has no manifest).
        public static string AppPackageName { get; set; } = "com.mirirel.pritetro";
        // Every intent given to StartActivity, in order (host-facing).
        public static readonly List<Intent> StartedIntents = new List<Intent>();

        public virtual string PackageName => AppPackageName;
        public virtual PackageManager PackageManager => new PackageManager();
        public virtual Resources Resources => Resources.System;
        /// <summary>
        /// Android returns the Application here, while this stub returns the current activity when
        /// there is one.
        /// </summary>
        public virtual Context ApplicationContext => Android.App.Application.Context;

        // Starts the activity named by the intent's component (a new instance, or OnNewIntent of the current one
        // when the flags say SingleTop); an intent without a component (e.g. ACTION_VIEW) goes to another app: it is only recorded.
        public virtual void StartActivity(Intent intent)
        {
            // On Android, startActivity only queues the launch, and the new activity is created
            // later on the main thread. Here the previous activity's OnPause and the new one's
            // OnCreate, OnStart and OnResume all run before StartActivity returns.
            lock (StartedIntents) StartedIntents.Add(intent);
            var type = intent.Component?.Type;
            if (type == null || !typeof(Android.App.Activity).IsAssignableFrom(type)) return;
            var current = Android.App.Activity.Current;
            if (current != null && current.GetType() == type && intent.Flags.HasFlag(ActivityFlags.SingleTop))
            {
                current.PerformNewIntent(intent);
                return;
            }
            if (current != null && current.GetType() == type && intent.Flags.HasFlag(ActivityFlags.ClearTop)) current.Finish();
            else current?.PerformPause();
            var activity = (Android.App.Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            activity.PerformCreate(null);
        }

        /// <summary>
        /// Any other service name gives null here, while Android returns the matching system
        /// service.
        /// </summary>
        public virtual object GetSystemService(string name) => name == NotificationService ? Android.App.NotificationManager.FromContext(this)
            : name == DownloadService ? Android.App.DownloadManager.Instance : (object)null;
        public const string NotificationService = "notification";
        public const string DownloadService = "download";
    }

    public class ContextWrapper : Context { }

    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x4000000, NewTask = 0x10000000, SingleTop = 0x20000000, ClearTask = 0x8000, NoHistory = 0x40000000
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, Type type) { PackageName = context?.PackageName; Type = type; }
        public string PackageName { get; }
        public string ClassName => Type?.FullName;
        internal Type Type { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMain = "android.intent.action.MAIN";
        private Bundle extras;

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { Component = new ComponentName(packageContext, type); }
        public Intent(Intent o) { Action = o.Action; Data = o.Data; Component = o.Component; Flags = o.Flags; if (o.extras != null) PutExtras(o.extras); }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public ComponentName Component { get; set; }
        public ActivityFlags Flags { get; set; }
        public Bundle Extras => extras;

        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        private Bundle E => extras ??= new Bundle();
        public Intent PutExtra(string name, string value) { E.PutString(name, value); return this; }
        public Intent PutExtra(string name, int value) { E.PutInt(name, value); return this; }
        public Intent PutExtra(string name, long value) { E.PutLong(name, value); return this; }
        public Intent PutExtra(string name, bool value) { E.PutBoolean(name, value); return this; }
        public Intent PutExtras(Bundle b) { E.PutAll(b); return this; }
        public bool HasExtra(string name) => extras?.ContainsKey(name) == true;
        public string GetStringExtra(string name) => extras?.GetString(name);
        public int GetIntExtra(string name, int defaultValue) => extras == null ? defaultValue : extras.GetInt(name, defaultValue);
        public bool GetBooleanExtra(string name, bool defaultValue) => extras == null ? defaultValue : extras.GetBoolean(name, defaultValue);
        public void RemoveExtra(string name) => extras?.Remove(name);

        // Intent.filterEquals: action, data and component (not the extras).
        public bool FilterEquals(Intent other) => other != null && other.Action == Action && Equals(other.Data, Data) && other.Component?.Type == Component?.Type;
    }
}

namespace Android.Content.PM
{
    public enum PackageInfoFlags { Activities = 1, MetaData = 128 }
    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum ConfigChanges
    {
        Locale = 4, Keyboard = 16, KeyboardHidden = 32, Navigation = 64, Orientation = 128, ScreenLayout = 256,
        UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048, Density = 4096, LayoutDirection = 8192
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
        public long LongVersionCode { get; set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        // The manifest's versionName/versionCode; the stand-in has no manifest: the app assembly's version and code 1.
        public static string AppVersionName { get; set; }
        public static int AppVersionCode { get; set; } = 1;

        public virtual PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // The package name and flags are not checked here, so any name gets this app's
            // version. Android throws NameNotFoundException for a package that is not installed.
            var asm = Android.App.Activity.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly();
            var v = asm?.GetName().Version ?? new Version(1, 0);
            return new PackageInfo
            {
                PackageName = packageName,
                VersionName = AppVersionName ?? (v.Build >= 0 ? v.ToString(3) : v.ToString(2)),
                VersionCode = AppVersionCode,
                LongVersionCode = AppVersionCode
            };
        }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources System = new Resources();

        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message) { }
        }

        // Looks the name up in the app's generated Resource class (Resource.<DefType>.<name>); 0 when there is none.
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(defType)) return 0;
            var nested = char.ToUpperInvariant(defType[0]) + defType.Substring(1);
            // defPackage is ignored: the top-level Resource class of every loaded assembly is
            // searched, while Android looks only in the named package.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic) continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types.Where(t => t.Name == "Resource" && !t.IsNested))
                {
                    var f = t.GetNestedType(nested)?.GetField(name, BindingFlags.Public | BindingFlags.Static);
                    if (f != null && f.FieldType == typeof(int)) return (int)f.GetValue(null);
                }
            }
            return 0;
        }

        public Android.Graphics.Drawables.Drawable GetDrawable(int id)
        {
            if (id == 0) throw new NotFoundException("Resource ID #0x0");
            // Any nonzero id gives a 48 by 48 bitmap here, even one that names no drawable, where
            // Android throws NotFoundException.
            return new Android.Graphics.Drawables.BitmapDrawable(this, new Android.Graphics.Bitmap(48, 48) { ResourceId = id });
        }
    }

    public class ColorStateList : Java.Lang.Object
    {
        public ColorStateList(Android.Graphics.Color color) { DefaultColor = color; }
        public Android.Graphics.Color DefaultColor { get; }
        public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList(color);
    }
}

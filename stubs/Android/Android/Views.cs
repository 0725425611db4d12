// Stand-in for Mono.Android: Android.Views and Android.Widget (views keep their state; nothing is drawn).
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Views
{
    public enum ScrollbarStyles { InsideOverlay = 0, InsideInset = 16777216, OutsideOverlay = 33554432, OutsideInset = 50331648 }
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }

        public Context Context { get; }
        public Resources Resources => Context?.Resources ?? Android.App.Application.Context.Resources;
        public Color? BackgroundColor { get; private set; }
        public ColorStateList BackgroundTintList { get; set; }
        public ScrollbarStyles ScrollBarStyle { get; set; }
        public bool ScrollbarFadingEnabled { get; set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public ViewGroup Parent { get; internal set; }

        public virtual void SetBackgroundColor(Color color) { BackgroundColor = color; }
    }

    public class ViewGroup : View
    {
        private readonly List<View> children = new List<View>();
        public ViewGroup(Context context) : base(context) { }
        public int ChildCount => children.Count;
        public View GetChildAt(int index) => children[index];
        /// <summary>
        /// A child that already has a parent is moved here, while Android's AddView throws
        /// IllegalStateException for it instead.
        /// </summary>
        public virtual void AddView(View child) { child.Parent?.RemoveView(child); children.Add(child); child.Parent = this; }
        public virtual void RemoveView(View child) { if (children.Remove(child)) child.Parent = null; }
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        // Texts of the toasts shown, in order (host-facing: the host prints and clears it).
        public static readonly List<string> Shown = new List<string>();

        public string Text { get; private set; }
        public ToastLength Duration { get; set; }

        // As on a device, a toast can only be made on the UI thread (a thread with a Looper).
        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            if (!Xamarin.Essentials.MainThread.IsMainThread) throw new Java.Lang.RuntimeException("Can't toast on a thread that has not called Looper.prepare()");
            return new Toast { Text = text, Duration = duration };
        }

        public void Show()
        {
            lock (Shown) Shown.Add(Text);
        }
    }

    public class TextView : Views.View
    {
        public TextView(Context context) : base(context) { }
        public string Text { get; set; }
        public int CompoundDrawablePadding { get; set; }
        public Drawable[] CompoundDrawables { get; private set; } = new Drawable[4];

        public void SetCompoundDrawablesWithIntrinsicBounds(Drawable left, Drawable top, Drawable right, Drawable bottom)
            => CompoundDrawables = new[] { left, top, right, bottom };
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class ImageView : Views.View
    {
        public ImageView(Context context) : base(context) { }
        public ColorFilter ColorFilter { get; private set; }
        public void SetColorFilter(ColorFilter cf) => ColorFilter = cf;
        public void ClearColorFilter() => ColorFilter = null;
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
    }
}

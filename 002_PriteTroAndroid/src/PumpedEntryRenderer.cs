/*
 * Renders PumpedEntry with a transparent background and, from Lollipop on, a background tint in
 * the entry's text color. When the entry names an image, that drawable resource is placed left or
 * right of the text, scaled to 60% of the entry height, each time the entry's size changes.
 */
using Android.Content;
using Android.Content.Res; 
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using AndroidX.Core.Content;
using Android.Widget;
using PriteTro.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(PumpedEntry), typeof(PriteTro.Droid.PumpedEntryRenderer))]
namespace PriteTro.Droid
{
    internal class PumpedEntryRenderer : EntryRenderer
    {
        public PumpedEntryRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                    Control.BackgroundTintList = ColorStateList.ValueOf(e.NewElement.TextColor.ToAndroid());

                Control?.SetBackgroundColor(global::Android.Graphics.Color.Transparent);

                var entry = Element as PumpedEntry;
                if (!string.IsNullOrEmpty(entry.Image))
                {
                    // The icon is built on size change because Height is not yet known here. Every
                    // resize rebuilds the scaled bitmap.
                    e.NewElement.SizeChanged += NewElementOnSizeChanged;
                }
            }
        }

        private void NewElementOnSizeChanged(object sender, System.EventArgs eventArgs)
        {
            var eEntry = sender as PumpedEntry;
            if (eEntry != null)
            {
                // For example, a height of 50 gives size 30; the cast truncates fractions.
                int size = (int) (eEntry.Height * 0.6);
                // Alignments other than Left or Right set no drawable, but the padding below is
                // still applied.
                switch (eEntry.ImageAlign)
                {
                    case PumpedEntry.ImageAlignment.Left:
                        Control.SetCompoundDrawablesWithIntrinsicBounds(GetDrawable(eEntry.Image, size, size), null, null, null);
                        break;

                    case PumpedEntry.ImageAlignment.Right:
                        Control.SetCompoundDrawablesWithIntrinsicBounds(null, null, GetDrawable(eEntry.Image, size, size), null);
                        break;
                }
                Control.CompoundDrawablePadding = 25;
            }
        }

        private BitmapDrawable GetDrawable(string imageEntryImage, int width, int height)
        {
            // The name is looked up as a drawable resource in this package. The resource has to be
            // a bitmap, because it is cast to BitmapDrawable.
            int sourceId = Resources.GetIdentifier(imageEntryImage, "drawable", Context.PackageName);
            Drawable D = ContextCompat.GetDrawable(Context, sourceId);
            Bitmap bitmap = ((BitmapDrawable)D).Bitmap;

            return new BitmapDrawable(Resources, Bitmap.CreateScaledBitmap(bitmap, width, height, true));
        }
    }
}

/*
 * Applies PumpedImageButton's TintColor to the native image as an SrcIn color filter. SrcIn keeps
 * the image's alpha shape and paints it entirely in the tint. The tint is applied when the element
 * is attached and again whenever TintColorProperty changes.
 */
using Android.Content;
using Android.Graphics;
using Android.Widget;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using PriteTro.Controls;

[assembly: ExportRenderer(typeof(PumpedImageButton), typeof(PriteTro.Droid.PumpedImageButtonRenderer))]
namespace PriteTro.Droid
{
    internal class PumpedImageButtonRenderer : ImageButtonRenderer
    {
        public PumpedImageButtonRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.ImageButton> e)
        {
            base.OnElementChanged(e);
            SetTint(this);
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == PumpedImageButton.TintColorProperty.PropertyName)
            {
                SetTint(this);
            }
        }

        private void SetTint(ImageView image)
        {
            if (Element is PumpedImageButton element)
            {
                Xamarin.Forms.Color tint = element.TintColor;
                // Transparent means "no tint". In that case no filter is set or cleared, so any
                // filter already applied stays.
                if (tint != Xamarin.Forms.Color.Transparent)
                {
                    try
                    {
                        var colorFilter = new PorterDuffColorFilter(tint.ToAndroid(), PorterDuff.Mode.SrcIn);
                        image.SetColorFilter(colorFilter);
                    }
                    catch (Exception e)
                    {
                        // Failures are only written to the console, and the image keeps its
                        // previous look.
                        Console.WriteLine(e);
                    }
                }
            }
        }
    }
}

/*
 * Replaces the renderer for every Xamarin.Forms Editor, not only a subclass. It clears the native
 * background to transparent, which replaces the default background drawable.
 */
using Android.Content;
using Android.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Editor), typeof(PriteTro.Droid.PumpedEditorRenderer))]
namespace PriteTro.Droid
{
    internal class PumpedEditorRenderer : EditorRenderer
    {
        public PumpedEditorRenderer(Context context) : base(context)
        {
        }
        
        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                Control?.SetBackgroundColor(global::Android.Graphics.Color.Transparent);
            }
        }
    }
}

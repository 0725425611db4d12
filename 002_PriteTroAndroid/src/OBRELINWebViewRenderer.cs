/*
 * Renders OBRELINWebView with a transparent background. Depending on the control's flags, it adds
 * a client that sizes the Forms element to the page's content height after load, and a download
 * listener. This setup runs only when no previous element existed.
 */
using Android.Content;
using Android.Graphics;
using Android.Webkit;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using PriteTro.Controls;

[assembly: ExportRenderer(typeof(OBRELINWebView), typeof(PriteTro.Droid.OBRELINWebViewRenderer))]
namespace PriteTro.Droid
{
    public class OBRELINWebViewRenderer : WebViewRenderer
    {
        public OBRELINWebViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement == null)
            {
                if (Control != null)
                {
                    Control.SetBackgroundColor(global::Android.Graphics.Color.Transparent);

                    if (Element is OBRELINWebView ctrl)
                    {
                        if (ctrl.Autoheight)
                            Control.SetWebViewClient(new ExtendedWebViewClient(ctrl));

                        if (ctrl.DownloadFiles)
                            Control?.SetDownloadListener(new PumpedWebViewDownloadListener(Control));
                    }
                }
            }
        }

        private class ExtendedWebViewClient : WebViewClient
        {
            private OBRELINWebView xwebView;

            public ExtendedWebViewClient(OBRELINWebView webView)
            {
                xwebView = webView;
            }

            /// <summary>
            /// ContentHeight stays 0 until layout has run. The loop polls up to 10 times at 100 ms,
            /// about one second in total, and then applies whatever height it has, which can still
            /// be 0.
            /// </summary>
            public override async void OnPageFinished(global::Android.Webkit.WebView view, string url)
            {
                if (xwebView != null)
                {
                    var wait = 10;
                    while ((view.ContentHeight == 0) && (wait-- > 0))
                    {
                        await Task.Delay(100);
                    }

                    xwebView.HeightRequest = view.ContentHeight;
                }

                base.OnPageFinished(view, url);
            }
        }
    }
}

/*
 * Hosts PumpedWebView on Android. When an element is attached, the renderer configures the native
 * WebView: its settings, session cookies from Storage, and a PumpedWebClient that reports
 * navigation and adds the element's extra headers. It also attaches a download listener that hands
 * files to MegaActivity, and a CustomChromeClient whose fullscreen events toggle MegaActivity's
 * fullscreen mode and run the element's commands. Source changes reload through LoadNewUrl with
 * the same headers.
 */
using Android.Content;
using Android.Graphics;
using Android.Webkit;
using System;
using System.ComponentModel;
using System.Net;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using PriteTro.Controls;
using Tools = PriteTro.Services.Tools;
using Storage = PriteTro.Data.Storage;

[assembly: ExportRenderer(typeof(PumpedWebView), typeof(PriteTro.Droid.PumpedWebViewRenderer))]
namespace PriteTro.Droid
{
    /// <summary>
    /// Keeps the renderer rather than the element, so it always reads whichever element is
    /// currently attached.
    /// </summary>
    internal class PumpedWebClient : WebViewClient
    {
        private readonly PumpedWebViewRenderer _renderer;
        public PumpedWebClient(PumpedWebViewRenderer renderer)
        {
            _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        }

        public override bool ShouldOverrideUrlLoading(global::Android.Webkit.WebView view, IWebResourceRequest request)
        {
            if (request.Method == "GET")
            {
                if (_renderer.Element is PumpedWebView rWebView)
                {
                    var eHeaders = rWebView.AddHeaders;
                    if (eHeaders != null && eHeaders.Count > 0)
                    {
                        if (rWebView.HeadersDomain == (request.Url.Scheme + "://" + request.Url.Authority))
                        {
                            view.LoadUrl(request.Url?.ToString(), eHeaders);
                            return true;
                        }
                    }
                }
            }

            return base.ShouldOverrideUrlLoading(view, request);
        }

        /// <summary>
        /// Any error reported while loading marks the page as failed. The flag stays set until the
        /// next OnPageFinished reports it and resets it.
        /// </summary>
        private WebNavigationResult _result = WebNavigationResult.Success;
        public override void OnReceivedError(global::Android.Webkit.WebView view, IWebResourceRequest request, WebResourceError error) => _result = WebNavigationResult.Failure;
        public override void OnReceivedHttpError(global::Android.Webkit.WebView view, IWebResourceRequest request, WebResourceResponse errorResponse) => _result = WebNavigationResult.Failure;

        public override void OnPageFinished(global::Android.Webkit.WebView view, string url)
        {
            base.OnPageFinished(view, url);

            var webSource = new UrlWebViewSource
            {
                Url = url
            };

            // The result is captured before the reset, so this event carries this page's outcome
            // and the next page starts at Success.
            var webNavigated = new WebNavigatedEventArgs(WebNavigationEvent.NewPage, webSource, url, _result);
            _result = WebNavigationResult.Success;
            _renderer.Element?.SendNavigated(webNavigated);
        }

        public override void OnPageStarted(global::Android.Webkit.WebView view, string url, Bitmap favicon)
        {
            base.OnPageStarted(view, url, favicon);

            var webSource = new UrlWebViewSource
            {
                Url = url
            };

            var webNavigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, webSource, url);
            _renderer.Element?.SendNavigating(webNavigating);
        }
    }


    public class PumpedWebViewRenderer : WebViewRenderer
    {
        private readonly Context _localContext;
        private PumpedWebView _webView;

        public PumpedWebViewRenderer(Context context) : base(context)
        {
            _localContext = context;
        }

        /// <summary>
        /// Because this is async void, callers don't wait for it. Everything after the
        /// microphone-permission await runs only once that task completes.
        /// </summary>
        protected override async void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
#pragma warning disable CS0618 // Тип или член устарел
                if (e.NewElement != null)
                {
                    await Tools.SetPermissionMicrophone();

                    global::Android.Webkit.WebView webView = Control;
                    _webView = (PumpedWebView) e.NewElement;

                    webView.Settings.UserAgentString 
                        = webView.Settings.UserAgentString + " Xamarin/PriteTro";
                    webView.Settings.JavaScriptEnabled = true;
                    // NoCache sends every load to the network instead of using the HTTP cache.
                    webView.Settings.CacheMode = CacheModes.NoCache;
                    webView.Settings.BuiltInZoomControls = true;
                    webView.Settings.SetSupportZoom(true);
                    webView.Settings.DisplayZoomControls = false;
                    webView.Settings.EnableSmoothTransition();
                    webView.Settings.AllowFileAccessFromFileURLs = true;

                    webView.SetDownloadListener(new PumpedWebViewDownloadListener(webView));
                    webView.ScrollBarStyle = Android.Views.ScrollbarStyles.OutsideOverlay;
                    webView.ScrollbarFadingEnabled = true;

                    var webViewClient = new PumpedWebClient(this);

                    // Cookies are rewritten only when a session is stored. All existing cookies
                    // are removed first, and then the session and host cookies are set for the
                    // stored backend URL.
                    var session = Storage.Setting(PriteTro.Data.SettingType.Session);
                    if (!string.IsNullOrEmpty(session))
                    {
                        var url = Storage.Setting(PriteTro.Data.SettingType.Backend);

                        CookieManager cookieManager = CookieManager.Instance;
                        cookieManager.RemoveAllCookie();

                        cookieManager.SetCookie(url, "SessionID=" + session);
                        cookieManager.SetCookie(url, $"WtSessionID =" + session + "; path =/; domain = ixsario.example; HttpOnly; secure");
                        cookieManager.SetCookie(url, $"WtHostName=mobile.ixsario.example; path =/; domain = ixsario.example; HttpOnly; secure");
                    }
                    webView.SetWebViewClient(webViewClient);
                    SetNativeControl(webView);

                    // The chrome client uses MegaActivity.Instance to run permission decisions on
                    // the UI thread. Its fullscreen events go to the handlers below.
                    CustomChromeClient chromeClient = new CustomChromeClient(MegaActivity.Instance);
                    chromeClient.EnterFullscreenRequested += OnEnterFullscreenRequested;
                    chromeClient.ExitFullscreenRequested += OnExitFullscreenRequested;
                    webView.SetWebChromeClient(chromeClient);
                }
#pragma warning restore CS0618 // Устаревший тип или член
            }
        }

        /// <summary>
        /// Adapts a Java value callback, such as the one EvaluateJavascript takes, into an
        /// Action&lt;string&gt;. A null callback is ignored.
        /// </summary>
        internal class JavascriptCallback : Java.Lang.Object, IValueCallback
        {
            private readonly Action<string> _callback;

            public JavascriptCallback(Action<string> callback)
            {
                _callback = callback;
            }

            public void OnReceiveValue(Java.Lang.Object value)
            {
                _callback?.Invoke(Convert.ToString(value));
            }
        }

        /// <summary>
        /// Loads the current Source into the native view. URLs are loaded with the element's extra
        /// headers, which are null when the element isn't a PumpedWebView. HTML is loaded as UTF-8
        /// text/html. A null Source or any other source type is ignored.
        /// </summary>
        private void LoadNewUrl()
        {
            if (Element.Source != null)
            {
                if (Control is global::Android.Webkit.WebView nWebView)
#pragma warning disable CS0618 // Тип или член устарел
                {
                    switch (Element.Source)
                        {
                            case UrlWebViewSource source:
                                var peW = Element as PumpedWebView;
                                nWebView.LoadUrl(source.Url, peW?.AddHeaders);
                                break;

                            case HtmlWebViewSource source:
                                nWebView.LoadData(source.Html, "text/html", "utf-8");
                                break;
                        }
                }
#pragma warning restore CS0618 // Устаревший тип или член
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            // Only Source changes trigger a reload; every other property is left to the base
            // renderer.
            if (e.PropertyName == Xamarin.Forms.WebView.SourceProperty.PropertyName)
            {
                LoadNewUrl();
            }
        }

        private void OnEnterFullscreenRequested(object sender, EnterFullScreenRequestedEventArgs eventArgs)
        {
            MegaActivity.Instance.setFullScreen(true);
            // _webView is assigned in OnElementChanged before the chrome client that raises this
            // event is attached.
            _webView.EnterFullScreenCommand.Execute(eventArgs.View.ToView());
        }

        private void OnExitFullscreenRequested(object sender, EventArgs eventArgs)
        {
            MegaActivity.Instance.setFullScreen(false);
            _webView.ExitFullScreenCommand.Execute(null);
        }
    }

    internal class PumpedWebViewDownloadListener : Java.Lang.Object, IDownloadListener
    {
        /// <summary>
        /// The weak reference keeps this listener from holding the WebView alive.
        /// </summary>
        private WeakReference<global::Android.Webkit.WebView> curWebView;

        public PumpedWebViewDownloadListener(global::Android.Webkit.WebView wv)
        {
            curWebView = new WeakReference<global::Android.Webkit.WebView>(wv);
        }

        /// <summary>
        /// After MegaActivity receives the download, the client's OnPageFinished is called with the
        /// download URL. With PumpedWebClient, this raises a Navigated event carrying the pending
        /// result.
        /// </summary>
        public void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
        {
            MegaActivity.Instance.DownloadIntention(url, userAgent, contentDisposition, mimetype, contentLength);
            if (curWebView.TryGetTarget(out var wv))
            {
                wv.WebViewClient?.OnPageFinished(wv, url);
            }
        }
    }

    public class CustomChromeClient : WebChromeClient
    {
        private global::Android.App.Activity mContext = null;
        public CustomChromeClient(global::Android.App.Activity context) : base()
        {
            this.mContext = context;
        }

        public event EventHandler<EnterFullScreenRequestedEventArgs> EnterFullscreenRequested;
        public override void OnHideCustomView()
        {
            ExitFullscreenRequested?.Invoke(this, EventArgs.Empty);
        }

        public override void OnShowCustomView(global::Android.Views.View view, ICustomViewCallback callback)
        {
            EnterFullscreenRequested?.Invoke(this, new EnterFullScreenRequestedEventArgs(view));
        }

        public event EventHandler ExitFullscreenRequested;

        /// <summary>
        /// The decision runs on the UI thread. All requested resources are granted when the page
        /// origin matches the stored backend; otherwise the request is denied.
        /// </summary>
        public override void OnPermissionRequest(PermissionRequest request)
        {
            mContext.RunOnUiThread(new Action(() => {
                if (IsBackendOrigin(request.Origin))
                    request.Grant(request.GetResources());
                else
                    request.Deny();
            }));
        }

        private static bool IsBackendOrigin(global::Android.Net.Uri origin)
        {
            var backend = Storage.Setting(PriteTro.Data.SettingType.Backend);
            if (origin == null || string.IsNullOrEmpty(backend))
                return false;

            var backendUri = global::Android.Net.Uri.Parse(backend);
            return string.Equals(origin.Scheme, backendUri.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(origin.Authority, backendUri.Authority, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Carries the native view the page asks to show fullscreen; the renderer wraps it with ToView
    /// before passing it to the element's command.
    /// </summary>
    public class EnterFullScreenRequestedEventArgs : EventArgs
    {
        public EnterFullScreenRequestedEventArgs(global::Android.Views.View view)
        {
            View = view;
        }

        public global::Android.Views.View View
        {
            get;
        }
    }
}

// Stand-in for Mono.Android: Android.Webkit (a WebView that keeps what it was told to load and reports the page cycle to its clients).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Graphics;

namespace Android.Webkit
{
    public enum CacheModes { Default = -1, NoCache = 2, CacheElseNetwork = 1, CacheOnly = 3 }

    public class WebSettings : Java.Lang.Object
    {
        public string UserAgentString { get; set; } = "Mozilla/5.0 (Linux; Android 13) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Mobile Safari/537.36";
        public bool JavaScriptEnabled { get; set; }
        public CacheModes CacheMode { get; set; } = CacheModes.Default;
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; } = true;
        public bool SupportZoom { get; private set; } = true;
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool DomStorageEnabled { get; set; }
        public void SetSupportZoom(bool support) => SupportZoom = support;
        public void EnableSmoothTransition() { }
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public interface IDownloadListener
    {
        void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength);
    }

    public interface IWebResourceRequest
    {
        string Method { get; }
        Android.Net.Uri Url { get; }
        bool IsForMainFrame { get; }
        bool HasGesture { get; }
        IDictionary<string, string> RequestHeaders { get; }
    }

    internal class WebResourceRequest : IWebResourceRequest
    {
        public string Method { get; set; }
        public Android.Net.Uri Url { get; set; }
        public bool IsForMainFrame { get; set; }
        public bool HasGesture { get; set; }
        public IDictionary<string, string> RequestHeaders { get; set; } = new Dictionary<string, string>();
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
    }

    public class PermissionRequest : Java.Lang.Object
    {
        public const string ResourceAudioCapture = "android.webkit.resource.AUDIO_CAPTURE";
        public const string ResourceVideoCapture = "android.webkit.resource.VIDEO_CAPTURE";
        private readonly string[] resources;

        public PermissionRequest(Android.Net.Uri origin, string[] resources) { Origin = origin; this.resources = resources; }
        public Android.Net.Uri Origin { get; }
        // null until answered, then the granted resources (empty when denied).
        public string[] Granted { get; private set; }
        public string[] GetResources() => resources;
        public void Grant(string[] granted) => Granted = granted ?? new string[0];
        public void Deny() => Granted = new string[0];
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public interface ICustomViewCallback
        {
            void OnCustomViewHidden();
        }

        public virtual void OnShowCustomView(Android.Views.View view, ICustomViewCallback callback) { }
        public virtual void OnHideCustomView() { }
        public virtual void OnPermissionRequest(PermissionRequest request) => request.Deny();
    }

    public class WebView : Android.Views.ViewGroup
    {
        private WebChromeClient chromeClient;

        public WebView(Context context) : base(context) { }

        public WebSettings Settings { get; } = new WebSettings();
        public WebViewClient WebViewClient { get; private set; } = new WebViewClient();
        public WebChromeClient WebChromeClient => chromeClient;
        public IDownloadListener DownloadListener { get; private set; }
        public string Url { get; private set; }
        // What was loaded last: the headers given with a URL, or the HTML data.
        public IDictionary<string, string> LoadedHeaders { get; private set; }
        public string LoadedData { get; private set; }
        public int ContentHeight { get; private set; }

        public void SetWebViewClient(WebViewClient client) => WebViewClient = client ?? new WebViewClient();
        public void SetWebChromeClient(WebChromeClient client) => chromeClient = client;
        public void SetDownloadListener(IDownloadListener listener) => DownloadListener = listener;

        public void LoadUrl(string url) => LoadUrl(url, null);

        public void LoadUrl(string url, IDictionary<string, string> additionalHttpHeaders)
        {
            LoadedHeaders = additionalHttpHeaders == null ? null : new Dictionary<string, string>(additionalHttpHeaders);
            LoadedData = null;
            Start(url, 800);
        }

        public void LoadData(string data, string mimeType, string encoding) => LoadDataWithBaseURL(null, data, mimeType, encoding, null);

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            LoadedHeaders = null;
            LoadedData = data;
            Start(historyUrl ?? baseUrl ?? "about:blank", Measure(data));
        }

        public void Reload() { if (Url != null) Start(Url, ContentHeight); }
        public void StopLoading() { }

        // Host entry: the user follows a link in the page. The client may take it over; otherwise the WebView loads it.
        public void FollowLink(string url, string method = "GET", bool mainFrame = true)
        {
            var request = new WebResourceRequest { Method = method, Url = Android.Net.Uri.Parse(url), IsForMainFrame = mainFrame, HasGesture = true };
            if (!WebViewClient.ShouldOverrideUrlLoading(this, request)) LoadUrl(url);
        }

        // Host entry: the page asks for a download.
        public void StartDownload(string url, string contentDisposition, string mimetype, long contentLength)
            => DownloadListener?.OnDownloadStart(url, Settings.UserAgentString, contentDisposition, mimetype, contentLength);

        // The page cycle runs after the load call returns (posted to the UI thread), as on a device.
        private void Start(string url, int height)
        {
            Url = url;
            ContentHeight = 0;
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                if (Url != url) return;
                WebViewClient.OnPageStarted(this, url, null);
                ContentHeight = height;
                WebViewClient.OnPageFinished(this, url);
            });
        }

        // Height in dp of an HTML text laid out ~50 characters a line, 20 dp a line.
        private static int Measure(string html)
        {
            var text = Regex.Replace(Regex.Replace(html ?? "", "<(script|style)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]+>", "\n");
            int lines = 0;
            foreach (var line in text.Split('\n'))
                if (line.Trim().Length > 0) lines += 1 + line.Trim().Length / 50;
            return Math.Max(1, lines) * 20;
        }
    }

    public class CookieManager : Java.Lang.Object
    {
        private readonly Dictionary<string, Dictionary<string, string>> cookies = new Dictionary<string, Dictionary<string, string>>();

        public static CookieManager Instance { get; } = new CookieManager();

        private static string HostOf(string url) => System.Uri.TryCreate(url ?? "", UriKind.Absolute, out var u) ? u.Host : url ?? "";

        public void SetCookie(string url, string value)
        {
            var pair = (value ?? "").Split(';')[0];
            int eq = pair.IndexOf('=');
            if (eq <= 0) return;
            lock (cookies)
            {
                if (!cookies.TryGetValue(HostOf(url), out var jar)) cookies[HostOf(url)] = jar = new Dictionary<string, string>();
                jar[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
            }
        }

        public string GetCookie(string url)
        {
            lock (cookies)
                return cookies.TryGetValue(HostOf(url), out var jar) && jar.Count > 0
                    ? string.Join("; ", System.Linq.Enumerable.Select(jar, kv => kv.Key + "=" + kv.Value)) : null;
        }

        public bool HasCookies() { lock (cookies) return cookies.Count > 0; }
        public void RemoveAllCookie() { lock (cookies) cookies.Clear(); }
        public void Flush() { }
    }
}

// Stand-in for Mono.Android: Android.Webkit (a WebView that fetches its pages by HTTP and reports the page cycle to its clients, cookies, URLUtil).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Graphics;

namespace Android.Webkit
{
    public enum CacheModes { Default = -1, NoCache = 2, CacheElseNetwork = 1, CacheOnly = 3 }

    public class WebSettings : Java.Lang.Object
    {
        public string UserAgentString { get; set; } = "Mozilla/5.0 (Linux; Android 13) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Mobile Safari/537.36";
        /// <summary>
        /// No script is ever run in this stub, whatever this is set to, unlike Android's WebView,
        /// which runs page scripts when it is true.
        /// </summary>
        public bool JavaScriptEnabled { get; set; }
        /// <summary>
        /// No cache is kept in this stub, so every mode fetches from the network, while Android's
        /// WebView reads and writes its HTTP cache as the mode says.
        /// </summary>
        public CacheModes CacheMode { get; set; } = CacheModes.Default;
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; } = true;
        public bool SupportZoom { get; private set; } = true;
        public bool AllowFileAccessFromFileURLs { get; set; }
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
        IDictionary<string, string> RequestHeaders { get; }
    }

    internal class WebResourceRequest : IWebResourceRequest
    {
        public string Method { get; set; }
        public Android.Net.Uri Url { get; set; }
        public bool IsForMainFrame { get; set; }
        public IDictionary<string, string> RequestHeaders { get; set; } = new Dictionary<string, string>();
    }

    public enum ClientError { Unknown = -1, HostLookup = -2, Connect = -6, Io = -7, Timeout = -8, BadUrl = -12 }

    public class WebResourceError : Java.Lang.Object
    {
        public WebResourceError(ClientError code, string description) { ErrorCode = code; Description = description; }
        public ClientError ErrorCode { get; }
        public string Description { get; }
    }

    public class WebResourceResponse : Java.Lang.Object
    {
        public WebResourceResponse(string mimeType, string encoding, int statusCode, string reasonPhrase)
        {
            MimeType = mimeType; Encoding = encoding; StatusCode = statusCode; ReasonPhrase = reasonPhrase;
        }
        public string MimeType { get; }
        public string Encoding { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
        public virtual void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse) { }
    }

    public static class URLUtil
    {
        // The file name from Content-Disposition, else the last part of the URL's path, else "downloadfile.bin".
        public static string GuessFileName(string url, string contentDisposition, string mimeType)
        {
            // The mimeType argument is ignored in this stub, and a name without an extension stays
            // as it is. Android's URLUtil also uses the MIME type to pick an extension, so for a
            // URL with no file name it gives "downloadfile" plus an extension that fits the type,
            // not always ".bin".
            var m = Regex.Match(contentDisposition ?? "", "filename\\*?=(?:UTF-8'')?\"?([^\";]+)", RegexOptions.IgnoreCase);
            if (m.Success) return System.IO.Path.GetFileName(System.Uri.UnescapeDataString(m.Groups[1].Value.Trim()));
            var name = System.Uri.TryCreate(url ?? "", UriKind.Absolute, out var u) ? System.IO.Path.GetFileName(u.AbsolutePath) : null;
            return string.IsNullOrEmpty(name) ? "downloadfile.bin" : name;
        }
    }

    public class PermissionRequest : Java.Lang.Object
    {
        public const string ResourceAudioCapture = "android.webkit.resource.AUDIO_CAPTURE";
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
        public virtual void OnProgressChanged(WebView view, int newProgress) { }
        public virtual void OnReceivedTitle(WebView view, string title) { }
    }

    // Loads pages for real: a URL by an HTTP GET with the given headers, the cookies of CookieManager and the user agent;
    // HTML data as it is. The page cycle is reported to the clients on the UI thread, as on a device.
    public class WebView : Android.Views.ViewGroup
    {
        private static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient(
            new System.Net.Http.HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) };
        private static int loading;
        private WebChromeClient chromeClient;
        private int generation;

        public WebView(Context context) : base(context) { }

        // Loads started and not yet finished, in all web views (host-facing: the host waits for them).
        public static int Loading => System.Threading.Volatile.Read(ref loading);

        public WebSettings Settings { get; } = new WebSettings();
        public WebViewClient WebViewClient { get; private set; } = new WebViewClient();
        public WebChromeClient WebChromeClient => chromeClient;
        public IDownloadListener DownloadListener { get; private set; }
        public string Url { get; private set; }
        public string Title { get; private set; }
        // What was loaded last: the headers given with a URL, or the HTML data; the headers the last request sent
        // (with Cookie and User-Agent); the page's text.
        public IDictionary<string, string> LoadedHeaders { get; private set; }
        public string LoadedData { get; private set; }
        public IDictionary<string, string> SentHeaders { get; private set; }
        public string Html { get; private set; }
        public int ContentHeight { get; private set; }

        public void SetWebViewClient(WebViewClient client) => WebViewClient = client ?? new WebViewClient();
        public void SetWebChromeClient(WebChromeClient client) => chromeClient = client;
        public void SetDownloadListener(IDownloadListener listener) => DownloadListener = listener;

        public void LoadUrl(string url) => LoadUrl(url, null);

        public void LoadUrl(string url, IDictionary<string, string> additionalHttpHeaders)
        {
            LoadedHeaders = additionalHttpHeaders == null ? null : new Dictionary<string, string>(additionalHttpHeaders);
            LoadedData = null;
            var headers = LoadedHeaders;
            var previous = Url;
            Url = url;
            Start(async () =>
            {
                var request = new WebResourceRequest { Method = "GET", Url = Android.Net.Uri.Parse(url), IsForMainFrame = true };
                if (headers != null) foreach (var h in headers) request.RequestHeaders[h.Key] = h.Value;
                return await Fetch(request, previous);
            });
        }

        public void LoadData(string data, string mimeType, string encoding) => LoadDataWithBaseURL(null, data, mimeType, encoding, null);

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            LoadedHeaders = null;
            LoadedData = data;
            Url = historyUrl ?? baseUrl ?? "about:blank";
            var url = Url;
            Start(() => System.Threading.Tasks.Task.FromResult<Action>(() => Show(url, data)));
        }

        public void Reload()
        {
            if (LoadedData != null) LoadDataWithBaseURL(null, LoadedData, "text/html", "utf-8", Url);
            else if (Url != null) LoadUrl(Url, LoadedHeaders);
        }

        // Host entry: the user follows a link of the page (relative to the page's address). The client may take it
        // over; otherwise the WebView loads it (without the headers of the first load, as a device does).
        public void FollowLink(string url, string method = "GET", bool mainFrame = true)
        {
            if (System.Uri.TryCreate(Url ?? "", UriKind.Absolute, out var page) && System.Uri.TryCreate(page, url, out var abs)) url = abs.AbsoluteUri;
            var request = new WebResourceRequest { Method = method, Url = Android.Net.Uri.Parse(url), IsForMainFrame = mainFrame };
            if (!WebViewClient.ShouldOverrideUrlLoading(this, request) && mainFrame) LoadUrl(url);
        }

        // Host entries: the page asks for the microphone/camera; a video of the page enters or leaves full screen.
        public PermissionRequest RequestPermission(params string[] resources)
        {
            var request = new PermissionRequest(Android.Net.Uri.Parse(System.Uri.TryCreate(Url ?? "", UriKind.Absolute, out var u) ? u.GetLeftPart(UriPartial.Authority) + "/" : ""), resources);
            if (chromeClient != null) chromeClient.OnPermissionRequest(request); else request.Deny();
            return request;
        }

        public void ShowCustomView(Android.Views.View view) => chromeClient?.OnShowCustomView(view, null);
        public void HideCustomView() => chromeClient?.OnHideCustomView();

        // Runs a load on the UI thread after the load call returns; a later load call makes an earlier one void.
        private void Start(Func<System.Threading.Tasks.Task<Action>> load)
        {
            var gen = ++generation;
            System.Threading.Interlocked.Increment(ref loading);
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    if (gen != generation) return;
                    var show = await load();
                    if (gen == generation) show?.Invoke();
                }
                finally { System.Threading.Interlocked.Decrement(ref loading); }
            });
        }

        // The request; then (on the UI thread) the page cycle, or the download listener for a file (the page stays).
        private async System.Threading.Tasks.Task<Action> Fetch(WebResourceRequest request, string previous)
        {
            var url = request.Url.ToString();
            var sent = new Dictionary<string, string>(request.RequestHeaders) { ["User-Agent"] = Settings.UserAgentString };
            var cookie = CookieManager.Instance.GetCookie(url);
            if (cookie != null) sent["Cookie"] = cookie;
            SentHeaders = sent;
            try
            {
                var msg = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                foreach (var h in sent) msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using var response = await http.SendAsync(msg).ConfigureAwait(false);
                foreach (var c in response.Headers.TryGetValues("Set-Cookie", out var set) ? set : new string[0]) CookieManager.Instance.SetCookie(url, c);
                var final = response.RequestMessage?.RequestUri?.AbsoluteUri ?? url;
                var mime = response.Content.Headers.ContentType?.MediaType ?? "text/html";
                var disposition = response.Content.Headers.ContentDisposition?.ToString();
                if (response.IsSuccessStatusCode && (disposition?.StartsWith("attachment") == true || !(mime.StartsWith("text/") || mime.Contains("html"))))
                    return () =>
                    {
                        Url = previous;
                        DownloadListener?.OnDownloadStart(final, Settings.UserAgentString, disposition, mime, response.Content.Headers.ContentLength ?? -1);
                    };
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var error = response.IsSuccessStatusCode ? null : new WebResourceResponse(mime, "utf-8", (int)response.StatusCode, response.ReasonPhrase);
                return () => Show(final, body, request, error);
            }
            catch (Exception e)
            {
                var code = e is OperationCanceledException ? ClientError.Timeout : e is System.Net.Http.HttpRequestException ? ClientError.Connect : ClientError.BadUrl;
                return () => Show(url, "<html><head><title>Webpage not available</title></head><body>" + System.Net.WebUtility.HtmlEncode(e.Message) + "</body></html>",
                    request, null, new WebResourceError(code, e.Message));
            }
        }

        private void Show(string url, string html, IWebResourceRequest request = null, WebResourceResponse httpError = null, WebResourceError error = null)
        {
            Url = url;
            Html = html;
            Title = null;
            ContentHeight = 0;
            WebViewClient.OnPageStarted(this, url, null);
            chromeClient?.OnProgressChanged(this, 10);
            if (httpError != null) WebViewClient.OnReceivedHttpError(this, request, httpError);
            if (error != null) WebViewClient.OnReceivedError(this, request, error);
            var t = Regex.Match(html ?? "", "<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Title = t.Success ? System.Net.WebUtility.HtmlDecode(t.Groups[1].Value.Trim()) : url;
            chromeClient?.OnReceivedTitle(this, Title);
            ContentHeight = Measure(html);
            chromeClient?.OnProgressChanged(this, 100);
            WebViewClient.OnPageFinished(this, url);
        }

        // Height in dp of an HTML text laid out ~50 characters a line, 20 dp a line.
        private static int Measure(string html)
        {
            var text = Regex.Replace(Regex.Replace(html ?? "", "<(script|style|title)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]+>", "\n");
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

        // A cookie whose domain attribute does not cover the URL's host is refused, as a browser does.
        public void SetCookie(string url, string value)
        {
            // Only the domain attribute is read here, and path, expiry, Secure and HttpOnly are
            // ignored. The cookie is also filed under the URL's exact host, so a cookie set with a
            // parent domain is not sent to that domain's other subdomains. Android's CookieManager
            // honours all of these.
            var parts = (value ?? "").Split(';');
            var pair = parts[0];
            foreach (var attr in parts.Skip(1).Select(a => a.Split('=')))
                if (attr.Length > 1 && attr[0].Trim().Equals("domain", StringComparison.OrdinalIgnoreCase))
                {
                    var domain = attr[1].Trim().TrimStart('.');
                    if (HostOf(url) != domain && !HostOf(url).EndsWith("." + domain)) return;
                }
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

        public void RemoveAllCookie() { lock (cookies) cookies.Clear(); }
        /// <summary>
        /// This stub keeps cookies only in memory, so there is nothing to write. Android's Flush
        /// writes the cookies to persistent storage.
        /// </summary>
        public void Flush() { }
    }
}

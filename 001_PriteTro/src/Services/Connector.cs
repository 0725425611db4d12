/*
 * Talks to the configured server over HTTP and turns its XML feed into stored items, menus, styles
 * and downloaded resources. XHR is the single request builder: it picks the shared client, the
 * URL, the method and the body by target, and folds every failure into a WTDataFeedResponse with a
 * negative status. ServerConnect, Authorize, ServiceCall and LoadWTData sit on top of it, and
 * DownloadFile saves each resource that LoadWTData collects. The shared HttpClient carries a Basic
 * Authorization header that is rebuilt from CachedAuthString whenever the cached credentials
 * change. The static token source lets CancelRequest stop whichever XHR call is in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using Xamarin.Essentials;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Threading;
using PriteTro.Models;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using System.Resources;
using PriteTro.Resources;
using PriteTro.Views;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace PriteTro.Services
{
    public static class Connector
    {

        /// <summary>
        /// Base64 form of "login:password", built on demand by CachedAuthString; null means the
        /// next read rebuilds it from storage.
        /// </summary>
        private static string cachedAuthString = null;

        /// <summary>
        /// Token source of the XHR call in flight, or null between calls; CancelRequest and the
        /// catch block in XHR read it.
        /// </summary>
        private static CancellationTokenSource cancellationTokenSource = null;

        private static HttpClient _client = null;

        /// <summary>
        /// Builds a new client on every read, with the app header and no-store/no-cache headers;
        /// callers that keep it must assign it to Client.
        /// </summary>
        private static HttpClient _getClient
        {
            get
            {
                var hClient = new HttpClient();
                hClient.DefaultRequestHeaders.Add("x-mirirel-app", "PriteTro");
                hClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue() { NoStore = true, NoCache = true, MaxAge = TimeSpan.FromSeconds(0) };
                return hClient;
            }
        }

        /// <summary>
        /// Creates the shared client lazily and syncs its Authorization header with
        /// CachedAuthString on every read. Because Authorization?.Parameter is null when no header
        /// is set yet, the first read always installs one. A later change of cachedAuthString swaps
        /// the header on the next read, so reading Client after changing the credentials is enough
        /// to send the new ones.
        /// </summary>
        public static HttpClient Client
        {
            get
            {
                if (_client == null) {
                    _client = _getClient;
                }
                var sAuthString = CachedAuthString;
                if (sAuthString != _client.DefaultRequestHeaders.Authorization?.Parameter) {
                    _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(AuthScheme, sAuthString);
                }
                return _client;
            }
            set { _client = value; }
        }

        public delegate void AuthCompletedHandler();
        public static event AuthCompletedHandler AuthCompleted;

        /// <summary>
        /// Reads login and password from storage only when the cache is empty and blocks on
        /// GetPassword until it finishes. For login "ann" and password "pw" the cached value is the
        /// Base64 of the UTF-8 bytes of "ann:pw".
        /// </summary>
        public static string CachedAuthString
        {
            get
            {
                cachedAuthString ??= Convert.ToBase64String(Encoding.UTF8.GetBytes(Data.Storage.Setting(Data.SettingType.wtlogin) + ":" + Data.Storage.GetPassword().GetAwaiter().GetResult()));
                return cachedAuthString;
            }
        }

        public static string AuthScheme { get => "Basic"; }

        /// <summary>
        /// The relative URL is resolved against the stored base URL with standard URI rules, so a
        /// leading slash replaces the whole base path. Returns null when the relative URL cannot be
        /// combined. A malformed stored base URL makes the Uri constructor throw.
        /// </summary>
        public static Uri BuildUri(string relativeUrl) // null if no mirirel_url set!
        {
            string sRawUrl = Data.Storage.Setting(Data.SettingType.wturl);
            if (string.IsNullOrEmpty(sRawUrl)) return null;
            Uri uriPost = new Uri(sRawUrl);
            if (Uri.TryCreate(uriPost, relativeUrl, out uriPost)) {
                return uriPost;
            }
            return null;
        }

        /// <summary>
        /// Only affects a request that XHR is sending right now, since the source is null at any
        /// other time.
        /// </summary>
        public static void CancelRequest()
        {
            cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Sends one request to the target and returns status, reason, success flag and the body
        /// text (only on success). Connect swaps in a fresh client, Auth installs the new
        /// credentials first, Data issues a GET, and Service posts form fields. It never throws for
        /// transport errors: -6 means no server URL, -2 a cancelled request and -1 any other
        /// exception.
        /// </summary>
        private static async Task<WTDataFeedResponse> XHR(ConnectorTarget where, IEnumerable<KeyValuePair<string, string>> Parameters = null)
        {
            // Only shows a toast when there is no internet; the request is still attempted.
            ConnectivityCheck();
            Uri uriXmlData = null;
            string sDUUID = await Data.Storage.InstanceID();
            HttpClient hClient = null;
            // These query parameters go on every request. On iOS a random value makes each URL
            // unique, so no cached response can match it.
            List<string> lQueryParams = new List<string>() { "duuid=" + sDUUID, "ftrs=3.X" };
            if (Device.RuntimePlatform == Device.iOS) {
                lQueryParams.Add("r=" + (new Random()).Next(1, int.MaxValue).ToString());
            }
            HttpRequestMessage hRequest = new HttpRequestMessage();
            switch (where) {
                case ConnectorTarget.Connect:
                        // The assignment stores the new client as the shared one, and hClient gets
                        // that client directly. This request therefore goes out without an
                        // Authorization header, and the next read of Client adds one from the
                        // cached credentials.
                        hClient = Client = _getClient;
                        hRequest.Method = HttpMethod.Get;
                        uriXmlData = BuildUri(AppConstants.DatafeedUrl);
                        lQueryParams.Add("m=server-info");
                        break;
                case ConnectorTarget.Auth:
                        // First throws when either key is missing; Authorize always supplies both.
                        string sLogin = Parameters.First(v => v.Key == "login").Value;
                        string sPassword = Parameters.First(v => v.Key == "password").Value;
                        // Set before reading Client below so that its getter puts these
                        // credentials, not the stored ones, into the Authorization header.
                        cachedAuthString = Convert.ToBase64String(Encoding.UTF8.GetBytes(sLogin + ":" + sPassword));
                        hClient = Client;
                        lQueryParams.Add("auth=1");
                        hRequest.Method = HttpMethod.Post;
                        uriXmlData = BuildUri(AppConstants.DatafeedUrl);
                        var sPushToken = await Data.Storage.RetrievePushToken();
                        // Semicolon-separated key:value pairs describing the device, sent together
                        // with the push token in the form body.
                        var sDeviceInfo = "A:PriteTro"
                            + ";MDL:" + Xamarin.Essentials.DeviceInfo.Model
                            + ";P:" + Xamarin.Essentials.DeviceInfo.Platform
                            + ";M:" + Xamarin.Essentials.DeviceInfo.Manufacturer
                            + ";N:" + Xamarin.Essentials.DeviceInfo.Name
                            + ";V:" + Xamarin.Essentials.DeviceInfo.Version
                            + ";T:" + Xamarin.Essentials.DeviceInfo.DeviceType
                            + ";I:" + Xamarin.Essentials.DeviceInfo.Idiom;

                        hRequest.Content = new FormUrlEncodedContent(new[] {
                            new KeyValuePair<string, string>("pc", sPushToken),
                            new KeyValuePair<string, string>("dinfo", sDeviceInfo),
                        });

                        break;
                // No Method is set, so HttpRequestMessage keeps its default GET.
                case ConnectorTarget.Data:
                        hClient = Client;
                        uriXmlData = BuildUri(AppConstants.DatafeedUrl);
                        break;
                case ConnectorTarget.Service:
                        hClient = Client;
                        uriXmlData = BuildUri(AppConstants.ServiceUrl);
                        hRequest.Method = HttpMethod.Post;
                        hRequest.Content = new FormUrlEncodedContent(Parameters);
                        break;
                // An unknown target leaves uriXmlData null and ends in the -6 response below.
                default:
                    break;
            }
            if (uriXmlData == null) {
                return new WTDataFeedResponse(-6, "No Mirirel server url", false, null);
            }

            // Resolving "?a=b&c=d" against the base keeps its path and replaces any query it had.
            // For example, ".../feed?x=1" becomes ".../feed?duuid=...&ftrs=3.X".
            uriXmlData = new Uri(uriXmlData, "?" + string.Join("&", lQueryParams));
            cancellationTokenSource = null;
            WTDataFeedResponse resDataFeed;
            try {
                hRequest.RequestUri = uriXmlData;
                    // Stored in the static field so that CancelRequest can reach this request's
                    // token.
                    cancellationTokenSource = new CancellationTokenSource();
                    var httpResponse = await hClient.SendAsync(hRequest, cancellationTokenSource.Token).ConfigureAwait(false);
                    // The body is read only for a success status; failed responses carry null
                    // content.
                    var htmlContent = httpResponse.IsSuccessStatusCode ? await httpResponse.Content.ReadAsStringAsync() : null;
                    resDataFeed = new WTDataFeedResponse((int)httpResponse.StatusCode, httpResponse.ReasonPhrase, httpResponse.IsSuccessStatusCode, htmlContent);
            }
            catch (Exception) {
                // Tells a cancellation by CancelRequest (-2) apart from other failures (-1) by
                // checking the shared source after the exception.
                if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested) {
                    resDataFeed = new WTDataFeedResponse(-2, Language.Canceled, false, null);
                }
                else resDataFeed = new WTDataFeedResponse(-1, Language.Error1, false, null);
            }
            cancellationTokenSource = null;
            return resDataFeed;
        }

        /// <summary>
        /// Returns the declared length (-1 when the server sends none) and the open response
        /// stream, or null on any failure. The response is left undisposed on success because the
        /// returned stream depends on it, so the caller owns the stream.
        /// </summary>
        public static async Task<Tuple<long, Stream>> DownloadStream(Uri url)
        {
            try {
                var response = await Connector.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (!response.IsSuccessStatusCode) {
                    Logger.Get?.WriteLine($"Download file {url} failed with connection error: {response.StatusCode}] {response.ReasonPhrase}");
                    response.Dispose();
                    return null;
                }
                var iTotalData = response.Content.Headers.ContentLength ?? -1L;
                var stream = await response.Content.ReadAsStreamAsync();
                return new Tuple<long, Stream>(iTotalData, stream);
            }
            catch (Exception e) {
                Logger.Get?.WriteLine($"Download Stream {url} failed with exception {e.Message}");
            }
            return null;
        }
        /// <summary>
        /// Streams the body into the resource and returns null on success or an error text such as
        /// "[NotFound] Not Found" or "[-1] message". A DbResource is filled through memory into its
        /// Data. An FSResource is written to a file in the blob folder, and its Path is set to that
        /// file. maxSize 0 disables the size check, and the check also passes when the server
        /// declares no length.
        /// </summary>
        public static async Task<string> DownloadFile(Uri url, IResource Resource, IProgress<double> progress = null, CancellationToken token = default(CancellationToken), int maxSize = 0)
        {
            var client = Connector.Client;
            int bufferSize = 4096;
            try {
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
                if (!response.IsSuccessStatusCode) {
                    Logger.Get?.WriteLine($"Download file {url} failed with connection error: {response.StatusCode}] {response.ReasonPhrase}");
                    return $"[{response.StatusCode}] {response.ReasonPhrase}";
                }
                var iTotalData = response.Content.Headers.ContentLength ?? -1L;
                // Progress is reported only when the total size is known, because the fraction
                // needs a denominator.
                bool bMonitor = iTotalData != -1 && progress != null;
                if (maxSize > 0 && iTotalData > maxSize) {
                    Logger.Get?.WriteLine($"Download file {url} abort: return size {iTotalData} exceeds allowed size of {maxSize}");
                    return $"[-1] Size {iTotalData} exceeds {maxSize}";
                }
                Stream fileStream = null;
                if (Resource is DbResource) {
                    fileStream = new MemoryStream();
                }
                else if (Resource is FSResource FSR) {
                    // An explicit resource name wins; otherwise the server's Content-Disposition
                    // name is used; otherwise a random name is made.
                    string sFileName = string.IsNullOrEmpty(FSR.Name) ? response.Content.Headers?.ContentDisposition?.FileName : FSR.Name;
                    if (sFileName == null) {
                        // A random name such as "abcd1234.xyz" loses its dot and takes the
                        // resource type. With Type ".png" that gives "abcd1234xyz.png". LoadWTData
                        // accepts only types that are a dot followed by letters or digits.
                        sFileName = Path.GetRandomFileName();
                        if (!string.IsNullOrEmpty(FSR.Type)) sFileName = sFileName.Replace(".", "") + FSR.Type;
                    }
                    string sBlobFolder = Path.Combine(Data.Storage.BaseFolder, Data.Folders.WTXBlobz.ToString());
                    sFileName = Path.Combine(sBlobFolder, sFileName);
                    // The full folder path gets exactly one trailing separator, so the prefix test
                    // below cannot match a sibling folder whose name merely starts the same way.
                    string sFullBlobFolder = Path.GetFullPath(sBlobFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    // A name taken from the server could contain "..\" or an absolute path.
                    // Resolving it and requiring the blob-folder prefix keeps every written file
                    // inside that folder.
                    if (!Path.GetFullPath(sFileName).StartsWith(sFullBlobFolder, StringComparison.Ordinal)) {
                        Logger.Get?.WriteLine($"Download file {url} abort: file name {sFileName} points outside of the blob folder");
                        return $"[-1] Invalid file name";
                    }
                    FSR.Path = sFileName;
                    fileStream = new FileStream(sFileName, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize);
                }
                // Any other resource type leaves fileStream null, so the first write throws and
                // the catch returns a "[-1]" message.
                using (fileStream)
                using (var stream = await response.Content.ReadAsStreamAsync()) {
                    var iTotalRead = 0L;
                    var buffer = new byte[bufferSize];
                    var isMoreDataToRead = true;

                    do {
                        token.ThrowIfCancellationRequested();

                        // A read of 0 bytes marks the end of the body; any other count is written
                        // at once.
                        var read = await stream.ReadAsync(buffer, 0, buffer.Length, token);
                        if (read == 0) {
                            isMoreDataToRead = false;
                        }
                        else {
                            await fileStream.WriteAsync(buffer, 0, read);
                            iTotalRead += read;
                            // For example, 2048 bytes read of a declared 8192 reports 0.25.
                            if (bMonitor) progress.Report(iTotalRead / (1d * iTotalData));
                        }
                    } while (isMoreDataToRead);
                }
                if (Resource is DbResource DBR) {
                    // The MemoryStream has already been disposed here, but ToArray still returns
                    // its contents.
                    DBR.Data = ((MemoryStream)fileStream).ToArray();
                }
            }
            catch (Exception e) {
                Logger.Get?.WriteLine($"Download file {url} failed with exception {e.Message}");
                return $"[-1] {e.Message}";
            }
            Logger.Get?.WriteLine($"Download file {url} successful.");
            return null;
        }

        /// <summary>
        /// Returns null when the server-info request succeeds, otherwise "[status] reason".
        /// </summary>
        public static async Task<string> ServerConnect()
        {
            string sMessage = null;
            var resDataFeed = await XHR(ConnectorTarget.Connect);
            if (!resDataFeed.Success) {
                sMessage = $"[{resDataFeed.Status}] {resDataFeed.StatusText}";
            }
            return sMessage;
        }

        /// <summary>
        /// Sends the trimmed credentials and, on success, builds a continuation that stores login,
        /// password, server stamp and tuning flags, then raises AuthCompleted. If the response has
        /// a confirmation element, its text and the continuation are returned so the caller can run
        /// it later. Otherwise the continuation runs here and the result is (null, null). On
        /// failure the result is (message, null).
        /// </summary>
        public static async Task<(string, Func<Task>)> Authorize(string login, string password)
        {
            string sMessage = null;
            login = login.Trim();
            password = password.Trim();
            var body = new List<KeyValuePair<string, string>>() {
                new KeyValuePair<string, string>("login", login),
                new KeyValuePair<string, string>("password", password)
            };
            var resDataFeed = await XHR(ConnectorTarget.Auth, body);
            cachedAuthString = null; // answered: the next request uses the stored login and password again
            if (resDataFeed.Success) {
                // A success answer without a stamp attribute on the root counts as a failure with
                // status -30.
                string? serverStamp = resDataFeed.Content?.Root?.Attribute("stamp")?.Value;
                if (string.IsNullOrEmpty(serverStamp)) sMessage = $"[-30] Recieved empty server stamp";
                else {
                    // A missing or non-numeric settings attribute leaves iSettings at 0.
                    _ = Int32.TryParse(resDataFeed.Content?.Root?.Attribute("settings")?.Value, out int iSettings);
                    Func<Task> authContinuation = async () => {
                        await Data.Storage.SetPassword(password);
                        Data.Storage.Setting(Data.SettingType.wtlogin, login, false);
                        Data.Storage.Setting(Data.SettingType.wtserverstamp, serverStamp, false);
                        Data.Storage.Tuning(iSettings, false);
                        Data.Storage.SyncSettings();
                        AuthCompleted?.Invoke();
                    };
                    string? sConfirmation = resDataFeed.Content?.Root?.Element("confirmation")?.Value;
                    if (string.IsNullOrEmpty(sConfirmation)) {
                        await authContinuation();
                    }
                    else {
                        return (sConfirmation, authContinuation);
                    }
                }
            }
            else {
                sMessage = $"[{resDataFeed.Status}] {resDataFeed.StatusText}";
            }
            return (sMessage, null);
        }

        public static async Task<WTDataFeedResponse> ServiceCall(IEnumerable<KeyValuePair<string, string>> lParameters)
        {
            ConnectivityCheck();
            return await XHR(ConnectorTarget.Service, lParameters);
        }

        /// <summary>
        /// Downloads the data feed and rebuilds local state from it: the items, the settings-app
        /// values, menus, the logo, selected blobs, the CSS page styles and the linked resources.
        /// Each linked resource is downloaded after the storage purge. Progress goes from 0 to 1
        /// over fixed steps, and the stored items and blobs are replaced at the end.
        /// </summary>
        public static async Task<Tuple<string, List<Item>, HashSet<string>>> LoadWTData(IProgress<float> ProgressMonitor = null) // string - error text, List<Item> - welcomes if any, HashSet<string> - items deleted
        {
            Logger.Get?.WriteLine("Load WT Data START");
            string sMessage = null;
            List<Item> lWelcomes = null;
            List<HomeMenuItem> lMenus = new();

            var resDataFeed = await XHR(ConnectorTarget.Data).ConfigureAwait(false);
            HashSet<string> hDeleted = null;
            if (resDataFeed.Success) {
                var lResourceLinker = new List<Tuple<string, string, ResourceFlags>>(); // item id, resource id, flags
                var lCorporealResources = resDataFeed.Content.Root.Elements("resource").ToList();
                IEnumerable<XElement> lItems = resDataFeed.Content.Root.Elements("doc").Concat(resDataFeed.Content.Root.Elements("info_doc"));

                List<KeyValuePair<Uri, IResource>> lRemoteResources = new List<KeyValuePair<Uri, IResource>>();

                // The two base steps are the purge and the final save. Each remote resource adds
                // one, and a fresh CSS download adds another. With 3 resources and a CSS download
                // the maximum is 6, and the reports run 0/6, 2/6, 3/6, 4/6, 5/6, 6/6.
                float fProgressMax = 2; float fProgressNow = 0;

                string sUrl = Data.Storage.Setting(Data.SettingType.wturl);
                Uri puriResource = new Uri(sUrl);

                List<Item> lWTItems = new List<Item>();

                lResourceLinker = new List<Tuple<string, string, ResourceFlags>>();

                IEnumerable<string> lFavorites = RuntimeInfo.FavoritesOn
                    ? (await Data.Storage.GetFavorites()).Select(i => i.ID)
                    : null;

                Regex rxImgSrc = null;
                // Clears the stored default item before the loops, so only an item marked default
                // in this feed becomes the new default.
                Data.Storage.Setting(Data.SettingType.@default, null, notify: true);
                // Handles only the first item titled "@settings_app". It stores that item's id,
                // runs its collection, and keeps the first element of the returned "data" array as
                // the settings-app JSON. An empty collection result is parsed as an empty array,
                // so nothing is stored.
                foreach (var elItem in lItems) {
                    string sItemId = elItem.Attribute("id")?.Value;
                    if (string.IsNullOrEmpty(sItemId)) continue;
                    string sTitle = elItem.Attribute("title")?.Value;
                    if (string.IsNullOrEmpty(sTitle) || sTitle != "@settings_app") continue;
                    Data.Storage.Setting(Data.SettingType.settings_app_id, sItemId, notify: true);
                    string sSettingsJson = await CollectionStuff.Data.CollectionTools.ExecuteCollection(sItemId, "", null).ConfigureAwait(false);
                    JsonElement oSettingsRoot = JsonDocument.Parse(!string.IsNullOrEmpty(sSettingsJson) ? sSettingsJson : "{\"data\":[]}").RootElement;
                    if (oSettingsRoot.TryGetProperty("data", out JsonElement oSettingsData) && oSettingsData.ValueKind == JsonValueKind.Array) {
                        foreach (JsonElement oSetting in oSettingsData.EnumerateArray()) {
                            Data.Storage.Setting(Data.SettingType.settings_app, oSetting.ToString(), notify: true);
                            break;
                        }
                    }
                    break;
                }
                // default(JsonElement) has ValueKind Undefined, which the check inside the item
                // loop treats as "no policy".
                JsonElement oHiddenPolicy = default;
                string sSettingsApp = Data.Storage.Setting(Data.SettingType.settings_app);
                if (!string.IsNullOrEmpty(sSettingsApp)) {
                    JsonElement oSettingsAppRoot = JsonDocument.Parse(sSettingsApp).RootElement;
                    if (oSettingsAppRoot.TryGetProperty("check_access", out JsonElement oCheckAccess)) {
                        oHiddenPolicy = oCheckAccess;
                    }
                }
                foreach (var elItem in lItems) {
                    string sItemId = elItem.Attribute("id")?.Value;
                    if (string.IsNullOrEmpty(sItemId)) continue;
                    string sTitle = elItem.Attribute("title")?.Value;
                    // Title markers are flags: "Orders_fcp" gives Description "Orders" with
                    // ForFlexCollectionPage true. "_dcp" turns a COLLECTION link into a
                    // DetailPage.
                    bool bFlexOrCollectionParent = sTitle?.Contains("_fcp") ?? false;
                    sTitle = sTitle?.Replace("_fcp", "") ?? "";
                    bool bRegularCollectionView = sTitle?.Contains("_dcp") ?? false;
                    sTitle = sTitle?.Replace("_dcp", "") ?? "";
                    var item = new Item() {
                        ID = sItemId,
                        ParentId = ConvertOr.XmlNString((string)elItem.Attribute("parent_id")),
                        IsLeaf = true,
                        Modified = ConvertOr.XmlDate((string)elItem.Attribute("modified")),
                        Text = elItem.Value?.Trim(),
                        LogoID = ConvertOr.XmlNString((string)elItem.Attribute("pic")),
                        RURL = ConvertOr.XmlNString((string)elItem.Attribute("rurl"))?.Replace("&amp;", "&"),
                        Description = sTitle,
                        ForFlexCollectionPage = bFlexOrCollectionParent
                    };

                    // The type is chosen in order: info_doc is a welcome; otherwise a non-empty
                    // rurl decides by prefix; otherwise the leaf attribute decides between a
                    // document and a folder. A folder with cf equal to 1 gets the tile view.
                    if (elItem.Name == "info_doc") {
                        item.Type = ItemType.Welcome;
                        (lWelcomes ??= new List<Item>()).Add(item);
                    }
                    else if (!string.IsNullOrEmpty(item.RURL)) {
                        if (item.RURL.StartsWith("COMMAND=")) {
                            // Drops the 8-character "COMMAND=" prefix, so "COMMAND=refresh"
                            // becomes "refresh".
                            item.RURL = item.RURL.Substring(8);
                            item.Type = ItemType.Command;
                        }
                        else if (item.RURL.StartsWith("COLLECTION")) {
                            item.Type = ItemType.Collection;
                            if (bRegularCollectionView) item.Type = ItemType.DetailPage;
                            if (ConvertOr.XmlBool((string)elItem.Attribute("offline"))) {
                                item.Flags |= ItemFlags.Offline;
                            }
                        }
                        else if (item.RURL.StartsWith("FORMACTION")) {
                            item.Type = ItemType.ActionForm;
                        }
                        else {
                            item.Type = ItemType.WebPage;
                        }
                    }
                    else {
                        item.IsLeaf = ConvertOr.XmlBool((string)elItem.Attribute("leaf"));
                        if (item.IsLeaf) {
                            item.Type = ItemType.Document;
                        }
                        else {
                            if (ConvertOr.XmlInt((string)elItem.Attribute("cf")) == 1) {
                                item.Flags |= ItemFlags.TileView;
                            }
                        }
                    }

                    HomeMenuItem menu = null;
                    // A hidden item never becomes a menu entry, even when its menu attribute is
                    // set.
                    if (ConvertOr.XmlBool((string)elItem.Attribute("hidden"))) {
                        item.Flags |= ItemFlags.Hidden;
                    }
                    else if (ConvertOr.XmlBool((string)elItem.Attribute("menu"))) {
                        item.Flags |= ItemFlags.Menu;
                        (lMenus ??= new List<HomeMenuItem>()).Add(menu = new HomeMenuItem() {
                            Id = "?",
                            Title = item.Description,
                            ItemId = sItemId
                        });
                    }
                    // IndexOf here is an extension over IEnumerable; lFavorites is null when
                    // favorites are off, and the comparison is then false.
                    if (lFavorites?.IndexOf(sItemId) >= 0) item.Flags |= ItemFlags.Favorite;

                    if (elItem.Attribute("title")?.Value == "@settings") {
                        Data.Storage.Setting(Data.SettingType.settings, item.ID, notify: true);
                    }
                    if (ConvertOr.XmlBool((string)elItem.Attribute("default"))) {
                        Data.Storage.Setting(Data.SettingType.@default, item.ID, notify: true);
                    }
                    // Only a logo written as "[[[abc]]]" is a linked resource. It is reduced to
                    // "abc", used as the menu icon reference, and linked with no flags, so its
                    // handling falls to the resource's purpose attribute.
                    if ((item.LogoID != null) && (item.LogoID.StartsWith("[[[") && item.LogoID.EndsWith("]]]"))) {
                        item.LogoID = item.LogoID.Substring(3, item.LogoID.Length - 6);
                        if (menu != null) menu.IconRef = item.LogoID;
                        lResourceLinker.Add(new Tuple<string, string, ResourceFlags>(sItemId, item.LogoID, ResourceFlags.None));
                    }
                    // извлечь inline файлы в формате [[[filename]]] *
                    if (item.Type == ItemType.None || item.Type == ItemType.Welcome || item.Type == ItemType.Document) {
                        // Each id in the comma-separated files attribute becomes a Corporeal link,
                        // which makes the resource a file on disk.
                        string sRawLinkers = ConvertOr.XmlNString((string)elItem.Attribute("files"));
                        sRawLinkers?.Split(',').ToList().ForEach(s => lResourceLinker.Add(new Tuple<string, string, ResourceFlags>(sItemId, s, ResourceFlags.Corporeal)));
                        if (!string.IsNullOrEmpty(item.Text)) {
                            // Each "[[[name]]]" in the item text, with a name of word characters
                            // only, becomes an Inline link. For example, "see [[[img1]]]" links
                            // resource "img1" as a database blob.
                            rxImgSrc ??= new Regex(@"\[\[\[(?<fn>\w+)\]\]\]", RegexOptions.Multiline);
                            MatchCollection colImgMatch = rxImgSrc.Matches(item.Text);
                            if (colImgMatch.Count > 0) {
                                foreach (Match uvImgMatch in colImgMatch) {
                                    lResourceLinker.Add(new Tuple<string, string, ResourceFlags>(sItemId, uvImgMatch.Groups["fn"].Value, ResourceFlags.Inline));
                                }
                            }

                        }
                    }
                    // organizational unit hidden policies
                    try {
                        // When check_access maps this item's id to false, all other flags are
                        // replaced by Hidden and any menu entry already added for it is removed.
                        // TryGetProperty throws when check_access is not a JSON object, and the
                        // empty catch then leaves the item as it is.
                        if (!ConvertOr.XmlBool((string)elItem.Attribute("hidden")) && oHiddenPolicy.ValueKind != JsonValueKind.Null && oHiddenPolicy.ValueKind != JsonValueKind.Undefined && oHiddenPolicy.TryGetProperty(item.ID, out JsonElement oCC) && oCC.ValueKind == JsonValueKind.False) {
                            item.Flags = ItemFlags.Hidden;
                            var foundMenuItem = lMenus.Find(e => e.ItemId == sItemId);
                            if (foundMenuItem is not null) lMenus.Remove(foundMenuItem);
                        }
                    }
                    catch (Exception) {
                    }
                    lWTItems.Add(item);
                }
                List<KeyValuePair<string, string>> lBlobLinkIDs = null;
                // The main logo is always downloaded as an inline blob and linked under the fixed
                // key CB_MAIN_LOGO.
                XElement xLogo = resDataFeed.Content.Root.Element("logo");
                if (xLogo != null) {
                    string sLinkId = xLogo.Attribute("id")?.Value;
                    if (sLinkId is not null) {
                        lResourceLinker.Add(new Tuple<string, string, ResourceFlags>("CB_MAIN_LOGO", sLinkId, ResourceFlags.Inline));
                        (lBlobLinkIDs ??= new List<KeyValuePair<string, string>>()).Add(new KeyValuePair<string, string>("CB_MAIN_LOGO", sLinkId));
                        lCorporealResources.Add(xLogo);
                    }
                }
                // Only the CB_SETTINGS_EDIT_BUTTON blob is handled. When its stored id matches and
                // debug mode is off, only the link is kept and nothing is downloaded. Otherwise it
                // is queued as an inline resource.
                foreach (var xmlBlob in resDataFeed.Content.Root.Elements("blob")) {
                    string blobId = xmlBlob.Attribute("id")?.Value;
                    if (blobId is null) continue;
                    var blobName = xmlBlob.Attribute("code")?.Value;
                    if (blobName != "CB_SETTINGS_EDIT_BUTTON") continue;
                    if (!RuntimeInfo.DebugMode && Data.Storage.FetchCustomBlobData(blobName) == blobId) {
                        (lBlobLinkIDs ??= new List<KeyValuePair<string, string>>()).Add(new KeyValuePair<string, string>(blobName, blobId));
                    }
                    else {
                        lResourceLinker.Add(new Tuple<string, string, ResourceFlags>(blobName, blobId, ResourceFlags.Inline));
                        (lBlobLinkIDs ??= new List<KeyValuePair<string, string>>()).Add(new KeyValuePair<string, string>(blobName, blobId));
                        lCorporealResources.Add(xmlBlob);
                    }
                }
                // Turns each resource element into a download job. Elements without an id or url
                // are skipped, and so is any id that is already queued, which matters because the
                // logo and blob elements are appended to this list.
                foreach (var xmlResource in lCorporealResources) {
                    string resourceId = xmlResource.Attribute("id")?.Value;
                    var sRelativeUrl = xmlResource.Attribute("url")?.Value;
                    if (string.IsNullOrEmpty(resourceId) || lRemoteResources.Exists(r => r.Value.ID == resourceId) || string.IsNullOrEmpty(sRelativeUrl)) continue;
                    if (Uri.TryCreate(puriResource, sRelativeUrl, out Uri puriRemoteRes)) {
                        IResource rScratch = null;
                        // The first link found decides the storage kind, and the Reference lists
                        // every linking item. Two items "12" and "40" linking the same resource
                        // give Reference "12,40".
                        var lFindResult = lResourceLinker.Where(t => t.Item2 == resourceId);
                        var tFirstFind = lFindResult.FirstOrDefault(t => t.Item2 == resourceId);
                        // A Corporeal first link gives 0 (a file), an Inline one gives -1 (a
                        // database blob), and otherwise the purpose attribute, or 0, decides. Any
                        // other purpose value creates no resource, so the element is skipped.
                        short nPurpose = tFirstFind is not null && tFirstFind.Item3.HasFlag(ResourceFlags.Corporeal) ? (short)0
                            : tFirstFind is not null && tFirstFind.Item3.HasFlag(ResourceFlags.Inline) ? (short)-1
                            : short.TryParse(xmlResource.Attribute("purpose")?.Value, out short iPurpose) ? iPurpose
                            : (short)0;
                        if (nPurpose == -1) // blob, ONLY db
                            rScratch = new DbResource();
                        else if (nPurpose == 0) // physical file, but can be loaded in memory if fits
                            rScratch = new FSResource();
                        if (rScratch is not null) {
                            rScratch.ID = resourceId;
                            rScratch.Name = xmlResource.Attribute("title")?.Value;
                            if (tFirstFind is not null) {
                                rScratch.Reference = string.Join(",", lFindResult.Select(l => l.Item1));
                                rScratch.Flags = tFirstFind.Item3;
                            }
                            rScratch.Mime = xmlResource.Attribute("mime")?.Value;
                            var sType = xmlResource.Attribute("type")?.Value;
                            // The type is kept only when it looks like ".png", a dot followed by
                            // letters or digits, because DownloadFile may append it to a generated
                            // file name.
                            if (sType is not null && sType.StartsWith(".") && sType.Substring(1).All(c => char.IsLetterOrDigit(c))) rScratch.Type = sType;
                            lRemoteResources.Add(new KeyValuePair<Uri, IResource>(puriRemoteRes, rScratch));
                        }
                    }
                    else {
                        Logger.Get?.WriteLine("Load WT DATA, invalid relative URL " + sRelativeUrl + ", skipping.");
                    }
                }
                fProgressMax += lRemoteResources.Count;
                XElement xStyle = resDataFeed.Content.Root.Element("css");
                if (xStyle != null) {
                    // The stored CSS is reused when the URL is unchanged and debug mode is off;
                    // its stored CStyle blobs are linked again without a download.
                    string sRemoteCssUrl = xStyle.Attribute("url").Value;
                    if (Data.Storage.FetchCustomBlobData("CStyleUrl") == sRemoteCssUrl && !RuntimeInfo.DebugMode) {
                        var lStyles = Data.Storage.GetBlobsByPrefix("CStyle");
                        if (lStyles is not null) {
                            foreach (var kvStyle in lStyles) {
                                (lBlobLinkIDs ??= new List<KeyValuePair<string, string>>()).Add(kvStyle);
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(sRemoteCssUrl) && Uri.TryCreate(puriResource, sRemoteCssUrl, out Uri uriRemoteCss)) {
                        fProgressMax++;
                        DbResource resCSS = new DbResource() { ID = "css", Type = ".css", Mime = "text/css" };
                        // DownloadFile returns null on success, so the same variable then holds
                        // the decoded CSS text.
                        string sFileContents = await DownloadFile(uriRemoteCss, resCSS);
                        if (string.IsNullOrEmpty(sFileContents)) {
                            sFileContents = Encoding.UTF8.GetString(resCSS.Data.ToArray());
                            string sLastPageTag = null;
                            (lBlobLinkIDs ??= new List<KeyValuePair<string, string>>()).Add(new KeyValuePair<string, string>("CStyleUrl", sRemoteCssUrl));
                            if (!string.IsNullOrEmpty(sFileContents)) {
                                // Joins each pair of space-separated selectors with "@@", so that
                                // removing whitespace below keeps descendant selectors. The
                                // lookahead skips a match followed by a comment end on the same
                                // line.
                                sFileContents = Regex.Replace(sFileContents, @"((?:\.|\#)?\w+)\s+((?:\.|\#)?\w+)(?!.*\*\/)", "$1@@$2");
                                foreach (string fstr in Regex.Split(sFileContents.Replace("\t", string.Empty).Replace(" ", string.Empty).Replace(Environment.NewLine, string.Empty), @"/\*(\[\w+\])\*/").Where(s => !string.IsNullOrEmpty(s))) {
                                    if (fstr.StartsWith("[PriteTro_") && fstr.EndsWith("]")) sLastPageTag = fstr.Substring(10, fstr.Length - 11);
                                    else if (!string.IsNullOrEmpty(sLastPageTag)) {
                                        if (Enum.TryParse(sLastPageTag, out Pages sPagePart)) {
                                            lBlobLinkIDs.Add(new KeyValuePair<string, string>("CStyle_" + sLastPageTag, fstr.Replace("@@", " ")));
                                        }
                                        sLastPageTag = null;
                                    }
                                }
                            }
                        }
                        ProgressMonitor?.Report(fProgressNow / fProgressMax);
                        fProgressNow++;
                        (hDeleted ??= new HashSet<string>()).Add("CStyle");
                    }
                }
                else if (Data.Storage.FetchCustomBlobData("CStyleUrl") != null) {
                    (hDeleted ??= new HashSet<string>()).Add("CStyle");
                }

                // The purge runs before any download and blocks this thread until it is done.
                Task.WaitAll(Data.Storage.Purge(false));
                fProgressNow++;
                ProgressMonitor?.Report(fProgressNow / fProgressMax);
                foreach (var remoteResource in lRemoteResources) {
                    // Database blobs are limited to 10 MiB (10485760 bytes); files have no limit.
                    // Only successful downloads are handed to KeepFile.
                    string sFileContents = await DownloadFile(remoteResource.Key, remoteResource.Value, null, default, remoteResource.Value is DbResource ? 1024 * 1024 * 10 : 0);
                    fProgressNow++;
                    if (sFileContents == null) {
                        await Data.Storage.KeepFile(remoteResource.Value).ConfigureAwait(false);
                    }
                    ProgressMonitor?.Report(fProgressNow / fProgressMax);
                }
                // The blob links and the parsed items are saved at the same time, after all
                // downloads are done.
                await Task.WhenAll(new Task[] {
                    Data.Storage.FillBlobs(lBlobLinkIDs, true),
                    Data.Storage.SaveItemsPackAsync(lWTItems, true)
                }).ConfigureAwait(false);
                if (lMenus is not null) MenuPage.AddMenus(lMenus, false);
                fProgressNow++;
                ProgressMonitor?.Report(fProgressNow / fProgressMax);
            }
            else {
                sMessage = $"[{resDataFeed.Status}] {resDataFeed.StatusText}";
                Logger.Get?.WriteLine("Load WT Data Error: " + sMessage);
            }
            Logger.Get?.WriteLine("Load WT Data FINISHED");
            return new Tuple<string, List<Item>, HashSet<string>>(sMessage, lWelcomes, hDeleted);
        }
        #region Connectivity

        /// <summary>
        /// Checks the current network state on demand; LoadWTData relies on XHR for this check.
        /// </summary>
        public static void ConnectivityCheck()
        {
            connectivityCheck(Connectivity.NetworkAccess, Connectivity.ConnectionProfiles);
        }

        /// <summary>
        /// Only warns with a toast when there is no internet access; the connection profiles are
        /// accepted but not read.
        /// </summary>
        private static void connectivityCheck(NetworkAccess CurrentAccess, IEnumerable<ConnectionProfile> CurrentProfiles = null)
        {
            if (CurrentAccess != NetworkAccess.Internet) {
                Tools.Toast(Language.ResourceManager.GetString("NoInternet"), true);
            }
        }

        /// <summary>
        /// Event handler with the signature of Connectivity.ConnectivityChanged; it repeats the
        /// same toast check for the new state.
        /// </summary>
        public static void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            connectivityCheck(e.NetworkAccess, e.ConnectionProfiles);
        }
        #endregion
    }
}

// Plain stand-in for the Edge WebView2 runtime and the Microsoft.Web.WebView2 package, built only
// off Windows where no Edge renderer exists. It has the package's namespaces and type names and
// only the members this project calls; it does no browsing of its own: a navigation raises the
// package's events, reads its document from a WebResourceRequested response, a virtual-host folder,
// a data: URI or one plain HTTP GET, and keeps only the <title>; an HTTP response that is an
// attachment is handed to DownloadStarting and written to a file. No script engine runs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack, EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead, MultipleAutomaticDownloads, FileReadWrite, Autoplay, LocalFonts, MidiSystemExclusiveMessages, WindowManagement }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2WebErrorStatus { Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors, CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled, RedirectFailed, UnexpectedError, ValidAuthenticationCredentialsRequired, ValidProxyAuthenticationRequired }
    [Flags] public enum CoreWebView2BrowsingDataKinds { FileSystems = 1, IndexedDb = 2, LocalStorage = 4, WebSql = 8, CacheStorage = 16, AllDomStorage = 32, Cookies = 64, AllSite = 128, DiskCache = 256, DownloadHistory = 512, GeneralAutofill = 1024, PasswordAutosave = 2048, BrowsingHistory = 4096, Settings = 8192, AllProfile = 16384, ServiceWorkers = 32768 }

    public class CoreWebView2CustomSchemeRegistration
    {
        public CoreWebView2CustomSchemeRegistration(string schemeName) { SchemeName = schemeName; }
        public string SchemeName { get; private set; }
    }

    public class CoreWebView2EnvironmentOptions
    {
        internal readonly List<CoreWebView2CustomSchemeRegistration> schemes;
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false, List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null)
        { schemes = customSchemeRegistrations ?? new List<CoreWebView2CustomSchemeRegistration>(); }
        /// <summary>
        /// Only stored: AddBrowserExtensionAsync here works whether or not this is set, while the
        /// package's extension calls fail when extensions were not enabled in the environment
        /// options.
        /// </summary>
        public bool AreBrowserExtensionsEnabled { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal string folder; internal CoreWebView2EnvironmentOptions options;
        /// <summary>The stand-in is always present; its version is its own assembly version.</summary>
        public static string GetAvailableBrowserVersionString() { return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString(); }
        /// <summary>The user-data folder names the profile whose in-memory state the views share (default: beside the exe, like the package).</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            string folder = Path.GetFullPath(userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + ".WebView2"));
            return Task.FromResult(new CoreWebView2Environment { folder = folder, options = options ?? new CoreWebView2EnvironmentOptions() });
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        { return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, headers = Headers }; }
    }

    public class CoreWebView2Settings
    {
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsNonClientRegionSupportEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public class CoreWebView2PermissionSetting
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public string PermissionOrigin { get; internal set; }
        public CoreWebView2PermissionState PermissionState { get; internal set; }
    }

    /// <summary>One profile per user-data folder, kept in memory and shared by every view on that folder.</summary>
    public class CoreWebView2Profile
    {
        static readonly Dictionary<string, CoreWebView2Profile> profiles = new Dictionary<string, CoreWebView2Profile>(StringComparer.OrdinalIgnoreCase);
        internal static CoreWebView2Profile For(string folder) { CoreWebView2Profile p; if (!profiles.TryGetValue(folder, out p)) profiles[folder] = p = new CoreWebView2Profile(); return p; }
        readonly List<CoreWebView2PermissionSetting> permissions = new List<CoreWebView2PermissionSetting>();
        internal readonly List<CoreWebView2BrowserExtension> extensions = new List<CoreWebView2BrowserExtension>();
        /// <summary>Stand-in state a test can read: addresses loaded in this profile, and the kinds of each ClearBrowsingDataAsync call.</summary>
        public readonly List<string> History = new List<string>();
        public readonly List<CoreWebView2BrowsingDataKinds> Cleared = new List<CoreWebView2BrowsingDataKinds>();

        public async Task SetPermissionStateAsync(CoreWebView2PermissionKind PermissionKind, string origin, CoreWebView2PermissionState State)
        {
            permissions.RemoveAll(p => p.PermissionKind == PermissionKind && p.PermissionOrigin == origin);
            if (State != CoreWebView2PermissionState.Default) permissions.Add(new CoreWebView2PermissionSetting { PermissionKind = PermissionKind, PermissionOrigin = origin, PermissionState = State });
        }
        public async Task<IReadOnlyList<CoreWebView2PermissionSetting>> GetNonDefaultPermissionSettingsAsync() { return permissions.ToArray(); }
        public async Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            // The profile holds visited addresses (BrowsingHistory) and site permissions (Settings); AllProfile includes both.
            Cleared.Add(dataKinds);
            bool all = (dataKinds & CoreWebView2BrowsingDataKinds.AllProfile) != 0;
            if (all || (dataKinds & CoreWebView2BrowsingDataKinds.BrowsingHistory) != 0) History.Clear();
            if (all || (dataKinds & CoreWebView2BrowsingDataKinds.Settings) != 0) permissions.Clear();
        }
        public async Task<IReadOnlyList<CoreWebView2BrowserExtension>> GetBrowserExtensionsAsync() { return extensions.ToArray(); }
        /// <summary>Reads the name from the folder's manifest.json; the id is made from the folder path the way unpacked extension ids are (32 letters a-p).</summary>
        public async Task<CoreWebView2BrowserExtension> AddBrowserExtensionAsync(string extensionFolderPath)
        {
            string folder = Path.GetFullPath(extensionFolderPath); object name;
            var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "manifest.json")));
            if (manifest == null || !manifest.TryGetValue("name", out name) || !(name is string)) throw new InvalidDataException("The extension's manifest.json has no name.");
            string id;
            using (var sha = SHA256.Create()) id = new string(sha.ComputeHash(Encoding.UTF8.GetBytes(folder)).Take(16).SelectMany(b => new[] { (char)('a' + (b >> 4)), (char)('a' + (b & 15)) }).ToArray());
            extensions.RemoveAll(x => x.Id == id);
            var extension = new CoreWebView2BrowserExtension { Id = id, Name = (string)name, IsEnabled = true, profile = this };
            extensions.Add(extension); return extension;
        }
    }

    public class CoreWebView2BrowserExtension
    {
        internal CoreWebView2Profile profile;
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public bool IsEnabled { get; internal set; }
        public async Task EnableAsync(bool IsEnabled) { this.IsEnabled = IsEnabled; }
        public async Task RemoveAsync() { profile.extensions.Remove(this); }
    }

    public class CoreWebView2HttpRequestHeaders
    {
        internal readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool Contains(string name) { return values.ContainsKey(name); }
        public string GetHeader(string name) { return values[name]; }
        public void SetHeader(string name, string value) { values[name] = value; }
    }
    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; }
        public string Method { get; set; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }
    public class CoreWebView2WebResourceResponse
    {
        internal string headers;
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs { public bool IsSuccess { get; internal set; } public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; } }
    public class CoreWebView2SourceChangedEventArgs { public bool IsNewDocument { get; internal set; } }
    public class CoreWebView2WebResourceRequestedEventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2WebResourceContext ResourceContext { get; internal set; }
    }
    public class CoreWebView2WebMessageReceivedEventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }
    public class CoreWebView2PermissionRequestedEventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; } = true;
    }
    public class CoreWebView2NewWindowRequestedEventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public class CoreWebView2DownloadOperation { public CoreWebView2DownloadState State { get; internal set; } public bool CanResume { get; internal set; } }
    public class CoreWebView2DownloadStartingEventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public bool Cancel { get; set; }
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
    }
    public class CoreWebView2InitializationCompletedEventArgs { public bool IsSuccess { get; internal set; } public Exception InitializationException { get; internal set; } }
    public class CoreWebView2ScriptException { public string Name { get; internal set; } public string Message { get; internal set; } }
    public class CoreWebView2ExecuteScriptResult { public bool Succeeded { get; internal set; } public string ResultAsJson { get; internal set; } public CoreWebView2ScriptException Exception { get; internal set; } }

    public class CoreWebView2
    {
        readonly System.Windows.Forms.Control view; readonly SynchronizationContext ui;
        readonly List<KeyValuePair<Regex, CoreWebView2WebResourceContext>> filters = new List<KeyValuePair<Regex, CoreWebView2WebResourceContext>>();
        readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string[]> history = new List<string[]>(); int current = -1; long navigation;
        readonly string targetId = Guid.NewGuid().ToString("N").ToUpperInvariant();
        internal CoreWebView2(System.Windows.Forms.Control view, CoreWebView2Environment environment)
        { this.view = view; Environment = environment; ui = SynchronizationContext.Current ?? new SynchronizationContext(); }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Profile Profile { get { return CoreWebView2Profile.For(Environment.folder); } }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "about:blank";
        public bool IsDefaultDownloadDialogOpen { get; private set; }
        /// <summary>Stand-in state a test can read: the text of the current document, every executed script,
        /// scripts added for new documents, and every message posted to the page.</summary>
        public string DocumentText { get; private set; } = "";
        public readonly List<string> ExecutedScripts = new List<string>(), DocumentScripts = new List<string>(), PostedMessages = new List<string>();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning disable CS0067 // WindowCloseRequested comes from page scripts, which never run here
        public event EventHandler<object> HistoryChanged, DocumentTitleChanged, WindowCloseRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067

        public void Navigate(string uri)
        {
            Uri u; if (!System.Uri.TryCreate(uri, UriKind.Absolute, out u)) throw new ArgumentException("Value does not fall within the expected range.", "uri");
            Go(u.Scheme == "http" || u.Scheme == "https" ? u.AbsoluteUri : uri, null, -1);
        }
        public void NavigateToString(string htmlContent) { Go("about:blank", htmlContent ?? "", -1); }
        public bool CanGoBack { get { return current > 0; } }
        public bool CanGoForward { get { return current < history.Count - 1; } }
        public void GoBack() { if (CanGoBack) Go(history[current - 1][0], history[current - 1][1], current - 1); }
        public void GoForward() { if (CanGoForward) Go(history[current + 1][0], history[current + 1][1], current + 1); }
        public void Reload() { if (current >= 0) Go(history[current][0], history[current][1], current); }
        void Go(string uri, string html, int entry) { ui.Post(delegate { Load(uri, html, entry); }, null); }

        /// <summary>One navigation, raised on the UI thread like the package: NavigationStarting, WebResourceRequested
        /// (matching filters), then SourceChanged, HistoryChanged, DocumentTitleChanged and NavigationCompleted.</summary>
        async void Load(string uri, string html, int entry)
        {
            if (view.IsDisposed) return;
            long mine = ++navigation;
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            Raise(NavigationStarting, start);
            if (start.Cancel) { Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled }); return; }
            var u = new Uri(uri); string scheme = u.Scheme, folder, final = uri, body = null; int status = 0;
            var error = CoreWebView2WebErrorStatus.Unknown; bool web = scheme == "http" || scheme == "https"; HttpWebResponse download = null;
            // Only the document request itself is offered to WebResourceRequested; with no
            // renderer, images, scripts, stylesheets and other subresources are never requested,
            // where the package raises the event for every resource a filter matches.
            var request = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri, Method = "GET" }, ResourceContext = CoreWebView2WebResourceContext.Document };
            if (html != null) { status = 200; body = html; }
            else
            {
                // A custom scheme reaches the handlers only when the environment registered it, as in the package.
                if ((web || Environment.options.schemes.Any(s => s.SchemeName == scheme)) && filters.Any(f => (f.Value == CoreWebView2WebResourceContext.All || f.Value == CoreWebView2WebResourceContext.Document) && f.Key.IsMatch(uri)))
                    Raise(WebResourceRequested, request);
                if (request.Response != null) { status = request.Response.StatusCode; body = Read(request.Response.Content); }
                else if (web && hosts.TryGetValue(u.Host, out folder))
                {
                    string file = Path.Combine(folder, System.Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
                    if (File.Exists(file)) { status = 200; body = File.ReadAllText(file); } else status = 404;
                }
                else if (scheme == "data" && uri.IndexOf(',') > 0)
                {
                    string meta = uri.Substring(5, uri.IndexOf(',') - 5), data = System.Uri.UnescapeDataString(uri.Substring(uri.IndexOf(',') + 1));
                    body = meta.EndsWith(";base64") ? Encoding.UTF8.GetString(Convert.FromBase64String(data)) : data; status = 200;
                }
                else if (scheme == "about") { status = 200; body = ""; }
                else if (web) (status, body, final, error, download) = await Task.Run(() => Fetch(u, request.Request.Headers));
            }
            // A later navigation or a closed view drops this one.
            if (mine != navigation || view.IsDisposed) { download?.Dispose(); return; }
            // An attachment keeps the current page: the navigation fails and the response becomes a download.
            if (download != null) { Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled }); Download(download); return; }
            bool ok = status >= 200 && status < 400;
            if (entry < 0) { history.RemoveRange(current + 1, history.Count - current - 1); history.Add(new[] { final, html }); current = history.Count - 1; } else current = entry;
            string title = TitleOf(body); title = string.IsNullOrEmpty(title) ? final : title;
            Source = final; DocumentText = body ?? "";
            if (ok && web) Profile.History.Add(final);
            Raise(SourceChanged, new CoreWebView2SourceChangedEventArgs { IsNewDocument = true });
            Raise(HistoryChanged, null);
            if (title != DocumentTitle) { DocumentTitle = title; Raise(DocumentTitleChanged, null); }
            view.Invalidate();
            Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok, WebErrorStatus = ok ? CoreWebView2WebErrorStatus.Unknown : error });
        }

        /// <summary>One plain GET: no proxy, 5 s timeouts, redirects followed, at most 1 MB read; an attachment's response is returned unread.</summary>
        static (int, string, string, CoreWebView2WebErrorStatus, HttpWebResponse) Fetch(Uri uri, CoreWebView2HttpRequestHeaders headers)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Proxy = null; request.Timeout = request.ReadWriteTimeout = 5000;
                foreach (var header in headers.values) if (!WebHeaderCollection.IsRestricted(header.Key)) request.Headers[header.Key] = header.Value;
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException e) when (e.Response is HttpWebResponse) { response = (HttpWebResponse)e.Response; }
                if ((response.Headers["Content-Disposition"] ?? "").TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase)) return ((int)response.StatusCode, null, response.ResponseUri.AbsoluteUri, CoreWebView2WebErrorStatus.Unknown, response);
                using (response) return ((int)response.StatusCode, Read(response.GetResponseStream()), response.ResponseUri.AbsoluteUri, CoreWebView2WebErrorStatus.Unknown, null);
            }
            catch (Exception e)
            {
                var s = e is WebException ? ((WebException)e).Status : WebExceptionStatus.UnknownError;
                return (0, null, uri.AbsoluteUri, s == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved : s == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout
                    : s == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect : s == WebExceptionStatus.TrustFailure || s == WebExceptionStatus.SecureChannelFailure ? CoreWebView2WebErrorStatus.CertificateIsInvalid : CoreWebView2WebErrorStatus.ConnectionAborted, null);
            }
        }
        /// <summary>Raises DownloadStarting with the response's file name in the user's Downloads folder; unless cancelled,
        /// the body is written to the ResultFilePath the handlers left and the operation ends Completed (Interrupted on a failure).</summary>
        void Download(HttpWebResponse response)
        {
            string name = null;
            try { name = new System.Net.Mime.ContentDisposition(response.Headers["Content-Disposition"]).FileName; } catch (FormatException) { }
            name = Path.GetFileName(string.IsNullOrEmpty(name) ? System.Uri.UnescapeDataString(response.ResponseUri.Segments.Last()) : name);
            var operation = new CoreWebView2DownloadOperation();
            var start = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operation, ResultFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads", name == "" ? "download" : name) };
            Raise(DownloadStarting, start);
            if (start.Cancel) { response.Dispose(); operation.State = CoreWebView2DownloadState.Interrupted; return; }
            Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(start.ResultFilePath));
                    using (response) using (var file = File.Create(start.ResultFilePath)) response.GetResponseStream().CopyTo(file);
                    operation.State = CoreWebView2DownloadState.Completed;
                }
                catch (Exception) { operation.State = CoreWebView2DownloadState.Interrupted; }
            });
        }
        static string Read(Stream stream)
        {
            if (stream == null) return "";
            var copy = new MemoryStream(); var buffer = new byte[65536]; int n;
            while (copy.Length < 1 << 20 && (n = stream.Read(buffer, 0, buffer.Length)) > 0) copy.Write(buffer, 0, n);
            return Encoding.UTF8.GetString(copy.ToArray());
        }
        static string TitleOf(string html)
        {
            var m = Regex.Match(html ?? "", @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success ? Regex.Replace(WebUtility.HtmlDecode(m.Groups[1].Value), @"\s+", " ").Trim() : null;
        }
        /// <summary>A handler's exception is written to stderr and ends that event's handlers, as the package's callbacks swallow it.</summary>
        void Raise<T>(EventHandler<T> handler, T args)
        {
            try { if (handler != null) handler(this, args); }
            catch (Exception e) { Console.Error.WriteLine("WebView2 stand-in: an event handler failed: " + e); }
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        { filters.Add(new KeyValuePair<Regex, CoreWebView2WebResourceContext>(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$"), ResourceContext)); }
        /// <summary>
        /// accessKind is ignored and the folder is served to any navigation to this host; in the
        /// package it decides whether pages from other origins may load these files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { hosts[hostName] = Path.GetFullPath(folderPath); }

        // No script engine: scripts are kept, never run.
        public async Task<string> ExecuteScriptAsync(string javaScript) { ExecutedScripts.Add(javaScript); return "null"; }
        public async Task<CoreWebView2ExecuteScriptResult> ExecuteScriptWithResultAsync(string javaScript) { ExecutedScripts.Add(javaScript); return new CoreWebView2ExecuteScriptResult { Succeeded = true, ResultAsJson = "null" }; }
        /// <summary>
        /// The script is only recorded and never injected into later documents, where the package
        /// runs it in every new document before the page's own scripts; the returned id is just the
        /// list's new count.
        /// </summary>
        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { DocumentScripts.Add(javaScript); return DocumentScripts.Count.ToString(); }
        /// <summary>
        /// The message is only recorded; no page script runs, so nothing in the page ever receives
        /// it, unlike the package.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) { PostedMessages.Add(webMessageAsJson); }
        /// <summary>Stand-in hook for a test playing the page (chrome.webview.postMessage): raises WebMessageReceived
        /// on the UI thread with the current Source, when web messages are enabled.</summary>
        public void PostMessageFromPage(string json)
        { ui.Post(delegate { if (Settings.IsWebMessageEnabled) Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = json }); }, null); }

        /// <summary>Stand-in hook for a test playing the page (a permission request from its script): raises
        /// PermissionRequested for the current Source and returns the state the handlers left.</summary>
        public CoreWebView2PermissionState RequestPermissionFromPage(CoreWebView2PermissionKind kind)
        { var e = new CoreWebView2PermissionRequestedEventArgs { Uri = Source, PermissionKind = kind }; Raise(PermissionRequested, e); return e.State; }
        /// <summary>Stand-in hook for a test playing the page (window.open): raises NewWindowRequested on the UI thread.</summary>
        public void OpenWindowFromPage(string uri) { ui.Post(delegate { Raise(NewWindowRequested, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri }); }, null); }

        /// <summary>Draws the view (its title and address) into the stream.</summary>
        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var bitmap = new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height)))
            {
                view.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
        }
        public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            if (methodName != "Target.getTargetInfo") throw new NotSupportedException("The WebView2 stand-in answers only Target.getTargetInfo.");
            return new JavaScriptSerializer().Serialize(new { targetInfo = new { targetId, type = "page", url = Source, title = DocumentTitle } });
        }
        // The print dialog is the renderer's own UI; the stand-in has none to show.
        public void ShowPrintUI() { }
        /// <summary>
        /// Only sets the flag; no downloads dialog is drawn, where the package opens its default
        /// downloads dialog over the view.
        /// </summary>
        public void OpenDefaultDownloadDialog() { IsDefaultDownloadDialogOpen = true; }
    }
}

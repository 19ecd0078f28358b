/*
 * Holds the window's state as fields of the partial form class, plus small helpers that tie each
 * tab's WebView2 to the window's tab text, status line and address bar. A tab page carries its
 * WebView2 as its first control, and WebView looks it up that way; LocalPreviewOrigin uses it to
 * compare a loopback request with every open tab. The loading helpers set the tab text and status
 * line first, then call RefreshChrome. The update helpers wrap DownloadVerifiedUpdate: they store
 * the release in availableRelease, await the download and take pendingUpdate as the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

partial class ForgeBrowser : Form
{
    const string DefaultHomePage = "https://dalrerex.ca/", DalreRexUrl = "https://dalrerex.ca/", VelleVanUrl = "https://vellevan.ca/";
    /// <summary>
    /// Built on every read, so it follows Updater.Api, which uses FORGE_LUMENWORKS_API (trailing
    /// slashes trimmed) when that variable is set and the default origin otherwise.
    /// </summary>
    string ReleaseManifestUrl { get { return Updater.Api() + "/releases/stable.json"; } }
    string root, data, profile, startupPage, slimTabSignature, savedHome, customSearch = "", webAppShortcutRoot;
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    ForgePageHost tabs;
    Label status, updateLabel;
    TextBox address;
    Button backButton, nextButton, downloadsButton, updateButton;
    TableLayoutPanel chromeToolbar;
    Panel slimCaption, slimTabStrip;
    FlowLayoutPanel favoritesBar;
    ContextMenuStrip tabMenu;
    Form settingsWindow, webAppsWindow;
    bool fullscreen, slimChrome, webAppWindow, addressBarAtBottom, favoritesVisible = true, checkUpdates = true, installOnClose, updateBusy;
    FormWindowState previousState;
    FormBorderStyle previousBorder;
    readonly Stack<string> closedTabs = new Stack<string>();
    readonly List<Dictionary<string, string>> bookmarks = new List<Dictionary<string, string>>(), visits = new List<Dictionary<string, string>>(), favorites = new List<Dictionary<string, string>>();
    int searchProvider;
    double defaultPageZoom = 1.0;
    DateTime lastPermissionClick, lastUpdateCheck;
    Task locationMigration;
    CoreWebView2Environment environment;
    AdultFilter filter;
    WebView2 chat, downloadsWeb;
    TabPage chatPage;
    Uri chatUrl;
    Process service;
    bool openingChat;
    long stopping, agentProcessId;
    bool forgeConnected, forgeConnecting, forgeProbe, forgeSubmitting, forgeMissionProbe;
    int forgeMisses, forgeDesktopPid;
    DateTime forgeLastProbe, forgeLastMissionProbe;
    string forgeDesktopUrl, forgeConnectionMessage, forgeMissionId, forgeMissionMode;
    Dictionary<string, object> forgeMission;
    string pendingUpdate, pendingHash;
    Dictionary<string, object> availableRelease;
    /// <summary>
    /// This resolves to System.Windows.Forms.Timer, so its ticks run on the UI thread, 1000 ms
    /// apart.
    /// </summary>
    readonly Timer downloadsTimer = new Timer { Interval = 1000 };
    readonly List<CoreWebView2DownloadOperation> transfers = new List<CoreWebView2DownloadOperation>();

    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    /// <summary>
    /// Gives true only when the page's first control is a WebView2; an empty page, or another
    /// control in first place, gives null and false.
    /// </summary>
    static bool WebView(TabPage page, out WebView2 web) { web = page.Controls.Count > 0 ? page.Controls[0] as WebView2 : null; return web != null; }
    static bool SameOrigin(string origin, Uri expected)
    {
        Uri parsed;
        return Uri.TryCreate(origin, UriKind.Absolute, out parsed) && parsed.GetLeftPart(UriPartial.Authority) == expected.GetLeftPart(UriPartial.Authority);
    }
    static int LocalPort(string uri) { Uri parsed; return Uri.TryCreate(uri, UriKind.Absolute, out parsed) ? parsed.Port : -1; }
    /// <summary>A request counts as a local preview only when it is not a top-level document and goes to a loopback origin
    /// that no open tab shows, so a page the user opened and its own resources always reach the site.</summary>
    bool LocalPreviewOrigin(CoreWebView2WebResourceRequestedEventArgs request)
    {
        Uri parsed; WebView2 web;
        return request.ResourceContext != CoreWebView2WebResourceContext.Document && Uri.TryCreate(request.Request.Uri, UriKind.Absolute, out parsed) && parsed.IsLoopback && !tabs.TabPages.Cast<TabPage>().Any(page => WebView(page, out web) && web.Source != null && web.Source.GetLeftPart(UriPartial.Authority) == parsed.GetLeftPart(UriPartial.Authority));
    }
    void ShowLoadingPage(WebView2 web, string host)
    {
        var page = web.Parent as TabPage;
        // An empty host shows "Loading…", and "example.com" shows "Loading example.com…".
        if (page != null) page.Text = host.Length == 0 ? "Loading…" : "Loading " + host + "…";
        if (page == tabs.SelectedTab) status.Text = page.Text;
        RefreshChrome();
    }
    void FinishLoadingPage(WebView2 web, bool success)
    {
        // Only loads that succeed are recorded as visits.
        if (success) RememberVisit(web);
        if (web.Parent == tabs.SelectedTab) status.Text = success ? "Page ready · Ctrl+L address · Ctrl+T new tab" : "Page could not load.";
        UpdateTabTitle(web); RefreshChrome();
    }
    void UpdateTabTitle(WebView2 web)
    {
        var page = web.Parent as TabPage;
        if (page == null || web.CoreWebView2 == null) return;
        // A blank or whitespace title falls back to the host of Source, and to "New tab" when
        // there is no Source yet.
        page.Text = string.IsNullOrWhiteSpace(web.CoreWebView2.DocumentTitle) ? (web.Source != null ? web.Source.Host : "New tab") : web.CoreWebView2.DocumentTitle;
        // The address bar mirrors only the selected tab, so titles changing in background tabs
        // leave it alone.
        if (page == tabs.SelectedTab) UpdateAddress();
    }
    async void ShowExtensions()
    {
        // The manager works on the profile of the current website tab, or of the downloads view
        // when no website tab exists.
        WebView2 web = HasWebsiteTab ? Current : downloadsWeb;
        // The profile comes from CoreWebView2, so a view that is not yet initialized cannot be
        // used.
        if (web == null || web.IsDisposed || web.CoreWebView2 == null) { status.Text = "Open a website tab before managing extensions."; return; }
        var manager = new ExtensionManager { owner = this, profile = web.CoreWebView2.Profile, list = new ListBox { Dock = DockStyle.Fill, AccessibleName = "Installed browser extensions" },
            controls = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 108, Padding = new Padding(8) },
            window = new Form { Text = "Forge Extensions", Size = new Size(660, 420), StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10) } };
        manager.AddButton("Enable / Disable", manager.ToggleSelected);
        manager.AddButton("Remove", manager.RemoveSelected);
        manager.AddButton("Forge Link Underlines", manager.InstallLinkUnderlines);
        manager.AddButton("Chrome Web Store ↗", manager.OpenChromeStore);
        manager.AddButton("Edge Add-ons ↗", manager.OpenEdgeAddons);
        manager.window.Controls.Add(manager.list); manager.window.Controls.Add(manager.controls);
        // If the first listing fails, the window is disposed before it is ever shown, and the
        // error goes to the status line.
        try { await manager.Refresh(); } catch (Exception ex) { manager.window.Dispose(); status.Text = ex.Message; return; }
        // Show(this) opens the window modeless and owned by the browser.
        PaintTheme(manager.window); manager.window.Show(this);
    }
    async Task<string> DownloadUpdateAsync(Dictionary<string, object> release, Action<int> progress, bool resume)
    {
        // DownloadVerifiedUpdate always starts a fresh verified copy, so nothing is resumed; it reports
        // its own failure in the update label and leaves pendingUpdate unset.
        availableRelease = release; progress(0);
        await DownloadVerifiedUpdate();
        // The failure text DownloadVerifiedUpdate left in the update label becomes the exception
        // message.
        if (pendingUpdate == null) throw new Exception(updateLabel.Text);
        // Progress is reported only at 0 and at 100.
        progress(100);
        return pendingUpdate;
    }
    /// <summary>
    /// For example, 40 shows "Downloading and verifying… 40%".
    /// </summary>
    void UpdateProgress(int percent) { SetUpdateMessage("Downloading and verifying… " + percent + "%"); }
    /// <summary>
    /// Installs synchronously and returns a task that is already complete.
    /// </summary>
    Task LaunchInstallerAsync(string installer) { InstallDownloadedUpdateFromButton(); return Task.FromResult(0); }
}

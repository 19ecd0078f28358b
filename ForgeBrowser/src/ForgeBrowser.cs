/*
 * A Windows Forms web browser built on WebView2, whose tabs are drawn by ForgePageHost and whose
 * pages live in one ForgeBrowser form. Main reads the data-root and web-app arguments, builds the
 * form and, in web-app mode, turns it into a single-site window before Application.Run. Each tab
 * gets its own WebView2 from NewTab, and request, permission, popup and close handlers are
 * attached to it there. Installed web apps are kept as records in web-apps.json, each with a
 * Start-menu shortcut that relaunches this program. Chat runs in a separate local service process;
 * StartChatService watches its health, and the stopping flag set on FormClosing ends that wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

sealed partial class ForgePageHost : TabControl
{
    /// <summary>
    /// Runs for every tab because the constructor sets DrawMode to OwnerDrawFixed; it replaces the
    /// system tab look with a flat fill and left-aligned text.
    /// </summary>
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Only the selected tab gets the lighter fill and brighter text, so the active tab stands
        // out against the darker background.
        bool selected = e.Index == SelectedIndex;
        Color fill = selected ? Color.FromArgb(42, 56, 68) : Color.FromArgb(23, 35, 46);
        Color text = selected ? Color.FromArgb(238, 246, 242) : Color.FromArgb(160, 187, 184);
        using (var b = new SolidBrush(fill)) e.Graphics.FillRectangle(b, e.Bounds);
        // NoPrefix makes an ampersand in a page title show as a literal character instead of being
        // read as a mnemonic underline marker.
        TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, e.Bounds, text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}

partial class ForgeBrowser : Form
{
    /// <summary>
    /// Builds the update section of the settings page. The check boxes write checkUpdates and
    /// installOnClose and persist them at once through SaveUpdateSettings, while the lower button
    /// switches between downloading and installing depending on pendingUpdate.
    /// </summary>
    void AddUpdateSettings(FlowLayoutPanel page)
    {
        page.Controls.Add(SettingsText("Browser updates", 16, true));
        page.Controls.Add(SettingsText("Version 1.1.5 · Stable channel. Downloads are verified with SHA-256. This direct release is unsigned; the Store edition has a separate update channel.", 9, false));
        var auto = new CheckBox { Text = "Check for new releases automatically", Checked = checkUpdates, AutoSize = true };
        auto.CheckedChanged += delegate { checkUpdates = auto.Checked; SaveUpdateSettings(); };
        page.Controls.Add(auto);
        var install = new CheckBox { Text = "Download updates and install when I close the browser", Checked = installOnClose, AutoSize = true };
        // Turning the option on needs a Yes. On any other answer, setting Checked to false raises
        // this handler again; that nested call skips the prompt and saves false, and then the
        // outer call returns.
        install.CheckedChanged += delegate { if (install.Checked && MessageBox.Show(settingsWindow, "Allow Forge Browser to download updates from DalreRex and install them after you close the browser?\n\nThis direct release is currently unsigned. Your profile, bookmarks and API keys are preserved. You can turn this off at any time.", "Automatic browser updates", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { install.Checked = false; return; } installOnClose = install.Checked; SaveUpdateSettings(); };
        page.Controls.Add(install);
        page.Controls.Add(SettingsText("Checks contact the public Forge release channel. No browsing history, API key or installation identity is sent. Older builds need one manual update to gain this feature.", 9, false));
        updateLabel = SettingsText("Choose Check for updates to query the current release.", 10, false);
        page.Controls.Add(updateLabel);
        var check = new Button { Text = "Check for updates", AutoSize = true };
        check.Click += async delegate { await CheckUpdatesAsync(true); };
        page.Controls.Add(check);
        // Button state comes from the fields at build time: with a verified download it installs,
        // with only a known release it downloads, and with neither it starts disabled.
        updateButton = new Button { Text = pendingUpdate != null ? "Install update and restart" : "Download update", AutoSize = true, Enabled = pendingUpdate != null || availableRelease != null };
        updateButton.Click += async delegate
        {
            // A verified installer from an earlier download skips the prompt and goes straight to
            // installation.
            if (pendingUpdate != null) await LaunchInstallerAsync(pendingUpdate);
            else try
            {
                int? previousProgress = null;
                // The installer path in the temp folder is named after the release version, and a
                // ".partial" suffix on it marks an unfinished download.
                string partial = Path.Combine(Path.GetTempPath(), "ForgeBrowserSetup-" + ReleaseString(availableRelease, "version") + ".exe");
                // Progress is the partial size as a percentage of the expected byte count, capped
                // at 99; for example 30,000,000 of 60,000,000 bytes gives 50. Math.Max(1, …)
                // avoids dividing by zero when the size is 0. When no partial file exists, a
                // complete file of exactly the expected size is reported as 90.
                if (File.Exists(partial + ".partial")) previousProgress = (int)Math.Min(99, new FileInfo(partial + ".partial").Length * 100 / Math.Max(1, Convert.ToInt64(availableRelease["bytes"])));
                else if (previousProgress == null && File.Exists(partial) && new FileInfo(partial).Length == Convert.ToInt64(availableRelease["bytes"])) previousProgress = 90;
                // With no earlier file the user is asked to start a download; otherwise the prompt
                // offers to resume from the computed percentage.
                string prompt = previousProgress == null ? "Download and verify Forge Browser " + ReleaseString(availableRelease, "version") + " from DalreRex? Your profile and bookmarks will be preserved, and you control when it restarts." : "Download was interrupted." + Environment.NewLine + Environment.NewLine + "Resume verified download from " + previousProgress + "%, or start a new full verification?";
                // Declining throws OperationCanceledException, so the first catch below shows
                // "Update cancelled." and re-enables the button.
                if (MessageBox.Show(settingsWindow, prompt, "Forge Browser update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) throw new OperationCanceledException("Update cancelled.");
                updateButton.Enabled = false; updateLabel.Text = "Downloading and verifying...";
                // Storing the result in pendingUpdate makes the next click, and a rebuilt settings
                // page, go to installation instead of downloading again.
                pendingUpdate = await DownloadUpdateAsync(availableRelease, UpdateProgress, false);
                // The settings window may have closed during the download. The label is then
                // disposed and the UI update is skipped, but pendingUpdate stays set.
                if (updateLabel.IsDisposed) return;
                updateButton.Text = "Install update and restart"; updateButton.Enabled = true;
                updateLabel.Text = "Update " + ReleaseString(availableRelease, "version") + " verified. Choose Install update and restart when ready.";
            }
            catch (OperationCanceledException ex) { updateLabel.Text = ex.Message; updateButton.Enabled = true; }
            catch (Exception ex) { updateLabel.Text = "Update failed: " + ex.Message; updateButton.Enabled = true; }
        };
        page.Controls.Add(updateButton);
    }
    string WebAppsFile { get { return Path.Combine(data, "web-apps.json"); } }
    /// <summary>
    /// Returns an empty list when the file is missing, unreadable, malformed or holds JSON null, so
    /// callers never receive null.
    /// </summary>
    List<Dictionary<string, string>> WebApps()
    {
        try { return json.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(WebAppsFile)) ?? new List<Dictionary<string, string>>(); }
        catch { return new List<Dictionary<string, string>>(); }
    }
    string AppShortcut(string id)
    {
        // Only 32 lowercase hex digits are accepted, the form Guid.ToString("N") produces in
        // InstallSite, so the ID cannot add path characters to the shortcut name.
        if (!Regex.IsMatch(id ?? "", "^[a-f0-9]{32}$")) throw new Exception("Invalid web app ID.");
        // When webAppShortcutRoot is null, shortcuts go to a "Forge Web Apps" folder under the
        // user's Start-menu Programs folder.
        return Path.Combine(webAppShortcutRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Forge Web Apps"), "Forge-" + id + ".lnk");
    }
    /// <summary>
    /// Writes to a .tmp file first and swaps it in, so readers never see a half-written file.
    /// File.Replace needs an existing target, which is why the first save uses File.Move; the null
    /// argument keeps no backup copy.
    /// </summary>
    void SaveWebApps(List<Dictionary<string, string>> apps)
    {
        string temp = WebAppsFile + ".tmp";
        File.WriteAllText(temp, json.Serialize(apps));
        if (File.Exists(WebAppsFile)) File.Replace(temp, WebAppsFile, null); else File.Move(temp, WebAppsFile);
    }
    void InstallCurrentWebApp()
    {
        // Chat tabs and forge.local pages cannot be installed; only a real website shown in the
        // current tab qualifies.
        if (Current == null || Current.Source == null || IsChat || Current.Source.Host == "forge.local") throw new Exception("Open the website you want to install first.");
        // WebAddress normalizes the address and throws for anything but plain http or https,
        // before the dialog opens.
        string url = WebAddress(Current.Source.AbsoluteUri), title = Current.CoreWebView2.DocumentTitle;
        using (var dialog = new Form { Text = "Install website as an app", Size = new Size(530, 315), StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10), MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog })
        {
            var note = new Label { Text = "Open this website in its own Forge window from the Windows Start menu.", Left = 22, Top = 20, Width = 470, Height = 48 };
            // The suggested name is the page title, or the host when the title is blank; MaxLength
            // 80 matches the limit InstallSite enforces.
            var box = new TextBox { Text = string.IsNullOrWhiteSpace(title) ? Current.Source.Host : title, Left = 22, Top = 80, Width = 470, MaxLength = 80, AccessibleName = "Web app name" };
            var link = new Label { Text = url, Left = 22, Top = 120, Width = 470, Height = 50, AutoEllipsis = true };
            var install = new Button { Text = "Install app", Left = 350, Top = 195, Width = 140, Height = 36 };
            var cancel = new Button { Text = "Cancel", Left = 225, Top = 195, Width = 110, Height = 36, DialogResult = DialogResult.Cancel };
            install.Click += delegate
            {
                // On success the dialog closes with OK. On failure it stays open and shows the
                // message, so the user can change the name and try again.
                try { InstallSite(box.Text, url); status.Text = "Installed " + box.Text.Trim() + " · Windows Start menu → Forge Web Apps"; dialog.DialogResult = DialogResult.OK; dialog.Close(); }
                catch (Exception error) { MessageBox.Show(dialog, error.Message, "Install web app"); }
            };
            dialog.Controls.AddRange(new Control[] { note, box, link, install, cancel });
            // Enter presses Install and Escape presses Cancel.
            dialog.AcceptButton = install;
            dialog.CancelButton = cancel;
            PaintTheme(dialog);
            dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Validates the address and name, refuses duplicates, writes the shortcut and only then
    /// records the app. If saving the record fails, the shortcut is deleted again, so a shortcut
    /// exists only for a recorded app.
    /// </summary>
    void InstallSite(string name, string requestedUrl)
    {
        string url = WebAddress(requestedUrl);
        // A null or overlong name fails here; a blank name passes this check and is rejected after
        // the duplicate test.
        if (name == null || name.Length > 80) throw new Exception("Choose a name of 1–80 characters.");
        var apps = WebApps();
        // Duplicates are detected by the normalized URL from WebAddress(). Two inputs that normalize
        // to the same AbsoluteUri therefore count as one app.
        if (apps.FirstOrDefault(x => x["url"] == url) != null) throw new Exception("This page is already installed. Open Installed web apps to launch it.");
        if (string.IsNullOrWhiteSpace(name)) throw new Exception("Enter a name.");
        // The "N" format gives 32 lowercase hex digits, which passes both the AppShortcut and
        // LaunchWebApp ID checks.
        string id = Guid.NewGuid().ToString("N"), link = AppShortcut(id);
        Directory.CreateDirectory(Path.GetDirectoryName(link));
        object shell = null, shortcut = null;
        // Uses the WScript.Shell COM object through late-bound reflection. The shortcut runs this
        // executable with --web-app and the ID, plus --data-root in quotes so paths with spaces
        // survive, and Main reads both arguments back. The finally block releases both COM objects
        // even when a call throws.
        try { shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")); shortcut = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link }); Action<string, object> set = delegate (string p, object v) { shortcut.GetType().InvokeMember(p, BindingFlags.SetProperty, null, shortcut, new object[] { v }); }; set("TargetPath", Assembly.GetExecutingAssembly().Location); set("Arguments", "--web-app " + id + " --data-root \"" + data + "\""); set("WorkingDirectory", root); set("Description", name.Trim() + " · Forge web app"); set("IconLocation", Assembly.GetExecutingAssembly().Location + ",0"); shortcut.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null); }
        finally { if (shortcut != null) Marshal.FinalReleaseComObject(shortcut); if (shell != null) Marshal.FinalReleaseComObject(shell); }
        // The app is recorded only after the shortcut has been saved; the catch removes the
        // shortcut and rethrows the original error.
        try { apps.Add(new Dictionary<string, string> { { "id", id }, { "name", name.Trim() }, { "url", url } }); SaveWebApps(apps); }
        catch { if (File.Exists(link)) File.Delete(link); throw; }
    }
    void ShowWebApps()
    {
        // Only one manager window exists at a time; a second request brings the open one to the
        // front.
        if (webAppsWindow != null && !webAppsWindow.IsDisposed) { webAppsWindow.Activate(); return; }
        webAppsWindow = new Form { Text = "Installed web apps · Forge", Size = new Size(710, 490), StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10) };
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, AccessibleName = "Installed website apps" };
        list.Columns.Add("App", 220); list.Columns.Add("Website", 430);
        // Rebuilds the list from the file on each call, and each row's Tag holds the record
        // dictionary that the buttons read back.
        Action refresh = delegate { list.Items.Clear(); foreach (var app in WebApps()) { var item = new ListViewItem(new[] { app["name"], app["url"] }); item.Tag = app; list.Items.Add(item); } };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10) };
        var launch = new Button { Text = "Open app", AutoSize = true };
        // Opens the app in a separate process instead of a tab in this window.
        launch.Click += delegate { if (list.SelectedItems.Count == 0) return; var app = (Dictionary<string, string>)list.SelectedItems[0].Tag; LaunchWebApp(app["id"]); };
        var remove = new Button { Text = "Remove app…", AutoSize = true };
        remove.Click += delegate
        {
            if (list.SelectedItems.Count == 0) return;
            var app = (Dictionary<string, string>)list.SelectedItems[0].Tag;
            if (MessageBox.Show(webAppsWindow, "Remove " + app["name"] + " and its Forge Start-menu shortcut? Website cookies and data remain in your browser profile.", "Remove web app", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // The record is removed by ID from a fresh read of the file and saved before the
            // shortcut is deleted; the list is then reloaded so it matches the file.
            var apps = WebApps(); apps.RemoveAll(x => x["id"] == app["id"]); SaveWebApps(apps); string link = AppShortcut(app["id"]); if (File.Exists(link)) File.Delete(link); refresh();
        };
        actions.Controls.AddRange(new Control[] { launch, remove });
        list.DoubleClick += delegate { launch.PerformClick(); };
        // The fill list is added before the bottom panel so the panel claims its strip first and
        // the list takes the remaining space.
        webAppsWindow.Controls.Add(list); webAppsWindow.Controls.Add(actions);
        refresh(); PaintTheme(webAppsWindow); webAppsWindow.Show(this);
    }
    /// <summary>
    /// Checks the ID format only. Whether the app is still installed is checked by
    /// OpenInstalledWebApp in the new process.
    /// </summary>
    void LaunchWebApp(string id)
    {
        if (!Regex.IsMatch(id, "^[a-f0-9]{32}$")) throw new Exception("Invalid web app.");
        // UseShellExecute is false, so the executable is started directly with the same data root
        // as this window.
        var info = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--web-app " + id + " --data-root \"" + data + "\""); info.UseShellExecute = false; Process.Start(info);
    }
    /// <summary>
    /// Called from Main before Application.Run, it turns the form into a single-site window. It
    /// sets the start page, sets the web-app flag and hides the tab strip, toolbar and favorites
    /// bar, leaving the app name as a caption label.
    /// </summary>
    void OpenInstalledWebApp(string id)
    {
        var app = WebApps().FirstOrDefault(x => x["id"] == id);
        if (app == null) throw new Exception("This web app is no longer installed. Open Forge Browser to manage apps.");
        // WebAddress() is called only for its check. An invalid stored URL throws here, and Main then
        // shows the error and exits.
        WebAddress(app["url"]); startupPage = app["url"]; webAppWindow = true; Text = app["name"] + " · Forge"; slimTabStrip.Visible = false;
        var title = new Label { Text = app["name"], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(15, 0, 0, 0), ForeColor = ThemeText, BackColor = ThemePanel, AccessibleName = "Website app: " + app["name"] };
        // A left-button press on the title label releases mouse capture and passes the press to
        // the form through SendMessage, so the label acts as part of the window caption.
        title.MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } };
        // SetChildIndex(title, 0) puts the label at the front of the caption's z-order.
        slimCaption.Controls.Add(title); slimCaption.Controls.SetChildIndex(title, 0);
        chromeToolbar.Visible = false; favoritesBar.Visible = false;
        MinimumSize = new Size(420, 360); Width = 1100; Height = 820;
    }
    bool HasWebsiteTab { get { return !IsChat && Current != null; } }
    /// <summary>
    /// Null when no tab is selected or when WebView reports no browser control on the selected tab.
    /// </summary>
    WebView2 Current { get { return tabs.SelectedTab != null && WebView(tabs.SelectedTab, out var web) ? web : null; } }
    /// <summary>
    /// True only while the chat tab exists and is the selected tab.
    /// </summary>
    bool IsChat { get { return chatPage != null && tabs.SelectedTab == chatPage; } }

    /// <summary>
    /// Sets the folders, builds the tab host and status bar, and runs the Init methods in order.
    /// WebView2 startup and the update check wait until the form is first shown.
    /// </summary>
    ForgeBrowser(string appRoot, string appData)
    {
        root = appRoot; data = appData; profile = Path.Combine(data, "Website profile");
        Directory.CreateDirectory(data);
        Text = "Forge SI Web Browser"; Width = 1440; Height = 960; MinimumSize = new Size(780, 560);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = ThemeBackground; ForeColor = ThemeText; Font = new Font("Segoe UI", 10.0f);
        // If the icon cannot be read from the executable, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        // Fixed-size owner-draw tabs of 210 by 35 pixels make ForgePageHost.OnDrawItem paint each
        // tab header.
        tabs = new ForgePageHost { Dock = DockStyle.Fill, ItemSize = new Size(210, 35), SizeMode = TabSizeMode.Fixed, DrawMode = TabDrawMode.OwnerDrawFixed };
        tabs.SelectedIndexChanged += delegate { UpdateAddress(); RefreshChrome(); };
        address = new TextBox { Dock = DockStyle.Fill };
        status = new Label { Dock = DockStyle.Bottom, Height = 27, Padding = new Padding(12, 5, 0, 0) };
        Controls.Add(tabs); Controls.Add(status);
        InitChrome();
        InitializeAgentControl();
        InitializeSlimChrome();
        InitializeCollections();
        InitializeAppearance();
        InitializeAddressTools();
        InitializeUpdates();
        Shown += delegate { InitializeAsync(); BeginUpdateCheck(); };
        // Setting stopping to 1 ends the waiting loop in StartChatService, so it stops probing
        // once the window begins to close.
        FormClosing += delegate { System.Threading.Interlocked.Exchange(ref stopping, 1); };
        // The chat service is stopped only after the form has closed, by closing its standard
        // input.
        FormClosed += delegate { StopChatService(); };
    }
    void UpdateAddress() { address.Text = IsChat ? "forge://chat" : Current != null && Current.Source != null ? Current.Source.AbsoluteUri : ""; }
    static string WebAddress(string raw)
    {
        Uri uri; if (!Uri.TryCreate(raw, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http") || !string.IsNullOrEmpty(uri.UserInfo)) throw new Exception("Enter an HTTP or HTTPS address without embedded credentials.");
        return uri.AbsoluteUri;
    }
    void Navigate(string raw)
    {
        try
        {
            raw = raw.Trim();
            if (raw.Length == 0) return;
            if (string.Equals(raw, "forge://chat", StringComparison.OrdinalIgnoreCase)) { OpenChat(); return; }
            if (raw.IndexOf("://", StringComparison.Ordinal) < 0) raw = Regex.IsMatch(raw, @"^[^\s/]+\.[^\s/]+(?:/\S*)?$") ? "https://" + raw : AddressBarUrl(raw);
            string url = WebAddress(raw);
            // From the chat tab, or with no website tab, the address opens a new tab; otherwise
            // the current view navigates, and nothing happens while its CoreWebView2 is not ready.
            if (IsChat || Current == null) OpenNew(url);
            else if (Current.CoreWebView2 != null) Current.CoreWebView2.Navigate(url);
        }
        catch (Exception e) { status.Text = e.Message; }
    }
    /// <summary>
    /// The tab is added and selected before the engine starts, so it appears at once. On failure
    /// the browser control is removed, the empty page stays, and the reason goes to the status bar.
    /// </summary>
    async Task NewTab(string url)
    {
        TabPage page = new TabPage("New tab"); WebView2 view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(244, 248, 252) };
        page.Controls.Add(view); tabs.TabPages.Add(page); tabs.SelectedTab = page;
        try
        {
            await AgentTabInitialized(view);
            Directory.CreateDirectory(profile);
            // Every tab uses the same environment object.
            await view.EnsureCoreWebView2Async(environment);
            HookStartPage(view); HookAccelerators(view); AttachWebView(page, view);
            view.ZoomFactor = defaultPageZoom;
            view.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            view.CoreWebView2.Settings.IsStatusBarEnabled = false;
            view.CoreWebView2.Settings.IsSwipeNavigationEnabled = true;
            view.CoreWebView2.Settings.IsNonClientRegionSupportEnabled = true;
            // Awaits the one-time location migration before any request handler is attached.
            await RestoreLocationPrompts(view.CoreWebView2.Profile);
            view.CoreWebView2.AddWebResourceRequestedFilter("forge://chat", CoreWebView2WebResourceContext.Document);
            view.CoreWebView2.AddWebResourceRequestedFilter("forge://products", CoreWebView2WebResourceContext.Document);
            view.CoreWebView2.AddWebResourceRequestedFilter("forge://help", CoreWebView2WebResourceContext.Document);
            view.CoreWebView2.AddWebResourceRequestedFilter("forge://new-tab", CoreWebView2WebResourceContext.Document);
            view.CoreWebView2.AddWebResourceRequestedFilter("forge://application", CoreWebView2WebResourceContext.Document);
            view.CoreWebView2.AddWebResourceRequestedFilter("https://dalrerex.ca/*", CoreWebView2WebResourceContext.All);
            view.CoreWebView2.AddWebResourceRequestedFilter("http://127.0.0.1:*/*", CoreWebView2WebResourceContext.All);
            view.CoreWebView2.WebResourceRequested += delegate (object caller, CoreWebView2WebResourceRequestedEventArgs request)
            {
                if (request.Request.Uri.StartsWith("https://dalrerex.ca/", StringComparison.OrdinalIgnoreCase))
                {
                    // A dalrerex.ca request that has no Origin header, or whose Origin does not
                    // match DalreRexUrl, is left alone. Returning without setting a Response lets
                    // WebView2 carry out the request normally.
                    if (!request.Request.Headers.Contains("Origin") || !SameOrigin(request.Request.Headers.GetHeader("Origin"), new Uri(DalreRexUrl))) return;
                }
                else if (request.Request.Uri.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase))
                {
                    // Port 43177 is the port StartChatService uses, so traffic to the chat service
                    // passes through untouched.
                    if (LocalPort(request.Request.Uri) == 43177) return;
                    // Other loopback requests are answered here only when their Origin header is
                    // that site, or when a GET or HEAD passes LocalPreviewOrigin; everything else
                    // passes through.
                    if (!(request.Request.Headers.Contains("Origin") && string.Equals(request.Request.Headers.GetHeader("Origin"), "https://dalrerex.ca", StringComparison.OrdinalIgnoreCase)) &&
                        !((request.Request.Method == "GET" || request.Request.Method == "HEAD") && LocalPreviewOrigin(request))) return;
                    // The request gets an empty 204 reply with permissive CORS headers built here,
                    // instead of a response from the local port.
                    request.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(new byte[0]), 204, "No Content", "Access-Control-Allow-Origin: *\r\nAccess-Control-Allow-Methods: GET, HEAD\r\nAccess-Control-Allow-Headers: Content-Type\r\nVary: Origin");
                }
                else
                {
                    // A null result means the address is not a built-in page, so WebView2 handles
                    // it normally.
                    string content = LocalContent(request.Request.Uri);
                    if (content == null) return;
                    request.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content)), 200, "OK", "Content-Type: text/html; charset=utf-8");
                }
            };
            view.CoreWebView2.AddWebResourceRequestedFilter("http://*", CoreWebView2WebResourceContext.All);
            view.CoreWebView2.AddWebResourceRequestedFilter("https://*", CoreWebView2WebResourceContext.All);
            // A second handler covers every http and https request; both handlers are attached to
            // the same event.
            view.CoreWebView2.WebResourceRequested += HandleWebResourceRequested;
            view.CoreWebView2.PermissionRequested += delegate (object caller, CoreWebView2PermissionRequestedEventArgs e)
            {
                // A permission request counts as user-initiated only when it arrives within one
                // second of the time stored in lastPermissionClick. Otherwise the prompt is left
                // to the default WebView2 handling.
                bool likelyUserClick = (DateTime.UtcNow - lastPermissionClick).TotalMilliseconds < 1000;
                // The timestamp is reset to DateTime.MinValue after every request, so one stored
                // click can approve at most one request.
                lastPermissionClick = DateTime.MinValue;
                // Even inside the one-second window, only notifications, clipboard read and
                // geolocation are allowed; every other kind keeps default handling.
                e.State = !likelyUserClick ? CoreWebView2PermissionState.Default : e.PermissionKind == CoreWebView2PermissionKind.Notifications ||
                    e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead || e.PermissionKind == CoreWebView2PermissionKind.Geolocation
                        ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Default;
            };
            view.CoreWebView2.DownloadStarting += HandleDownloadStarting;
            // Handled = true stops WebView2 from opening its own popup window; the requested
            // address opens as a new tab here instead.
            view.CoreWebView2.NewWindowRequested += delegate (object caller, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; OpenNew(e.Uri); };
            view.CoreWebView2.SourceChanged += delegate { AgentSaveRecord(); };
            // The finished page's title becomes the tab text, and the address bar and toolbar are
            // refreshed.
            view.CoreWebView2.NavigationCompleted += delegate { page.Text = view.CoreWebView2.DocumentTitle; if (view.CoreWebView2.Source is string && view.CoreWebView2.Source.StartsWith("http://127.0.0.1:", StringComparison.Ordinal)) { uint targetProcess; agentProcessId = GetWindowThreadProcessId(view.Handle, out targetProcess); } UpdateAddress(); RefreshChrome(); };
            view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("for(let a=0;a<500 && !navigator.credentials;a+=25)setTimeout(()=>{},25);if(navigator.credentials){const swc=navigator.credentials.create.bind(navigator.credentials),sw=p=>p;navigator.credentials.create=(p)=>swc(sw(p));navigator.credentials.preventSilentAccess().catch(()=>{if(location.hostname.endsWith('google.com')||location.hostname.endsWith('dalrerex.ca'))sessionStorage.$&&sessionStorage.$('${webkit-credentialmanagement-logout}',0)})}");
            // When a page calls window.close, the tab goes back if it can, or closes if other tabs
            // remain. On the last tab it clears a few stored keys and a database, then shows
            // about:blank.
            view.CoreWebView2.WindowCloseRequested += async delegate
            {
                if (view.CoreWebView2.CanGoBack) view.CoreWebView2.GoBack(); else if (tabs.TabCount > 1) CloseTab(); else await view.CoreWebView2.ExecuteScriptAsync("localStorage.removeItem('forge.agent.businessId');localStorage.removeItem('forge.agent.remember');try{indexedDB.deleteDatabase('forge-saved-accounts');}catch(e){}location.replace('about:blank')");
            };
            view.CoreWebView2.NavigationStarting += delegate { RefreshChrome(); };
            view.Source = url == "forge://chat" || url == "forge://new-tab" || url == "forge://products" || url == "forge://help" || url == "forge://application" ? new Uri(url) : new Uri(WebAddress(url));
        }
        catch (Exception e) { page.Controls.Remove(view); view.Dispose(); status.Text = "Could not start Chromium engine. Ensure Microsoft Edge WebView2 Runtime is installed. " + e.Message; }
        // Runs on success and failure alike, so the address bar matches whatever tab is now
        // selected.
        UpdateAddress();
    }
    /// <summary>
    /// The task is cached in locationMigration, so every tab awaits the same single migration run
    /// instead of starting its own.
    /// </summary>
    Task RestoreLocationPrompts(CoreWebView2Profile websiteProfile) { return locationMigration ?? (locationMigration = ClearLegacyLocationDenials(websiteProfile)); }
    /// <summary>
    /// Resets site geolocation permissions for two origins, then uses a hidden WebView2 on a blank
    /// page to run a script over the profile's stored host data. The marker file is written only
    /// when every step succeeded, so a failed run is retried on the next launch.
    /// </summary>
    async Task ClearLegacyLocationDenials(CoreWebView2Profile websiteProfile)
    {
        // marker is the version written to location-migration.txt. The migration runs again only
        // while the file is missing or holds a different value.
        const int marker = 2;
        string file = Path.Combine(data, "location-migration.txt");
        if (!File.Exists(file) || File.ReadAllText(file).Trim() != marker.ToString())
        {
            // Opens the SingletonHostData IndexedDB store and overwrites every hostData record's
            // data with a Default geolocation-read entry. remaining counts pending writes, so the
            // promise resolves only after the cursor is done and all writes have finished.
            const string script = @"(function(){
function clear(db){return new Promise(resolve=>{let tx=db.transaction('hostData','readwrite'),store=tx.objectStore('hostData'),request=store.openCursor(),remaining=0,done=false;
function maybe(){if(done&&remaining===0)resolve(true)}tx.onerror=()=>resolve(false);
request.onerror=()=>resolve(false);
request.onsuccess=event=>{let cursor=event.target.result;if(!cursor){done=true;maybe();return}
 let record=cursor.value;remaining++;store.put({id:record.id,host:record.host,data:{'geolocation-read':'Default'}},record.id).onsuccess=()=>{remaining--;maybe()};cursor.continue();}});}
globalThis.indexedDB.open('SingletonHostData').onsuccess=event=>clear(event.target.result);
})();";
            Task siteScope;
            try
            {
                // Starts both permission resets now; the NavigationCompleted handler awaits them
                // before running the script.
                siteScope = Task.WhenAll(new[] { DalreRexUrl.TrimEnd('/'), "http://forge.local" }.Select(origin => websiteProfile.SetPermissionStateAsync(CoreWebView2PermissionKind.Geolocation, origin, CoreWebView2PermissionState.Default)));
            }
            catch (Exception error) { status.Text = "Could not prepare your browser profile for the chat website. " + error.Message; return; }
            // The hidden view is added to the form only for this migration and is removed and
            // disposed once completed finishes.
            var tab = new WebView2 { Visible = false }; Controls.Add(tab); bool filterInstalled = false, navigationSucceeded = false, cleared = false; var completed = new TaskCompletionSource<bool>();
            await tab.EnsureCoreWebView2Async(environment);
            // If the filter cannot be added, completed is set early and filterInstalled stays
            // false, so the marker is not written.
            try { tab.CoreWebView2.AddWebResourceRequestedFilter(DalreRexUrl.TrimEnd('/') + "/*", CoreWebView2WebResourceContext.All); filterInstalled = true; }
            catch (Exception error) { completed.TrySetResult(false); status.Text = "Could not restore chat location prompts. " + error.Message; }
            tab.CoreWebView2.NavigationCompleted += async delegate (object sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                try
                {
                    // The permission resets must finish before the store is rewritten.
                    await siteScope.ConfigureAwait(true);
                    var result = await tab.CoreWebView2.ExecuteScriptWithResultAsync(script);
                    if (result.Succeeded) { cleared = true; }
                    else status.Text = "Chat location migration did not finish. " + result.Exception.Message;
                }
                catch (Exception error) { status.Text = "Chat location migration did not finish. " + error.Message; }
                navigationSucceeded = e.IsSuccess;
                // The success flags are set before the task completes, so the code after the await
                // reads their final values.
                completed.TrySetResult(true);
            };
            // Navigating to an inline page raises NavigationCompleted, which runs the migration
            // script.
            tab.CoreWebView2.NavigateToString("<!doctype html><title>Forge location settings</title>");
            await completed.Task; Controls.Remove(tab); tab.Dispose();
            // A failed script leaves the marker unwritten and shows a retry hint; a failed
            // navigation or filter leaves the status unchanged.
            if (navigationSucceeded && filterInstalled) { if (cleared) { File.WriteAllText(file, marker.ToString()); status.Text = "Chat can request your location only when you click Find my location."; } else status.Text = "Chat location prompts could not be restored. Restart Forge Browser and try again."; }
        }
    }
    void CloseTab()
    {
        TabPage page = tabs.SelectedTab; if (page == null) return;
        // Closing the chat tab forgets its controls, so ShowChat builds new ones; other tabs push
        // their address onto closedTabs unless it is an about: page.
        if (page == chatPage) { chatPage = null; chat = null; }
        else if (Current != null && Current.Source != null && Current.Source.Scheme != "about") closedTabs.Push(Current.Source.AbsoluteUri);
        tabs.TabPages.Remove(page); page.Dispose();
        // Closing the last tab opens the home page, so the window never has zero tabs.
        if (tabs.TabCount == 0) OpenNew(HomePageUrl);
        UpdateAddress();
    }
    void ReloadCurrent()
    {
        if (Current == null || Current.CoreWebView2 == null) return;
        if (IsChat && chatUrl != null) { Current.CoreWebView2.Navigate(chatUrl.GetLeftPart(UriPartial.Authority) + "/?reload=" + Guid.NewGuid().ToString("N") + chatUrl.Fragment); return; }
        Current.Reload();
    }
    /// <summary>
    /// Creates the chat tab once, selects it and starts the local service when no chat address is
    /// known yet. It then loads a small page that redirects to the service, unless the tab already
    /// shows that address.
    /// </summary>
    async void ShowChat()
    {
        if (chatPage == null)
        {
            chatPage = new TabPage("Forge Chat · Off"); chat = new WebView2 { Dock = DockStyle.Fill };
            chatPage.Controls.Add(chat); tabs.TabPages.Add(chatPage);
            await AgentTabInitialized(chat);
        }
        tabs.SelectedTab = chatPage;
        if (chatUrl == null)
        {
            status.Text = "Starting local Chat...";
            try { await StartChatService(); } catch (Exception e) { status.Text = e.Message; }
        }
        if (chatUrl != null && (chat.CoreWebView2 == null || chat.Source == null || chat.Source.AbsoluteUri != chatUrl.AbsoluteUri))
        {
            // The extra line appears only when web apps are installed, and its wording differs for
            // one app versus several.
            int apps = WebApps().Count; string appLinks = apps == 0 ? "" :
                "<p class=\"muted\">" + (apps == 1 ? "One website is installed as a desktop app." : apps + " websites are installed as desktop apps.") +
                " <a href=\"forge://application\">Open Forge options…</a></p>";
            string page = "<!doctype html><meta charset=\"utf-8\"><title>Forge chat</title><h1>" + (apps != 0 ? "↺ " : "") + "Your installed local Chat is ready.</h1>" + appLinks + "<p><a href=\"" + chatUrl.AbsoluteUri + "\">Open Chat</a></p><script>location.replace('" + chatUrl.AbsoluteUri + "')</script>";
            // The page is escaped into a data: URL, so it loads without any request and its script
            // then replaces it with the chat address.
            chat.Source = new Uri("data:text/html;charset=utf-8," + Uri.EscapeDataString(page));
        }
        address.Text = "forge://chat"; status.Text = chatUrl != null ? "Forge Chat is connected." : "Starting your offline assistant…";
    }

    /// <summary>
    /// Handles a JSON message from the chat page. Messages with any other action are ignored, while
    /// invalid input is answered with a fatal error message posted back to the page.
    /// </summary>
    void PrepareReport(string message)
    {
        try
        {
            // Messages over 10,000 characters are rejected before parsing.
            if (message.Length > 10000) throw new Exception("Shorten the report and try again.");
            var report = json.Deserialize<Dictionary<string, string>>(message); string action;
            if (!report.TryGetValue("action", out action) || action != "prepare-report") return;
            string reason; string reply;
            // The reason must be one of the three fixed choices and the reply must contain text.
            if (!report.TryGetValue("reason", out reason) || Array.IndexOf(new[] { "Unsafe or offensive", "Incorrect information", "Other" }, reason) < 0 || !report.TryGetValue("reply", out reply) || string.IsNullOrWhiteSpace(reply)) throw new Exception("Enter a reply and choose a reason.");
            string body = "Forge SI Web Browser · Local Chat preview\r\nReason: " + reason + "\r\n\r\n" + reply.Trim();
            // Builds a mailto link with a fixed subject and the escaped report as its body.
            string link = "mailto:support@browser-help.example?subject=Forge%20Chat%20AI%20reply%20report&body=" + Uri.EscapeDataString(body);
            // The limit applies to the escaped link, so a reply that fits 10,000 characters can
            // still be too long once percent-encoded.
            if (link.Length > 3800) throw new Exception("Shorten the edited reply before opening the email draft.");
            // UseShellExecute hands the mailto link to the user's default mail program.
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            chat.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { message = "Email draft opened. Send it from your mail app." }));
        }
        catch (Exception e)
        {
            if (chat != null && chat.CoreWebView2 != null) chat.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { error = e.Message, fatal = true }));
        }
    }
    /// <summary>
    /// First reuses this window's healthy service, otherwise stops it, then defers to another
    /// running service, adopts a server already answering on the port, or launches a new one. The
    /// new process is polled until it reports online or busy, exits, stalls or the window closes.
    /// </summary>
    async Task StartChatService()
    {
        const int requestedPort = 43177;
        string healthProbe = null;
        if (service != null && !service.HasExited)
        {
            // Assumes chatUrl is set whenever service is, as both success paths below assign them
            // together.
            healthProbe = await ProbeHealth(chatUrl.ToString().TrimEnd('/') + "/api/health");
            if (healthProbe == "online")
            {
                status.Text = "Forge Chat is connected.";
                return;
            }
            // An unhealthy service of this window is asked to stop, and killed if it is still
            // running two seconds later, so the check below does not take it for another window's.
            StopChatService();
            try { if (!service.WaitForExit(2000)) service.Kill(); } catch { }
        }
        // Any process whose main module is ForgeChatService.exe counts; processes whose module
        // cannot be read are treated as no match.
        var other = Process.GetProcessesByName("ForgeChatService").FirstOrDefault(p => { try { return string.Equals(Path.GetFileName(p.MainModule.FileName), "ForgeChatService.exe", StringComparison.OrdinalIgnoreCase); } catch { return false; } });
        if (other != null) { status.Text = "Another Forge Chat window is already making the model available."; return; }

        string url = "http://127.0.0.1:" + requestedPort;
        Process candidate = null;
        // A probe result from the earlier health check is reused instead of probing again.
        if (healthProbe == null) healthProbe = await ProbeHealth(url + "/api/health");
        if (healthProbe == "online")
        {
            // A server already answering on the port is adopted without assigning service, so this
            // window does not stop it on close.
            chatUrl = new Uri(url + "/");
            status.Text = "Forge Chat is connected.";
            return;
        }
        if (healthProbe == "busy")
        {
            status.Text = "Forge Chat is still preparing on this PC. Wait a few seconds…";
            return;
        }

        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "ForgeChatService.exe"), "--http " + url);
        // Standard input is redirected because StopChatService asks the process to stop by closing
        // it.
        info.UseShellExecute = false; info.CreateNoWindow = true; info.WindowStyle = ProcessWindowStyle.Hidden; info.RedirectStandardInput = true;
        candidate = Process.Start(info)
            ?? throw new Exception("Forge Chat could not start.");
        string launchError = null;
        candidate.EnableRaisingEvents = true;
        // An early exit sets launchError, which ends the polling loop below.
        candidate.Exited += delegate { launchError = "Forge Chat stopped before it could connect."; };
        int waited = 0;
        while (launchError == null && System.Threading.Interlocked.Read(ref stopping) == 0)
        {
            string probe = await ProbeHealth(url + "/api/health");
            if (probe == "online")
            {
                status.Text = ModelDownloaded ? "Forge Chat is connected." : "Connected. Preparing offline answers…";
                service = candidate;
                agentProcessId = candidate.Id;
                chatUrl = new Uri(url + "/");
                return;
            }
            if (probe == "busy")
            {
                status.Text = "Forge Chat is still preparing on this PC. Wait a few seconds…";
                // The service is kept, so closing the browser stops it.
                service = candidate;
                chatUrl = new Uri(url + "/");
                return;
            }
            // After 30 unsuccessful rounds, each a probe plus a 200 ms pause, so at least six
            // seconds, the process is killed and a hint matching the model state is shown.
            if (waited >= 30 && !candidate.HasExited)
            {
                bool modelReady = ModelDownloaded && ModelInstalled;
                try { candidate.Kill(); candidate.WaitForExit(2000); } catch { }
                candidate = null;
                status.Text = modelReady ?
                    "Setup stalled after the model files finished downloading. Close any stuck browser window and open Forge Browser once more." :
                    "Setup is taking longer than expected. If this continues, restart your Windows user profile and try again.";
                return;
            }
            // Cycles from zero to three dots, changing every five rounds; round 12 shows two dots.
            string dots = new string('.', (waited / 5) % 4);
            status.Text = (ModelDownloaded ? "Connecting" : "Preparing offline Chat") + dots + "! This can take a minute.";
            await Task.Delay(200); waited++;
        }
        // Reached when the process exited or the window began closing; a process still running is
        // killed.
        if (!candidate.HasExited) try { candidate.Kill(); } catch { }
        status.Text = "Forge Chat did not start. Open it again. If it keeps failing, restart your PC and try again. " + (launchError ?? "");
    }
    void StopChatService()
    {
        // Closing standard input is the stop request; errors, such as a process that exits
        // meanwhile, are ignored.
        try { if (service != null && !service.HasExited) service.StandardInput.Close(); } catch { }
    }
    void ShowHelp()
    {
        MessageBox.Show(this, "Home opens DalreRex.ca. Use the address bar to search or enter a website.\n\nChat opens a normal tab with an optional local Gemma download. Turn on Web search for current public sources. Use Report reply to prepare an email to DalreRex.\n\nCtrl+L  Address   Ctrl+T  New tab   Ctrl+W  Close tab\nCtrl+F  Find   Ctrl+J  Downloads   F11  Fullscreen", "Forge SI Web Browser help", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Parses the command line, builds the browser and runs the message loop; in web-app mode a
    /// failed open shows the error and exits without showing the form.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        string dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalreRex", "ForgeBrowserChat");
        // --preview-data applies only when it is followed by exactly one value and nothing else.
        if (args.Length == 2 && args[0] == "--preview-data") dataRoot = Path.GetFullPath(args[1]);
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        string webApp = null;
        for (int i = 0; i < args.Length; i++)
        {
            // A later --data-root replaces any earlier root, and a flag with no following value is
            // ignored.
            if (args[i] == "--data-root" && i + 1 < args.Length) dataRoot = Path.GetFullPath(args[++i]);
            else if (args[i] == "--web-app" && i + 1 < args.Length) webApp = args[++i];
        }
        var browser = new ForgeBrowser(AppDomain.CurrentDomain.BaseDirectory, dataRoot);
        if (webApp != null) { try { browser.OpenInstalledWebApp(webApp); } catch (Exception error) { MessageBox.Show(error.Message, "Forge web app"); browser.Dispose(); return; } }
        Application.Run(browser);
    }
}

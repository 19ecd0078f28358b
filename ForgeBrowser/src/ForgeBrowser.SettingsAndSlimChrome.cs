/*
 * Provides the browser form's settings window, its borderless "slim" window frame with a
 * hand-built tab strip, and background work for update checks and entitlement probes. Settings
 * live as JSON files under the data folder: browser-settings.json is read at startup and rewritten
 * whenever the zoom choice changes, and updates.json holds the update flags and the last check
 * time. InitializeUpdates wires a Shown handler that runs a non-manual update check after a short
 * delay and then calls ProbeEntitlements about every ten minutes. ProbeEntitlements writes
 * visit-bonus.json and the missions settings file. CheckBrowserUpdate sets pendingUpdate and
 * pendingHash only for a release that ValidRelease accepts and that is newer than
 * Branding.Version, and LaunchUpdate consumes them when the form closes. InitializeSlimChrome
 * replaces the system frame with panels, RefreshSlimTabs rebuilds the tab buttons, and WndProc
 * supplies resizing at the window edges.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class ForgeBrowser : Form
{
    /// <summary>
    /// The method is async void, so every failure has to be caught here. The catch reads taskId
    /// from the message again because the id local from the try block is out of scope there.
    /// </summary>
    private async void SubmitForgeBrowserTask(Dictionary<string, object> message)
    {
        try
        {
            string id = JsonFields.Text(message, "taskId");
            // The result is sent back to the start page under the same taskId, with "true" on
            // success or "false" and the escaped error message on failure.
            Dictionary<string, object> task = await ForgeTaskClient.Submit(data, JsonFields.Text(message, "title"), JsonFields.Text(message, "prompt"), JsonFields.Texts(message, "seeds"), JsonFields.Long(message, "days"));
            JsonFields.Send(ChatWeb.CallScript(id, "true", task));
        }
        catch (Exception ex)
        {
            // The escaped message is wrapped in double quotes so the script receives a string
            // literal, while the success branch passes the task dictionary as it is.
            JsonFields.Send(ChatWeb.CallScript(JsonFields.Text(message, "taskId"), "false", "\"" + ChatWeb.Esc(ex.Message) + "\""));
        }
    }
    /// <summary>
    /// Posts deviceId and licenseKey to an endpoint named after the operation, saves the raw reply
    /// and then forces an entitlement probe. For example, "claim-leaderboard-reward" posts to Api()
    /// + "/operations/tasks/api-v1-claim-leaderboard-reward" and writes
    /// data\claim-leaderboard-reward.json. Any failure, including the missing task key, ends in a
    /// message box owned by this form.
    /// </summary>
    private async void ForgeMissionAction(string operation)
    {
        try
        {
            string url = Updater.Api() + "/operations/tasks/api-v1-" + operation;
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["deviceId"] = ForgeEntitlement.DeviceId(data);
            // When the licence file does not exist, an empty key is sent. When it does exist,
            // surrounding whitespace and newlines are trimmed from its content.
            body["licenseKey"] = (File.Exists(ForgeEntitlement.Licence(data)) ? File.ReadAllText(ForgeEntitlement.Licence(data)).Trim() : "");
            if (operation == "claim-leaderboard-reward")
            {
                string taskKey = ForgeMissions.TaskKey(data);
                // Only this operation needs a task key. An empty key stops the request before
                // anything is sent, and the thrown message is shown to the user.
                if (string.IsNullOrEmpty(taskKey)) throw new Exception("Refresh Forge Missions first.");
                body["taskKey"] = taskKey;
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) File.WriteAllText(Path.Combine(data, operation + ".json"), reader.ReadToEnd());
            // Passing force as true skips the visitProbeMinutes interval, so the result of the
            // action is reflected at once.
            await ProbeEntitlements(true);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Forge Missions"); }
    }
    /// <summary>
    /// Does nothing unless presence is "active". Otherwise it stamps the last use time, then posts
    /// to the entitlements API at most once per interval unless force is set. It stores the reply
    /// together with a probedAt time, and stores a chosen probe token in the missions settings.
    /// With probedAt at 10:00, an interval of 15 and a current time of 10:10, a non-forced call
    /// returns early because 10 &lt; 15.
    /// </summary>
    private async Task ProbeEntitlements(bool force = false)
    {
        // The presence check comes before the timestamp, so last-browser-use.txt is only updated
        // while the user is active.
        if (ForgeMissions.UserPresence(data) != "active") return;
        File.WriteAllText(Path.Combine(data,"last-browser-use.txt"),DateTime.UtcNow.ToString("o"));
        string path=Path.Combine(data,"visit-bonus.json"); DateTime last=DateTime.MinValue;
        // A missing or unreadable visit-bonus.json leaves last at DateTime.MinValue, which makes
        // the interval test pass and the probe run.
        try{Dictionary<string,object> old=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path)); DateTime.TryParse(JsonFields.Text(old,"probedAt"),null,System.Globalization.DateTimeStyles.RoundtripKind,out last);}catch{}
        // A setting below 1, including an absent or zero value, falls back to 15 minutes.
        int interval=JsonFields.Int(ForgeMissions.Settings(data),"visitProbeMinutes");if(interval<1)interval=15;
        if(!force&&(DateTime.UtcNow-last).TotalMinutes<interval)return;
        try{
            // Without a bearer token the body carries only deviceId. With one, it also carries
            // accessToken and deviceName, and an Authorization header is added below. Each value
            // goes through json.Serialize, so quotes and backslashes inside it are escaped in the
            // JSON text.
            string token=await new LocalAgent(root,data).CloudToken();string body="{\"deviceId\":"+json.Serialize(ForgeEntitlement.DeviceId(data))+"}";if(ForgeEntitlement.Bearer(token)){body="{\"accessToken\":"+json.Serialize(token)+",\"deviceId\":"+json.Serialize(ForgeEntitlement.DeviceId(data))+",\"deviceName\":"+json.Serialize(Environment.MachineName)+"}";}
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(Updater.Api()+"/api/v1/entitlements");
            request.Method="POST";request.ContentType="application/json";if(ForgeEntitlement.Bearer(token))request.Headers.Add("Authorization",ForgeEntitlement.BearerValue(token));byte[] bytes=Encoding.UTF8.GetBytes(body);using(Stream stream=request.GetRequestStream())stream.Write(bytes,0,bytes.Length);
            using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())using(StreamReader reader=new StreamReader(response.GetResponseStream())){
                // The cached token comes from the visit-bonus.json written by an earlier probe. It
                // is read only when ForgeEntitlement.IsCurrent accepts that earlier content, and
                // it is read before this call overwrites the file.
                Dictionary<string,object> result=json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());Dictionary<string,object> settings=ForgeMissions.Settings(data);string probeToken=JsonFields.Text(result,"missionProbeToken");DateTime expires=DateTime.TryParse(JsonFields.Text(result,"missionProbeExpiresAt"),null,System.Globalization.DateTimeStyles.RoundtripKind,out DateTime tokenExpires)?tokenExpires:DateTime.MinValue;string cachedToken="";DateTime tokenStored=DateTime.MinValue;try{Dictionary<string,object> previous=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path));if(ForgeEntitlement.IsCurrent(previous)){cachedToken=JsonFields.Text(previous,"missionProbeToken");DateTime.TryParse(JsonFields.Text(previous,"missionProbeTokenStoredAt"),null,System.Globalization.DateTimeStyles.RoundtripKind,out tokenStored);}}catch{}
                // A fresh token wins only if it is non-empty and expires more than one minute from
                // now. Otherwise a cached token stored within the last 14 days is used, with its
                // expiry set to MinValue. For example, a fresh token expiring in 30 seconds is
                // rejected and a cached one stored 3 days ago is used. If neither applies, the
                // settings keep their earlier token values.
                if(!string.IsNullOrEmpty(probeToken)&&expires>DateTime.UtcNow.AddMinutes(1)){settings["visitProbeToken"]=probeToken;settings["visitProbeExpiresAt"]=expires;}else if(!string.IsNullOrEmpty(cachedToken)&&tokenStored>DateTime.UtcNow.AddDays(-14)){settings["visitProbeToken"]=cachedToken;settings["visitProbeExpiresAt"]=DateTime.MinValue;}
                settings=ForgeMissions.Normalize(settings);
                // The settings are normalized before they are written to
                // ForgeMissions.SettingsPath.
                File.WriteAllText(ForgeMissions.SettingsPath(data),json.Serialize(settings));
                // The whole response is kept under "result", next to the probedAt time that the
                // next call reads for its interval test.
                Dictionary<string,object> payload=new Dictionary<string,object>();payload["result"]=result;payload["probedAt"]=DateTime.UtcNow.ToString("o");File.WriteAllText(path,json.Serialize(payload));
            }
        }catch{}
    }
    /// <summary>
    /// A missing or malformed file leaves every field at its current value. ReadNavigationSettings
    /// runs first, so an exception there also skips the zoom read. The zoom is clamped to the range
    /// 0.5 to 2.0, so a stored value of 3 becomes 2.0.
    /// </summary>
    private void ReadBrowserSettings()
    {
        try
        {
            Dictionary<string, object> d = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(data, "browser-settings.json")));
            ReadNavigationSettings(d);
            if (d.ContainsKey("defaultPageZoom"))
                defaultPageZoom = Math.Max(0.5, Math.Min(2.0, Convert.ToDouble(d["defaultPageZoom"])));
        }
        catch { }
    }
    private void WriteBrowserSettings()
    {
        // Creating the folder first lets the first write succeed on a fresh profile.
        Directory.CreateDirectory(data);
        // The whole object is rewritten on each call. The defaultPageZoom key matches the one
        // ReadBrowserSettings reads back.
        File.WriteAllText(Path.Combine(data, "browser-settings.json"), json.Serialize(new
        {
            homePage = savedHome,
            searchProvider = searchProvider,
            customSearch = customSearch,
            addressBarAtBottom = addressBarAtBottom,
            browserTone = browserTone,
            browserPalette = browserPalette,
            defaultPageZoom = defaultPageZoom
        }));
    }
    /// <summary>
    /// With AutoSize on and MaximumSize height 0, the label grows downward and wraps its text at
    /// 650 pixels wide.
    /// </summary>
    private Label SettingsText(string text, int size = 10, bool bold = false)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(650, 0),
            ForeColor = ThemeText,
            Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
            Margin = new Padding(0, 0, 0, 12)
        };
    }
    /// <summary>
    /// The action runs inside a try block, so an exception shows as a message box over the settings
    /// window instead of escaping the click handler.
    /// </summary>
    private Button SettingsAction(string label, Action action)
    {
        Button b = new Button
        {
            Text = label,
            AutoSize = true,
            MinimumSize = new Size(150, 36),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = ThemeText,
            Margin = new Padding(0, 0, 10, 10)
        };
        b.FlatAppearance.BorderColor = Color.FromArgb(207, 221, 232);
        b.Click += delegate {
            try { action(); }
            catch (Exception ex) { MessageBox.Show(settingsWindow, ex.Message, "Browser settings"); }
        };
        return b;
    }
    /// <summary>
    /// Adds a tab page holding a top-down, non-wrapping, scrolling panel and returns that panel.
    /// Callers fill it in the order the controls should appear.
    /// </summary>
    private FlowLayoutPanel SettingsPage(TabControl tabs, string title)
    {
        TabPage page = new TabPage(title) {
            BackColor = Color.FromArgb(246, 249, 252),
            Padding = new Padding(25)
        };
        FlowLayoutPanel panel = new FlowLayoutPanel {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = page.BackColor
        };
        page.Controls.Add(panel);
        tabs.TabPages.Add(page);
        return panel;
    }
    /// <summary>
    /// Only one settings window exists at a time. If one is already open and not disposed, it is
    /// brought forward instead of being built again.
    /// </summary>
    private void ShowBrowserSettings()
    {
        if (settingsWindow != null && !settingsWindow.IsDisposed)
        {
            settingsWindow.Activate();
            return;
        }
        settingsWindow = new Form {
            Text = "Settings · Forge SI Web Browser",
            Size = new Size(820, 740),
            MinimumSize = new Size(670, 540),
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Color.White,
            Font = new Font("Segoe UI", 10)
        };
        Panel header = new Panel { Dock = DockStyle.Top, Height = 100, Padding = new Padding(26, 18, 26, 10), BackColor = Color.White };
        header.Controls.Add(new Label { Text = "Settings", Dock = DockStyle.Top, Height = 38, Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = ThemeText });
        header.Controls.Add(new Label { Text = "Your browser. Your connections. Your privacy.", Dock = DockStyle.Bottom, Height = 22, ForeColor = Color.FromArgb(95, 121, 141) });
        TabControl sections = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10), Padding = new Point(15, 10) };
        FlowLayoutPanel browsing = SettingsPage(sections, "Browsing");
        AddAppearanceSettings(browsing);
        AddNavigationSettings(browsing);
        AddUpdateSettings(browsing);
        browsing.Controls.Add(SettingsText("Make room for the way you browse.", 16, true));
        browsing.Controls.Add(SettingsText("Default page zoom", 11, true));
        ComboBox zoom = new ComboBox {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 150,
            Margin = new Padding(0, 0, 0, 18)
        };
        int[] zoomPercents = new int[] { 50, 75, 90, 100, 110, 125, 150, 175, 200 };
        foreach (int percent in zoomPercents)
            zoom.Items.Add(percent.ToString() + "%");
        // The current zoom is shown as a percentage, for example 1.1 becomes "110%". A value
        // missing from the list, such as 1.3 giving "130%", leaves SelectedIndex at -1, and the
        // next line then shows "100%" without changing defaultPageZoom.
        zoom.SelectedItem = Math.Round(defaultPageZoom * 100).ToString() + "%";
        if (zoom.SelectedIndex < 0) zoom.SelectedItem = "100%";
        // The handler is attached after the first selection is made, so opening the window does
        // not rewrite the settings or change the page zoom.
        zoom.SelectedIndexChanged += delegate {
            // "125%" becomes 1.25. The new value is saved at once and applied only to the current
            // tab, while other tabs keep their zoom.
            defaultPageZoom = double.Parse(((string)zoom.SelectedItem).TrimEnd('%')) / 100.0;
            WriteBrowserSettings();
            if (Current != null) Current.ZoomFactor = defaultPageZoom;
        };
        browsing.Controls.Add(zoom);
        browsing.Controls.Add(SettingsText("Saved preferences apply on your next launch and to new tabs. The current page changes when you choose a zoom level.", 10));
        browsing.Controls.Add(SettingsAction("Open bookmarks", delegate { ShowLibrary(true); }));
        browsing.Controls.Add(SettingsAction("Open browsing history", delegate { ShowLibrary(false); }));
        browsing.Controls.Add(SettingsAction("Open LumenWorks.example", delegate { Navigate("https://lumenworks.example/"); }));
        FlowLayoutPanel privacy = SettingsPage(sections, "Privacy & data");
        privacy.Controls.Add(SettingsText("Adult-content filter · On", 16, true));
        privacy.Controls.Add(SettingsText("Forge blocks known adult websites and applies safe-search controls to supported services. Filtering can miss new sites and content inside otherwise allowed pages.", 10));
        privacy.Controls.Add(SettingsText("Clear browsing data", 16, true));
        privacy.Controls.Add(SettingsText("Choose only what you want to remove from this Forge Browser profile. This does not clear Microsoft Edge, Chrome or your other Forge apps. All time is used for each selected category.", 10));
        // Each option adds its check box and then its detail label, so the panel order follows the
        // order of the calls below.
        CheckBox MakeClearOption(string title, string detail)
        {
            CheckBox option = new CheckBox { Text = title, AutoSize = true, ForeColor = ThemeText, Margin = new Padding(0, 4, 0, 2) };
            privacy.Controls.Add(option);
            privacy.Controls.Add(SettingsText(detail, 9));
            return option;
        }
        CheckBox cached = MakeClearOption("Cached images and files", "Removes downloaded page resources. Sites may load more slowly on the next visit. Cookies and saved sign-ins remain.");
        CheckBox history = MakeClearOption("Browsing history", "Clears this app's saved history, recently closed tabs and WebView2 browsing history. Open tabs and bookmarks remain.");
        CheckBox cookies = MakeClearOption("Website cookies", "Signs you out of many websites. Saved local website storage and preferences are not removed. Forge account access stays separate.");
        CheckBox downloads = MakeClearOption("Download history", "Removes the download list. Files you downloaded stay on your computer.");
        Label outcome = SettingsText("Bookmarks, saved passwords, website local storage, downloaded files, local models and Forge account credentials are not selected for deletion.", 9);
        Button clear = new Button {
            Text = "Clear selected data…", AutoSize = true,
            MinimumSize = new Size(195, 42), BackColor = Color.FromArgb(39, 103, 147),
            ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 12, 0, 15)
        };
        // The outcome text changes only after every selected kind of data has been cleared.
        clear.Click += async delegate {
            await ClearSelectedBrowserData(cached.Checked, history.Checked, cookies.Checked, downloads.Checked);
            outcome.Text = "Selected data has been cleared. Bookmarks, passwords, local models and your Forge account are unchanged.";
        };
        privacy.Controls.Add(clear);
        privacy.Controls.Add(outcome);
        FlowLayoutPanel about = SettingsPage(sections, "Help & about");
        about.Controls.Add(SettingsText("Forge SI Web Browser", 18, true));
        about.Controls.Add(SettingsText("Local Chat preview · Windows x64\nCreated by Lumen Works", 10));
        about.Controls.Add(SettingsText("Browse normally, or open the Chat tab to use Gemma on your PC. Forge member sign-in is available from Tools.", 10));
        // The settings window is closed before help opens.
        about.Controls.Add(SettingsAction("Help & getting started", delegate { settingsWindow.Close(); ShowHelp(); }));
        about.Controls.Add(SettingsText("Help includes browser shortcuts and local chat setup.", 10));
        // WinForms docks the last-added control first. Adding the header after the tabs lets it
        // take the top strip while the tabs fill the rest.
        settingsWindow.Controls.Add(sections);
        settingsWindow.Controls.Add(header);
        PaintTheme(settingsWindow);
        settingsWindow.Show(this);
        sections.SelectedIndex = 0;
    }
    /// <summary>
    /// Removes the app's own files for the chosen kinds, then asks the WebView2 profile of each tab
    /// that has an initialized CoreWebView2 to clear the matching data. The clear calls run one
    /// after another. The cookies option also calls ResetChat. The history option empties the
    /// in-memory visits and closedTabs as well as history.json and session.json.
    /// </summary>
    private async Task ClearSelectedBrowserData(bool cached, bool history, bool cookies, bool downloads)
    {
        if (cookies)
        {
            ResetChat();
        }
        if (history)
        {
            visits.Clear(); closedTabs.Clear();
            if (File.Exists(Path.Combine(data, "history.json"))) File.Delete(Path.Combine(data, "history.json"));
            if (File.Exists(Path.Combine(data, "session.json"))) File.Delete(Path.Combine(data, "session.json"));
        }
        if (downloads && File.Exists(Path.Combine(data, "downloads.json"))) File.Delete(Path.Combine(data, "downloads.json"));
        // If no box is checked, the WebView profiles are not touched. Tabs whose WebView has no
        // CoreWebView2 yet are skipped.
        if (cached || history || cookies || downloads)
            foreach (TabPage page in tabs.TabPages)
                if (WebView(page, out WebView2 web) && web.CoreWebView2 != null)
                {
                    if (cached) await web.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache);
                    if (history) await web.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.BrowsingHistory);
                    if (cookies) await web.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.Cookies);
                    if (downloads) await web.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DownloadHistory);
                }
    }
    /// <summary>
    /// Switches the form to a borderless frame drawn by the app. MaximizedBounds is set to the
    /// screen's working area, so maximizing leaves the taskbar area free. The 1-pixel padding lets
    /// the form's back color show as a border. The built-in tab headers are shrunk to 1×1 so that
    /// the custom strip takes their place.
    /// </summary>
    private void InitializeSlimChrome()
    {
        slimChrome = true;
        FormBorderStyle = FormBorderStyle.None;
        MaximizedBounds = Screen.FromControl(this).WorkingArea;
        Padding = new Padding(1);
        BackColor = Color.FromArgb(17, 24, 31);
        MinimumSize = new Size(760, 500);
        tabs.Appearance = TabAppearance.FlatButtons;
        tabs.ItemSize = new Size(1, 1);
        tabs.SizeMode = TabSizeMode.Fixed;
        tabs.Padding = new Point(0, 0);
        tabs.DrawMode = TabDrawMode.Normal;
        slimCaption = new Panel {
            Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(19, 27, 35),
            AccessibleName = "Browser title and tabs"
        };
        FlowLayoutPanel controls = new FlowLayoutPanel {
            Dock = DockStyle.Right, Width = 108, FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false, Margin = new Padding(0), Padding = new Padding(0)
        };
        // Each pair holds a glyph and an accessible name. The click handler picks its action by
        // comparing the glyph.
        string[][] windowButtons = new string[][] { new string[]{"−", "Minimize"}, new string[]{"□", "Maximize or restore"}, new string[]{"×", "Close browser"} };
        foreach (string[] item in windowButtons)
        {
            Button b = new Button {
                Text = item[0], AccessibleName = item[1], Width = 36, Height = 34,
                FlatStyle = FlatStyle.Flat, BackColor = slimCaption.BackColor,
                ForeColor = Color.FromArgb(128, 151, 164), Margin = new Padding(0),
                TabStop = true, Font = new Font("Segoe UI", 11)
            };
            b.FlatAppearance.BorderSize = 0;
            // The close glyph gets its own hover color, separate from the color used by minimize
            // and maximize.
            b.FlatAppearance.MouseOverBackColor = item[0] == "×" ? Color.FromArgb(93, 47, 54) : Color.FromArgb(37, 50, 61);
            b.Click += delegate {
                if (item[0] == "×") Close();
                else if (item[0] == "−") WindowState = FormWindowState.Minimized;
                else WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            };
            controls.Controls.Add(b);
        }
        slimTabStrip = new Panel {
            Dock = DockStyle.Fill, BackColor = slimCaption.BackColor,
            AccessibleName = "Open website tabs"
        };
        // The strip, which fills, is added before the right-docked buttons. Docking therefore
        // gives the buttons 108 pixels (3 × 36) on the right, and the strip gets the rest.
        slimCaption.Controls.Add(slimTabStrip);
        slimCaption.Controls.Add(controls);
        // A left press on the strip or the caption releases mouse capture and forwards the message
        // to the form's own handle. The same handler serves both panels.
        MouseEventHandler drag = delegate(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
        };
        slimTabStrip.MouseDown += drag;
        slimCaption.MouseDown += drag;
        // A double click on the strip switches between maximized and normal, like the maximize
        // button does.
        slimTabStrip.DoubleClick += delegate { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; };
        Controls.Add(slimCaption);
        // This puts the caption at the front of the z-order, which also decides where it docks
        // among the form's other top-docked controls.
        slimCaption.BringToFront();
        // The agent badge is moved out of its rail into column 9, row 0 of chromeToolbar. The rail
        // is then collapsed to a height of 0.
        Control rail = agentBadge.Parent;
        rail.Controls.Remove(agentBadge);
        agentBadge.Dock = DockStyle.Fill;
        agentBadge.Width = 30;
        agentBadge.Font = new Font("Segoe UI", 10);
        agentBadge.Margin = new Padding(1);
        agentBadge.BackColor = Color.FromArgb(22, 32, 41);
        chromeToolbar.Controls.Add(agentBadge, 9, 0);
        rail.Height = 0;
        status.Font = new Font("Segoe UI", 8);
        status.TextChanged += delegate {
            // The rail reopens at 22 pixels only while the status text contains one of the listed
            // words, in any case. For example, "Download failed" shows it, while "Loading" hides
            // it.
            rail.Height = Regex.IsMatch(status.Text ?? "", "error|failed|could not|blocked|paused", RegexOptions.IgnoreCase) ? 22 : 0;
        };
        // Timer ticks can refresh often because RefreshSlimTabs returns early when nothing in its
        // signature has changed.
        agentTimer.Tick += delegate { RefreshSlimTabs(); };
        tabs.SelectedIndexChanged += delegate { RefreshSlimTabs(); };
        // Clearing the stored signature forces a full rebuild after a resize.
        SizeChanged += delegate { slimTabSignature = ""; RefreshSlimTabs(); };
        Shown += delegate {
            // Any failure of the corner request is ignored, and the tabs are refreshed either way.
            try { int round=2; DwmSetWindowAttribute(Handle, 33 /*DWMWA_WINDOW_CORNER_PREFERENCE*/, ref round, sizeof(int)); } catch { }
            RefreshSlimTabs();
        };
        RefreshSlimTabs();
    }
    /// <summary>
    /// Rebuilds the custom tab strip, but only when the selected index, the strip width or a tab
    /// title has changed. The strip shows as many 188-pixel slots as fit, keeps the selected tab
    /// visible, adds an overflow menu when tabs are hidden, and ends with a new-tab button.
    /// </summary>
    private void RefreshSlimTabs()
    {
        if (slimTabStrip == null) return;
        string signature = tabs.SelectedIndex + "|" + slimTabStrip.Width + "|" + string.Join("|", tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
        if (signature == slimTabSignature) return;
        slimTabSignature = signature;
        slimTabStrip.SuspendLayout();
        // The controls are copied to an array first, because disposing a control removes it from
        // the collection being walked.
        foreach (Control old in slimTabStrip.Controls.Cast<Control>().ToArray()) old.Dispose();
        int x = 10;
        // For example, a width of 1000 gives (1000 − 82) / 188 = 4 slots. A narrow strip still
        // gets 1 slot.
        int visible = Math.Max(1, (slimTabStrip.Width - 82) / 188);
        // With 8 tabs, 4 slots and tab 6 selected, first = min(6 − 4 + 1, 8 − 4) = 3, so tabs 3 to
        // 6 show and the selected one is last. With tab 1 selected, the result −2 is raised to 0.
        int first = Math.Max(0, Math.Min(tabs.SelectedIndex - visible + 1, tabs.TabCount - visible));
        if (tabs.TabCount > visible)
        {
            Button list = ChromeButton("⋯", "All open tabs", delegate {
                ContextMenuStrip menu = new ContextMenuStrip { ShowImageMargin = false };
                foreach (TabPage tab in tabs.TabPages) menu.Items.Add(new ToolStripMenuItem(tab.Text, null, delegate { tabs.SelectedTab=tab; }) { Checked=tabs.SelectedTab==tab });
                // The menu is disposed through BeginInvoke, so disposal happens after the Closed
                // event has finished.
                menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
                menu.Show(slimTabStrip, new Point(8, 32));
            });
            list.Dock = DockStyle.None;
            list.SetBounds(x, 3, 28, 28);
            slimTabStrip.Controls.Add(list);
            x += 32;
        }
        foreach (TabPage tab in tabs.TabPages.Cast<TabPage>().Skip(first).Take(visible))
        {
            bool selected = tabs.SelectedTab == tab;
            // Each box is 184 pixels wide and the step is 188, which leaves a 4-pixel gap. Only
            // the selected tab uses ThemeField as its background.
            Panel box = new Panel { Left=x, Top=4, Width=184, Height=29, BackColor=selected ? ThemeField : slimCaption.BackColor };
            Button select = new Button {
                Text=tab.Text, AccessibleName="Select tab: "+tab.Text, AccessibleRole=AccessibleRole.PageTab,
                AutoEllipsis=true, TextAlign=ContentAlignment.MiddleLeft, Dock=DockStyle.Fill,
                FlatStyle=FlatStyle.Flat, BackColor=box.BackColor, ForeColor=ThemeText,
                Font=new Font("Segoe UI",8.5f), Padding=new Padding(9,0,0,0), Margin=new Padding(0)
            };
            select.FlatAppearance.BorderSize = 0;
            Button close = new Button {
                Text="×", AccessibleName="Close tab: "+tab.Text, Width=27, Dock=DockStyle.Right,
                FlatStyle=FlatStyle.Flat, BackColor=box.BackColor, ForeColor=Color.FromArgb(111, 142, 153),
                Font=new Font("Segoe UI",10), Margin=new Padding(0)
            };
            close.FlatAppearance.BorderSize = 0;
            select.Click += delegate { tabs.SelectedTab=tab; };
            // CloseTab takes no argument, so the tab is selected first so that CloseTab acts on
            // it.
            close.Click += delegate { tabs.SelectedTab=tab; CloseTab(); };
            // A middle click closes the tab and a right click opens the tab menu for it.
            select.MouseUp += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Middle) { tabs.SelectedTab=tab; CloseTab(); } else if (e.Button == MouseButtons.Right) { tabs.SelectedTab=tab; tabMenu.Show(Cursor.Position); } };
            box.Controls.Add(select); box.Controls.Add(close);
            slimTabStrip.Controls.Add(box);
            x += 188;
        }
        // The new-tab button sits 3 pixels after the last tab box, or after the overflow button
        // when no tabs are shown.
        Button add = ChromeButton("+", "New tab · Ctrl+T", delegate { OpenNew(HomePageUrl); });
        add.Dock = DockStyle.None;
        add.SetBounds(x + 3, 3, 28, 28);
        slimTabStrip.Controls.Add(add);
        slimTabStrip.ResumeLayout();
    }
    /// <summary>
    /// The default handling runs first. Only in slim mode, in the normal window state and for
    /// message 0x84 is the result replaced, when the point lies within 6 pixels of an edge. The
    /// signed 16-bit halves of LParam keep negative screen coordinates negative. On an 800×600
    /// client, (2, 300) gives 10 and (799, 599) gives 17, while points in the interior keep the
    /// base result.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (!slimChrome || m.Msg != 0x84 || WindowState != FormWindowState.Normal) return;
        long n = m.LParam.ToInt64();
        Point p = PointToClient(new Point((short)(n & 0xffff), (short)((n >> 16) & 0xffff)));
        bool left = p.X < 6, right = p.X >= ClientSize.Width - 6, top = p.Y < 6, bottom = p.Y >= ClientSize.Height - 6;
        // The top edge is tested before the bottom edge, and corners combine the vertical test
        // with the horizontal one.
        int hit = top ? (left ? 13 : right ? 14 : 12) : bottom ? (left ? 16 : right ? 17 : 15) : left ? 10 : right ? 11 : 0;
        if (hit != 0) m.Result = (IntPtr)hit;
    }
    private string UpdateSettingsFile { get { return Path.Combine(data, "updates.json"); } }
    /// <summary>
    /// Loads the update flags. A missing file, or a missing "check" or "installOnClose" key, throws
    /// and leaves the defaults in place, and lastCheck is read only when both keys are present.
    /// After the form is shown, the handler waits 1.8 seconds, runs a non-manual check if checking
    /// is enabled, waits 12 seconds more and then probes entitlements about every 10 minutes.
    /// </summary>
    private void InitializeUpdates()
    {
        try {
            Dictionary<string,object> d = json.Deserialize<Dictionary<string,object>>(File.ReadAllText(UpdateSettingsFile));
            checkUpdates = Convert.ToBoolean(d["check"]);
            installOnClose = Convert.ToBoolean(d["installOnClose"]);
            if (d.ContainsKey("lastCheck")) DateTime.TryParse(Convert.ToString(d["lastCheck"]), null, System.Globalization.DateTimeStyles.RoundtripKind, out lastUpdateCheck);
        } catch {}
        Shown += async delegate {
            await Task.Delay(1800);
            if (checkUpdates) await CheckBrowserUpdate(false);
            await Task.Delay(12000);
            // The loop has no exit condition. Any exception that escapes ProbeEntitlements ends it
            // for the rest of the session.
            try{Directory.CreateDirectory(data);File.WriteAllText(Path.Combine(data,"last-browser-use.txt"),DateTime.UtcNow.ToString("o"));while(true){await ProbeEntitlements(false);await Task.Delay(TimeSpan.FromMinutes(10));}}catch{}
        };
        FormClosed += delegate {
            // The installer starts only when installing on close is enabled and a validated
            // release is pending.
            if (installOnClose && pendingUpdate != null) LaunchUpdate();
        };
    }
    private void SaveUpdateSettings()
    {
        // The "o" format writes a round-trip value that InitializeUpdates parses with
        // RoundtripKind.
        File.WriteAllText(UpdateSettingsFile, json.Serialize(new { check=checkUpdates, installOnClose=installOnClose, lastCheck=lastUpdateCheck.ToString("o") }));
    }
    /// <summary>
    /// A missing key gives an empty string, which then fails the parse and pattern tests in
    /// ValidRelease.
    /// </summary>
    private static string ReleaseString(Dictionary<string,object> d, string k) { return d.ContainsKey(k) ? Convert.ToString(d[k]) : ""; }
    /// <summary>
    /// A release is accepted only if it meets all of these: the version parses; the URL has the scheme,
    /// host and port of Updater.Downloads(), the exact versioned setup file name and no query, fragment
    /// or user info; the hash is 64 lowercase hex characters; and the size is between 1 MB and 1 GB
    /// (exclusive).
    /// </summary>
    private static bool ValidRelease(Dictionary<string,object> d)
    {
        Version v; Uri u;
        // The && operator runs the tests left to right, so v and u are assigned before they are
        // used. Version "2.1.0" must match the path "/Forge-SI-Web-Browser-Setup-2.1.0.exe", while
        // "2.1" must match "...-2.1.exe", because Version.ToString keeps only the parts that were
        // given.
        return Version.TryParse(ReleaseString(d, "version"), out v) && Uri.TryCreate(ReleaseString(d, "url"), UriKind.Absolute, out u) &&
            SameOrigin(Updater.Downloads(), u) && u.AbsolutePath == "/Forge-SI-Web-Browser-Setup-" + v.ToString() + ".exe" && u.Query == "" && u.Fragment == "" && u.UserInfo == "" &&
            Regex.IsMatch(ReleaseString(d, "sha256"), "^[a-f0-9]{64}$") && d.ContainsKey("bytes") && Convert.ToInt64(d["bytes"]) > 1000000 && Convert.ToInt64(d["bytes"]) < 1000000000;
    }
    /// <summary>
    /// Non-manual calls run at most once every 24 hours and skip when the updater lock is active or
    /// tracking is off. A POST with the token is used when a bearer token exists, and a GET
    /// otherwise. A newer valid release sets pendingUpdate and pendingHash, and a manual check also
    /// downloads it. With the current version 1.4.0, release 1.5.0 is pending, while 1.4.0 reports
    /// up to date on manual checks only.
    /// </summary>
    private async Task CheckBrowserUpdate(bool manual)
    {
        if (!manual && DateTime.UtcNow - lastUpdateCheck < TimeSpan.FromHours(24)) return;
        if (Updater.LockActive(data)||!Updater.Track(data)) return;
        SetUpdateMessage("Checking for browser updates…");
        try
        {
            // Only an InvalidOperationException from CloudToken is turned into the sign-in
            // message. Other exceptions fall through to the outer catch.
            string token;try{token=await new LocalAgent(root,data).CloudToken();}catch(InvalidOperationException){SetUpdateMessage(Branding.Member + " sign-in needed.");return;} string body = "{}";
            if (ForgeEntitlement.Bearer(token))
            {
                body = "{\"accessToken\":" + json.Serialize(token) + ",\"deviceId\":" + json.Serialize(ForgeEntitlement.DeviceId(data)) + "}";
            }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Updater.ReleaseApi());
            req.Method = ForgeEntitlement.Bearer(token) ? "POST" : "GET";
            if (ForgeEntitlement.Bearer(token)) req.Headers.Add("Authorization", ForgeEntitlement.BearerValue(token));
            if (req.Method == "POST") { req.ContentType = "application/json"; byte[] b = Encoding.UTF8.GetBytes(body); using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length); }
            Dictionary<string,object> result;
            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse()) using (StreamReader reader=new StreamReader(response.GetResponseStream())) result = json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
            // The check time is saved after any response that parses, even one without a release,
            // so the 24-hour wait restarts.
            lastUpdateCheck = DateTime.UtcNow;
            SaveUpdateSettings();
            if (result.ContainsKey("release") && result["release"] is Dictionary<string,object> d && ValidRelease(d))
            {
                Version current = new Version(Branding.Version);
                if (new Version(ReleaseString(d,"version")).CompareTo(current) > 0)
                {
                    pendingUpdate = ReleaseString(d,"url"); pendingHash = ReleaseString(d,"sha256");
                    SetUpdateMessage("Forge SI Web Browser " + ReleaseString(d, "version") + " is ready.");
                    if (manual)
                        await DownloadBrowserUpdate();
                }
                else if (manual) SetUpdateMessage(Branding.Name + " is up to date.");
            }
            else if (manual) SetUpdateMessage(Branding.Name + " is up to date.");
        }
        catch (Exception ex) { if (manual) SetUpdateMessage(ex.Message); }
    }
    private void SetUpdateMessage(string message)
    {
        // Background tasks can finish after the form is closed, so disposed controls are left
        // alone.
        if (IsDisposed) return;
        if (updateLabel != null && !updateLabel.IsDisposed) updateLabel.Text = message;
    }
    /// <summary>
    /// Returns without downloading when BrowserUpdate.exe is absent. Otherwise it saves the
    /// installer under a random file name in the data folder and compares its SHA-256 with
    /// pendingHash. BitConverter yields uppercase hex with dashes, which are removed, and the
    /// comparison ignores case.
    /// </summary>
    private async Task DownloadBrowserUpdate()
    {
        string exe = Path.Combine(root, "BrowserUpdate.exe");
        if (!File.Exists(exe)) return;
        string setup = Path.Combine(data, "browser-setup-" + Guid.NewGuid().ToString("N") + ".exe");
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(pendingUpdate);
        using (HttpWebResponse response = (HttpWebResponse)req.GetResponse()) using (Stream input = response.GetResponseStream()) using (FileStream output = File.Create(setup)) await input.CopyToAsync(output);
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) using (FileStream file = File.OpenRead(setup))
            if (!string.Equals(BitConverter.ToString(sha.ComputeHash(file)).Replace("-",""), pendingHash, StringComparison.OrdinalIgnoreCase)) throw new Exception("Downloaded update did not match its SHA-256 value.");
    }
    /// <summary>
    /// Starts the updater with this process id, the browser path, the installer URL and the
    /// expected hash, without a window. Clearing pendingUpdate makes a second call do nothing.
    /// </summary>
    private void LaunchUpdate()
    {
        string exe = Path.Combine(root, "BrowserUpdate.exe");
        if (!File.Exists(exe) || pendingUpdate == null) return;
        ProcessStartInfo info = new ProcessStartInfo(exe, "--pid " + Process.GetCurrentProcess().Id + " --browser \"" + Application.ExecutablePath + "\" --installer \"" + pendingUpdate + "\" --sha256 " + pendingHash);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        Process.Start(info);
        pendingUpdate = null;
    }
}

/*
 * Provides the browser's dialogs for clearing profile data, managing WebView2 extensions and
 * settings, plus the bridge that sends chat and agent tasks to the Forge Desktop companion through
 * DesktopRequest at forgeDesktopUrl. SubmitForgeRequest starts a mission and records
 * forgeMissionId, forgeMissionMode and a placeholder forgeMission. PairAndSend and
 * ProbeForgeMission do nothing until that id exists and forgeConnected is true. Every change to
 * this shared mission state is followed by PublishStartState. The settings window's clear button
 * hands its checkbox choices to ClearProfileBrowsingData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

partial class ForgeBrowser : Form
{
    /// <summary>
    /// Browsing data is cleared through a WebView2 profile, so a live website tab is required. Each
    /// flag adds one data kind, and the method throws when no initialized tab is found.
    /// </summary>
    private async Task ClearProfileBrowsingData(bool cached, bool history, bool cookies, bool downloads)
    {
        WebView2 target = null;
        // Only the first tab other than chatPage is tried. If it yields no initialized WebView,
        // the check below throws rather than trying later tabs.
        foreach (TabPage page in tabs.TabPages)
            if (page != chatPage) { WebView(page, out target); break; }
        if (target == null || target.CoreWebView2 == null) throw new Exception("Open a website tab before clearing browsing data.");
        CoreWebView2BrowsingDataKinds kinds = 0;
        if (cached) kinds |= CoreWebView2BrowsingDataKinds.DiskCache;
        if (history) kinds |= CoreWebView2BrowsingDataKinds.BrowsingHistory;
        if (cookies) kinds |= CoreWebView2BrowsingDataKinds.Cookies;
        if (downloads) kinds |= CoreWebView2BrowsingDataKinds.DownloadHistory;
        // With every flag false, nothing is cleared and the app's own history lists stay
        // untouched.
        if (kinds == 0) return;
        await target.CoreWebView2.Profile.ClearBrowsingDataAsync(kinds);
        // This runs only after the profile clear succeeds. The app's visit list is then emptied
        // and saved, and closed tabs are forgotten, so the local history matches the cleared
        // profile.
        if (history) { visits.Clear(); SaveLibrary("history", visits); closedTabs.Clear(); }
    }

    /// <summary>
    /// The method is async void, so every failure is caught here and shown as a message box. It
    /// falls back to downloadsWeb when no website tab is open.
    /// </summary>
    private async void ShowExtensionsDialog()
    {
        WebView2 web = HasWebsiteTab ? Current : downloadsWeb;
        if (web == null || web.IsDisposed || web.CoreWebView2 == null) { status.Text = "Open a website tab before managing extensions."; return; }
        try
        {
            var profile = web.CoreWebView2.Profile;
            using (Form w = new Form { Text = "Forge Extensions", Size = new Size(660, 420), StartPosition = FormStartPosition.CenterParent, MinimumSize = new Size(555, 370) })
            using (var list = new ListBox { Dock = DockStyle.Fill, AccessibleName = "Installed browser extensions" })
            {
                var controls = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 108, Padding = new Padding(8) };
                Label title = new Label { Text = "Installed extensions", Dock = DockStyle.Top, Height = 40, Font = new Font("Segoe UI", 13F, FontStyle.Bold), Padding = new Padding(8) };
                Label note = new Label { Text = "Extensions apply to website tabs. Reload open pages after changing an extension.", Dock = DockStyle.Top, Height = 32, Padding = new Padding(8, 0, 8, 0) };
                // Refresh replaces this array, and it adds list rows in the same order. A row
                // index therefore maps straight to an array index.
                CoreWebView2BrowserExtension[] installed = new CoreWebView2BrowserExtension[0];
                Func<Task> refresh = async () => {
                    installed = (await profile.GetBrowserExtensionsAsync()).ToArray();
                    list.Items.Clear();
                    foreach (CoreWebView2BrowserExtension item in installed)
                        list.Items.Add((item.IsEnabled ? "● " : "○ ") + item.Name + "  —  " + item.Id);
                };
                // Returns null when nothing is selected, or when the index falls past the array
                // because the list is out of step with it.
                Func<CoreWebView2BrowserExtension> selected = () => list.SelectedIndex < 0 || list.SelectedIndex >= installed.Length ? null : installed[list.SelectedIndex];
                // Each button runs its action and then refreshes the list. Any exception,
                // including the "Select an extension first." check, appears in a message box owned
                // by this dialog. Labels with the ↗ glyph get width 118; all others get 104.
                Action<string, Func<Task>> button = (label, action) => {
                    Button b = SettingsButton(label); b.Width = label.Contains("↗") ? 118 : 104;
                    b.Click += async delegate { try { await action(); await refresh(); } catch (Exception ex) { MessageBox.Show(w, ex.Message, "Forge Extensions"); } };
                    controls.Controls.Add(b);
                };
                button("Enable / Disable", async delegate {
                    CoreWebView2BrowserExtension item = selected(); if (item == null) throw new Exception("Select an extension first.");
                    // This flips the current state: an enabled extension receives
                    // EnableAsync(false).
                    await item.EnableAsync(!item.IsEnabled);
                });
                button("Remove", async delegate {
                    CoreWebView2BrowserExtension item = selected(); if (item == null) throw new Exception("Select an extension first.");
                    // If the user answers No, nothing is removed, but the list still refreshes
                    // because refresh follows every action.
                    if (MessageBox.Show(w, "Remove " + item.Name + "?", "Forge Extensions", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) await item.RemoveAsync();
                });
                button("Forge Extension Store", async delegate { await OpenInTab("forge://extensions"); });
                // These return OpenInTab's task directly, so the shared click handler awaits it.
                button("Chrome Web Store ↗", delegate { return OpenInTab("https://chromewebstore.google.com/"); });
                button("Edge Add-ons ↗", delegate { return OpenInTab("https://microsoftedge.microsoft.com/addons"); });
                // The Fill list is added first, so it takes whatever space remains after the top
                // labels and bottom panel dock.
                w.Controls.Add(list); w.Controls.Add(note); w.Controls.Add(title); w.Controls.Add(controls);
                // The list is filled before the modal dialog opens. When ShowDialog returns, the
                // using blocks dispose the form and the list.
                await refresh();
                w.ShowDialog(this);
            }
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Forge Extensions"); }
    }

    /// <summary>
    /// forgeSubmitting blocks a second submission while one is in flight, and the finally clears
    /// it. Without a connection, only the status message changes.
    /// </summary>
    async void SubmitForgeRequest(Dictionary<string, object> request)
    {
        if (forgeSubmitting) return;
        if (!forgeConnected) { forgeConnectionMessage = "Connect Forge Desktop before using Chat or Agent."; PublishStartState(); return; }
        forgeSubmitting = true;
        try
        {
            string mode = Convert.ToString(request["mode"]);
            string goal = Convert.ToString(request["goal"]).Trim();
            // After trimming, the goal must be 1 to 8000 characters long. A goal of only
            // whitespace fails here.
            if (goal.Length == 0 || goal.Length > 8000) throw new Exception("Enter a request of up to 8,000 characters.");
            // A missing agent key defaults to "single" and a missing execution key to "auto".
            string agent = request.ContainsKey("agent") ? Convert.ToString(request["agent"]) : "single";
            string execution = request.ContainsKey("execution") ? Convert.ToString(request["execution"]) : "auto";
            var browser = new { pid = Process.GetCurrentProcess().Id, hwnd = Handle.ToInt64(), title = Text, tab = forgeContextTab };
            object body;
            // A mission id is reused only if the current mission has the same mode. For example, a
            // chat after an agent mission sends missionId null. Agent mode sends "team" only for
            // agent "team" and "assign" for any other value.
            if (mode == "chat")
                body = new { operation = "chat", goal = goal, missionId = forgeMissionMode == "chat" ? forgeMissionId : null, browser = browser, requestId = Guid.NewGuid().ToString() };
            else
                body = new { operation = agent == "team" ? "team" : "assign", goal = goal, execution = execution, missionId = forgeMissionMode == "agent" ? forgeMissionId : null, browser = browser, requestId = Guid.NewGuid().ToString(), open = true };
            // The response must carry "id". A missing key throws, and the catch below turns it
            // into the status message.
            Dictionary<string, object> started = await DesktopRequest(forgeDesktopUrl, "/api/agent-bubble", body);
            forgeMissionId = Convert.ToString(started["id"]);
            forgeMissionMode = mode;
            // This local placeholder stands until ProbeForgeMission replaces it with the state the
            // desktop reports.
            forgeMission = new Dictionary<string, object> { { "id", forgeMissionId }, { "goal", goal }, { "status", "Starting" }, { "active", true }, { "reply", "" } };
            forgeConnectionMessage = "Task started in Forge Desktop. Follow it in the companion or below.";
            PublishStartState();
            // If this open call fails, the mission is already recorded, and the error text
            // replaces the started message.
            await DesktopRequest(forgeDesktopUrl, "/api/agent-bubble", new { operation = "open", missionId = forgeMissionId, mode = mode == "chat" ? "chat" : "agent" });
        }
        catch (Exception error) { forgeConnectionMessage = error.Message; PublishStartState(); }
        finally { forgeSubmitting = false; }
    }

    /// <summary>
    /// Forwards open, stop or continue for the current mission. Any other string sends nothing, yet
    /// a forced probe still runs.
    /// </summary>
    async void PairAndSend(string operation)
    {
        if (!forgeConnected || string.IsNullOrEmpty(forgeMissionId)) return;
        try { if (operation == "open") await DesktopRequest(forgeDesktopUrl, "/api/agent-bubble", new { operation = "open", missionId = forgeMissionId, mode = forgeMissionMode }); else if (operation == "stop") await DesktopRequest(forgeDesktopUrl, "/api/stop", new { missionId = forgeMissionId }); else if (operation == "continue") await DesktopRequest(forgeDesktopUrl, "/api/resume", new { missionId = forgeMissionId });
            await ProbeForgeMission(true);
        }
        catch (Exception error) { forgeConnectionMessage = error.Message; PublishStartState(); }
    }
    /// <summary>
    /// Polls at most once per 1.5 s unless forced. A call 1.0 s after the last probe returns early.
    /// forgeMissionProbe stops overlapping polls.
    /// </summary>
    async Task ProbeForgeMission(bool force = false)
    {
        if (!forgeConnected || string.IsNullOrEmpty(forgeMissionId) || forgeMissionProbe || (!force && DateTime.UtcNow - forgeLastMissionProbe < TimeSpan.FromSeconds(1.5))) return;
        forgeMissionProbe = true; forgeLastMissionProbe = DateTime.UtcNow;
        // The query carries the escaped mission id and this process id. Failures are ignored, so
        // the last known mission state stays.
        try { Dictionary<string, object> state = await DesktopRequest(forgeDesktopUrl, "/api/browser-mission?id=" + Uri.EscapeDataString(forgeMissionId) + "&pid=" + Process.GetCurrentProcess().Id, null); forgeMission = state; PublishStartState(); } catch { }
        finally { forgeMissionProbe = false; }
    }
    /// <summary>
    /// One settings window is reused. Closing only hides it, so its controls and handlers persist,
    /// and later calls just show it again.
    /// </summary>
    void ShowSettingsWindow()
    {
        if (settingsWindow != null && !settingsWindow.IsDisposed) { settingsWindow.Show(); settingsWindow.BringToFront(); return; }
        settingsWindow = new Form { Text = "Settings and Accessibility", ClientSize = new Size(780, 560), MinimumSize = new Size(680, 480), StartPosition = FormStartPosition.CenterParent };
        settingsWindow.FormClosing += delegate (object s, FormClosingEventArgs e) { e.Cancel = true; settingsWindow.Hide(); };
        // This local tabs shadows the browser's own tabs field within this method.
        TabControl tabs = new TabControl { Dock = DockStyle.Fill, Multiline = true };
        TabPage appearance = new TabPage("Appearance"); TabPage privacyTab = new TabPage("Privacy");
        tabs.TabPages.AddRange(new TabPage[] { appearance, privacyTab });
        settingsWindow.Controls.Add(tabs);

        FlowLayoutPanel appPanel = SettingsPanel(appearance);
        appPanel.Controls.Add(SettingsText("Page zoom", 10, true));
        ComboBox zoom = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Default page zoom" };
        foreach (int value in new[] { 75, 90, 100, 110, 125, 150, 175, 200 }) zoom.Items.Add(value + "%");
        // For example, a zoom of 1.25 shows as "125%". Text is set before the handler is attached,
        // so setting it up writes no settings.
        zoom.Text = Math.Round(defaultPageZoom * 100) + "%";
        // "110%" parses to 1.1, which is saved and applied to the current tab only. Other open
        // tabs keep their zoom.
        zoom.SelectedIndexChanged += delegate { defaultPageZoom = double.Parse(zoom.Text.TrimEnd('%')) / 100; WriteBrowserSettings(); if (Current != null) Current.ZoomFactor = defaultPageZoom; };
        appPanel.Controls.Add(zoom);

        FlowLayoutPanel privacy = SettingsPanel(privacyTab);
        Label clearTitle = SettingsText("Clear browsing data", 14, true);
        clearTitle.AccessibleRole = AccessibleRole.StaticText;
        privacy.Controls.Add(clearTitle);
        privacy.Controls.Add(SettingsText("Choose only what to clear. Nothing contained in your files or AI memories is touched.", 9, false));
        // Adds a checkbox and then its description, so the order of calls is the order on screen.
        Func<string, string, CheckBox> option = delegate (string title, string description) {
            CheckBox box = new CheckBox { Text = title, AutoSize = true, Margin = new Padding(0, 8, 0, 4) };
            privacy.Controls.Add(box);
            privacy.Controls.Add(SettingsText(description, 9, false));
            return box;
        };
        CheckBox cached = option("Cached images and files", "Frees disk space; sites reload resources later.");
        CheckBox history = option("Browsing history", "Removes local address, back/forward, profile-menu history and saved wallpaper-check timestamps.");
        CheckBox cookies = option("Website cookies (may sign you out)", "Deletes account/session data for all websites.");
        CheckBox downloads = option("Download history", "Keeps your downloaded files, but forgets site records.");
        Button clear = SettingsButton("Clear selected data…");
        Label clearOut = SettingsText("", 9, false);
        clear.Click += async delegate {
            // With nothing checked, the user is told to choose and no clearing call is made.
            if (!cached.Checked && !history.Checked && !cookies.Checked && !downloads.Checked) { clearOut.Text = "Choose at least one category first."; return; }
            List<string> selected = new List<string>();
            if (cached.Checked) selected.Add("Cached images and files");
            if (history.Checked) selected.Add("Browsing history");
            if (cookies.Checked) selected.Add("Website cookies (may sign you out)");
            if (downloads.Checked) selected.Add("Download history (keeps your files)");
            // The confirmation lists only the chosen categories. Any answer other than Yes aborts.
            if (MessageBox.Show(settingsWindow, "Clear these categories for all time in this Forge Browser profile?\n\n• " + String.Join("\n• ", selected) + "\n\nThis cannot be undone. Open sites may create new data.", "Clear browsing data", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Disabling the button and boxes blocks a second run and keeps the choices fixed
            // during the await. The finally re-enables them.
            clear.Enabled = false; cached.Enabled = history.Enabled = cookies.Enabled = downloads.Enabled = false; clearOut.Text = "Clearing selected browsing data…";
            try { await ClearProfileBrowsingData(cached.Checked, history.Checked, cookies.Checked, downloads.Checked); clearOut.Text = "Selected data cleared. Open sites may create new data as you continue browsing."; }
            catch (Exception error) { clearOut.Text = "Could not finish: " + error.Message; }
            finally { clear.Enabled = true; cached.Enabled = history.Enabled = cookies.Enabled = downloads.Enabled = true; }
        };
        privacy.Controls.Add(clear);
        privacy.Controls.Add(clearOut);
        // Opened modeless, so the browser stays usable while the window is open.
        settingsWindow.Show();
    }
}

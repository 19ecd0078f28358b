/*
 * Pairs the browser with a local desktop process over HTTP, keeps checking that pairing, and
 * provides a small window-backed manager for WebView2 browser extensions. ConnectForgeDesktop
 * reads connection files from a per-user folder and asks each live process listed there to accept
 * this browser. It records the URL and pid of the first process that agrees, and ProbeForgeDesktop
 * then polls that URL. ExtensionManager holds the profile, list box and button panel, and every
 * button reloads the list after its action so list rows stay aligned with the installed array.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

partial class ForgeBrowser : Form {
    /// <summary>
    /// Being async void, this can be started again by repeated clicks while a request is pending,
    /// so the forgeConnecting flag turns those calls away.
    /// </summary>
    async void ConnectForgeDesktop() {
        if (forgeConnecting) return;
        forgeConnecting = true;
        forgeConnectionMessage = "Connecting locally…";
        PublishStartState();
        try {
            try {
                AgentSaveRecord();
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalreRex", "ForgeDesktop", "connections");
                if (!Directory.Exists(folder)) throw new Exception("Open the updated Forge Desktop, then connect here.");
                Exception lastIssue = null;
                bool paired = false;
                // Only the eight most recently written .json files are tried, newest first. Any
                // file that fails to parse, lacks a key, names a pid with no running process
                // (GetProcessById throws), or whose request throws is skipped, and its exception
                // is kept for the final message.
                foreach (FileInfo file in new DirectoryInfo(folder).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).Take(8)) {
                    try {
                        Dictionary<string, object> connection = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file.FullName));
                        int pid = Convert.ToInt32(connection["pid"]);
                        if (Process.GetProcessById(pid).HasExited) continue;
                        string url = Convert.ToString(connection["url"]);
                        // The request body carries this process id and agentSecret; the reply's
                        // desktopPid is stored rather than the pid read from the file.
                        Dictionary<string, object> reply = await DesktopRequest(url, "/api/browser-connect", new { pid = Process.GetCurrentProcess().Id, secret = agentSecret });
                        if (!Convert.ToBoolean(reply["connected"])) continue;
                        forgeDesktopUrl = url;
                        forgeDesktopPid = Convert.ToInt32(reply["desktopPid"]);
                        forgeConnected = true;
                        forgeMisses = 0;
                        File.WriteAllText(Path.Combine(data, "forge-desktop-pairing.txt"), "enabled");
                        paired = true;
                        break;
                    } catch (Exception issue) { lastIssue = issue; }
                }
                // The extra hint is added only when the last recorded failure was a WebException,
                // such as the local URL refusing the connection.
                if (!paired) throw new Exception("Open the updated Forge Desktop, then connect here." + (lastIssue is WebException ? " Its local controller is not ready yet." : ""));
                forgeConnectionMessage = "Connected to Forge Desktop · Agent tools available";
            } catch (Exception issue) {
                // Any failure, including a missing folder, clears the connected state and shows
                // the exception text as the status message.
                forgeConnected = false;
                forgeDesktopPid = 0;
                forgeConnectionMessage = issue.Message;
            }
        } finally {
            // Runs after success or failure, so the guard is always released for a later retry and
            // the appearance and published state match the outcome.
            forgeConnecting = false;
            ApplyForgeConnectionAppearance();
            AgentSaveRecord();
            PublishStartState();
        }
    }

    async Task ProbeForgeDesktop() {
        // Probes are rate-limited and never overlap: a call at 10.0s sends a request, and a call
        // at 11.5s returns at once because under two seconds have passed.
        if (!forgeConnected || forgeProbe || DateTime.UtcNow - forgeLastProbe < TimeSpan.FromSeconds(2)) return;
        forgeProbe = true;
        forgeLastProbe = DateTime.UtcNow;
        try {
            try {
                // The pid travels in the query string with no body, unlike the pairing call, which
                // also sends the secret.
                Dictionary<string, object> reply = await DesktopRequest(forgeDesktopUrl, "/api/browser-connect?pid=" + Process.GetCurrentProcess().Id, null);
                if (!Convert.ToBoolean(reply["connected"])) throw new Exception("Connection expired.");
                forgeMisses = 0;
            } catch {
                // One failed probe is tolerated; a second consecutive failure disconnects, and any
                // success resets the count to zero.
                forgeMisses++;
                if (forgeMisses >= 2) DisconnectForgeDesktop();
            }
        } finally { forgeProbe = false; }
    }

    /// <summary>
    /// The caller must set all fields before Refresh; installed and the list items are parallel,
    /// index for index.
    /// </summary>
    sealed class ExtensionManager {
        public ForgeBrowser owner;
        public Form window;
        public ListBox list;
        public FlowLayoutPanel controls;
        public CoreWebView2Profile profile;
        public CoreWebView2BrowserExtension[] installed;

        public async Task Refresh() {
            installed = (await profile.GetBrowserExtensionsAsync()).ToArray();
            list.Items.Clear();
            foreach (CoreWebView2BrowserExtension extension in installed)
                list.Items.Add(extension.Name + (extension.IsEnabled ? " · On" : " · Off"));
            if (installed.Length != 0) list.SelectedIndex = 0;
        }

        public CoreWebView2BrowserExtension Selected() {
            // Indexing installed is valid only because Refresh fills the array and the list in the
            // same order.
            if (list.SelectedIndex >= 0) return installed[list.SelectedIndex];
            return null;
        }

        public void AddButton(string label, Func<Task> action) {
            Button button = new Button { Text = label, AutoSize = true, MinimumSize = new Size(90, 34) };
            // The panel is disabled while an action runs so a second action cannot start.
            // IsDisposed checks are needed because an action may close the window.
            button.Click += async (s, e) => {
                controls.Enabled = false;
                try {
                    await action();
                    if (!window.IsDisposed) await Refresh();
                } catch (Exception issue) {
                    if (!window.IsDisposed) MessageBox.Show(window, issue.Message, "Forge Extensions");
                } finally {
                    if (!window.IsDisposed) controls.Enabled = true;
                }
            };
            controls.Controls.Add(button);
        }

        public async Task ToggleSelected() {
            CoreWebView2BrowserExtension extension = Selected();
            if (extension == null) return;
            await extension.EnableAsync(!extension.IsEnabled);
        }

        public async Task RemoveSelected() {
            CoreWebView2BrowserExtension extension = Selected();
            if (extension == null || MessageBox.Show(window, "Remove " + extension.Name + " from this Forge profile?", "Forge Extensions", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            await extension.RemoveAsync();
        }

        public async Task InstallLinkUnderlines() {
            // The duplicate check compares display names against the list from the last Refresh.
            if (installed.Any(extension => extension.Name == "Forge Link Underlines")) {
                MessageBox.Show(window, "Forge Link Underlines is already installed.", "Forge Extension Store");
                return;
            }
            if (MessageBox.Show(window, "Forge Link Underlines\n\nMakes web links easier to see. This Forge extension applies a style rule to links on HTTP and HTTPS websites. It contains no scripts and makes no network requests.\n\nInstall it for this profile?", "Forge Extension Store", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // The folder name is fixed, so a reinstall overwrites the same two files before
            // WebView2 loads the folder.
            string folder = Path.Combine(owner.data, "extensions", "forge-link-underlines-1.0.0");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "manifest.json"), UnderlineManifest);
            File.WriteAllText(Path.Combine(folder, "links.css"), UnderlineCss);
            await profile.AddBrowserExtensionAsync(folder);
        }

        public Task OpenChromeStore() {
            owner.OpenNew("https://chromewebstore.google.com/");
            window.Close();
            // A completed task lets this synchronous method fit the Func<Task> signature that
            // AddButton expects.
            return Task.FromResult(0);
        }

        public Task OpenEdgeAddons() {
            owner.OpenNew("https://microsoftedge.microsoft.com/addons/Microsoft-Edge-Extensions-Home");
            window.Close();
            return Task.FromResult(0);
        }
    }
}

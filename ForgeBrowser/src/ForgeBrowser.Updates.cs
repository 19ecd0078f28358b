/*
 * Checks a release manifest over HTTP, compares its version with the running build, and downloads
 * the installer into the data folder. The download must match the manifest's byte count and
 * SHA-256 hash before it is renamed from a partial file into place. The updateBusy flag keeps
 * checks and button-driven downloads from overlapping, while availableRelease, pendingUpdate and
 * pendingHash carry state from check to download to install. It also starts the WebView2
 * environment with a custom forge scheme and wires each tab's navigation, title, address and
 * permission events through the adult-content filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

partial class ForgeBrowser : Form
{
    /// <summary>
    /// Runs only when checks are enabled and more than 24 hours have passed since the last
    /// successful check. It waits 5 seconds after being called and skips the check if the form was
    /// disposed during that delay.
    /// </summary>
    async void BeginUpdateCheck()
    {
        if (!checkUpdates || DateTime.UtcNow - lastUpdateCheck <= TimeSpan.FromHours(24)) return;
        await Task.Delay(5000);
        if (!IsDisposed) await CheckUpdatesAsync(false);
    }

    async Task CheckUpdatesAsync(bool userInitiated)
    {
        // The flag is set before the first await, so a second call on the UI thread returns here
        // instead of starting a parallel check or download.
        if (updateBusy) return;
        updateBusy = true;
        SetUpdateMessage("Checking the stable release channel…");
        try
        {
            string text = await Task.Run(delegate()
            {
                var request = (HttpWebRequest)WebRequest.Create(ReleaseManifestUrl);
                // Redirects are not followed, so only the response from ReleaseManifestUrl itself
                // is read.
                request.AllowAutoRedirect = false;
                request.Timeout = 20000;
                request.UserAgent = "ForgeBrowser/" + Branding.Version;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // ContentLength is -1 when the server does not declare a length, so this only
                    // rejects declared oversize bodies; the read loop below enforces the limit
                    // either way.
                    if (response.ContentLength > 32000) throw new Exception("Release description is too large.");
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        char[] buffer = new char[32001];
                        int length = 0, count;
                        while (length < buffer.Length && (count = reader.Read(buffer, length, buffer.Length - length)) > 0) length += count;
                        string description = new string(buffer, 0, length);
                        if (description.Length > 32000) throw new Exception("Release description is too large.");
                        return description;
                    }
                }
            });
            var release = json.Deserialize<Dictionary<string, object>>(text);
            if (!ValidRelease(release)) throw new Exception("The release channel returned an invalid update.");
            // The timestamp is saved only after a valid manifest, so a failed check is retried at
            // the next start instead of waiting 24 hours.
            lastUpdateCheck = DateTime.UtcNow;
            SaveUpdateSettings();
            // Version compares each component numerically, so 1.10.0 counts as newer than 1.9.0. A
            // malformed version string throws and is reported through the catch below.
            bool available = new Version(ReleaseString(release, "version")) > new Version(Branding.Version);
            if (!available)
            {
                SetUpdateMessage("You have the current stable version · " + Branding.Version);
                return;
            }
            availableRelease = release;
            SetUpdateMessage("Version " + ReleaseString(release, "version") + " is available. Your profile and API keys are preserved.");
            if (updateButton != null) updateButton.Enabled = true;
            // With installOnClose, the download runs inside the same busy window as the check.
            if (installOnClose) await DownloadVerifiedUpdate();
            else status.Text = "Forge Browser update available · Tools → Updates";
        }
        catch (Exception exception)
        {
            SetUpdateMessage("Update check could not finish. " + exception.Message);
        }
        finally { updateBusy = false; }
    }

    async Task DownloadVerifiedUpdate()
    {
        if (availableRelease == null) return;
        // A local copy of the reference is used so every step of this download reads the same
        // release.
        Dictionary<string, object> release = availableRelease;
        string version = ReleaseString(release, "version");
        string updates = Path.Combine(data, "updates");
        Directory.CreateDirectory(updates);
        string final = Path.Combine(updates, "Forge-SI-Web-Browser-Setup-" + version + ".exe");
        string part = final + ".part";
        if (updateButton != null) updateButton.Enabled = false;
        try
        {
            SetUpdateMessage("Downloading update " + version + "…");
            await Task.Run(delegate()
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(ReleaseString(release, "url"));
                    request.AllowAutoRedirect = false;
                    request.Timeout = 30000;
                    request.ReadWriteTimeout = 30000;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var source = response.GetResponseStream())
                    using (var target = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[65536];
                        int count;
                        // The manifest's "bytes" value is the exact expected size. The loop stops
                        // as soon as the running total exceeds it: with 1000 expected and two
                        // 600-byte reads, the total reaches 1200 and it throws before the second
                        // chunk is written.
                        long total = 0, expected = Convert.ToInt64(release["bytes"]);
                        while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            total += count;
                            if (total > expected) throw new Exception("Update size does not match the release.");
                            target.Write(buffer, 0, count);
                        }
                        // A shorter stream than declared is treated as an interrupted download.
                        if (total != expected) throw new Exception("The update download was interrupted.");
                    }
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    using (var file = File.OpenRead(part))
                    {
                        // The hash is formatted as lowercase hex without dashes and compared
                        // ordinally with the manifest's sha256 string.
                        var hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                        if (hash != ReleaseString(release, "sha256")) throw new Exception("Update integrity check failed.");
                    }
                    // File.Move does not overwrite an existing target, so an earlier copy with the
                    // same version name is removed first.
                    if (File.Exists(final)) File.Delete(final);
                    File.Move(part, final);
                }
                finally { if (File.Exists(part)) File.Delete(part); }
            });
            // These fields are set only after size and hash checks pass. A non-null pendingUpdate
            // switches the install button from downloading to installing.
            pendingUpdate = final;
            pendingHash = ReleaseString(release, "sha256");
            SetUpdateMessage(installOnClose ? "Verified update ready. It will install after you close this browser." : "Verified update ready. Choose Install update and restart.");
            if (updateButton != null)
            {
                updateButton.Text = "Install update and restart";
                updateButton.Enabled = true;
            }
        }
        catch (Exception exception)
        {
            SetUpdateMessage("Update was not installed. " + exception.Message);
            // The button is re-enabled so the user can retry; its text is left unchanged.
            if (updateButton != null) updateButton.Enabled = true;
        }
    }

    async void CheckBrowserUpdateFromButton()
    {
        await CheckUpdatesAsync(true);
    }

    async void InstallDownloadedUpdateFromButton()
    {
        if (pendingUpdate == null)
        {
            // With no verified file yet, the button starts a download, guarded by the same busy
            // flag as a check.
            if (updateBusy) return;
            // Guards the download path the same way CheckUpdatesAsync guards a check.
            updateBusy = true;
            try { await DownloadVerifiedUpdate(); } finally { updateBusy = false; }
            return;
        }
        // Only an explicit Yes launches the installer, and the launch happens before the window
        // closes.
        if (MessageBox.Show(settingsWindow, "Close this browser, install the verified update and reopen it? Your saved profile stays in place.", "Install browser update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        LaunchUpdate();
        Close();
    }

    async void InitializeAsync()
    {
        try {
        filter = new AdultFilter(root);
        // Registers the forge scheme so the browser's own pages can load; the environment uses the
        // profile folder, and the first tab opens startupPage or the home page.
        var options = new CoreWebView2EnvironmentOptions(null, null, null, false, new List<CoreWebView2CustomSchemeRegistration> { new CoreWebView2CustomSchemeRegistration("forge") });
        options.AreBrowserExtensionsEnabled = true;
        environment = await CoreWebView2Environment.CreateAsync(null, profile, options);
        await NewTab(startupPage ?? HomePageUrl);
        } catch (Exception exception){status.Text="Browser could not start. " + exception.Message;}
    }

    void AttachWebView(TabPage page, WebView2 web)
    {
        web.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            // Blank pages and the browser's own forge:// pages skip the filter.
            if (e.Uri == "about:blank" || e.Uri.StartsWith("forge://", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                // Any exception while building or checking the address cancels the navigation.
                var uri = new Uri(WebAddress(e.Uri));
                if (filter.Blocks(uri))
                {
                    e.Cancel = true;
                    BeginInvoke(new Action(() => { status.Text = "Blocked by the adult-content filter."; }));
                    return;
                }
                // When SafeSearch returns a different address, the original navigation is
                // cancelled and the rewritten one is queued with BeginInvoke. That new navigation
                // passes through this handler again and proceeds once SafeSearch leaves it
                // unchanged.
                var safe = filter.SafeSearch(uri);
                if (!safe.Equals(uri))
                {
                    e.Cancel = true;
                    BeginInvoke(new Action(() => { if (!web.IsDisposed) web.CoreWebView2.Navigate(safe.AbsoluteUri); }));
                }
            }
            catch { e.Cancel = true; }
        };
        web.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess) RememberVisit(web);
            // Only the selected tab writes to the status bar, so background tabs do not overwrite
            // it.
            if (tabs.SelectedTab == page) status.Text = e.IsSuccess ? "Page ready · Ctrl+L address · Ctrl+T new tab" : "Page could not load · " + e.WebErrorStatus;
            RefreshChrome();
        };
        web.CoreWebView2.DocumentTitleChanged += delegate(object s, object e)
        {
            page.Text = web.CoreWebView2.DocumentTitle; tabs.Invalidate();
        };
        web.CoreWebView2.SourceChanged += delegate(object s, CoreWebView2SourceChangedEventArgs e)
        {
            if (tabs.SelectedTab == page) UpdateAddress();
        };
        web.CoreWebView2.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e)
        {
            var current = web.Source;
            Uri request;
            // Returning here leaves the request's state untouched only for geolocation asked by
            // the selected tab on HTTPS, from the same scheme, host and port as the page, and not
            // blocked by the filter.
            if (e.PermissionKind == CoreWebView2PermissionKind.Geolocation && tabs.SelectedTab == page &&
                current != null && current.Scheme == Uri.UriSchemeHttps &&
                Uri.TryCreate(e.Uri, UriKind.Absolute, out request) &&
                current.GetLeftPart(UriPartial.Authority) == request.GetLeftPart(UriPartial.Authority) &&
                !filter.Blocks(request))
                return;
            // Every other request is denied, and the decision is not stored in the profile.
            e.SavesInProfile = false;
            e.State = CoreWebView2PermissionState.Deny;
        };
    }
}

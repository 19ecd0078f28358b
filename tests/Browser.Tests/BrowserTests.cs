/*
 * Drives the real ForgeBrowser end to end. Open writes a browser-settings.json whose homepage
 * points at a local HttpListener site, starts the browser on that data folder through the Browser
 * helper, and waits for the page title. The tests then call the window's private methods, post
 * messages as the start page would, and answer modal dialogs. Outcomes are read from the status
 * label, the tab controls, the engine object and the JSON files the browser writes beside its
 * settings. The site and the attachment bytes are built once, in static fields, and shared by all
 * tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

/// <summary>The browser's everyday jobs, driven as the user and the start page drive them.</summary>
[Collection("browser")]
public class BrowserTests
{
    // A local site whose every page is titled "Local <path>", but "<name>.bin" is an attachment.
    static readonly string Site = Serve();
    /// <summary>
    /// i * 7 + i / 256 stops the pattern repeating every 256 bytes: byte 0 is 0, but byte 256 is
    /// (1792 + 1) mod 256 = 1. A file cut short, padded or shifted by whole blocks therefore fails
    /// the byte-for-byte check in the attachment test.
    /// </summary>
    static readonly byte[] Attachment = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7 + i / 256)).ToArray();
    /// <summary>
    /// Reads the browser's saved lists back as string dictionaries, so tests compare "url" and
    /// "title" without the browser's own record types.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    static string Serve()
    {
        // HttpListener needs a fixed prefix, so a free loopback port is found by binding port 0
        // and reading the port the system chose, then released for the listener to claim.
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
        string prefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/"; free.Stop();
        var listener = new HttpListener(); listener.Prefixes.Add(prefix); listener.Start();
        // Requests are served one at a time on a pool thread for the rest of the process. The path
        // loses its slashes and its query, so "/news?q=private" is titled "Local news".
        Task.Run(() => { for (;;) { var c = listener.GetContext(); string path = c.Request.Url.AbsolutePath.Trim('/'); var page = Encoding.UTF8.GetBytes("<html><head><title>Local " + path + "</title></head></html>");
            // Only paths ending in ".bin" become downloads: they carry the 200000 Attachment bytes
            // and a Content-Disposition naming the file after the path. Every other path gets a
            // tiny HTML page.
            if (path.EndsWith(".bin")) { page = Attachment; c.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + path + "\""); } else c.Response.ContentType = "text/html";
            c.Response.OutputStream.Write(page, 0, page.Length); c.Response.Close(); } });
        // The prefix ends in "/", so Site + "home" is a full page address.
        return prefix;
    }

    /// <summary>A browser whose saved homepage is the local page, so its first tab opens there.</summary>
    static Browser Open(string page = "home")
    {
        var data = Run.Folder();
        // Written before the browser starts, so its first tab opens the local page. The JSON is
        // built by hand, which works because Site holds no quote or backslash.
        File.WriteAllText(Path.Combine(data, "browser-settings.json"), "{\"homePage\":\"" + Site + page + "\"}");
        var b = new Browser(data);
        // The title only matches once the local page has loaded, so later steps start from a
        // settled tab.
        b.WaitFor(() => b.Current.CoreWebView2.DocumentTitle == "Local " + page);
        return b;
    }

    /// <summary>
    /// Mirrors typing into the address box and pressing Enter: the text is set on the UI thread,
    /// then GoFromAddressBar reads it there.
    /// </summary>
    static void Type(Browser b, string text) { b.On(() => b.Get<TextBox>("address").Text = text); b.Call("GoFromAddressBar"); }

    static List<Dictionary<string, string>> Saved(Browser b, string name)
    {
        // A missing file counts as an empty list, so WaitFor can poll before the browser has
        // written anything.
        try { return Json.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(Path.Combine(b.Data, name + ".json"))); }
        catch (FileNotFoundException) { return new List<Dictionary<string, string>>(); }
    }

    [Fact]
    public void AddressBarOpensPageAndRecordsItInHistory()
    {
        using (var b = Open())
        {
            // A page that fails to load, at an address where nothing answers, is not recorded.
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); string closed = "http://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port + "/gone"; free.Stop();
            Type(b, closed);
            // Waiting for the failure status before the next visit means any record of the closed
            // address would already be on disk when the last assertion looks for it.
            b.WaitFor(() => b.Status.StartsWith("Page could not load"));
            // The query must be dropped from what is saved: history should hold Site + "news" with
            // no "?q=private".
            Type(b, Site + "news?q=private");
            b.WaitFor(() => Saved(b, "history").Any(x => x["url"] == Site + "news"));
            // The test expects the news visit at index 0.
            var visit = Saved(b, "history")[0];
            Assert.Equal(new[] { Site + "news", "Local news" }, new[] { visit["url"], visit["title"] });
            // Checks the raw file text, so the query is absent from every field, not only from
            // "url".
            Assert.DoesNotContain("private", File.ReadAllText(Path.Combine(b.Data, "history.json")));
            Assert.DoesNotContain(Saved(b, "history"), x => x["url"] == closed);
        }
    }

    [Fact]
    public void CtrlDBookmarksCurrentPageOnce()
    {
        using (var b = Open())
        {
            // HandleShortcut reports whether it used the key. The second Ctrl+D is the duplicate
            // that must not add a record.
            Assert.True((bool)b.Call("HandleShortcut", Keys.Control | Keys.D));
            b.Call("HandleShortcut", Keys.Control | Keys.D);
            var saved = Saved(b, "bookmarks");
            // Single throws if the second press saved another bookmark.
            Assert.Equal(new[] { Site + "home", "Local home" }, new[] { saved.Single()["url"], saved[0]["title"] });
            Assert.Equal("This page is already bookmarked · Ctrl+B", b.Status);
        }
    }

    [Fact]
    public void StartPageAddsAndClearsFavorites()
    {
        using (var b = Open())
        {
            // Expected to open the start page at its favorites anchor on the forge.local address.
            b.Call("ShowCollections", "favorites");
            b.WaitFor(() => b.Current.CoreWebView2.Source == "https://forge.local/start.html#favorites" && b.Current.CoreWebView2.DocumentTitle == "Start");
            var page = b.On(() => b.Current.CoreWebView2);
            Assert.Contains("<title>Start</title>", page.DocumentText);
            // Gives the last message the browser posted to the page, or "" before any, so Contains
            // can be polled.
            Func<string> state = () => b.On(() => page.PostedMessages.LastOrDefault() ?? "");
            // Every message carries kind "forge-start", as the start page's script sends it.
            Action<string> post = fields => page.PostMessageFromPage("{\"kind\":\"forge-start\"," + fields + "}");
            post("\"action\":\"add-favorite\",\"title\":\"Local news\",\"url\":\"" + Site + "news\"");
            // Also waiting for a posted "forge-start-state" shows that the browser answered the
            // page after saving.
            b.WaitFor(() => Saved(b, "favorites").Any(x => x["url"] == Site + "news" && x["title"] == "Local news") && state().Contains("forge-start-state"));
            // Cleared so the next wait sees only the reply to "ready", not the one from the add.
            b.On(() => page.PostedMessages.Clear());
            post("\"action\":\"ready\"");
            b.WaitFor(() => state().Contains("\"favorites\":[{\"title\":\"Local news\",\"url\":\"" + Site + "news\"}]"));
            // Clearing asks for confirmation in a modal dialog. Answering presses Yes while the
            // post is being handled.
            b.Answering("Yes", () => post("\"action\":\"clear-collection\",\"collection\":\"favorites\""));
            // The file is rewritten as an empty array rather than deleted, and the page is told
            // the list is empty.
            b.WaitFor(() => File.ReadAllText(Path.Combine(b.Data, "favorites.json")) == "[]" && state().Contains("\"favorites\":[]"));
        }
    }

    [Fact]
    public void SettingsAreReadBackAfterRestart()
    {
        // Declared outside the first using so the second browser can start on the same data folder
        // after the first has closed.
        string data;
        using (var b = Open())
        {
            data = b.Data;
            b.Call("ShowBrowserSettings");
            b.On(() =>
            {
                var all = Controls(b.Get<Form>("settingsWindow")).ToList();
                // Labelled inputs are found by AccessibleName, and buttons or check boxes by their
                // text.
                Func<string, Control> named = n => all.First(c => c.AccessibleName == n || c.Text == n);
                named("Homepage URL").Text = Site + "mine";
                ((ComboBox)named("Search engine")).SelectedIndex = 5;
                // Holds a %s placeholder, which the saved custom search value must keep.
                named("Custom HTTPS search address").Text = "https://find.example/?s=%s";
                ((CheckBox)named("Address bar at bottom")).Checked = true;
                ((Button)named("Save browsing preferences")).PerformClick();
                ((ComboBox)named("Browser tone")).SelectedItem = "Light";
                ((ComboBox)named("Colour palette")).SelectedItem = "Ocean";
                ((Button)named("Save appearance")).PerformClick();
                // The default zoom box has no name, so it is picked as the combo box that offers
                // "125%".
                all.OfType<ComboBox>().First(c => c.Items.Contains("125%")).SelectedItem = "125%";
                b.Get<Form>("settingsWindow").Close();
            });
            // Changing the default zoom applies to the open tab at once.
            Assert.Equal(1.25, b.On(() => b.Current.ZoomFactor));
        }
        // This is not Open, so no settings file is written; the browser must read back what the
        // first run saved.
        using (var b = new Browser(data))
        {
            // "Local mine" shows that the homepage saved in the settings window was used for the
            // first tab.
            b.WaitFor(() => b.Current.CoreWebView2.DocumentTitle == "Local mine");
            // 1.25 appears twice: once as the saved default zoom and once as the zoom of the newly
            // started tab.
            Assert.Equal(new object[] { Site + "mine", 5, "https://find.example/?s=%s", true, 1.25, "Light", "Ocean", 1.25 },
                new object[] { b.Get<string>("savedHome"), b.Get<int>("searchProvider"), b.Get<string>("customSearch"), b.Get<bool>("addressBarAtBottom"),
                    b.Get<double>("defaultPageZoom"), b.Get<string>("browserTone"), b.Get<string>("browserPalette"), b.On(() => b.Current.ZoomFactor) });
        }
    }

    /// <summary>
    /// Walks depth-first and lists each control before its children, so controls nested in panels
    /// and tab pages are found.
    /// </summary>
    static IEnumerable<Control> Controls(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c))); }

    [Fact]
    public void ContentFilterRefusesBlockedHost()
    {
        using (var b = Open())
        {
            // The address has no scheme and names a host that the filter blocks.
            b.On(() => b.Get<TextBox>("address").Text = "www.pornhub.com");
            b.Call("GoFromAddressBar");
            b.WaitFor(() => b.Status == "Blocked by the adult-content filter.");
            // The blocked address never reaches the engine, so the tab still shows the homepage.
            Assert.Equal(Site + "home", b.On(() => b.Current.CoreWebView2.Source));
            Assert.DoesNotContain(Saved(b, "history"), x => x["url"].Contains("pornhub"));
            // YouTube requests carry the restriction header; this test answers them itself.
            string restrict = null;
            var page = b.On(() => b.Current.CoreWebView2);
            // Only YouTube requests are answered here; restrict stays null until one arrives,
            // which is what the wait below polls.
            b.On(() => page.WebResourceRequested += (s, e) => { if (e.Request.Uri.StartsWith("https://www.youtube.com/")) {
                // Becomes "" when the header is missing, so a request without it still ends the
                // wait and then fails the assertion.
                restrict = e.Request.Headers.Contains("YouTube-Restrict") ? e.Request.Headers.GetHeader("YouTube-Restrict") : "";
                // An empty 204 reply, so no real connection is needed.
                e.Response = page.Environment.CreateWebResourceResponse(new MemoryStream(), 204, "No Content", ""); } });
            b.Call("Navigate", "https://www.youtube.com/");
            b.WaitFor(() => restrict != null);
            Assert.Equal("Strict", restrict);
        }
    }

    [Fact]
    public void PagePermissionRequestsAreNeverAllowedWithoutAClick()
    {
        using (var b = Open())
        {
            var page = b.On(() => b.Current.CoreWebView2);
            // A second request, after the first was answered, is no more allowed than the first.
            for (int i = 0; i < 2; i++)
                Assert.NotEqual(CoreWebView2PermissionState.Allow, b.On(() => page.RequestPermissionFromPage(CoreWebView2PermissionKind.Notifications)));
        }
    }

    [Fact]
    public void AWindowOpenedOnANonWebAddressLeavesAnEmptyTabWithTheReason()
    {
        using (var b = Open())
        {
            // A page asks for a new window on about:blank, which is not a web address.
            b.On(() => b.Current.CoreWebView2.OpenWindowFromPage("about:blank"));
            b.WaitFor(() => b.Status.StartsWith("Could not start Chromium engine."));
            // The new tab stays open beside the first. It is selected and has no web view, which
            // makes Current null and leaves the address box empty.
            Assert.Equal(2, b.On(() => b.Get<TabControl>("tabs").TabCount));
            Assert.Null(b.Current);
            Assert.Equal("", b.On(() => b.Get<TextBox>("address").Text));
        }
    }

    [Fact]
    public void AttachmentIsSavedWhereTheUserChoosesOrNotAtAll()
    {
        using (var b = Open())
        {
            // A fresh name each run, so a file left by an earlier run cannot satisfy the checks.
            // The target lies inside the test's own data folder.
            string name = Guid.NewGuid().ToString("N") + ".bin", target = Path.Combine(b.Data, "saved", name);
            b.Answering("Cancel", () => Type(b, Site + name));
            b.WaitFor(() => b.Status == "Download cancelled.");
            // After Cancel, nothing may be written to the user's Downloads folder either.
            Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name)));
            // The save dialog's file-name box is the combo box showing the suggested name. Its
            // text is replaced with the full target path before Save is pressed.
            b.Answering("Save", () => Type(b, Site + name), dialog => dialog.Controls.OfType<ComboBox>().First(c => c.Text == name).Text = target);
            // The status is set once the dialog has closed, after the click returns.
            b.WaitFor(() => b.Status == "Download started · Ctrl+J for progress");
            // The downloads button counts the download until its last byte is written.
            b.WaitFor(() => b.Get<Button>("downloadsButton").Text == "↓ Downloads");
            // Compared byte for byte with what the site served.
            Assert.Equal(Attachment, File.ReadAllBytes(target));
            // Downloading does not move the tab away from the homepage.
            Assert.Equal(Site + "home", b.On(() => b.Current.CoreWebView2.Source));
        }
    }

    [Fact]
    public void ClearingHistoryForgetsVisitsClosedTabsAndDownloads()
    {
        using (var b = Open())
        {
            Func<int> count = () => b.On(() => b.Get<TabControl>("tabs").TabCount);
            // Ctrl+T opens a second tab on the homepage and Ctrl+W then closes it, so there is
            // both a visit and a closed tab to forget.
            b.Call("HandleShortcut", Keys.Control | Keys.T);
            b.WaitFor(() => count() == 2 && b.Current.CoreWebView2 != null && b.Current.CoreWebView2.DocumentTitle == "Local home");
            b.Call("HandleShortcut", Keys.Control | Keys.W);
            b.WaitFor(() => Saved(b, "history").Any());
            // Taken before clearing, so the same profile's Cleared list can be checked afterwards.
            var profile = b.On(() => b.Current.CoreWebView2.Profile);
            b.Call("ShowBrowserSettings");
            b.On(() =>
            {
                var all = Controls(b.Get<Form>("settingsWindow")).ToList();
                var clear = (Button)all.First(c => c.Text == "Clear selected data…");
                // The button sits in a container on the privacy page. That page is selected before
                // the click, as a user would see it.
                var privacy = (TabPage)clear.Parent.Parent;
                ((TabControl)privacy.Parent).SelectedTab = privacy;
                ((CheckBox)all.First(c => c.Text == "Browsing history")).Checked = true;
                ((CheckBox)all.First(c => c.Text == "Download history")).Checked = true;
                clear.PerformClick();
            });
            // Download history is cleared in the engine profile, and the browsing history file is
            // deleted.
            b.WaitFor(() => profile.Cleared.Contains(CoreWebView2BrowsingDataKinds.DownloadHistory) && !File.Exists(Path.Combine(b.Data, "history.json")));
            b.Call("Navigate", Site + "other");
            b.WaitFor(() => Saved(b, "history").Any());
            // Only the visit made after clearing is listed.
            Assert.Equal(new[] { Site + "other" }, Saved(b, "history").Select(x => x["url"]));
            b.Call("HandleShortcut", Keys.Control | Keys.Shift | Keys.T);
            // Reopening finds nothing, so the closed-tab list was cleared too. The count is
            // checked straight after the call.
            Assert.Equal(1, count());
        }
    }

    [Fact]
    public void CaptionStripTabsOpenTheTabMenuAndCloseOnMiddleClick()
    {
        using (var b = Open())
        {
            Func<int> count = () => b.On(() => b.Get<TabControl>("tabs").TabCount);
            // Caption strip buttons are found by the accessible name "Select tab: " followed by
            // the page title.
            Func<string, Button> tab = title => b.On(() => Controls(b.Get<Panel>("slimTabStrip")).OfType<Button>().FirstOrDefault(x => x.AccessibleName == "Select tab: " + title));
            Action<string, MouseButtons> click = (title, which) => { Button button = null; b.WaitFor(() => (button = tab(title)) != null);
                // There is no real mouse, so the protected OnMouseUp is invoked directly with a
                // click at (5, 5). The button is waited for first, because it only matches once
                // its tab carries that title.
                b.On(() => typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(button, new object[] { new MouseEventArgs(which, 1, 5, 5, 0) })); };
            b.Call("HandleShortcut", Keys.Control | Keys.T);
            b.WaitFor(() => count() == 2 && b.Current.CoreWebView2 != null && b.Current.CoreWebView2.DocumentTitle == "Local home");
            b.Call("Navigate", Site + "other");
            b.WaitFor(() => b.Current.CoreWebView2.DocumentTitle == "Local other");
            // Right-clicks the first tab while the second, showing "Local other", is selected.
            click("Local home", MouseButtons.Right);
            var menu = b.Get<ContextMenuStrip>("tabMenu");
            Assert.True(b.On(() => menu.Visible));
            // The right-click also selects the tab it was made on.
            Assert.Equal(0, b.On(() => b.Get<TabControl>("tabs").SelectedIndex));
            b.On(() => menu.Items.Cast<ToolStripItem>().First(i => i.Text == "Duplicate tab").PerformClick());
            // The duplicate is a third tab on the same page.
            b.WaitFor(() => count() == 3 && b.Current.CoreWebView2 != null && b.Current.CoreWebView2.DocumentTitle == "Local home");
            // A middle-click closes the tab it was made on, leaving the original and its
            // duplicate.
            click("Local other", MouseButtons.Middle);
            Assert.Equal(new[] { "Local home", "Local home" }, b.On(() => b.Get<TabControl>("tabs").TabPages.Cast<TabPage>().Select(p => p.Text).ToArray()));
        }
    }

    [Fact]
    public void ShortcutsOpenCloseReopenTabsAndZoom()
    {
        using (var b = Open())
        {
            Func<int> count = () => b.On(() => b.Get<TabControl>("tabs").TabCount);
            b.Call("HandleShortcut", Keys.Control | Keys.T);
            b.WaitFor(() => count() == 2 && b.Current.CoreWebView2 != null && b.Current.CoreWebView2.Source == Site + "home");
            b.Call("Navigate", Site + "other");
            b.WaitFor(() => b.Current.CoreWebView2.DocumentTitle == "Local other");
            b.Call("HandleShortcut", Keys.Control | Keys.W);
            // Closing takes effect within the call, so the count is checked without waiting.
            Assert.Equal(1, count());
            b.Call("HandleShortcut", Keys.Control | Keys.Shift | Keys.T);
            // The reopened tab returns at the page it last showed, "Local other", not the homepage
            // it opened on.
            b.WaitFor(() => count() == 2 && b.Current.CoreWebView2 != null && b.Current.CoreWebView2.DocumentTitle == "Local other");
            b.Call("HandleShortcut", Keys.Control | Keys.Oemplus);
            // One zoom step from 100% gives 1.1. It is compared to 3 decimal places because the
            // factor is a double.
            Assert.Equal(1.1, b.On(() => b.Current.ZoomFactor), 3);
            Assert.Equal("Page zoom · 110%", b.Status);
        }
    }
}

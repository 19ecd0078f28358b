using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>Release checks, the entitlement probe and start-page tasks against the LumenWorks stand-in.</summary>
[Collection("browser")]
public class UpdatesTests
{
    /// <summary>
    /// One serializer serves every test, both for the files the browser writes and for replies from
    /// the LumenWorks process.
    /// </summary>
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();

    /// <summary>Runs LumenWorks.exe with the given arguments and points the browser at it while alive;
    /// Downloads() also accepts its installers, which only the tests that download ask for, since a
    /// browser closing with an accepted release and "install when I close" starts BrowserUpdate.exe.</summary>
    sealed class Lumen : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Captured by a field initializer, so it runs before the constructor points the variable
        /// at this process; Dispose restores whatever was set before.
        /// </summary>
        readonly string previous = Environment.GetEnvironmentVariable("FORGE_LUMENWORKS_API");
        public readonly string Url;
        public Lumen Downloads() { Environment.SetEnvironmentVariable("FORGE_LUMENWORKS_DOWNLOADS", Url); return this; }
        public Lumen(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LumenWorks.exe"), line = string.Join(" ", args);
            var windows = Path.DirectorySeparatorChar == '\\';
            // Off Windows the exe goes through mono, with its path quoted so a folder with spaces
            // stays one argument.
            var start = new ProcessStartInfo(windows ? exe : "mono", windows ? line : "\"" + exe + "\" " + line) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            process = Process.Start(start);
            // Blocks until the process prints its first line, which is taken as the base URL for
            // every request.
            Url = process.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("FORGE_LUMENWORKS_API", Url);
        }
        /// <summary>
        /// The downloads variable is cleared rather than restored, so it never leaks into the next
        /// test; the exit wait is capped at 10 seconds.
        /// </summary>
        public void Dispose() { Environment.SetEnvironmentVariable("FORGE_LUMENWORKS_API", previous); Environment.SetEnvironmentVariable("FORGE_LUMENWORKS_DOWNLOADS", null); process.StandardInput.Close(); process.WaitForExit(10000); }
    }

    static Dictionary<string, object> Read(string file) { return json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)); }
    /// <summary>
    /// Depth-first search by visible text that returns the first match, or null when no control
    /// carries that text.
    /// </summary>
    static Control Find(Control root, string text) { return root.Text == text ? root : root.Controls.Cast<Control>().Select(c => Find(c, text)).FirstOrDefault(c => c != null); }
    /// <summary>
    /// Returns the folder so it can wrap Run.Folder() in one expression.
    /// </summary>
    static string SignedIn(string data) { File.WriteAllText(Path.Combine(data, "cloud-token.txt"), "member-session"); return data; }
    /// <summary>
    /// Returns the exact stamp written, so a test can tell whether the browser later rewrote
    /// lastCheck; 0.1 hours is six minutes ago.
    /// </summary>
    static string Checked(string data, double hoursAgo)
    {
        var last = DateTime.UtcNow.AddHours(-hoursAgo).ToString("o");
        File.WriteAllText(Path.Combine(data, "updates.json"), json.Serialize(new { check = true, installOnClose = false, lastCheck = last }));
        return last;
    }
    /// <summary>
    /// The label is read through On, on the browser's UI thread.
    /// </summary>
    static string Label(Browser b) { return b.On(() => b.Get<Label>("updateLabel").Text); }

    /// <summary>
    /// A release whose sha256 is not a valid digest is reported as an invalid update, and the
    /// download button stays disabled.
    /// </summary>
    [Theory]
    [InlineData("--release 1.2.0", "Version 1.2.0 is available. Your profile and API keys are preserved.", true)]
    [InlineData("--release 1.1.5", "You have the current stable version · 1.1.5", false)]
    [InlineData("--release 1.2.0 --sha256 ABC123", "Update check could not finish. The release channel returned an invalid update.", false)]
    public void CheckForUpdatesInSettingsReportsTheStableRelease(string release, string message, bool download)
    {
        var data = Run.Folder();
        // Checked six minutes ago, so no daily check writes the label while the button's check is read.
        Checked(data, 0.1);
        using (new Lumen(release.Split(' ')).Downloads())
        using (var b = new Browser(data))
        {
            // Lets any check started at launch finish before the button is clicked.
            b.WaitFor(() => !b.Get<bool>("updateBusy"));
            b.Call("ShowBrowserSettings");
            b.On(() => ((Button)Find(b.Get<Form>("settingsWindow"), "Check for updates")).PerformClick());
            b.WaitFor(() => Label(b) == message);
            Assert.Equal(download, b.On(() => b.Get<Button>("updateButton").Enabled));
        }
    }

    /// <summary>
    /// With no hash argument the server publishes the real digest; a well-formed digest that
    /// doesn't match the installer must be rejected.
    /// </summary>
    [Theory]
    [InlineData("", "Update 1.2.0 verified. Choose Install update and restart when ready.")]
    [InlineData("--sha256 " + "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", "Update failed: Update was not installed. Update integrity check failed.")]
    public void DownloadUpdateInSettingsKeepsOnlyAVerifiedInstaller(string hash, string message)
    {
        var data = Run.Folder();
        Checked(data, 0.1);
        // Trim drops the trailing space when hash is empty, so "--release 1.2.0 " splits into two
        // arguments, not three.
        using (var lumen = new Lumen(("--release 1.2.0 " + hash).Trim().Split(' ')).Downloads())
        using (var b = new Browser(data))
        {
            b.Call("ShowBrowserSettings");
            b.On(() => ((Button)Find(b.Get<Form>("settingsWindow"), "Check for updates")).PerformClick());
            b.WaitFor(() => Label(b) == "Version 1.2.0 is available. Your profile and API keys are preserved.");
            // The download asks for confirmation, answered Yes.
            b.Answering("Yes", () => b.On(() => b.Get<Button>("updateButton").PerformClick()));
            b.WaitFor(() => Label(b) == message, 40);
            var installer = Path.Combine(data, "updates", "Forge-SI-Web-Browser-Setup-1.2.0.exe");
            // A rejected installer leaves nothing behind in the updates folder.
            if (hash != "") { Assert.Empty(Directory.GetFiles(Path.Combine(data, "updates"))); return; }
            var release = json.Deserialize<Dictionary<string, object>>(new WebClient().DownloadString(lumen.Url + "/releases/stable.json"));
            using (var sha = System.Security.Cryptography.SHA256.Create())
                Assert.Equal(release["sha256"], string.Concat(sha.ComputeHash(File.ReadAllBytes(installer)).Select(x => x.ToString("x2"))));
            Assert.Equal("Install update and restart", b.On(() => b.Get<Button>("updateButton").Text));
        }
    }

    [Fact]
    public void ForgeMissionsRefreshThenClaimWithTheIssuedKey()
    {
        using (new Lumen())
        {
            var data = Run.Folder();
            // The home page is set to the start page that the posted messages below act for.
            File.WriteAllText(Path.Combine(data, "browser-settings.json"), "{\"homePage\":\"https://forge.local/start.html\"}");
            using (var b = new Browser(data))
            {
                var page = b.Current.CoreWebView2;
                Action<string> mission = operation => b.On(() => page.PostMessageFromPage(json.Serialize(new { kind = "forge-start", action = "forge-mission", operation })));
                string refresh = Path.Combine(data, "refresh-missions.json"), claim = Path.Combine(data, "claim-leaderboard-reward.json");
                // A claim before any refresh is refused by the browser ("Refresh Forge Missions first.").
                b.Answering("OK", () => mission("claim-leaderboard-reward"));
                Assert.False(File.Exists(claim));
                mission("refresh-missions");
                b.WaitFor(() => File.Exists(refresh));
                // The claim below relies on the taskKey issued by this refresh.
                Assert.NotEmpty((string)Read(refresh)["taskKey"]);
                mission("claim-leaderboard-reward");
                b.WaitFor(() => File.Exists(claim));
                Assert.True((bool)Read(claim)["claimed"]);
            }
        }
    }

    /// <summary>
    /// Only a signed-in member whose last check is 24 hours old or older gets a new lastCheck.
    /// </summary>
    [Theory]
    [InlineData(48, true, null)]
    [InlineData(1, true, null)]
    [InlineData(48, false, "Forge member sign-in needed.")]
    public void StartupCheckRunsOncePerDayForSignedInMembers(int hoursAgo, bool signedIn, string message)
    {
        // An invalid release fails the manifest check, so only the signed-in daily check can record lastCheck.
        using (new Lumen("--release", "1.2.0", "--sha256", "ABC123"))
        {
            var data = Run.Folder();
            if (signedIn) SignedIn(data);
            var last = Checked(data, hoursAgo);
            using (var b = new Browser(data))
            {
                b.Call("ShowBrowserSettings");
                if (message != null) b.WaitFor(() => Label(b) == message);
                // Gives the startup check time to run before deciding whether lastCheck changed.
                Thread.Sleep(4000);
                var recorded = (string)Read(Path.Combine(data, "updates.json"))["lastCheck"] != last;
                Assert.Equal(hoursAgo >= 24 && signedIn, recorded);
            }
        }
    }

    [Fact]
    public void UpdateCheckboxesAreSavedAndHonouredAtTheNextStart()
    {
        using (new Lumen("--release", "1.2.0"))
        {
            var data = SignedIn(Run.Folder());
            using (var b = new Browser(data))
            {
                b.WaitFor(() => !b.Get<bool>("updateBusy"));
                b.Call("ShowBrowserSettings");
                b.On(() => ((CheckBox)Find(b.Get<Form>("settingsWindow"), "Check for new releases automatically")).Checked = false);
                // Ticking install-on-close asks for confirmation; disposing the browser then saves
                // both boxes.
                b.Answering("Yes", () => b.On(() => ((CheckBox)Find(b.Get<Form>("settingsWindow"), "Download updates and install when I close the browser")).Checked = true));
            }
            var saved = Read(Path.Combine(data, "updates.json"));
            Assert.Equal(new object[] { false, true }, new[] { saved["check"], saved["installOnClose"] });
            using (var b = new Browser(data))
            {
                b.Call("ShowBrowserSettings");
                Assert.False(b.On(() => ((CheckBox)Find(b.Get<Form>("settingsWindow"), "Check for new releases automatically")).Checked));
                // Leaves a startup check time to run, so an unchanged lastCheck means none ran.
                Thread.Sleep(6000);
                // A newer release is out and the member is signed in, yet with the box off nothing checks at start.
                Assert.Equal(saved["lastCheck"], Read(Path.Combine(data, "updates.json"))["lastCheck"]);
            }
        }
    }

    [Fact]
    public void EntitlementProbeStoresVisitBonusAndMissionSettings()
    {
        using (new Lumen())
        {
            var data = SignedIn(Run.Folder());
            using (var b = new Browser(data))
            {
                b.WaitFor(() => File.Exists(Path.Combine(data, "visit-bonus.json")), 40);
                var result = (Dictionary<string, object>)Read(Path.Combine(data, "visit-bonus.json"))["result"];
                var missions = Read(Path.Combine(data, "forge-missions.json"));
                Assert.True((bool)result["entitled"]);
                Assert.Equal(result["missionProbeToken"], missions["visitProbeToken"]);
                // The probe token must stay valid for more than 50 minutes from now.
                Assert.True(DateTime.Parse((string)missions["visitProbeExpiresAt"]).ToUniversalTime() > DateTime.UtcNow.AddMinutes(50));
            }
            // Probed 20 minutes ago, past the 15-minute interval: the next start, in a zone east of UTC, probes again.
            string file = Path.Combine(data, "visit-bonus.json"), earlier = DateTime.UtcNow.AddMinutes(-20).ToString("o"), zone = Environment.GetEnvironmentVariable("TZ");
            // The file now holds only probedAt, so any rewrite drops the old stamp.
            File.WriteAllText(file, json.Serialize(new { probedAt = earlier }));
            // ClearCachedData discards the cached local zone so the new TZ takes effect; finally
            // restores both settings even if the wait fails.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo"); TimeZoneInfo.ClearCachedData();
            try { using (var b = new Browser(data)) b.WaitFor(() => !File.ReadAllText(file).Contains(earlier), 40); }
            finally { Environment.SetEnvironmentVariable("TZ", zone); TimeZoneInfo.ClearCachedData(); }
        }
    }

    [Fact]
    public void StartPageTaskIsCreatedForSignedInMembersAndAnsweredToThePage()
    {
        using (var lumen = new Lumen())
        {
            var data = Run.Folder();
            File.WriteAllText(Path.Combine(data, "browser-settings.json"), "{\"homePage\":\"https://forge.local/start.html\"}");
            using (var b = new Browser(data))
            {
                var page = b.Current.CoreWebView2;
                Func<string, string, string> submit = (id, title) =>
                {
                    b.On(() => page.PostMessageFromPage(json.Serialize(new { kind = "forge-start", action = "forge-submit", taskId = id, title, prompt = "Summarise the week", seeds = new[] { "a", "b" }, days = 3 })));
                    // Waits for a script naming this task id and returns the latest one.
                    b.WaitFor(() => page.ExecutedScripts.Any(s => s.Contains("\"" + id + "\"")));
                    return b.On(() => page.ExecutedScripts.Last(s => s.Contains("\"" + id + "\"")));
                };
                Assert.Equal("window.forgeTaskResult(\"t1\",false,\"Forge member sign-in needed.\");", submit("t1", "Weekly"));
                // Signing in during the session takes effect on the next submit.
                SignedIn(data);
                Assert.Equal("window.forgeTaskResult(\"t2\",false,\"A task needs a title and a prompt.\");", submit("t2", ""));
                var script = submit("t3", "Weekly");
                // Single() holds only if the two refused submits created no task.
                var task = json.Deserialize<object[]>(new WebClient().DownloadString(lumen.Url + "/api/v1/tasks")).Cast<Dictionary<string, object>>().Single();
                Assert.Equal(new object[] { "Weekly", "Summarise the week", 3, "queued" }, new[] { task["title"], task["prompt"], task["days"], task["status"] });
                // The server's task is serialized again here, so the key order in the page script
                // must match it.
                Assert.Equal("window.forgeTaskResult(\"t3\",true," + json.Serialize(task) + ");", script);
            }
        }
    }
}

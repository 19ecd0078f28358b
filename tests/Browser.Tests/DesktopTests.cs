/*
 * Tests that pair the browser with a separate ForgeDesktop process from the start page and then
 * drive agent control through files in the agent folder. The constructor points XDG_DATA_HOME at a
 * fresh temp folder, starts ForgeDesktop under mono with the same variable and waits for its first
 * stdout line. Dispose ends it by closing its stdin, restores the variable and deletes the folder.
 * Each test opens Browser instances whose first tab is the start page, presses Connect by posting
 * a page message, and checks fields read by reflection, file contents and the window colour.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Forge Desktop pairing from the start page and agent control through request files, with the ForgeDesktop
/// stand-in running. Mono reads LocalApplicationData from XDG_DATA_HOME on every call, so the stand-in and the
/// browser in this process share a temp folder for connection files and the agent folder.
/// </summary>
[Collection("browser")]
public class DesktopTests : IDisposable
{
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// saved keeps the variable's prior value so Dispose can put it back; local is this test's own
    /// folder.
    /// </summary>
    readonly string local = Run.Folder(), saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    Process desktop;
    HttpListener site;

    public DesktopTests()
    {
        // Set in this process too, not only in the child's environment, because Browser runs the
        // browser inside this process.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        // The exe path is quoted so a BaseDirectory with spaces stays one argument to mono.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ForgeDesktop.exe") + "\"");
        start.UseShellExecute = false; start.RedirectStandardInput = start.RedirectStandardOutput = true;
        start.EnvironmentVariables["XDG_DATA_HOME"] = local;
        desktop = Process.Start(start);
        // Blocking here means no browser starts looking for the connection file before it exists.
        desktop.StandardOutput.ReadLine(); // printed once its connection file is written
    }

    public void Dispose()
    {
        // site is set only by the agent-open test, and StopDesktop returns at once when a test
        // already stopped the companion.
        StopDesktop(); site?.Close();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
        // A failed delete is ignored so cleanup cannot fail a test whose asserts passed.
        try { Directory.Delete(local, true); } catch { }
    }

    /// <summary>The companion goes away as its user closes it: standard input closed.</summary>
    void StopDesktop() { if (desktop == null) return; desktop.StandardInput.Close(); desktop.WaitForExit(10000); desktop = null; }

    /// <summary>A data folder whose home page is the start page, so the first tab is it.</summary>
    static string StartPageData()
    {
        var data = Run.Folder();
        // The start page is the one that receives the Connect message, so it must be the first
        // tab.
        File.WriteAllText(Path.Combine(data, "browser-settings.json"), "{\"homePage\":\"https://forge.local/start.html\"}");
        return data;
    }

    /// <summary>The start page's Connect / Disconnect button.</summary>
    static void ConnectButton(Browser browser)
    { browser.On(() => browser.Current.CoreWebView2.PostMessageFromPage("{\"kind\":\"forge-start\",\"action\":\"connect-desktop\"}")); }

    static bool Connected(Browser browser) { return browser.Get<bool>("forgeConnected"); }

    /// <summary>Drops one request file in the agent folder, as Forge Desktop does, and waits for its result. The secret is
    /// read from browser.json on the UI thread, which is the one that rewrites it.</summary>
    static Dictionary<string, object> Agent(Browser browser, string action, string key, string value, string secret = null)
    {
        string folder = browser.Get<string>("agentDirectory"), id = Guid.NewGuid().ToString(), result = Path.Combine(folder, "result-" + id + ".json");
        // When a secret is passed, browser.json is not read, which lets a test send a wrong one.
        secret = secret ?? (string)json.Deserialize<Dictionary<string, object>>(browser.On(() => File.ReadAllText(Path.Combine(folder, "browser.json"))))["secret"];
        // Writing under a .tmp name and then moving it means a request-*.json file only appears
        // once complete.
        File.WriteAllText(Path.Combine(folder, id + ".tmp"), json.Serialize(new Dictionary<string, object> { { "secret", secret }, { "action", action }, { key, value } }));
        File.Move(Path.Combine(folder, id + ".tmp"), Path.Combine(folder, "request-" + id + ".json"));
        Dictionary<string, object> answer = null;
        // Missing or half-written result files count as not yet; WaitFor throws TimeoutException
        // after 20 seconds.
        browser.WaitFor(() => { try { answer = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(result)); return answer != null; } catch { return false; } });
        return answer;
    }

    [Fact]
    public void StartPagePairsRestartReconnectsAndTwoMissedProbesDisconnect()
    {
        var data = StartPageData();
        var pairing = Path.Combine(data, "forge-desktop-pairing.txt");
        using (var browser = new Browser(data))
        {
            ConnectButton(browser);
            browser.WaitFor(() => Connected(browser));
            Assert.Equal("Connected to Forge Desktop · Agent tools available", browser.Get<string>("forgeConnectionMessage"));
            // While paired, the form background takes the accent colour.
            Assert.Equal(browser.Get<Color>("ThemeAccent"), browser.On(() => browser.Form.BackColor));
            Assert.Equal("enabled", File.ReadAllText(pairing));
            Assert.Contains("\"connected\":true", browser.On(() => browser.Current.CoreWebView2.PostedMessages.Last()));
        }
        // The second browser on the same data folder connects with no click, since pairing was
        // left enabled.
        using (var browser = new Browser(data))
        {
            browser.WaitFor(() => Connected(browser));
            // Pressing the button while connected disconnects, writes disabled and restores the
            // plain background.
            ConnectButton(browser);
            browser.WaitFor(() => !Connected(browser));
            Assert.Equal("disabled", File.ReadAllText(pairing));
            Assert.Equal(browser.Get<Color>("ThemeBackground"), browser.On(() => browser.Form.BackColor));
            ConnectButton(browser);
            browser.WaitFor(() => Connected(browser));
            // Ending the companion makes the keep-alive probes start to fail.
            StopDesktop();
            // One missed keep-alive probe is tolerated; the second, two seconds later, disconnects.
            browser.WaitFor(() => browser.Get<int>("forgeMisses") == 1);
            Assert.True(Connected(browser));
            browser.WaitFor(() => !Connected(browser));
            Assert.Equal("Disconnected. Browsing and local chat remain available.", browser.Get<string>("forgeConnectionMessage"));
        }
    }

    [Fact]
    public void AgentOpenRequestOpensTheTabItsResultNames()
    {
        // Port 0 lets the system pick a free port; the listener is stopped at once so HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        string url = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
        site = new HttpListener(); site.Prefixes.Add(url); site.Start();
        // Serves a small titled page for every request until the listener closes, when GetContext
        // throws and the loop ends.
        new Thread(() => { try { while (true) { var c = site.GetContext(); var page = Encoding.UTF8.GetBytes("<title>Agent page</title>"); c.Response.OutputStream.Write(page, 0, page.Length); c.Response.Close(); } } catch { } }) { IsBackground = true }.Start();
        using (var browser = new Browser(StartPageData()))
        {
            ConnectButton(browser);
            browser.WaitFor(() => Connected(browser));
            var result = Agent(browser, "open", "url", url);
            // The agent's tab is added beside the start page, giving two.
            Assert.Equal(2, browser.On(() => browser.Get<TabControl>("tabs").TabCount));
            Assert.Equal(url, browser.Current.Source.AbsoluteUri);
            // The tab id in the result must be the one the browser stored for the newly selected
            // tab.
            Assert.Equal(browser.On(() => browser.Get<Dictionary<TabPage, string>>("agentTabs")[browser.Get<TabControl>("tabs").SelectedTab]), result["tab"]);
        }
    }

    [Fact]
    public void AgentRefusesUnpairedWrongSecretAndPaused()
    {
        using (var browser = new Browser(StartPageData()))
        {
            // Before pairing, a request is refused even with the correct secret.
            Assert.Equal("Connect this browser to Forge Desktop to use agent control.", Agent(browser, "chrome", "control", "home")["error"]);
            ConnectButton(browser);
            browser.WaitFor(() => Connected(browser));
            Assert.Equal("This browser control permission expired.", Agent(browser, "chrome", "control", "home", "wrong")["error"]);
            var badge = browser.Get<Button>("agentBadge");
            // Clicking agentBadge pauses control and returns the plain background; the second
            // click resumes it, so the last request succeeds.
            browser.On(() => badge.PerformClick());
            Assert.Equal("Browser control paused by user.", Agent(browser, "chrome", "control", "home")["error"]);
            Assert.Equal(browser.Get<Color>("ThemeBackground"), browser.On(() => browser.Form.BackColor));
            browser.On(() => badge.PerformClick());
            Assert.Equal(true, Agent(browser, "chrome", "control", "home")["ok"]);
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// <summary>The browser's Chat with the ForgeChatService stand-in, on the port the browser fixes (43177).</summary>
[Collection("browser")]
public class ChatTests : IDisposable
{
    const string ChatUrl = "http://127.0.0.1:43177/";

    // A service left running by another test would be reused by the next one: none may outlive a test.
    public ChatTests() { StopServices(); }
    public void Dispose() { StopServices(); }

    static void StopServices()
    {
        foreach (var p in Process.GetProcesses())
            try { if (p.ProcessName == "ForgeChatService" || File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains("ForgeChatService.exe")) { p.Kill(); p.WaitForExit(5000); } } catch { }
    }

    static string Health()
    {
        try { using (var web = new WebClient()) return web.DownloadString(ChatUrl + "api/health"); } catch { return null; }
    }

    /// <summary>Clicks the toolbar's Chat button.</summary>
    static void ClickChat(Browser browser)
    {
        browser.On(() => browser.Get<TableLayoutPanel>("chromeToolbar").Controls.OfType<Button>().First(b => b.Text == "Chat").PerformClick());
    }

    static WebView2 OpenChat(Browser browser)
    {
        ClickChat(browser);
        browser.WaitFor(() => browser.Current.Source != null && browser.Current.Source.AbsoluteUri == ChatUrl);
        return browser.Current;
    }

    [Fact]
    public void ChatStartsTheServiceOpensItsPageAndClosingTheBrowserStopsIt()
    {
        Process service;
        using (var browser = new Browser())
        {
            // The chat opens while the new service still answers busy; it is the one this window started and keeps.
            var chat = OpenChat(browser);
            browser.WaitFor(() => Health() == "{\"status\":\"online\"}");
            Assert.Equal("Forge Chat", browser.On(() => chat.CoreWebView2.DocumentTitle));
            Assert.Equal("Forge Chat", browser.On(() => browser.Get<TabControl>("tabs").SelectedTab.Text));
            Assert.Equal("forge://chat", browser.On(() => browser.Get<TextBox>("address").Text));
            service = browser.Get<Process>("service");
        }
        Assert.True(service.WaitForExit(10000));
        Assert.Null(Health());
    }

    [Fact]
    public void ChatOpenedAgainUsesTheRunningService()
    {
        using (var browser = new Browser())
        {
            OpenChat(browser);
            var service = browser.Get<Process>("service");
            browser.Call("HandleShortcut", Keys.W | Keys.Control);
            // Typed in the address box, forge://chat opens the chat as the Chat button does.
            browser.On(() => browser.Get<TextBox>("address").Text = "forge://chat");
            browser.Call("GoFromAddressBar");
            browser.WaitFor(() => browser.Current.Source != null && browser.Current.Source.AbsoluteUri == ChatUrl);
            Assert.Same(service, browser.Get<Process>("service"));
            Assert.False(service.HasExited);
        }
    }

    [Fact]
    public void ChatDoesNotOpenWhenThePortHoldsNoChatService()
    {
        var other = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 43177);
        other.Start();
        try
        {
            using (var browser = new Browser())
            {
                ClickChat(browser);
                browser.WaitFor(() => !browser.Get<bool>("openingChat"));
                Assert.StartsWith("Forge Chat did not start.", browser.Status);
                Assert.Equal(1, browser.On(() => browser.Get<TabControl>("tabs").TabCount));
            }
        }
        finally { other.Stop(); }
    }

    [Fact]
    public void TheChatTabStaysOnTheServiceOrigin()
    {
        using (var browser = new Browser())
        {
            var chat = OpenChat(browser);
            CoreWebView2NavigationCompletedEventArgs done = null;
            // The page following a link to another origin.
            browser.On(() => { chat.CoreWebView2.NavigationCompleted += (s, e) => done = e; chat.CoreWebView2.Navigate("http://localhost:1/"); });
            browser.WaitFor(() => done != null);
            Assert.Equal(CoreWebView2WebErrorStatus.OperationCanceled, done.WebErrorStatus);
            // An address typed on the chat tab opens in a new tab.
            browser.On(() => browser.Get<TextBox>("address").Text = "http://localhost:1/");
            browser.Call("GoFromAddressBar");
            browser.WaitFor(() => browser.Get<TabControl>("tabs").TabCount == 3);
            Assert.Equal(ChatUrl, browser.On(() => chat.Source.AbsoluteUri));
        }
    }

    [Fact]
    public void ClearingCookiesClosesTheChatAndStopsTheService()
    {
        using (var browser = new Browser())
        {
            OpenChat(browser);
            var service = browser.Get<Process>("service");
            browser.Call("ShowBrowserSettings");
            browser.On(() =>
            {
                var cookies = browser.Get<Form>("settingsWindow").Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>()
                    .SelectMany(p => p.Controls.Cast<Control>()).SelectMany(c => c.Controls.OfType<CheckBox>()).Single(c => c.Text == "Website cookies");
                var page = (TabPage)cookies.Parent.Parent;
                ((TabControl)page.Parent).SelectedTab = page;
                cookies.Checked = true;
                cookies.Parent.Controls.OfType<Button>().Single(b => b.Text == "Clear selected data…").PerformClick();
            });
            Assert.True(service.WaitForExit(10000));
            Assert.Equal(1, browser.On(() => browser.Get<TabControl>("tabs").TabCount));
        }
    }

    [Theory]
    [InlineData("Other", " ")]
    [InlineData("Spam", "A reply")]
    public void AReportWithABlankReplyOrAnUnknownReasonGetsTheErrorBack(string reason, string reply)
    {
        using (var browser = new Browser())
        {
            var chat = OpenChat(browser);
            browser.On(() => chat.CoreWebView2.PostMessageFromPage(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { action = "prepare-report", reason, reply })));
            browser.WaitFor(() => chat.CoreWebView2.PostedMessages.Contains("{\"error\":\"Enter a reply and choose a reason.\",\"fatal\":true}"));
        }
    }
}

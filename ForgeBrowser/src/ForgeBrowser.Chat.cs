/*
 * Hosts web pages and a local chat page as tabs. ForgePageHost stretches each page over its whole
 * client area. OpenInTab builds one WebView2 per tab on the shared environment, wires its
 * navigation, permission and download handlers, and removes the tab if setup fails. OpenChat
 * starts the chat service when needed, then opens a single chat tab in its own profile folder,
 * restricted to the service's address. StartNodeChatService launches the bundled Node runtime and
 * reads that address from its first output line.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal partial class ForgePageHost : TabControl {
  /// <summary>
  /// Returning the full client rectangle leaves no room for tab headers or page borders, so each
  /// page covers the whole control.
  /// </summary>
  public override Rectangle DisplayRectangle {
    get { return ClientRectangle; }
  }

  protected override void OnLayout(LayoutEventArgs e) {
    base.OnLayout(e);
    foreach (TabPage page in TabPages) {
      // Bounds are assigned only when they differ, so a layout with unchanged size sets nothing.
      if (page.Bounds != ClientRectangle) page.Bounds = ClientRectangle;
    }
  }
}

internal partial class ForgeBrowser : Form {
  private async Task OpenInTab(string url) {
    // A null environment means the shared WebView2 environment does not exist yet, so the caller
    // gets an exception and no tab is added.
    if (environment == null) throw new Exception("Browser is starting.");
    TabPage page = new TabPage("Loading…");
    page.BackColor = BackColor;
    WebView2 browser = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
    page.Controls.Add(browser);
    tabs.TabPages.Add(page);
    tabs.SelectedTab = page;
    try {
      await browser.EnsureCoreWebView2Async(environment);
      HookStartPage(browser);
      await RegisterAgentTab(browser, page);
      await ResetLocationDenials(browser.CoreWebView2.Profile);
      browser.ZoomFactor = defaultPageZoom;
      HookAccelerators(browser);
      browser.CoreWebView2.Settings.IsWebMessageEnabled = true;
      // The "*" filter with context All sends every resource request of this tab to
      // HandleWebResourceRequested.
      browser.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
      browser.CoreWebView2.WebResourceRequested += HandleWebResourceRequested;
      browser.CoreWebView2.NavigationStarting += (_, e) => ShowLoadingPage(browser, new Uri(e.Uri).Host);
      browser.CoreWebView2.NavigationCompleted += (_, e) => FinishLoadingPage(browser, e.IsSuccess);
      browser.CoreWebView2.DocumentTitleChanged += (_, __) => UpdateTabTitle(browser);
      browser.CoreWebView2.HistoryChanged += HandleHistoryChanged;
      browser.CoreWebView2.SourceChanged += (_, __) => UpdateTabTitle(browser);
      browser.CoreWebView2.NewWindowRequested += HandleNewWindowRequested;
      browser.CoreWebView2.PermissionRequested += (_, e) => PromptHandler(browser, e);
      // Each new tab overwrites downloadsWeb, so it holds the most recently opened tab.
      downloadsWeb = browser;
      browser.CoreWebView2.DownloadStarting += HandleDownloadStarting;
      browser.CoreWebView2.Navigate(WebAddress(url));
    } catch {
      // The half-built tab is removed and disposed before the error is rethrown, so a failed setup
      // leaves no empty tab behind.
      tabs.TabPages.Remove(page);
      page.Dispose();
      throw;
    }
  }

  async Task ResetLocationDenials(CoreWebView2Profile websiteProfile) {
    string remembered = Path.Combine(data, "website-location-prompts-v1");
    // The marker file limits the reset to one successful pass per data folder; later tabs skip it.
    if (File.Exists(remembered)) return;
    try {
      var settings = await websiteProfile.GetNonDefaultPermissionSettingsAsync();
      // Only denied geolocation entries return to Default, so those sites can prompt again. Other
      // permission kinds are left as they are.
      foreach (var setting in settings)
        if (setting.PermissionKind == CoreWebView2PermissionKind.Geolocation && setting.PermissionState == CoreWebView2PermissionState.Deny)
          await websiteProfile.SetPermissionStateAsync(CoreWebView2PermissionKind.Geolocation, setting.PermissionOrigin, CoreWebView2PermissionState.Default);
      // If any call above throws, the empty catch skips this write, and the next tab retries the
      // reset.
      File.WriteAllText(remembered, "1");
    } catch {}
  }

  async void OpenChat() {
    if (chatPage != null) { tabs.SelectedTab = chatPage; return; }
    // openingChat blocks a second call while the first is still awaiting, which would otherwise
    // create two chat tabs.
    if (openingChat) return;
    openingChat = true;
    try {
      // The service is restarted when no address is known, no process exists, or the process has
      // exited.
      if (chatUrl == null || service == null || service.HasExited) await StartChatService();
      // A service that did not come up leaves chatUrl unset; StartChatService's status says why.
      if (chatUrl == null) return;
      // A separate user data folder keeps the chat's cookies and storage apart from the browser
      // tabs.
      CoreWebView2Environment chatEnvironment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "Chat profile"));
      chatPage = new TabPage("Forge Chat"); chatPage.BackColor = BackColor;
      chat = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
      chatPage.Controls.Add(chat); tabs.TabPages.Add(chatPage); tabs.SelectedTab = chatPage;
      await chat.EnsureCoreWebView2Async(chatEnvironment);
      HookAccelerators(chat);
      chat.CoreWebView2.Settings.IsWebMessageEnabled = true;
      string authority = chatUrl.GetLeftPart(UriPartial.Authority);
      chat.CoreWebView2.NavigationCompleted += HandleChatNavigationCompleted;
      chat.CoreWebView2.NavigationStarting += (_, e) => { Uri parsed; if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out parsed) || parsed.GetLeftPart(UriPartial.Authority) != authority) e.Cancel = true; };
      chat.CoreWebView2.Settings.AreDevToolsEnabled = false;
      chat.CoreWebView2.NewWindowRequested += HandleChatNewWindowRequested;
      chat.CoreWebView2.WebMessageReceived += (_, e) => { Uri parsed; if (!Uri.TryCreate(e.Source, UriKind.Absolute, out parsed) || parsed.GetLeftPart(UriPartial.Authority) != authority) return; PrepareReport(e.WebMessageAsJson); };
      chat.CoreWebView2.PermissionRequested += PromptHandler;
      chat.CoreWebView2.Navigate(chatUrl.AbsoluteUri);
      status.Text = "Local chat · Gemma runs on this PC";
    } catch (Exception error) { if (chatPage != null) { tabs.TabPages.Remove(chatPage); chatPage.Dispose(); } chatPage = null; chat = null; status.Text = "Chat could not open. " + error.Message; } finally { openingChat = false; }
  }

  async Task StartNodeChatService() {
    ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "runtime", "node.exe"), "\"" + Path.Combine(root, "local-chat-server.mjs") + "\"");
    info.WorkingDirectory = root; info.UseShellExecute = false; info.CreateNoWindow = true; info.RedirectStandardOutput = true; info.RedirectStandardError = true; info.RedirectStandardInput = true;
    info.EnvironmentVariables["FORGE_BROWSER_DATA"] = data;
    service = Process.Start(info);
    // Standard error is read asynchronously and discarded so its pipe cannot fill and stall the
    // process.
    service.ErrorDataReceived += (_, __) => {};
    service.BeginErrorReadLine();
    Task<string> line = service.StandardOutput.ReadLineAsync();
    // If no line arrives within 12 seconds, the process is stopped and an error is thrown.
    Task finished = await Task.WhenAny(line, Task.Delay(12000));
    if (finished != line) { StopChatService(); throw new Exception("Chat service timed out."); }
    // If the process closes its output, the line is null, TryCreate fails, and the check below
    // throws.
    string url = await line;
    Uri parsed;
    // A fragment length of 65 includes the leading '#', so 64 characters must follow it.
    if (!Uri.TryCreate(url, UriKind.Absolute, out parsed) || parsed.Scheme != "http" || parsed.Host != "127.0.0.1" || parsed.Fragment.Length != 65) { StopChatService(); throw new Exception("Chat service failed to start."); }
    // chatUrl is set only after every check passes, so OpenChat sees null after any failure.
    chatUrl = parsed;
  }
}

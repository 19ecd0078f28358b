/*
 * Handles this browser form's WebView2 events, local agent control and in-page find. A timer-style
 * tick runs three steps in order: file-based agent commands, then the Forge Desktop probe, then
 * the mission probe. Agent commands arrive as request JSON files in a shared directory and are
 * answered with result files carrying the same id. The agentTabs map ties each tab page to its
 * DevTools target id, and AgentSaveRecord is called whenever that map or the tab set may have
 * changed. Page requests pass through the content filter, and new-window requests are turned into
 * tabs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal partial class ForgeBrowser : Form {
 static readonly string[] ThemeTones = { "System", "Light", "Dark grey" };
 static readonly string[] ThemePalettes = { "Graphite", "Sage", "Ocean", "Violet", "Sand", "Rose" };
 static readonly string[] SearchNames = { "Example Search", "Google", "Bing", "DuckDuckGo", "Brave", "Custom" };
 /// <summary>
 /// Each template marks where the search text goes with {query}.
 /// </summary>
 static readonly string[] SearchTemplates = { "https://search.example/search?q={query}", "https://www.google.com/search?q={query}",
  "https://www.bing.com/search?q={query}", "https://duckduckgo.com/?q={query}", "https://search.brave.com/search?q={query}" };
 void HandleWebResourceRequested(object s, CoreWebView2WebResourceRequestedEventArgs e) {
  // Only absolute http or https requests are filtered, and every other scheme passes through
  // untouched.
  Uri u; if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out u) || u.Scheme != "https" && u.Scheme != "http") return;
  // A blocked request gets an empty body with status 451 instead of reaching the network.
  if (filter.Blocks(u)) { e.Response = environment.CreateWebResourceResponse(new MemoryStream(new byte[0]), 451, "Content filtered", "Content-Type: text/plain"); return; }
  if (u.IdnHost == "youtube.com" || u.IdnHost.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase)) e.Request.Headers.SetHeader("YouTube-Restrict", "Strict");
 }
 void HandleHistoryChanged(object s, object e) { RefreshChrome(); }
 /// <summary>
 /// Setting Handled stops WebView2 from opening its own popup, so the address opens as a tab in
 /// this form.
 /// </summary>
 void HandleNewWindowRequested(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; try { OpenNew(WebAddress(e.Uri)); } catch(Exception ex) { status.Text = ex.Message; } }
 void HandleDownloadStarting(object s, CoreWebView2DownloadStartingEventArgs e) { ChooseDownload(e); }
 void HandleChatNavigationCompleted(object s, CoreWebView2NavigationCompletedEventArgs e) { PublishChatAppearance(); }
 void HandleChatNewWindowRequested(object s, CoreWebView2NewWindowRequestedEventArgs e) {
  // Handled is always set, so a request that fails any check is dropped. Only https addresses with
  // no user info that the filter allows are opened.
  e.Handled = true; Uri u; if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && u.Scheme == "https" && string.IsNullOrEmpty(u.UserInfo) && !filter.Blocks(u)) OpenNew(u.AbsoluteUri);
 }
 /// <summary>
 /// Every permission request is denied, whatever kind it is.
 /// </summary>
 static void PromptHandler(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; }
 async void AgentTick() { await AgentCommands(); await ProbeForgeDesktop(); await ProbeForgeMission(false); }
 async void OpenNew(string url) { try { await NewTab(url); } catch(Exception ex) { status.Text = ex.Message; } }
 async System.Threading.Tasks.Task<Dictionary<string,object>> DesktopRequest(string url, string endpoint, object body) {
  // The blocking HTTP call runs on the thread pool so it does not hold up the UI thread.
  return await System.Threading.Tasks.Task.Run(delegate {
   Uri u = new Uri(url);
   // The bearer token is carried in the URL fragment, and Fragment includes the leading '#'. The
   // length test therefore requires at least 19 token characters.
   if (u.Scheme != "http" || u.Host != "127.0.0.1" || !string.IsNullOrEmpty(u.UserInfo) || u.Fragment.Length < 20) throw new Exception("Invalid local Forge connection.");
   HttpWebRequest request = (HttpWebRequest)WebRequest.Create(u.GetLeftPart(UriPartial.Authority) + endpoint);
   // With no proxy, no redirects and 2.5-second timeouts, the call goes only to the loopback port
   // and fails fast if Desktop is not listening.
   request.Proxy = null; request.AllowAutoRedirect = false; request.Timeout = 2500; request.ReadWriteTimeout = 2500;
   request.Headers["Authorization"] = "Bearer " + u.Fragment.Substring(1); request.Headers["Origin"] = u.GetLeftPart(UriPartial.Authority);
   if (body != null) {
    // A non-null body turns the call into a JSON POST; otherwise it is sent as a GET.
    request.Method = "POST";
    request.ContentType = "application/json";
    byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
    request.ContentLength = bytes.Length;
    using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
   }
   using (HttpWebResponse response = GetDesktopResponse(request)) {
    // Any status other than 200 is treated as a refused connection.
    if (response.StatusCode != HttpStatusCode.OK) throw new Exception("Forge Desktop did not confirm this connection.");
    using (StreamReader reader = new StreamReader(response.GetResponseStream())) return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
   }
  });
 }

 async System.Threading.Tasks.Task AgentCommands() {
  // The agentBusy flag stops overlapping ticks from handling the same files. The finally block
  // clears it even when a step throws.
  if (agentBusy || agentDirectory == null) return; agentBusy = true;
  try {
   AgentSaveRecord();
   // At most four requests are handled per tick, and the rest wait for later ticks.
   foreach (string request in Directory.GetFiles(agentDirectory, "request-*.json").Take(4)) {
    // Substring(8) removes the "request-" prefix. For example, "request-" followed by a
    // 36-character id leaves just the id, which must then match 36 lowercase hex digits or
    // hyphens.
    string id = Path.GetFileNameWithoutExtension(request).Substring(8);
    if (!Regex.IsMatch(id, "^[a-f0-9-]{36}$")) continue;
    string result = Path.Combine(agentDirectory, "result-" + id + ".json");
    try {
     if (new FileInfo(request).Length > 16384) throw new Exception("Control request too large.");
     // The request file is deleted as soon as it is read, so a command runs at most once even if a
     // later check fails.
     Dictionary<string,object> command = json.Deserialize<Dictionary<string,object>>(File.ReadAllText(request)); File.Delete(request);
     if (!command.ContainsKey("secret") || Convert.ToString(command["secret"]) != agentSecret) throw new Exception("This browser control permission expired.");
     if (!forgeConnected) throw new Exception("Connect this browser to Forge Desktop to use agent control.");
     if (File.Exists(AgentPauseFile)) throw new Exception("Browser control paused by user.");
     string action = Convert.ToString(command["action"]);
     TabPage selected = null;
     // This reverse lookup finds the tab whose DevTools target id matches the given one, and gives
     // null if no tab matches.
     if (command.ContainsKey("tab")) selected = agentTabs.Keys.FirstOrDefault(p => agentTabs[p] == Convert.ToString(command["tab"]));
     if (action == "chrome") {
      string control = Convert.ToString(command["control"]);
      if (control == "history" || control == "bookmarks" || control == "favorites") await NewTab("https://forge.local/start.html#" + control);
      else if (control == "new_tab") await NewTab(HomePageUrl);
      else if (control == "home") Navigate(HomePageUrl);
      else if (control == "downloads") ShowDownloads();
      else if (control == "settings") ShowBrowserSettings();
      else if (control == "extensions") ShowExtensions();
      else if (control == "toggle_favorites") ToggleFavoritesBar();
      else throw new Exception("Unsupported browser control.");
      // Chrome controls report whichever tab is selected after the action.
      selected = tabs.SelectedTab;
     } else if (action == "open") {
      await NewTab(WebAddress(Convert.ToString(command["url"]))); selected = tabs.SelectedTab;
     } else {
      if (selected == null) throw new Exception("This website tab is no longer open. List tabs again.");
      tabs.SelectedTab = selected;
      if (action == "navigate") { ((WebView2)selected.Controls[0]).CoreWebView2.Navigate(WebAddress(Convert.ToString(command["url"]))); }
      else if (action == "preview") {
       using (MemoryStream stream = new MemoryStream()) {
        await ((WebView2)selected.Controls[0]).CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        File.WriteAllText(result, json.Serialize(new { preview = Convert.ToBase64String(stream.ToArray()) }));
       }
       // A preview has already written its own result file, so the shared success write below is
       // skipped.
       continue;
      } else if (action == "close") { CloseTab(); selected = tabs.SelectedTab; }
      else if (action == "focus") { }
      else throw new Exception("Unsupported native browser command.");
     }
     AgentSaveRecord();
     // The reply names the resulting tab's target id, or an empty string if the tab is not
     // registered.
     File.WriteAllText(result, json.Serialize(new { ok = true, tab = selected != null && agentTabs.ContainsKey(selected) ? agentTabs[selected] : "" }));
    } catch (Exception ex) {
     // Errors become an error result. The inner catch ignores file failures so that one bad
     // request does not stop the loop.
     try { File.Delete(request); File.WriteAllText(result, json.Serialize(new { error = ex.Message })); } catch {}
    }
   }
  } finally { agentBusy = false; }
 }
 async System.Threading.Tasks.Task RegisterAgentTab(WebView2 web, TabPage page) {
  // DevTools Target.getTargetInfo supplies the targetId that agents use to address this tab.
  Dictionary<string,object> target = json.Deserialize<Dictionary<string,object>>(await web.CoreWebView2.CallDevToolsProtocolMethodAsync("Target.getTargetInfo", "{}"));
  Dictionary<string,object> info = (Dictionary<string,object>)target["targetInfo"];
  agentTabs[page] = Convert.ToString(info["targetId"]);
  // Disposing the page removes its mapping and saves the record again.
  page.Disposed += delegate { agentTabs.Remove(page); AgentSaveRecord(); };
  web.CoreWebView2.SourceChanged += ProtocolSourceChanged;
  AgentSaveRecord();
 }

 sealed class FindSession {
  public WebView2 page; public TextBox q; public Label label; public Button next; public ForgeBrowser owner;
  public async void FindNext(object s, EventArgs e) {
   if (page.IsDisposed || page.CoreWebView2 == null) return;
   // The query is serialized as a JSON string literal so that quotes in it stay valid JavaScript.
   // The arguments ask for a case-insensitive, forward search that wraps around.
   string found = await page.CoreWebView2.ExecuteScriptAsync("window.find(" + owner.json.Serialize(q.Text) + ",false,false,true)");
   // ExecuteScriptAsync returns JSON, so a successful find comes back as the text "true".
   label.Text = found == "true" ? "Match found" : "No matching text";
  }
  public void SearchKeyDown(object s, KeyEventArgs e) {
   // Enter is suppressed and acts as a click on the Next button.
   if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; next.PerformClick(); }
  }
 }
}

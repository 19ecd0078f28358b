using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

partial class ForgeBrowser : Form {
  /// <summary>
  /// rows is the live bookmarks or visits list rather than a copy, so Remove edits the shared list,
  /// and saved also picks the file name passed to SaveLibrary.
  /// </summary>
  void ShowLegacyLibrary(bool saved) {
    var rows = saved ? bookmarks : visits;
    using (var f = new Form { Text = saved ? "Bookmarks" : "Browsing history", Size = new Size(780, 540), StartPosition = FormStartPosition.CenterParent,
      BackColor = Color.White, Font = new Font("Segoe UI", 10) }) {
    var filter = new TextBox { Dock = DockStyle.Top };
    var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    list.Columns.Add("Page", 280); list.Columns.Add("Website", 420);
    Action populate = () => { list.Items.Clear();
      // Matching is a case-insensitive substring search over title, a space, then url. An empty
      // filter lists every row because IndexOf of an empty string returns 0. For example, "news"
      // matches the title "Daily News".
      foreach (var m in rows.Where(x => (x["title"] + " " + x["url"]).IndexOf(filter.Text, StringComparison.OrdinalIgnoreCase) >= 0)) {
        // The Tag keeps the dictionary itself, so open and remove act on that exact entry even
        // when the view is filtered.
        var row = new ListViewItem(new[] { m["title"], m["url"] }); row.Tag = m; list.Items.Add(row); } };
    filter.TextChanged += (s, e) => populate();
    var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(8) };
    var open = new Button { Text = "Open in new tab", AutoSize = true };
    // The dialog closes after a successful open. With nothing selected, the click does nothing.
    open.Click += (s, e) => { if (list.SelectedItems.Count == 0) return; OpenNew(((Dictionary<string, string>)list.SelectedItems[0].Tag)["url"]); f.Close(); };
    list.DoubleClick += (s, e) => open.PerformClick();
    var remove = new Button { Text = "Remove selected", AutoSize = true };
    // After saving, populate re-runs with the current filter text so the removed row disappears
    // from the filtered view.
    remove.Click += (s, e) => { if (list.SelectedItems.Count == 0) return; rows.Remove((Dictionary<string, string>)list.SelectedItems[0].Tag); SaveLibrary(saved ? "bookmarks" : "history", rows); populate(); };
    actions.Controls.Add(open); actions.Controls.Add(remove); f.Controls.Add(list); f.Controls.Add(filter); f.Controls.Add(actions);
    // ShowDialog blocks until the dialog closes, and the using block then disposes the form.
    populate(); f.ShowDialog(this); } }

  void InitializeCollections() {
    LoadLibrary("favorites", favorites);
    // If the read fails (for example, the file does not exist), favoritesVisible keeps its current
    // value. Only the exact text "hidden" hides the bar.
    try { favoritesVisible = File.ReadAllText(Path.Combine(data, "favorites-bar.txt")) != "hidden"; } catch {}
    favoritesBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = favoritesVisible ? 29 : 0, BackColor = ThemePanel, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = false, Padding = new Padding(11, 1, 10, 0), AccessibleName = "Bookmarks and favorites bar" };
    // WinForms docks children from the highest index down, so these indexes stack the caption,
    // then the toolbar when it is at the top, then the favorites bar.
    Controls.Add(favoritesBar); Controls.SetChildIndex(slimCaption, Controls.Count-1); if (!addressBarAtBottom) Controls.SetChildIndex(chromeToolbar, Controls.Count-2); Controls.SetChildIndex(favoritesBar, Controls.Count-3);
    RefreshFavoritesBar();
  }
  /// <summary>
  /// A height of 0 hides the bar but keeps it in the layout. The choice is written as "visible" or
  /// "hidden" for the check in InitializeCollections.
  /// </summary>
  void ToggleFavoritesBar() { favoritesVisible = !favoritesVisible; favoritesBar.Height = favoritesVisible ? 29 : 0; File.WriteAllText(Path.Combine(data,"favorites-bar.txt"), favoritesVisible ? "visible" : "hidden"); }
  void RefreshFavoritesBar() {
    // Returns if InitializeCollections has not created the bar yet. Otherwise address suggestions
    // are refreshed on every call.
    if (favoritesBar == null) return; RefreshAddressSuggestions();
    favoritesBar.BackColor = ThemePanel;
    // The ToArray snapshot is needed because disposing a control removes it from the collection
    // being walked.
    foreach (Control old in favoritesBar.Controls.Cast<Control>().ToArray()) old.Dispose();
    // Favorites come before bookmarks, and entries are deduplicated by url, keeping the first. At
    // most 7 buttons are made. A url in both lists therefore shows the favorite's title.
    foreach (var row in favorites.Concat(bookmarks).GroupBy(x=>x["url"]).Select(g=>g.First()).Take(7)) {
      // Titles longer than 22 characters are cut to 22 and given an ellipsis, while the accessible
      // name keeps the full title.
      string title = row["title"]; var b = new Button { Text = "◇  " + (title.Length > 22 ? title.Substring(0,22)+"…" : title), AccessibleName = "Favorite: " + title, AutoSize = true, Height = 25, FlatStyle = FlatStyle.Flat, Margin = new Padding(0,0,8,0), Padding = new Padding(2,0,7,0), ForeColor = ThemeText, BackColor = ThemePanel, Font = new Font("Segoe UI", 8f) };
      b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = Color.FromArgb(33, 45, 54); b.Click += (s,e)=>Navigate(row["url"]); favoritesBar.Controls.Add(b); }
    var add = new Button { Text = favorites.Count == 0 ? "☆  Add a favorite" : "+", AccessibleName = "Add current page to favorites", AutoSize = true, Height = 25, FlatStyle = FlatStyle.Flat, ForeColor = ThemeAccent, BackColor = ThemePanel, Font = new Font("Segoe UI", 8f), Margin = new Padding(0) };
    add.FlatAppearance.BorderSize = 0;
    // With no page, or on a forge.local page, the button opens the favorites collection on the
    // start page instead of adding anything.
    add.Click += (s,e)=>{ if (Current?.Source != null && Current.Source.Host != "forge.local") AddFavorite(Current.CoreWebView2.DocumentTitle, Current.Source.AbsoluteUri); else ShowCollections("favorites"); };
    favoritesBar.Controls.Add(add);
  }
  void AddFavorite(string title, string url) {
    // Start-page addresses are refused with an exception, which the start-page message handler
    // reports back as a notice.
    url = WebAddress(url); if (new Uri(url).Host == "forge.local") throw new Exception("Choose a website to add to favorites.");
    // New favorites go first. A url that is already present is not added again. Titles are capped
    // at 150 characters and fall back to the host when blank. The list keeps only the first 500
    // entries, which drops the oldest.
    if (!favorites.Any(x => x["url"] == url)) { favorites.Insert(0, new Dictionary<string,string>{ {"title",string.IsNullOrWhiteSpace(title)?new Uri(url).Host:title.Substring(0,Math.Min(title.Length,150))},{"url",url}}); if (favorites.Count>500) favorites.RemoveRange(500, favorites.Count-500); SaveLibrary("favorites", favorites); }
    RefreshFavoritesBar(); PublishStartState();
  }
  void ShowCollections(string collection) { OpenNew("https://forge.local/start.html#"+collection); }
  bool IsStartPage(WebView2 web) { return web != null && web.Source != null && web.Source.Scheme == "https" && web.Source.Host == "forge.local" && web.Source.AbsolutePath == "/start.html"; }
  void HookStartPage(WebView2 web) {
    // Serves the "start" folder under root as the virtual host forge.local.
    web.CoreWebView2.SetVirtualHostNameToFolderMapping("forge.local", Path.Combine(root, "start"), CoreWebView2HostResourceAccessKind.DenyCors);
    web.CoreWebView2.WebMessageReceived += (s,e) => {
      Uri source;
      // Messages whose source is not the start page are dropped, for example ones sent after the
      // tab navigated elsewhere.
      if (!Uri.TryCreate(e.Source, UriKind.Absolute, out source) || source.Scheme != "https" || source.Host != "forge.local" || source.AbsolutePath != "/start.html") return;
      // Only messages with kind "forge-start" reach StartAction. Any exception, including a
      // missing key, is sent back to the page as a forge-start-notice carrying the exception
      // message.
      try { var message = json.Deserialize<Dictionary<string,object>>(e.WebMessageAsJson); if (!message.ContainsKey("kind") || Convert.ToString(message["kind"]) != "forge-start") return; StartAction(web, message); }
      catch (Exception ex) { web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { kind="forge-start-notice", message=ex.Message })); }
    };
    // Each completed navigation onto the start page republishes state, so a reloaded page gets
    // current data.
    web.CoreWebView2.NavigationCompleted += (s,e) => { if (IsStartPage(web)) PublishStartState(); };
  }
  void PublishStartState() {
    foreach (TabPage page in tabs.TabPages) {
      WebView(page, out var web);
      // Every open start-page tab gets the same snapshot. History leaves out forge.local urls and
      // is capped at 500 entries. searchProvider is clamped into SearchNames, so 7 with four names
      // gives index 3.
      if (IsStartPage(web) && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { kind="forge-start-state", favorites=favorites, bookmarks=bookmarks, tone=browserTone, palette=browserPalette, colorMode=LightTone?"light":"dark", accentColor=ColorTranslator.ToHtml(ThemeAccent), mission=forgeMission, connected=forgeConnected, connecting=forgeConnecting, message=forgeConnectionMessage, history=visits.Where(x=>!x["url"].Contains("forge.local")).Take(500).ToArray(), search=SearchNames[Math.Max(0,Math.Min(searchProvider,SearchNames.Length-1))] }));
    }
  }
  void ShowLibrary(bool saved) { ShowCollections(saved ? "bookmarks" : "history"); }
  void StartAction(WebView2 web, Dictionary<string, object> message) {
    // Sink is pointed at this view before dispatch, so scripts run by the action go to the tab
    // that sent the message.
    JsonFields.Sink = script => web.CoreWebView2.ExecuteScriptAsync(script);
    // A missing "action" key throws, and the WebMessageReceived handler turns that into a notice.
    string action = Convert.ToString(message["action"]);
    if (action == "ready") PublishStartState();
    else if (action == "forge-submit") SubmitForgeBrowserTask(message);
    else if (action == "forge-mission") ForgeMissionAction(Convert.ToString(message["operation"]));
    else if (action == "connect-desktop") { if (forgeConnected) DisconnectForgeDesktop(); else ConnectForgeDesktop(); }
    else if (action == "navigate") web.CoreWebView2.Navigate(WebAddress(Convert.ToString(message["url"])));
    else if (action == "search") web.CoreWebView2.Navigate(AddressBarUrl(Convert.ToString(message["query"])));
    else if (action == "settings") ShowBrowserSettings();
    else if (action == "downloads") ShowDownloads();
    else if (action == "add-favorite") AddFavorite(Convert.ToString(message["title"]), Convert.ToString(message["url"]));
    else if (action == "clear-collection" || action == "delete-selected") {
      // Unknown collection names map to null and are rejected below.
      string collection = Convert.ToString(message["collection"]); var rows = collection=="history"?visits:(collection=="bookmarks"?bookmarks:(collection=="favorites"?favorites:null));
      if (rows == null) throw new Exception("Choose history, bookmarks or favorites.");
      // The urls array is read only for delete-selected; clear-collection ignores it.
      var selected = new HashSet<string>(); if (action == "delete-selected" && message.ContainsKey("urls")) foreach (object u in (System.Collections.IEnumerable)message["urls"]) selected.Add(Convert.ToString(u));
      // The count covers every row whose url is selected, so duplicate rows with one url each
      // count. For example, two rows sharing a selected url give a count of 2.
      int count = action == "clear-collection" ? rows.Count : rows.Count(x => selected.Contains(x["url"]));
      // Nothing matches, so no prompt is shown and nothing is saved.
      if (count == 0) return;
      if (MessageBox.Show(this, "Remove "+count+" item(s) from "+collection+"? This only changes your local browser library.", "Clear "+collection, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      if (action == "clear-collection") rows.Clear(); else rows.RemoveAll(x => selected.Contains(x["url"]));
      // The favorites bar is refreshed whatever the collection, because it also lists bookmarks.
      SaveLibrary(collection, rows); RefreshFavoritesBar(); PublishStartState();
    } else throw new Exception("This browser action is not supported.");
  }
  string HomePageUrl { get { return savedHome ?? DefaultHomePage; } }
  /// <summary>
  /// Accepts only absolute http or https addresses that have a host and no user info such as
  /// "user:pass@".
  /// </summary>
  static bool IsAddress(string value) {
    Uri address;
    return Uri.TryCreate(value, UriKind.Absolute, out address) &&
      (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps) &&
      !string.IsNullOrEmpty(address.Host) && string.IsNullOrEmpty(address.UserInfo);
  }
  static string HomeAddress(string value) {
    value = value.Trim(); if (!value.Contains("://")) value = "https://" + value;
    // Whitespace anywhere is refused, even where Uri parsing would accept it.
    if (!IsAddress(value) || value.Any(char.IsWhiteSpace)) throw new ArgumentException("Enter an HTTP or HTTPS homepage without embedded credentials.");
    return new Uri(value).AbsoluteUri;
  }

  static string SearchAddress(string template, string query) {
    if (!template.Contains("{query}") && !template.Contains("%s")) throw new ArgumentException("Include {query} or %s in the custom search address.");
    // The template is validated with a plain placeholder in place of the query, so it parses as a
    // URL and its position can be checked.
    const string placeholder = "forgequeryplaceholder";
    string candidate = template.Replace("{query}", placeholder).Replace("%s", placeholder);
    Uri parsed;
    if (!IsAddress(candidate) || !Uri.TryCreate(candidate, UriKind.Absolute, out parsed) || parsed.Scheme != "https" || !parsed.PathAndQuery.Contains(placeholder) || parsed.Host.Contains(placeholder) || parsed.Fragment.Contains(placeholder)) throw new ArgumentException("Use an HTTPS search address with the placeholder in its path or query.");
    // Both placeholder forms get the escaped query, so "a b" becomes "a%20b".
    return template.Replace("{query}", Uri.EscapeDataString(query)).Replace("%s", Uri.EscapeDataString(query));
  }

  string AddressBarUrl(string value) {
    value = value.Trim();
    // Input with "://", localhost, a bracketed IPv6 literal, or a token containing a dot (with an
    // optional port and path) is treated as an address. So "news.example/x" is navigated, while
    // "how to cook" is searched.
    if (value.Contains("://") || System.Text.RegularExpressions.Regex.IsMatch(value, @"^(?:localhost|\[[a-fA-F0-9:]+\]|[^\s/:]+\.[^\s/:]+)(?::\d+)?(?:[/#?]\S*)?$"))
      return HomeAddress(value);
    // A provider index equal to SearchTemplates.Length selects the custom template.
    return SearchAddress(searchProvider < SearchTemplates.Length ? SearchTemplates[searchProvider] : customSearch, value);
  }

  void GoFromAddressBar() {
    if (string.IsNullOrWhiteSpace(address.Text)) return;
    try { Navigate(string.Equals(address.Text.Trim(), "forge://chat", StringComparison.OrdinalIgnoreCase) ? address.Text : AddressBarUrl(address.Text)); }
    catch (ArgumentException ex) { status.Text = ex.Message; }
  }

  void ReadNavigationSettings(Dictionary<string, object> settings) {
    object value;
    // A stored homePage that fails IsAddress is ignored, so HomePageUrl keeps its default.
    if (settings.TryGetValue("homePage", out value) && IsAddress(Convert.ToString(value))) savedHome = Convert.ToString(value);
    int provider;
    // Out-of-range or non-numeric provider values keep the current provider.
    if (settings.TryGetValue("searchProvider", out value) && int.TryParse(Convert.ToString(value), out provider) && provider >= 0 && provider < SearchNames.Length) searchProvider = provider;
    if (settings.TryGetValue("customSearch", out value)) customSearch = Convert.ToString(value);
    bool bottom;
    if (settings.TryGetValue("addressBarAtBottom", out value) && bool.TryParse(Convert.ToString(value), out bottom)) addressBarAtBottom = bottom;
    // If the custom engine is selected but its template fails validation, the provider falls back
    // to 0.
    if (searchProvider == SearchTemplates.Length) try { SearchAddress(customSearch, "test"); } catch (ArgumentException) { searchProvider = 0; }
  }

  void AddNavigationSettings(FlowLayoutPanel page) {
    page.Controls.Add(SettingsText("Homepage", 11, true));
    var home = new TextBox { Text = HomePageUrl, Width = 490, AccessibleName = "Homepage URL" };
    page.Controls.Add(home);
    var homeButtons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 2) };
    homeButtons.Controls.Add(SettingsAction("Use current page", () => {
      if (Current == null || Current.Source == null || !IsAddress(Current.Source.AbsoluteUri)) throw new InvalidOperationException("Open an HTTP or HTTPS website first.");
      home.Text = Current.Source.AbsoluteUri;
    }));
    homeButtons.Controls.Add(SettingsAction("Reset homepage", () => { home.Text = DefaultHomePage; }));
    page.Controls.Add(homeButtons);
    page.Controls.Add(SettingsText("Home, startup, and new tabs use this address.", 10, false));

    page.Controls.Add(SettingsText("Address bar search engine", 11, true));
    var providers = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, AccessibleName = "Search engine" };
    providers.Items.AddRange(SearchNames);
    providers.SelectedIndex = searchProvider;
    page.Controls.Add(providers);
    var template = new TextBox { Width = 490, Text = customSearch, AccessibleName = "Custom HTTPS search address" };
    var hint = SettingsText("Custom engine requires an HTTPS address with {query} or %s.", 9, false);
    page.Controls.Add(hint); page.Controls.Add(template);
    // The custom template box and its hint are shown only while the last, custom entry is
    // selected.
    Action update = () => { hint.Visible = template.Visible = providers.SelectedIndex == SearchTemplates.Length; };
    providers.SelectedIndexChanged += (s, e) => update();
    update();
    var bottom = new CheckBox { Text = "Address bar at bottom", Checked = addressBarAtBottom, AutoSize = true, Margin = new Padding(0, 8, 0, 8) };
    page.Controls.Add(bottom);
    page.Controls.Add(SettingsAction("Save browsing preferences", () => {
      // Both addresses are validated before any field changes, so a bad entry throws and leaves
      // the settings untouched.
      string homePage = HomeAddress(home.Text), custom = template.Text.Trim();
      if (providers.SelectedIndex == SearchTemplates.Length) SearchAddress(custom, "test");
      string oldHome = savedHome; int oldProvider = searchProvider; string oldCustom = customSearch; bool oldBottom = addressBarAtBottom;
      savedHome = homePage; searchProvider = providers.SelectedIndex; customSearch = custom; addressBarAtBottom = bottom.Checked;
      // If writing fails, the previous values are restored before rethrowing, so memory and disk
      // stay in step.
      try { WriteBrowserSettings(); } catch { savedHome = oldHome; searchProvider = oldProvider; customSearch = oldCustom; addressBarAtBottom = oldBottom; throw; }
      PositionAddressBar(); status.Text = "Browsing preferences saved.";
    }));
  }

  void PositionAddressBar() {
    chromeToolbar.Dock = addressBarAtBottom ? DockStyle.Bottom : DockStyle.Top;
  }

  void InitializeDownloadsButton() {
    downloadsButton = ChromeButton("↓ Downloads", "Downloads · Ctrl+J", ShowDownloads);
    downloadsButton.AccessibleName = "Downloads";
    downloadsTimer.Tick += (s, e) => UpdateDownloadCount();
    // The timer is disposed with the form so it stops ticking after close.
    FormClosed += (s, e) => downloadsTimer.Dispose();
  }

  void TrackDownload(CoreWebView2DownloadOperation transfer) {
    transfers.Add(transfer); UpdateDownloadCount();
    // The count is always positive after Add, so this starts polling for every tracked download.
    if (transfers.Count > 0) downloadsTimer.Start();
  }

  void UpdateDownloadCount() {
    // Drops transfers that are neither in progress nor resumable, and any whose state can no
    // longer be read.
    transfers.RemoveAll(transfer => {
      try { return transfer.State != CoreWebView2DownloadState.InProgress && !transfer.CanResume; }
      catch (InvalidOperationException) { return true; }
      catch (COMException) { return true; }
    });
    int active = transfers.Count;
    // Polling stops once nothing is active or resumable, and TrackDownload starts it again.
    if (active == 0) downloadsTimer.Stop();
    string next = active == 0 ? "↓ Downloads" : "↓ Downloads " + active;
    // Text is set only when it changes, which avoids needless redraws on each tick.
    if (downloadsButton.Text != next) downloadsButton.Text = next;
    downloadsButton.AccessibleName = active == 0 ? "Downloads" : "Downloads, " + active + " active or resumable";
  }

  void ShowDownloads() {
    // Without a website tab, the separate downloadsWeb view is used to open the dialog.
    var target = HasWebsiteTab ? Current : downloadsWeb;
    var core = target == null || target.IsDisposed ? null : target.CoreWebView2;
    if (core == null) { status.Text = "Open a website tab to view downloads."; return; }
    core.OpenDefaultDownloadDialog();
  }

  /// <summary>
  /// Returns the response on success. On failure, it reads an error body under 16384 characters. An
  /// "error" field is rethrown as InvalidOperationException with that text, and any other failure
  /// becomes a generic not-responding exception.
  /// </summary>
  static HttpWebResponse GetDesktopResponse(HttpWebRequest request) {
    try { return (HttpWebResponse)request.GetResponse(); }
    catch (WebException problem) {
      try { using (var response = problem.Response) { if (response != null) using (var read = new StreamReader(response.GetResponseStream())) { string raw = read.ReadToEnd(); if (raw.Length < 16384) { var body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raw); if (body.ContainsKey("error")) throw new InvalidOperationException(Convert.ToString(body["error"])); } } } }
      catch (InvalidOperationException) { throw; } catch {}
      throw new Exception("Forge Desktop is not responding. Open it and reconnect.");
    }
  }

  void DisconnectForgeDesktop() {
    // "disabled" is written to the pairing file before the in-memory connection state is cleared.
    File.WriteAllText(Path.Combine(data, "forge-desktop-pairing.txt"), "disabled");
    forgeConnected = false; forgeDesktopPid = 0; forgeDesktopUrl = null; forgeConnectionMessage = "Disconnected. Browsing and local chat remain available.";
    ApplyForgeConnectionAppearance(); AgentSaveRecord(); PublishStartState();
  }

  void ApplyForgeConnectionAppearance() {
    // While the pause file exists, the window uses the normal background even when connected.
    bool connected = forgeConnected && !File.Exists(AgentPauseFile);
    BackColor = connected ? ThemeAccent : ThemeBackground;
    if (slimCaption != null) slimCaption.BackColor = ThemePanel;
    // The color is packed with red in the low byte and blue in the high byte, so R=0x10, G=0x20,
    // B=0x30 gives 0x302010. Any failure of the call is ignored.
    try { int caption = connected ? (ThemeAccent.R | (ThemeAccent.G << 8) | (ThemeAccent.B << 16)) : (ThemeBackground.R | (ThemeBackground.G << 8) | (ThemeBackground.B << 16)); DwmSetWindowAttribute(Handle, 34, ref caption, 4); } catch {}
    Invalidate();
  }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class ForgeBrowser : Form
{
    private void InitChrome()
    {
        ReadBrowserSettings();
        KeyPreview = true; status.BackColor = ThemeField; status.ForeColor = Color.FromArgb(90,114,132);
        status.Font = new Font("Segoe UI", 8.5f);
        tabs.Font = new Font("Segoe UI", 9f);
        LoadLibrary("bookmarks", bookmarks);
        LoadLibrary("history", visits);
        TableLayoutPanel bar = new TableLayoutPanel();
        bar.Dock = DockStyle.Top; bar.Height = 42; bar.ColumnCount = 11; bar.Padding = new Padding(9,5,9,5);
        bar.BackColor = ThemePanel;
        // A width of 0 marks the address column, which takes all remaining space as 100 percent.
        // Column 9 is left with no control and serves as a gap.
        int[] widths = { 32, 32, 32, 32, 0, 32, 32, 54, 38, 30, 36 };
        foreach (int width in widths)
            bar.ColumnStyles.Add(width == 0 ? new ColumnStyle(SizeType.Percent, 100) : new ColumnStyle(SizeType.Absolute, width));
        backButton = ChromeButton("‹", "Back · Alt+Left", () => { if (Current != null && Current.CanGoBack) Current.GoBack(); });
        bar.Controls.Add(backButton, 0, 0);
        nextButton = ChromeButton("›", "Forward · Alt+Right", () => { if (Current != null && Current.CanGoForward) Current.GoForward(); });
        bar.Controls.Add(nextButton, 1, 0);
        bar.Controls.Add(ChromeButton("↻", "Reload · Ctrl+R", ReloadCurrent), 2, 0);
        bar.Controls.Add(ChromeButton("⌂", "Home · Your chosen homepage", () => Navigate(HomePageUrl)), 3, 0);
        address.AccessibleName = "Address and search"; address.AccessibleDescription = "Search using your chosen engine, or enter a website address";
        address.Font = new Font("Segoe UI", 10f);
        address.BackColor = ThemeField; address.ForeColor = ThemeText;
        address.BorderStyle = BorderStyle.None; address.Margin = new Padding(8,7,10,0);
        bar.Controls.Add(address, 4, 0);
        address.KeyDown += (s,e)=>{ if(e.KeyCode==Keys.Return){ e.SuppressKeyPress=true; GoFromAddressBar(); } };
        Button star = ChromeButton("☆", "Bookmark this page · Ctrl+D", Bookmark);
        ContextMenu starMenu = new ContextMenu();
        starMenu.MenuItems.Add("Show bookmarks", (s,e)=> ShowLibrary(true));
        starMenu.MenuItems.Add("Add to favorites", (s,e)=>{ if(Current!=null && Current.Source!=null) AddFavorite(Current.CoreWebView2.DocumentTitle, Current.Source.AbsoluteUri);});
        star.ContextMenu = starMenu;
        bar.Controls.Add(star, 5, 0);
        bar.Controls.Add(ChromeButton("+", "New tab · Ctrl+T", () => OpenNew(HomePageUrl)), 6, 0);
        bar.Controls.Add(ChromeButton("Chat", "Chat · Choose a local model or your API connection", OpenChat), 7, 0);
        InitializeDownloadsButton();
        downloadsButton.Text = "↓"; bar.Controls.Add(downloadsButton, 8, 0);
        // The empty action keeps ChromeButton's styling; the menu is built afresh on every click
        // so the install item's enabled state reflects the current tab, and disposed once closed.
        Button tools = ChromeButton("⋯", "Browser tools and settings", () => { });
        tools.Click += (s,e) => { ContextMenuStrip menu = ToolsMenu(); menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); }; menu.Show(tools, new Point(0, tools.Height)); };
        bar.Controls.Add(tools, 10, 0);
        chromeToolbar = bar;
        PositionAddressBar();
        Controls.Add(bar);

        tabs.DrawItem += (s, e) => {
            Rectangle r = e.Bounds; bool selected = e.Index == tabs.SelectedIndex;
            using (SolidBrush b = new SolidBrush(selected ? Color.White : ThemeField)) e.Graphics.FillRectangle(b, r);
            if (selected) using (Pen p = new Pen(ThemeAccent, 3)) e.Graphics.DrawLine(p, r.Left+5, r.Bottom-2, r.Right-5, r.Bottom-2);
            TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, tabs.Font,
                new Rectangle(r.Left+12,r.Top+7,r.Width-42,r.Height-10), ThemeText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            TextRenderer.DrawText(e.Graphics,"×",tabs.Font,new Rectangle(r.Right-25,r.Top+6,20,24),ThemeText,TextFormatFlags.HorizontalCenter);
        };
        // One tab menu serves the native tab headers and the caption-strip tabs (InitializeSlimChrome);
        // it acts on the selected tab.
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("New tab", null, (a, b) => OpenNew(HomePageUrl));
        menu.Items.Add("Duplicate tab", null, (a, b) => { if(!IsChat && Current!=null && Current.Source!=null) OpenNew(Current.Source.AbsoluteUri);});
        menu.Items.Add("Close tab", null, (a, b) => CloseTab());
        menu.Items.Add("Reopen closed tab", null, (a, b) => ReopenTab());
        tabMenu = menu;
        tabs.MouseDown += (s, e) => {
            for (int i = 0; i < tabs.TabCount; i++) {
                Rectangle r = tabs.GetTabRect(i);
                // Selecting first means CloseTab and the context menu actions act on the tab that
                // was clicked, not the one previously shown.
                if (!r.Contains(e.Location)) continue; tabs.SelectedIndex = i;
                // The close glyph is drawn in the rightmost 25 pixels of the tab, so a left click
                // within 28 pixels of the right edge counts as close; a middle click anywhere on
                // the tab closes it too.
                if (e.Button == MouseButtons.Middle || e.Button == MouseButtons.Left && e.X >= r.Right - 28) { CloseTab(); return; }
                if (e.Button == MouseButtons.Right) tabMenu.Show(tabs, e.Location);
                break;
            }
        };
    }
    private Button ChromeButton(string text, string tip, Action action)
    {
        Button b = new Button { AccessibleName = tip, Text = text, Dock = DockStyle.Fill, Margin = new Padding(2), FlatStyle = FlatStyle.Flat, BackColor = ThemePanel, ForeColor = ThemeText, Font = new Font("Segoe UI", 9f) };
        b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = ThemeField;
        new ToolTip().SetToolTip(b, tip);
        // Any exception from a toolbar action is shown in the status bar instead of escaping the
        // click handler.
        b.Click += (s, e) => { try { action(); } catch(Exception ex) { status.Text = ex.Message; } };
        return b;
    }
    private void ReopenTab() { if (closedTabs.Count > 0) OpenNew(closedTabs.Pop()); }
    private void RefreshChrome() { if (backButton != null) backButton.Enabled = Current != null && Current.CanGoBack; if (nextButton != null) nextButton.Enabled = Current != null && Current.CanGoForward; }
    private void Fullscreen()
    {
        // The previous state and border are saved only when entering fullscreen, so toggling twice
        // restores exactly what the window had before.
        if (!fullscreen) { previousState = WindowState; previousBorder = FormBorderStyle;
            FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Maximized; fullscreen = true;
            status.Text = "Fullscreen · F11 or Esc to return"; }
        else { FormBorderStyle = previousBorder; WindowState = previousState; fullscreen = false; }
    }
    private void Zoom(double delta, bool reset = false)
    {
        if (Current == null) return;
        // Zoom is clamped to 25%-300%; a step of .1 from 2.95 stops at 3.
        Current.ZoomFactor = reset ? 1 : Math.Max(0.25, Math.Min(3, Current.ZoomFactor + delta));
        status.Text = "Page zoom · " + Math.Round(Current.ZoomFactor * 100) + "%";
    }
    private ContextMenuStrip ToolsMenu()
    {
        ContextMenuStrip menu = new ContextMenuStrip { Font = new Font("Segoe UI", 10f), ShowImageMargin = false };
        menu.Items.Add("New tab                         Ctrl+T", null, (s, e) => OpenNew(HomePageUrl));
        menu.Items.Add("Reopen closed tab       Ctrl+Shift+T", null, (s, e) => ReopenTab());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Bookmarks                     Ctrl+B", null, (s, e) => ShowLibrary(true));
        menu.Items.Add("History                            Ctrl+H", null, (s, e) => ShowLibrary(false));
        menu.Items.Add("Downloads                     Ctrl+J", null, (s, e) => ShowDownloads());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Find on page                    Ctrl+F", null, (s, e) => FindPage());
        menu.Items.Add("Zoom in", null, (s, e) => Zoom(.1));
        menu.Items.Add("Zoom out", null, (s, e) => Zoom(-.1));
        menu.Items.Add("Reset zoom", null, (s, e) => Zoom(0, true));
        menu.Items.Add("Fullscreen                              F11", null, (s, e) => Fullscreen());
        menu.Items.Add("Print / Save as PDF        Ctrl+P", null, (s, e) => { if (Current != null) Current.CoreWebView2.ShowPrintUI(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open Forge Chat", null, (s, e) => OpenChat());
        menu.Items.Add("Forge member sign in", null, (s, e) => OpenNew("https://canvas.vellevan.ca/members"));
        menu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem install = menu.Items.Add("Install this page as an app…", null, (s,e) => { try { InstallCurrentWebApp(); } catch(Exception ex){ status.Text=ex.Message; } }) as ToolStripMenuItem;
        // Installing is offered only for a real web page, not for internal forge.local pages or
        // the chat view.
        install.Enabled = Current != null && Current.Source != null && Current.Source.Host != "forge.local" && !IsChat;
        menu.Items.Add("Installed web apps", null, (s,e)=>ShowWebApps());
        menu.Items.Add("Extensions", null, (s,e)=>ShowExtensions());
        menu.Items.Add("Home", null, (s, e) => Navigate(HomePageUrl));
        menu.Items.Add("Bookmark this page", null, (s, e) => Bookmark());
        menu.Items.Add("VelleVan.ca", null, (s, e) => Navigate(VelleVanUrl));
        menu.Items.Add("DalreRex.ca", null, (s, e) => Navigate("https://dalrerex.ca/"));
        menu.Items.Add("Favorites", null, (s, e) => ShowCollections("favorites"));
        menu.Items.Add("Show / hide favorites bar", null, (s,e)=>ToggleFavoritesBar());
        menu.Items.Add("Settings & privacy", null, (s, e) => ShowBrowserSettings());
        menu.Items.Add("Help & getting started              F1", null, (s, e) => ShowHelp());
        return menu;
    }
    private void FindPage()
    {
        if (Current == null) return;
        Form f = new Form { Text = "Find on page", Size = new Size(440, 135), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedToolWindow, BackColor = Color.White };
        TextBox q = new TextBox { Left = 12, Top = 12, Width = 270 }; Label label = new Label { Left = 12, Top = 48, Width = 270, Text = "Enter text to find in the current page." };
        Button next = new Button { Text = "Next", Left = 292, Top = 10, Width = 115 };
        // Captured once so the dialog keeps searching the tab it was opened for, even if the user
        // switches tabs while it stays open.
        var page = Current;
        // The script falls back to the page's current selection when the box is empty, and passes
        // "again" only after a previous search succeeded (page.Tag holds the last found text), so
        // window.find goes forward from the last match and wraps at the end. The continuation runs
        // on the UI thread so the label and Tag can be touched; on a script failure or no match
        // Tag is cleared, so the next search starts fresh.
        Action run = () => page.CoreWebView2.ExecuteScriptAsync(@"(function(q,again){const selection=(document.getSelection&&document.getSelection().toString())||'';if(!q&&selection)q=selection;const e=q&&window.find(q,false,false,!!again);return {found:!!e,selection};})(" + json.Serialize(q.Text) + "," + (page.Tag != null ? "true" : "false") + ")").ContinueWith(t => { if (t.Exception != null || !t.Result.Contains("\"found\":true")) { label.Text = "No matches found."; page.Tag=null; } else { label.Text = "Match highlighted."; page.Tag=q.Text; } }, TaskScheduler.FromCurrentSynchronizationContext());
        next.Click += (s, e) => run();
        q.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) run(); };
        f.Controls.AddRange(new Control[] { q, label, next });
        f.AcceptButton = next; f.Show(this); q.Focus();
    }
    private bool HandleShortcut(Keys key)
    {
        if (key == Keys.F1) { ShowHelp(); return true; }
        if (key == Keys.F5 || key == (Keys.R | Keys.Control)) { ReloadCurrent(); return true; }
        if (key == (Keys.L | Keys.Control)) { address.Focus(); address.SelectAll(); return true; }
        if (key == (Keys.T | Keys.Control)) { OpenNew(HomePageUrl); return true; }
        if (key == (Keys.W | Keys.Control)) { CloseTab(); return true; }
        if (key == (Keys.T | Keys.Shift | Keys.Control)) { ReopenTab(); return true; }
        if (key == (Keys.Tab | Keys.Control) || key == (Keys.Tab | Keys.Shift | Keys.Control)) {
            // Adding TabCount - 1 steps back one tab without going negative, e.g. with 4 tabs and
            // tab 0 selected, (0 + 3) % 4 = 3 wraps to the last tab.
            if (tabs.TabCount > 0) tabs.SelectedIndex = (tabs.SelectedIndex + (key.HasFlag(Keys.Shift) ? tabs.TabCount - 1 : 1)) % tabs.TabCount; return true;
        }
        // Escape only leaves fullscreen; outside fullscreen it is passed on to the page or
        // control.
        if (key == Keys.F11 || (key == Keys.Escape && fullscreen)) { Fullscreen(); return true; }
        if (key == (Keys.F | Keys.Control)) { FindPage(); return true; }
        if (key == (Keys.D | Keys.Control)) { Bookmark(); return true; }
        if (key == (Keys.B | Keys.Control)) { ShowLibrary(true); return true; }
        if (key == (Keys.H | Keys.Control)) { ShowLibrary(false); return true; }
        if (key == (Keys.J | Keys.Control)) { ShowDownloads(); return true; }
        if (key == (Keys.P | Keys.Control)) { if (Current != null) Current.CoreWebView2.ShowPrintUI(); return true; }
        if (key == (Keys.Oemplus | Keys.Control) || key == (Keys.Add | Keys.Control)) { Zoom(.1); return true; }
        if (key == (Keys.OemMinus | Keys.Control) || key == (Keys.Subtract | Keys.Control)) { Zoom(-.1); return true; }
        if (key == (Keys.D0 | Keys.Control)) { Zoom(0, true); return true; }
        return false;
    }
    /// <summary>
    /// Shortcuts take priority over the focused control; only keys HandleShortcut declines reach
    /// the default processing.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys key) { return HandleShortcut(key) || base.ProcessCmdKey(ref msg, key); }
    private void HookAccelerators(Microsoft.Web.WebView2.WinForms.WebView2 web)
    {
        web.KeyDown += (s, e) => {
            // WebView2 swallows keys before the form's ProcessCmdKey sees them, so browser
            // shortcuts are caught here too. The list must stay in step with HandleShortcut; a
            // combination missing here works only while focus is outside the page.
            if (e.KeyData == Keys.F1 || e.KeyData == Keys.F5 || e.KeyData == Keys.F11 || (e.KeyData == Keys.Escape && fullscreen) ||
                ((e.KeyData & Keys.Control) == Keys.Control && new[]{Keys.L,Keys.R,Keys.T,Keys.W,Keys.Tab,Keys.D,Keys.B,Keys.H,Keys.J,Keys.P,Keys.F,Keys.Oemplus,Keys.Add,Keys.OemMinus,Keys.Subtract,Keys.D0}.Contains(e.KeyData & Keys.KeyCode))) {
                e.Handled = true; e.SuppressKeyPress = true;
                // Deferred with BeginInvoke so the shortcut runs after the WebView2 key event has
                // returned, rather than closing or replacing the control from inside its own
                // handler.
                BeginInvoke((Action)(() => HandleShortcut(e.KeyData)));
            }
        };
    }
    // Do not silently replace files that were already downloaded. Ask first.
    private void ChooseDownload(Microsoft.Web.WebView2.Core.CoreWebView2DownloadStartingEventArgs e)
    {
        // OverwritePrompt makes the dialog confirm before an existing file is replaced. The
        // suggested name keeps only the file name WebView2 proposed, not its folder.
        using (SaveFileDialog dialog = new SaveFileDialog { Title = "Save download", FileName = Path.GetFileName(e.ResultFilePath), OverwritePrompt = true })
        {
            // Cancelling the dialog cancels the download itself, so nothing is written to the
            // default location.
            if (dialog.ShowDialog(this) != DialogResult.OK) { e.Cancel = true; status.Text = "Download cancelled."; return; }
            // Handled is false so WebView2 still shows its own download UI for the chosen path.
            e.ResultFilePath = dialog.FileName; e.Handled = false; TrackDownload(e.DownloadOperation); status.Text = "Download started · Ctrl+J for progress";
        }
    }
    private void LoadLibrary(string name, List<Dictionary<string,string>> list)
    {
        // A missing, unreadable or malformed file leaves the list empty rather than stopping
        // start-up. Entries lacking "url" or "title" are dropped so later lookups by those keys
        // cannot throw, and at most 500 are read.
        try { List<Dictionary<string,string>> saved = json.Deserialize<List<Dictionary<string,string>>>(File.ReadAllText(Path.Combine(data,name+".json")));
            foreach (var item in saved.Take(500)) if (item.ContainsKey("url") && item.ContainsKey("title")) list.Add(item); } catch { }
    }
    private void SaveLibrary(string name, List<Dictionary<string,string>> list)
    {
        // Saving also caps the file at the first 500 entries; newest items are inserted at index
        // 0, so the oldest are the ones lost.
        File.WriteAllText(Path.Combine(data,name+".json"), json.Serialize(list.Take(500).ToArray()));
    }
    private void Bookmark()
    {
        if (IsChat || Current == null || Current.Source == null) return;
        string url = WebAddress(Current.Source.AbsoluteUri);
        // URLs are compared after passing through WebAddress, so duplicates are detected in the same
        // form they are stored.
        if (bookmarks.Any(x => x["url"] == url)) { status.Text = "This page is already bookmarked · Ctrl+B"; return; }
        bookmarks.Insert(0, new Dictionary<string, string> { { "url", url }, { "title", Current.CoreWebView2.DocumentTitle } });
        SaveLibrary("bookmarks", bookmarks); status.Text = "Bookmark saved · Ctrl+B to open bookmarks"; RefreshFavoritesBar(); PublishStartState();
    }
    private void RememberVisit(Microsoft.Web.WebView2.WinForms.WebView2 web)
    {
        try {
            // Internal pages and non-web schemes such as file or data are never recorded.
            if (web.Source == null || web.Source.Host == "forge.local" ||
                (web.Source.Scheme != "https" && web.Source.Scheme != "http")) return;
            // Keep history useful without preserving search strings hidden in URLs.
            string url = web.Source.GetLeftPart(UriPartial.Path);
            // Removing the earlier entry first keeps one row per URL and moves a revisited page to
            // the top.
            visits.RemoveAll(x => x["url"] == url);
            visits.Insert(0, new Dictionary<string, string> { { "url", url }, { "title", web.CoreWebView2.DocumentTitle }, { "date", DateTime.Now.ToString("g") } });
            if (visits.Count > 500) visits.RemoveRange(500, visits.Count - 500);
            SaveLibrary("history", visits);
        } catch { }
    }
}

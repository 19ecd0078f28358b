using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

partial class ForgeBrowser : Form {
 Button agentBadge;
 System.Windows.Forms.Timer agentTimer = new System.Windows.Forms.Timer();
 bool agentBusy;
 string agentDirectory, agentSecret, forgeContextTab;
 Dictionary<TabPage,string> agentTabs = new Dictionary<TabPage,string>();
 // Existence only: the user paused browser control with the badge.
 string AgentPauseFile { get { return agentDirectory == null ? "" : Path.Combine(agentDirectory, "paused"); } }

 void InitializeAgentControl() {
  byte[] key = new byte[32]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(key);
  agentSecret = BitConverter.ToString(key).Replace("-", "").ToLowerInvariant();
  // Forge Desktop finds this browser's record and drops its request files in this folder.
  try { agentDirectory = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalreRex", "ForgeDesktop", "browsers", Process.GetCurrentProcess().Id.ToString())).FullName; }
  catch (Exception ex) { agentDirectory = null; status.Text = "Browser control could not start. " + ex.Message; }
  // The rail holds the status line and the badge; InitializeSlimChrome later moves the badge to the toolbar.
  Panel rail = new Panel { Dock = DockStyle.Bottom, Height = 27, BackColor = status.BackColor };
  agentBadge = new Button { Dock = DockStyle.Right, Width = 30, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(22, 32, 41), TabStop = false };
  agentBadge.FlatAppearance.BorderSize = 0;
  ToolTip tip = new ToolTip();
  Action show = delegate {
   bool paused = File.Exists(AgentPauseFile);
   agentBadge.Text = paused ? "Ⅱ" : "●";
   agentBadge.AccessibleName = paused ? "Browser control paused · Click to resume" : "Browser control on · Click to pause";
   tip.SetToolTip(agentBadge, agentBadge.AccessibleName);
  };
  show();
  agentBadge.Click += delegate {
   try {
    bool pause = !File.Exists(AgentPauseFile);
    if (pause) File.WriteAllText(AgentPauseFile, DateTime.UtcNow.ToString("o")); else File.Delete(AgentPauseFile);
    status.Text = pause ? "Browser control paused by user." : "Browser control resumed.";
   } catch (Exception ex) { status.Text = "Browser control could not change. " + ex.Message; }
   show(); ApplyForgeConnectionAppearance(); AgentSaveRecord();
  };
  status.Dock = DockStyle.Fill; rail.Controls.Add(status); rail.Controls.Add(agentBadge); Controls.Add(rail);
  agentTimer.Interval = 500; agentTimer.Tick += delegate { AgentTick(); }; agentTimer.Start();
  // A pairing the user left enabled is restored at start.
  Shown += delegate { string pairing = Path.Combine(data, "forge-desktop-pairing.txt"); try { if (File.Exists(pairing) && File.ReadAllText(pairing).Trim() == "enabled") ConnectForgeDesktop(); } catch {} };
  FormClosed += delegate { agentTimer.Stop(); string folder = agentDirectory; agentDirectory = null; try { if (folder != null) Directory.Delete(folder, true); } catch {} };
 }

 void AgentSaveRecord() {
  try {
   forgeContextTab = tabs.SelectedTab != null && agentTabs.ContainsKey(tabs.SelectedTab) ? agentTabs[tabs.SelectedTab] : "";
   if (agentDirectory == null) return;
   // Tabs in strip order; a tab whose view is gone is left out.
   var list = tabs.TabPages.Cast<TabPage>().Where(p => agentTabs.ContainsKey(p) && p.Controls.Count > 0 && p.Controls[0] is WebView2 && !p.Controls[0].IsDisposed).Select(p => {
    WebView2 v = (WebView2)p.Controls[0];
    return new { tab = agentTabs[p], title = v.CoreWebView2 != null ? v.CoreWebView2.DocumentTitle : p.Text, url = v.Source != null ? v.Source.AbsoluteUri : "" };
   }).ToList();
   File.WriteAllText(Path.Combine(agentDirectory, "browser.json"), json.Serialize(new { pid = Process.GetCurrentProcess().Id, secret = agentSecret, connected = forgeConnected, paused = File.Exists(AgentPauseFile), selected = forgeContextTab, tabs = list }));
  } catch {}
 }

 // Called before EnsureCoreWebView2Async: registers the view once its CoreWebView2 exists.
 Task AgentTabInitialized(WebView2 web) {
  async void Register() { try { TabPage page = web.Parent as TabPage; if (page != null) await RegisterAgentTab(web, page); } catch (Exception ex) { status.Text = "Browser control could not register this tab. " + ex.Message; } }
  if (web.CoreWebView2 != null) Register();
  else {
   EventHandler<CoreWebView2InitializationCompletedEventArgs> once = null;
   once = delegate (object s, CoreWebView2InitializationCompletedEventArgs e) { web.CoreWebView2InitializationCompleted -= once; if (e.IsSuccess) Register(); };
   web.CoreWebView2InitializationCompleted += once;
  }
  return Task.CompletedTask;
 }

 void ProtocolSourceChanged(object sender, CoreWebView2SourceChangedEventArgs e) { AgentSaveRecord(); }

 // Plain markers kept by the chat service under <data>/models: any *.gguf file there means the
 // model files are downloaded; installed.txt means the model is installed.
 bool ModelDownloaded { get { string models = Path.Combine(data, "models"); return Directory.Exists(models) && Directory.EnumerateFiles(models, "*.gguf").Any(); } }
 bool ModelInstalled { get { return File.Exists(Path.Combine(data, "models", "installed.txt")); } }

 // GET url (the chat service's /api/health) and return its "status", or null when unreachable or malformed.
 Task<string> ProbeHealth(string url) {
  return Task.Run(delegate {
   try {
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
    request.Proxy = null; request.AllowAutoRedirect = false; request.Timeout = 1500; request.ReadWriteTimeout = 1500;
    using (WebResponse response = request.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream()))
     return Convert.ToString(new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(reader.ReadToEnd())["status"]);
   } catch { return null; }
  });
 }

 // Clearing cookies also resets the chat: its tab closes and the service stops; the next open starts afresh.
 void ResetChat() {
  if (chatPage != null) { tabs.TabPages.Remove(chatPage); chatPage.Dispose(); }
  chatPage = null; chat = null; chatUrl = null;
  StopChatService(); service = null;
  if (tabs.TabCount == 0) OpenNew(HomePageUrl);
 }
}

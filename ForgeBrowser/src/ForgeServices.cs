using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// Adult-content filter: hosts listed in <root>/adult-hosts.txt (one a line, '#' starts a comment)
// are blocked together with their subdomains; the offered search engines are forced to safe search.
class AdultFilter {
 readonly HashSet<string> hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 // Host suffix, search path, parameter and the value that turns safe search on.
 static readonly string[][] Engines = { new[] { "search.example", "/search", "safe", "active" }, new[] { "google.com", "/search", "safe", "active" },
  new[] { "bing.com", "/search", "adlt", "strict" }, new[] { "duckduckgo.com", "/", "kp", "1" }, new[] { "search.brave.com", "/search", "safesearch", "strict" } };
 // A missing list throws, so the browser does not start unfiltered.
 public AdultFilter(string root) { foreach (string line in File.ReadAllLines(Path.Combine(root, "adult-hosts.txt"))) { string h = line.Split('#')[0].Trim().TrimEnd('.'); if (h != "") hosts.Add(h); } }
 static bool Under(string host, string domain) { return host.Equals(domain, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase); }
 public bool Blocks(Uri u) {
  for (string h = u.IdnHost.TrimEnd('.'); h != ""; h = h.IndexOf('.') < 0 ? "" : h.Substring(h.IndexOf('.') + 1)) if (hosts.Contains(h)) return true;
  return false;
 }
 // Returns u itself when it already carries exactly one safe-search parameter with the right value,
 // otherwise the address with that parameter replaced or added, so a second pass changes nothing.
 public Uri SafeSearch(Uri u) {
  string[] e = Engines.FirstOrDefault(x => Under(u.IdnHost, x[0]) && u.AbsolutePath == x[1]);
  if (e == null) return u;
  string want = e[2] + "=" + e[3]; string[] pairs = u.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
  Func<string, bool> named = p => p.Split('=')[0] == e[2];
  if (pairs.Count(named) == 1 && pairs.Contains(want)) return u;
  return new Uri(u.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", pairs.Where(p => !named(p)).Concat(new[] { want })) + u.Fragment);
 }
}

// Readers for JSON dictionaries from JavaScriptSerializer, and the script channel to the start page.
static class JsonFields {
 // Set by the browser to run a script in the start page that sent the request.
 public static Action<string> Sink;
 public static string Text(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; }
 public static string[] Texts(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is IEnumerable && !(v is string) ? ((IEnumerable)v).Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToArray() : new string[0]; }
 public static long Long(Dictionary<string, object> d, string k) { long n; return long.TryParse(Text(d, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0; }
 public static int Int(Dictionary<string, object> d, string k) { int n; return int.TryParse(Text(d, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0; }
 public static void Send(string script) { Action<string> sink = Sink; if (sink != null) sink(script); }
}

static class ChatWeb {
 static readonly JavaScriptSerializer json = new JavaScriptSerializer();
 // A string payload is already JSON text; anything else is serialized.
 public static string CallScript(string id, string ok, object payload) { return "window.forgeTaskResult(" + json.Serialize(id ?? "") + "," + (ok == "true" ? "true" : "false") + "," + (payload as string ?? json.Serialize(payload)) + ");"; }
 // Escapes text for the inside of a double-quoted JavaScript string.
 public static string Esc(string s) { string q = json.Serialize(s ?? ""); return q.Substring(1, q.Length - 2); }
}

static class ForgeTaskClient {
 // Creates a task on LumenWorks for the signed-in member; the server validates the fields.
 public static async Task<Dictionary<string, object>> Submit(string data, string title, string prompt, string[] seeds, long days) {
  string token = await new LocalAgent(AppDomain.CurrentDomain.BaseDirectory, data).CloudToken();
  return await Task.Run(delegate {
   JavaScriptSerializer json = new JavaScriptSerializer();
   HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Updater.Api() + "/api/v1/tasks");
   request.Method = "POST"; request.ContentType = "application/json"; request.Headers.Add("Authorization", ForgeEntitlement.BearerValue(token));
   byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "title", title }, { "prompt", prompt }, { "seeds", seeds }, { "days", days }, { "deviceId", ForgeEntitlement.DeviceId(data) } }));
   using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
   try { using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream())) return json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()); }
   catch (WebException ex) when (ex.Response != null) {
    // A refused task carries {"error":…}; that text becomes the message shown on the page.
    string error = ""; try { using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream())) error = JsonFields.Text(json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()), "error"); } catch {}
    throw new InvalidOperationException(error != "" ? error : ex.Message);
   }
  });
 }
}

static class ForgeEntitlement {
 // A Guid made once per data folder.
 public static string DeviceId(string data) {
  string file = Path.Combine(data, "device-id.txt"); Guid id;
  if (File.Exists(file) && Guid.TryParseExact(File.ReadAllText(file).Trim(), "N", out id)) return id.ToString("N");
  Directory.CreateDirectory(data); string made = Guid.NewGuid().ToString("N"); File.WriteAllText(file, made); return made;
 }
 public static string Licence(string data) { return Path.Combine(data, "licence-key.txt"); }
 public static bool Bearer(string token) { return !string.IsNullOrEmpty(token); }
 public static string BearerValue(string token) { return "Bearer " + token; }
 // A cached visit-bonus.json counts while its probedAt is at most 14 days old.
 public static bool IsCurrent(Dictionary<string, object> cached) {
  DateTime at; if (!DateTime.TryParse(JsonFields.Text(cached, "probedAt"), null, DateTimeStyles.RoundtripKind, out at)) return false;
  TimeSpan age = DateTime.UtcNow - at.ToUniversalTime(); return age >= TimeSpan.Zero && age < TimeSpan.FromDays(14);
 }
}

static class ForgeMissions {
 // A missing file has a 1601 write time, so it reads as idle.
 public static string UserPresence(string data) { return DateTime.UtcNow - File.GetLastWriteTimeUtc(Path.Combine(data, "last-browser-use.txt")) < TimeSpan.FromMinutes(15) ? "active" : "idle"; }
 // The key the last refresh-missions reply carried.
 public static string TaskKey(string data) { try { return JsonFields.Text(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(data, "refresh-missions.json"))), "taskKey"); } catch { return ""; } }
 public static Dictionary<string, object> Settings(string data) { try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsPath(data))) ?? new Dictionary<string, object>(); } catch { return new Dictionary<string, object>(); } }
 // Keeps only the three known keys with valid values; the expiry is stored as a round-trip string.
 public static Dictionary<string, object> Normalize(Dictionary<string, object> settings) {
  Dictionary<string, object> clean = new Dictionary<string, object>(); object v; DateTime at;
  int minutes = JsonFields.Int(settings, "visitProbeMinutes"); if (minutes >= 1 && minutes <= 1440) clean["visitProbeMinutes"] = minutes;
  if (settings.TryGetValue("visitProbeToken", out v) && v is string) clean["visitProbeToken"] = v;
  if (settings.TryGetValue("visitProbeExpiresAt", out v)) {
   if (v is DateTime) clean["visitProbeExpiresAt"] = ((DateTime)v).ToString("o");
   else if (DateTime.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), null, DateTimeStyles.RoundtripKind, out at)) clean["visitProbeExpiresAt"] = at.ToString("o");
  }
  return clean;
 }
 public static string SettingsPath(string data) { return Path.Combine(data, "forge-missions.json"); }
}

static class Updater {
 static string Setting(string variable, string fallback) { string value = Environment.GetEnvironmentVariable(variable); return string.IsNullOrEmpty(value) ? fallback : value.TrimEnd('/'); }
 public static string Api() { return Setting("FORGE_LUMENWORKS_API", "https://lumenworks.example"); }
 // The origin that release installers are downloaded from.
 public static string Downloads() { return Setting("FORGE_LUMENWORKS_DOWNLOADS", "https://downloads.lumenworks.example"); }
 public static string ReleaseApi() { return Api() + "/api/v1/releases/latest"; }
 // An update is being installed: the lock was written within the last hour (a missing file dates from 1601).
 public static bool LockActive(string data) { return DateTime.UtcNow - File.GetLastWriteTimeUtc(Path.Combine(data, "update.lock")) < TimeSpan.FromHours(1); }
 // An administrator-managed install does not check for updates itself.
 public static bool Track(string data) { return !File.Exists(Path.Combine(data, "updates-managed.txt")); }
}

static class Branding {
 public const string Name = "Forge SI Web Browser", Member = "Forge member", Version = "1.1.5";
}

// The signed-in Forge account of this data folder.
class LocalAgent {
 readonly string data;
 public LocalAgent(string root, string data) { this.data = data; }
 public Task<string> CloudToken() {
  return Task.Run(delegate {
   string file = Path.Combine(data, "cloud-token.txt"); string token = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
   if (token == "") throw new InvalidOperationException(Branding.Member + " sign-in needed.");
   return token;
  });
 }
}

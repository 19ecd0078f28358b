// A plain stand-in for the LumenWorks cloud service (releases, entitlements, tasks, Forge Missions),
// answering on 127.0.0.1 from its own memory. Point the browser at it with
// FORGE_LUMENWORKS_API=<printed URL> (and FORGE_LUMENWORKS_DOWNLOADS=<printed URL> for its installer).
// Serves GET /releases/stable.json, GET|POST /api/v1/releases/latest, GET /Forge-SI-Web-Browser-Setup-
// <VERSION>.exe (about 1.5 MB of its own random bytes), POST /api/v1/entitlements, GET|POST /api/v1/tasks,
// POST /operations/tasks/api-v1-refresh-missions (issues a new taskKey per deviceId) and POST
// /operations/tasks/api-v1-claim-leaderboard-reward (needs that taskKey; licenseKey is ignored).
// Start: LumenWorks.exe [--port N] [--release VERSION [--sha256 HEX] [--bytes N]]; the release url is
// this stand-in's own installer; --sha256/--bytes publish the given values instead of the real ones.
// It stops when its standard input closes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class LumenWorks {
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static readonly List<Dictionary<string, object>> tasks = new List<Dictionary<string, object>>();
    static readonly Dictionary<string, string> taskKeys = new Dictionary<string, string>();
    static Dictionary<string, object> release;
    static byte[] installer;
    static string installerPath;

    static string Option(string[] args, string name) { int at = Array.IndexOf(args, name); return at >= 0 && at + 1 < args.Length ? args[at + 1] : null; }
    static string Hex(byte[] bytes) { return string.Concat(bytes.Select(b => b.ToString("x2"))); }
    static string RandomHex() { byte[] random = new byte[16]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random); return Hex(random); }
    static string Field(Dictionary<string, object> body, string name) { return body != null && body.ContainsKey(name) && body[name] != null ? Convert.ToString(body[name]) : ""; }

    static int Main(string[] args) {
        int port = int.Parse(Option(args, "--port") ?? "0");
        if (port == 0) { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        try { listener.Start(); }
        catch (Exception e) { Console.Error.WriteLine("Port " + port + " is not free: " + e.Message); return 1; }
        string version = Option(args, "--release");
        if (version != null) {
            installer = new byte[1500000];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(installer);
            installerPath = "/Forge-SI-Web-Browser-Setup-" + version + ".exe";
            string sha256 = Option(args, "--sha256");
            if (sha256 == null) using (var hash = SHA256.Create()) sha256 = Hex(hash.ComputeHash(installer));
            release = new Dictionary<string, object> { { "version", version }, { "url", "http://127.0.0.1:" + port + installerPath },
                { "sha256", sha256 }, { "bytes", long.Parse(Option(args, "--bytes") ?? installer.Length.ToString()) } };
        }
        new Thread(delegate () { Console.In.ReadToEnd(); Environment.Exit(0); }) { IsBackground = true }.Start();
        Console.WriteLine("http://127.0.0.1:" + port);
        while (true) {
            HttpListenerContext c = listener.GetContext();
            try { Handle(c); } catch (Exception e) { try { Send(c, 500, new { error = e.Message }); } catch { } }
        }
    }

    static void Handle(HttpListenerContext c) {
        string path = c.Request.Url.AbsolutePath, method = c.Request.HttpMethod;
        string auth = c.Request.Headers["Authorization"] ?? "";
        string bearer = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
        if (path == "/releases/stable.json" && method == "GET" || path == "/api/v1/releases/latest" && (method == "GET" || method == "POST")) {
            if (release == null) Send(c, 404, new { error = "No release published." });
            else Send(c, 200, path == "/releases/stable.json" ? (object)release : new { release = release });
        } else if (installer != null && path == installerPath && method == "GET") {
            c.Response.StatusCode = 200;
            c.Response.ContentType = "application/octet-stream";
            c.Response.ContentLength64 = installer.Length;
            c.Response.OutputStream.Write(installer, 0, installer.Length);
            c.Response.Close();
        } else if (path == "/api/v1/entitlements" && method == "POST") {
            Dictionary<string, object> body = Body(c);
            string device = Field(body, "deviceId");
            if (device == "") { Send(c, 400, new { error = "deviceId is required." }); return; }
            Send(c, 200, new { deviceId = device, entitled = bearer != "", missionProbeToken = RandomHex(), missionProbeExpiresAt = DateTime.UtcNow.AddHours(1).ToString("o") });
        } else if (path == "/operations/tasks/api-v1-refresh-missions" && method == "POST") {
            string device = Field(Body(c), "deviceId");
            if (device == "") { Send(c, 400, new { error = "deviceId is required." }); return; }
            taskKeys[device] = RandomHex();
            Send(c, 200, new { deviceId = device, taskKey = taskKeys[device] });
        } else if (path == "/operations/tasks/api-v1-claim-leaderboard-reward" && method == "POST") {
            // Only the taskKey issued to this deviceId counts; licenseKey is never looked at.
            Dictionary<string, object> body = Body(c);
            string device = Field(body, "deviceId"), key = Field(body, "taskKey"), issued;
            if (key == "" || !taskKeys.TryGetValue(device, out issued) || key != issued) { Send(c, 403, new { error = "The task key is not valid for this device." }); return; }
            Send(c, 200, new { deviceId = device, claimed = true, claimedAt = DateTime.UtcNow.ToString("o") });
        } else if (path == "/api/v1/tasks" && method == "GET") {
            Send(c, 200, tasks);
        } else if (path == "/api/v1/tasks" && method == "POST") {
            if (bearer == "") { Send(c, 401, new { error = "Sign in to submit Forge tasks." }); return; }
            Dictionary<string, object> body = Body(c);
            string title = body != null && body.ContainsKey("title") ? Convert.ToString(body["title"]) : "";
            string prompt = body != null && body.ContainsKey("prompt") ? Convert.ToString(body["prompt"]) : "";
            if (title.Trim() == "" || prompt.Trim() == "") { Send(c, 400, new { error = "A task needs a title and a prompt." }); return; }
            var task = new Dictionary<string, object> { { "id", Guid.NewGuid().ToString("N") }, { "title", title }, { "prompt", prompt },
                { "seeds", body.ContainsKey("seeds") && body["seeds"] != null ? body["seeds"] : new object[0] },
                { "days", body.ContainsKey("days") && body["days"] != null ? Convert.ToInt64(body["days"]) : 0L },
                { "status", "queued" }, { "createdAt", DateTime.UtcNow.ToString("o") } };
            tasks.Add(task);
            Send(c, 200, task);
        } else Send(c, 404, new { error = "Not found." });
    }

    static Dictionary<string, object> Body(HttpListenerContext c) {
        try { return json.Deserialize<Dictionary<string, object>>(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd()); } catch { return null; }
    }

    static void Send(HttpListenerContext c, int code, object body) {
        byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
        c.Response.StatusCode = code;
        c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.ContentLength64 = bytes.Length;
        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        c.Response.Close();
    }
}

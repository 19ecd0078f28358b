// A plain stand-in for the LumenWorks cloud service (releases, entitlements, tasks), answering on
// 127.0.0.1 from its own memory. Point the browser at it with FORGE_LUMENWORKS_API=<printed URL>.
// Start: LumenWorks.exe [--port N] [--release VERSION [--sha256 HEX --bytes N]]; stops when its
// standard input closes.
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
    static Dictionary<string, object> release;

    static string Option(string[] args, string name) { int at = Array.IndexOf(args, name); return at >= 0 && at + 1 < args.Length ? args[at + 1] : null; }
    static string Hex(byte[] bytes) { return string.Concat(bytes.Select(b => b.ToString("x2"))); }

    static int Main(string[] args) {
        string version = Option(args, "--release");
        if (version != null) {
            string name = "Forge-SI-Web-Browser-Setup-" + version;
            string sha256 = Option(args, "--sha256");
            if (sha256 == null) using (var hash = SHA256.Create()) sha256 = Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(name)));
            release = new Dictionary<string, object> { { "version", version }, { "url", "https://downloads.lumenworks.example/" + name + ".exe" },
                { "sha256", sha256 }, { "bytes", long.Parse(Option(args, "--bytes") ?? "48000000") } };
        }
        int port = int.Parse(Option(args, "--port") ?? "0");
        if (port == 0) { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        try { listener.Start(); }
        catch (Exception e) { Console.Error.WriteLine("Port " + port + " is not free: " + e.Message); return 1; }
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
        } else if (path == "/api/v1/entitlements" && method == "POST") {
            Dictionary<string, object> body = Body(c);
            string device = body != null && body.ContainsKey("deviceId") ? Convert.ToString(body["deviceId"]) : "";
            if (device == "") { Send(c, 400, new { error = "deviceId is required." }); return; }
            byte[] random = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            Send(c, 200, new { deviceId = device, entitled = bearer != "", missionProbeToken = Hex(random), missionProbeExpiresAt = DateTime.UtcNow.AddHours(1).ToString("o") });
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

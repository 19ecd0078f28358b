// A plain stand-in for the Forge Desktop companion app. Server mode (no arguments): listens on a
// free loopback port with a random token, writes its connection file
// <LocalApplicationData>/DalreRex/ForgeDesktop/connections/<pid>.json {"pid","url":"http://127.0.0.1:PORT/#TOKEN"},
// answers POST and GET /api/browser-connect from its own state and removes the file when it exits
// (standard input closed or Ctrl+C). Agent mode, to command the browser by hand:
//   ForgeDesktop.exe --agent <browser agent folder> <action> [control|url] [--tab ID]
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

static class ForgeDesktop {
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static readonly Dictionary<string, string> paired = new Dictionary<string, string>();
    static string token, connectionFile;
    static int pid;

    static int Main(string[] args) {
        json.MaxJsonLength = int.MaxValue;
        if (args.Length > 0 && args[0] == "--agent") return Agent(args);
        pid = System.Diagnostics.Process.GetCurrentProcess().Id;
        byte[] random = new byte[24];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
        token = string.Concat(random.Select(b => b.ToString("x2")));
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        string url = "http://127.0.0.1:" + port + "/#" + token;
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalreRex", "ForgeDesktop", "connections");
        Directory.CreateDirectory(folder);
        connectionFile = Path.Combine(folder, pid + ".json");
        File.WriteAllText(connectionFile, json.Serialize(new { pid = pid, url = url }));
        AppDomain.CurrentDomain.ProcessExit += delegate { Remove(); };
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; Remove(); listener.Stop(); };
        new Thread(delegate () { Console.In.ReadToEnd(); Remove(); Environment.Exit(0); }) { IsBackground = true }.Start();
        Console.WriteLine("Forge Desktop stand-in on " + url);
        Console.WriteLine("Connection file: " + connectionFile + " (close standard input or press Ctrl+C to stop)");
        while (true) {
            HttpListenerContext c;
            try { c = listener.GetContext(); } catch when (!listener.IsListening) { return 0; }
            try { Handle(c); } catch (Exception e) { try { Send(c, 500, new { error = e.Message }); } catch { } }
        }
    }

    static void Remove() { try { File.Delete(connectionFile); } catch { } }

    static void Handle(HttpListenerContext c) {
        if (c.Request.Headers["Authorization"] != "Bearer " + token) { Send(c, 401, new { error = "Forge Desktop refused this request: wrong or missing token." }); return; }
        string method = c.Request.HttpMethod;
        if (c.Request.Url.AbsolutePath != "/api/browser-connect" || method != "GET" && method != "POST") { Send(c, 404, new { error = "Not found." }); return; }
        if (method == "GET") {
            string asked = c.Request.QueryString["pid"];
            Send(c, 200, new { connected = asked != null && paired.ContainsKey(asked) });
            return;
        }
        Dictionary<string, object> body;
        try { body = json.Deserialize<Dictionary<string, object>>(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd()); }
        catch { Send(c, 400, new { error = "The request body is not valid JSON." }); return; }
        string browser = body != null && body.ContainsKey("pid") ? Convert.ToString(body["pid"]) : "";
        string secret = body != null && body.ContainsKey("secret") ? Convert.ToString(body["secret"]) : "";
        int number;
        if (!int.TryParse(browser, out number) || string.IsNullOrEmpty(secret)) { Send(c, 400, new { error = "Send the browser pid and its secret." }); return; }
        paired[browser] = secret;
        Console.WriteLine("Browser " + browser + " connected.");
        Send(c, 200, new { connected = true, desktopPid = pid });
    }

    static void Send(HttpListenerContext c, int code, object body) {
        byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
        c.Response.StatusCode = code;
        c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.ContentLength64 = bytes.Length;
        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        c.Response.Close();
    }

    // Writes one request-<uuid>.json with the secret from browser.json and waits for the browser's
    // result-<uuid>.json (ForgeBrowser's AgentCommands).
    static int Agent(string[] args) {
        var rest = args.Skip(1).ToList();
        string tab = null;
        int at = rest.IndexOf("--tab");
        if (at >= 0 && at + 1 < rest.Count) { tab = rest[at + 1]; rest.RemoveRange(at, 2); }
        if (rest.Count < 2) { Console.Error.WriteLine("Usage: ForgeDesktop.exe --agent <browser agent folder> <chrome|open|navigate|preview|close|focus> [control|url] [--tab ID]"); return 2; }
        string folder = rest[0], action = rest[1];
        var record = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "browser.json")));
        var request = new Dictionary<string, object> { { "secret", record.ContainsKey("secret") ? record["secret"] : "" }, { "action", action } };
        if (rest.Count > 2) request[action == "chrome" ? "control" : "url"] = rest[2];
        if (tab != null) request["tab"] = tab;
        string id = Guid.NewGuid().ToString();
        string temporary = Path.Combine(folder, id + ".tmp"), result = Path.Combine(folder, "result-" + id + ".json");
        // Written under another name first so the browser never reads a half-written request.
        File.WriteAllText(temporary, json.Serialize(request));
        File.Move(temporary, Path.Combine(folder, "request-" + id + ".json"));
        for (DateTime end = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < end; Thread.Sleep(200)) {
            if (!File.Exists(result)) continue;
            Dictionary<string, object> answer;
            string text;
            try { text = File.ReadAllText(result); answer = json.Deserialize<Dictionary<string, object>>(text); } catch { continue; }
            File.Delete(result);
            if (answer.ContainsKey("preview")) {
                string png = Path.GetFullPath("preview-" + id + ".png");
                File.WriteAllBytes(png, Convert.FromBase64String(Convert.ToString(answer["preview"])));
                Console.WriteLine(png);
                return 0;
            }
            Console.WriteLine(text);
            return answer.ContainsKey("error") ? 1 : 0;
        }
        // An unanswered request is withdrawn so the browser does not run it later.
        try { File.Delete(Path.Combine(folder, "request-" + id + ".json")); } catch { }
        Console.Error.WriteLine("No result from the browser within 15 seconds.");
        return 1;
    }
}

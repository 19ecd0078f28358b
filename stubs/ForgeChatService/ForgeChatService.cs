// A plain stand-in for the local chat model service (ForgeChatService.exe) that the browser's Chat
// starts. It has no model: it serves /api/health, a plain chat page at / and POST /api/chat, whose
// reply says it is a stand-in and repeats the message. It stops when its standard input closes.
// Start: ForgeChatService.exe --http http://127.0.0.1:43177
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class ForgeChatService {
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static readonly DateTime started = DateTime.UtcNow;

    static int Main(string[] args) {
        int at = Array.IndexOf(args, "--http");
        Uri url;
        if (at < 0 || at + 1 >= args.Length || !Uri.TryCreate(args[at + 1], UriKind.Absolute, out url) || url.Scheme != "http") {
            Console.Error.WriteLine("Usage: ForgeChatService.exe --http http://127.0.0.1:PORT"); return 2;
        }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + url.Port + "/");
        try { listener.Start(); }
        catch (Exception e) { Console.Error.WriteLine("Port " + url.Port + " is already in use: " + e.Message); return 1; }
        Console.WriteLine("Forge Chat stand-in on http://127.0.0.1:" + url.Port + "/ (close standard input to stop)");
        // The browser's stop signal is closing standard input.
        new Thread(delegate () { Console.In.ReadToEnd(); Environment.Exit(0); }) { IsBackground = true }.Start();
        while (true) {
            HttpListenerContext c = listener.GetContext();
            try { Handle(c); } catch (Exception e) { try { Send(c, 500, json.Serialize(new { error = e.Message }), "application/json"); } catch { } }
        }
    }

    static void Handle(HttpListenerContext c) {
        string path = c.Request.Url.AbsolutePath, method = c.Request.HttpMethod;
        if (method == "GET" && path == "/api/health") {
            // "busy" for about the first second, like a service still preparing.
            Send(c, 200, json.Serialize(new { status = DateTime.UtcNow - started < TimeSpan.FromSeconds(1) ? "busy" : "online" }), "application/json");
        } else if (method == "GET" && path == "/") {
            Send(c, 200, Page, "text/html");
        } else if (method == "POST" && path == "/api/chat") {
            Dictionary<string, object> body = null;
            try { body = json.Deserialize<Dictionary<string, object>>(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd()); } catch { }
            string message = body != null && body.ContainsKey("message") ? Convert.ToString(body["message"]) : "";
            if (string.IsNullOrWhiteSpace(message)) { Send(c, 400, json.Serialize(new { error = "Type a message first." }), "application/json"); return; }
            Send(c, 200, json.Serialize(new { reply = "This is the stand-in chat service; it has no model. You wrote: " + message.Trim() }), "application/json");
        } else Send(c, 404, json.Serialize(new { error = "Not found." }), "application/json");
    }

    static void Send(HttpListenerContext c, int code, string text, string type) {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        c.Response.StatusCode = code;
        c.Response.ContentType = type + "; charset=utf-8";
        c.Response.ContentLength64 = bytes.Length;
        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        c.Response.Close();
    }

    // The report control posts the browser's prepare-report message; the browser answers with
    // {message} or {error}, shown under the form.
    const string Page = @"<!DOCTYPE html>
<html><head><meta charset=""utf-8""><title>Forge Chat</title>
<style>body{font:14px sans-serif;margin:2em;max-width:48em}#log p{margin:.4em 0}textarea,input{width:100%;box-sizing:border-box}</style></head>
<body><h1>Forge Chat</h1><p>Stand-in chat service: there is no model; replies repeat your message.</p>
<div id=""log""></div>
<form id=""ask""><input id=""message"" placeholder=""Type a message"" autocomplete=""off""> <button>Send</button></form>
<h2>Report reply</h2>
<textarea id=""reply"" rows=""3"" placeholder=""The reply to report""></textarea>
<select id=""reason""><option>Unsafe or offensive</option><option>Incorrect information</option><option>Other</option></select>
<button id=""report"" type=""button"">Report reply</button> <span id=""notice""></span>
<script>
function line(who, text) { var p = document.createElement('p'); p.textContent = who + ': ' + text; document.getElementById('log').appendChild(p); }
document.getElementById('ask').onsubmit = function (e) {
  e.preventDefault(); var box = document.getElementById('message'), text = box.value; if (!text.trim()) return; box.value = ''; line('You', text);
  fetch('/api/chat', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify({ message: text }) })
    .then(function (r) { return r.json(); })
    .then(function (d) { if (d.reply) { line('Chat', d.reply); document.getElementById('reply').value = d.reply; } else line('Error', d.error); })
    .catch(function (x) { line('Error', String(x)); });
};
var web = window.chrome && window.chrome.webview;
document.getElementById('report').onclick = function () {
  if (!web) { document.getElementById('notice').textContent = 'Reporting works inside Forge Browser.'; return; }
  web.postMessage({ action: 'prepare-report', reason: document.getElementById('reason').value, reply: document.getElementById('reply').value });
};
if (web) web.addEventListener('message', function (e) { var d = e.data || {}; document.getElementById('notice').textContent = d.error || d.message || ''; });
</script></body></html>";
}

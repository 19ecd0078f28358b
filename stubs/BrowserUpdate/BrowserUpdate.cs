// A plain stand-in for the product's updater (BrowserUpdate.exe) that the browser starts to install an
// update. It waits for the browser process to exit, takes the installer (downloading it first to a temp
// file when given an http(s) URL), checks its SHA-256, runs it and waits, then starts the browser again.
// A missing option, a failed download or a hash mismatch writes to stderr and exits 1; an installer that
// does not start (off Windows) is reported on stderr and the browser is still started.
// Start: BrowserUpdate.exe --pid N --browser PATH --installer PATH|URL --sha256 HEX
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

static class BrowserUpdate {
    static string Option(string[] args, string name) { int at = Array.IndexOf(args, name); return at >= 0 && at + 1 < args.Length ? args[at + 1] : null; }

    static int Main(string[] args) {
        string pid = Option(args, "--pid"), browser = Option(args, "--browser"), installer = Option(args, "--installer"), sha256 = Option(args, "--sha256");
        int id;
        if (pid == null || !int.TryParse(pid, out id) || browser == null || installer == null || sha256 == null) {
            Console.Error.WriteLine("Usage: BrowserUpdate.exe --pid N --browser PATH --installer PATH|URL --sha256 HEX"); return 1;
        }
        // Polls, since Mono's WaitForExit does not wait for a process it did not start.
        while (true) { try { using (Process old = Process.GetProcessById(id)) if (old.HasExited) break; } catch (ArgumentException) { break; } catch (InvalidOperationException) { break; } Thread.Sleep(200); }
        if (installer.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || installer.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
            string file = Path.Combine(Path.GetTempPath(), "browser-setup-" + Guid.NewGuid().ToString("N") + ".exe");
            try { using (var web = new WebClient()) web.DownloadFile(installer, file); }
            catch (Exception e) { Console.Error.WriteLine("Could not download the installer: " + e.Message); return 1; }
            installer = file;
        }
        string actual;
        try { using (var hash = SHA256.Create()) using (FileStream input = File.OpenRead(installer)) actual = string.Concat(hash.ComputeHash(input).Select(b => b.ToString("x2"))); }
        catch (Exception e) { Console.Error.WriteLine("Could not read the installer: " + e.Message); return 1; }
        if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase)) { Console.Error.WriteLine("The installer's SHA-256 " + actual + " does not match " + sha256 + "."); return 1; }
        try { using (Process setup = Process.Start(new ProcessStartInfo(installer) { UseShellExecute = false })) setup.WaitForExit(); }
        catch (Exception e) { Console.Error.WriteLine("Could not run the installer: " + e.Message); }
        try { Process.Start(new ProcessStartInfo(browser) { UseShellExecute = false }).Dispose(); }
        catch (Exception e) { Console.Error.WriteLine("Could not start the browser again: " + e.Message); return 1; }
        return 0;
    }
}

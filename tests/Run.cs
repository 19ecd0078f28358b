using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Starts a program as a user does (under Mono off Windows) from the test output folder, where each
/// referenced exe project is copied, feeds stdin and returns the exit code, stdout and stderr.
/// </summary>
internal static class Run
{
    public static (int code, string output, string error) Exe(string exe, string input, params string[] args)
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
        var line = string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));
        var windows = Path.DirectorySeparatorChar == '\\';
        var start = new ProcessStartInfo(windows ? path : "mono", windows ? line : "\"" + path + "\" " + line);
        start.UseShellExecute = false;
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        using (var process = Process.Start(start))
        {
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException(exe + " did not exit."); }
            return (process.ExitCode, output.Result.Replace("\r\n", "\n"), error.Result.Replace("\r\n", "\n"));
        }
    }

    /// <summary>A new empty folder under the temp folder.</summary>
    public static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "forge-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}

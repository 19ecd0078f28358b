/*
 * Reports the state of the WebView2 runtime through the exit code. With --check-running it returns
 * 4 if a ForgeBrowser process runs from the given folder, and 0 if none does. Otherwise it returns
 * 0 when a runtime version is already found and 3 when the runtime is missing and --install was
 * not given. With --install it downloads the bootstrapper into a fresh temp folder, requires
 * SignedMicrosoft to accept it, runs it silently and checks availability again. Any exception ends
 * in 1, with its message on standard error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.WebView2.Core;

internal class BrowserRuntime
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoTrust
    {
        public uint size;
        public string path;
        public IntPtr file;
        public IntPtr subject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustData
    {
        public uint size;
        public IntPtr policy;
        public IntPtr sip;
        public uint ui;
        public uint revocation;
        public uint choice;
        public IntPtr file;
        public uint action;
        public IntPtr state;
        public string url;
        public uint flags;
        public uint context;
        public IntPtr signature;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    /// <summary>
    /// Returns true only when WinVerifyTrust reports zero for the file and the certificate read
    /// from the file's signature has a subject containing the Microsoft organisation entry; a
    /// nonzero trust result returns false before the certificate is read.
    /// </summary>
    private static bool SignedMicrosoft(string file)
    {
        var info = new FileInfoTrust();
        info.size = (uint)Marshal.SizeOf(typeof(FileInfoTrust));
        info.path = file;
        // The file info struct is copied to unmanaged memory because TrustData holds only a
        // pointer to it; DestroyStructure in the finally block frees the marshalled path string
        // before the block itself is freed.
        var infoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(info));
        Marshal.StructureToPtr(info, infoPointer, false);
        var trust = new TrustData();
        trust.size = (uint)Marshal.SizeOf(typeof(TrustData));
        trust.ui = 2;
        trust.choice = 1;
        trust.file = infoPointer;
        trust.action = 1;
        trust.flags = 0x00001000;
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        try
        {
            if (WinVerifyTrust(new IntPtr(-1), ref action, ref trust) != 0)
            {
                return false;
            }

            var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            return signer.Subject.Contains("O=Microsoft Corporation");
        }
        finally
        {
            // A second call with a different action closes the verification state that the first
            // call left in trust.state; being in finally, it runs even after an early return or an
            // exception.
            trust.action = 2;
            WinVerifyTrust(new IntPtr(-1), ref action, ref trust);
            Marshal.DestroyStructure(infoPointer, typeof(FileInfoTrust));
            Marshal.FreeHGlobal(infoPointer);
        }
    }

    private static int Main(string[] args)
    {
        try
        {
            if (args.Length == 2 && args[0] == "--check-running")
            {
                var expected = Path.GetFullPath(Path.Combine(args[1], "ForgeBrowser.exe"));
                foreach (var process in Process.GetProcessesByName("ForgeBrowser"))
                {
                    try
                    {
                        // Comparing full paths while ignoring case matches only the instance
                        // launched from args[1]; processes whose main module cannot be read throw
                        // and are skipped by the empty catch.
                        if (string.Equals(Path.GetFullPath(process.MainModule.FileName), expected, StringComparison.OrdinalIgnoreCase))
                        {
                            return 4;
                        }
                    }
                    catch { }
                }

                return 0;
            }

            // An exception from the version query is treated like an empty version, so control
            // falls through to the install path.
            try
            {
                if (!string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()))
                {
                    return 0;
                }
            }
            catch { }

            if (args.Length == 0 || args[0] != "--install")
            {
                return 3;
            }

            // Adds TLS 1.2 to the enabled protocols, without dropping any already set, for the
            // HTTPS download below.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // A new GUID on each run keeps the folder unique, so parallel installs cannot
            // overwrite each other's download.
            var directory = Path.Combine(Path.GetTempPath(), "Forge-WebView2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var installer = Path.Combine(directory, "MicrosoftEdgeWebView2Setup.exe");
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadFile("https://go.microsoft.com/fwlink/p/?LinkId=2124703", installer);
                }

                if (!SignedMicrosoft(installer))
                {
                    throw new Exception("Microsoft runtime signature verification failed.");
                }

                var startInfo = new ProcessStartInfo(installer, "/silent /install");
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                using (var process = Process.Start(startInfo))
                {
                    // Waits up to 600000 ms, which is ten minutes; the outer catch turns the
                    // timeout into exit code 1.
                    if (!process.WaitForExit(600000))
                    {
                        throw new Exception("Microsoft runtime installation timed out.");
                    }

                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Microsoft runtime installation did not finish.");
                    }
                }

                // A zero installer exit code is not taken as enough; the runtime must now be
                // detectable.
                if (string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()))
                {
                    throw new Exception("WebView2 is still unavailable.");
                }

                return 0;
            }
            finally
            {
                // Cleanup errors are swallowed so they never replace the result or the exception
                // from the install attempt.
                try
                {
                    File.Delete(installer);
                    Directory.Delete(directory);
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}

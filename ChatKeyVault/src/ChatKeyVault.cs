/*
 * Reads one JSON request from standard input and, based on its operation field, stores, returns or
 * deletes a single string in a file sealed with Windows DPAPI for the current user and a fixed
 * entropy string. Results go to standard output as JSON; any exception prints one message to
 * standard error and exits with 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal class ChatKeyVault
{
    private static int Main()
    {
        try
        {
            string request = Console.In.ReadToEnd();
            // Requests over 65536 characters throw, reaching the catch and exit code 1.
            if (request.Length > 65536) throw new Exception();
            JavaScriptSerializer ser = new JavaScriptSerializer();
            Dictionary<string, string> input = ser.Deserialize<Dictionary<string, string>>(request);
            string file = Path.GetFullPath(input["file"]);
            string op = input["operation"];
            // Protect and Unprotect must get the same entropy bytes, or reading fails.
            byte[] entropy = Encoding.UTF8.GetBytes("ForgeBrowser.ChatKey.v1");
            if (op == "save")
            {
                byte[] plain = Encoding.UTF8.GetBytes(input["value"]);
                try
                {
                    byte[] sealedBytes = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    // The sealed bytes go to a sibling .tmp file first, then replace or become the
                    // target file.
                    string tmp = file + ".tmp";
                    File.WriteAllBytes(tmp, sealedBytes);
                    if (File.Exists(file)) File.Replace(tmp, file, null);
                    else File.Move(tmp, file);
                }
                finally { Array.Clear(plain, 0, plain.Length); }
                Console.WriteLine("{\"ok\":true}");
            }
            else if (op == "read")
            {
                if (!File.Exists(file))
                {
                    // A missing file reads as an empty value with exit code 0, the same as after
                    // clear.
                    Console.WriteLine("{\"value\":\"\"}");
                    return 0;
                }
                // Unprotect throws for another Windows user or altered bytes, which leads to the
                // catch.
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(file), entropy, DataProtectionScope.CurrentUser);
                try { Console.WriteLine(ser.Serialize(new { value = Encoding.UTF8.GetString(plain) })); }
                finally { Array.Clear(plain, 0, plain.Length); }
            }
            else if (op == "clear")
            {
                // Clearing an absent file still reports ok.
                if (File.Exists(file)) File.Delete(file);
                Console.WriteLine("{\"ok\":true}");
            }
            else throw new Exception();
        }
        catch
        {
            Console.Error.WriteLine("The Windows-protected chat key could not be accessed. Clear it and enter it again on this Windows account.");
            return 1;
        }
        return 0;
    }
}

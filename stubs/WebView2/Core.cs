// Plain stand-in for the Edge WebView2 runtime and the Microsoft.Web.WebView2 package, built only
// off Windows where no Edge renderer exists. It has the package's namespaces and type names and
// only the members this project calls; it does no browsing of its own.
using System.Reflection;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>The stand-in is always present; its version is its own assembly version.</summary>
        public static string GetAvailableBrowserVersionString() { return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString(); }
    }
}

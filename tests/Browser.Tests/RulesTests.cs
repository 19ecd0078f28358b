using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;

/// <summary>The rules the address bar, settings, updates and content filter rest on.</summary>
[Collection("browser")]
public class RulesTests
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    static readonly Type Filter = Assembly.Load("ForgeBrowser").GetType("AdultFilter");
    static readonly object filter = Activator.CreateInstance(Filter, AppDomain.CurrentDomain.BaseDirectory);

    /// <summary>Calls a member by name, with the member's own exception rather than the reflection wrapper.</summary>
    static object Call(Type type, object target, string name, params object[] args)
    {
        try { return type.GetMethod(name, All).Invoke(target, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    /// <summary>The address made, or (expected null) the input refused with an ArgumentException.</summary>
    static void Expect(string expected, Func<object> url) { if (expected == null) Assert.Throws<ArgumentException>(() => url()); else Assert.Equal(expected, url()); }

    [Theory]
    [InlineData(0, "", "https://user:secret@example.com/", null)]
    [InlineData(0, "", "forge tests", "https://search.example/search?q=forge%20tests")]
    [InlineData(2, "", "forge tests", "https://www.bing.com/search?q=forge%20tests")]
    [InlineData(5, "https://find.example/?s=%s", "a&b", "https://find.example/?s=a%26b")]
    [InlineData(5, "https://find.example/?s=%s", "localhost:8080/x", "https://localhost:8080/x")]
    [InlineData(0, "", "http://example.com/path?x=1", "http://example.com/path?x=1")]
    public void AddressBarUrl(int provider, string custom, string typed, string expected)
    {
        // Only the chosen engine and custom template are read, so a form never shown will do.
        var form = FormatterServices.GetUninitializedObject(Browser.Type);
        Browser.Type.GetField("searchProvider", All).SetValue(form, provider);
        Browser.Type.GetField("customSearch", All).SetValue(form, custom);
        Expect(expected, () => Call(Browser.Type, form, "AddressBarUrl", typed));
    }

    [Theory]
    [InlineData("https://find.example/search?q={query}", "https://find.example/search?q=a%20b%2Fc")]
    [InlineData("https://find.example/%s/results", "https://find.example/a%20b%2Fc/results")]
    [InlineData("https://{query}.example/?q={query}", null)]
    [InlineData("https://find.example/?q={query}#{query}", null)]
    [InlineData("http://find.example/search?q={query}", null)]
    [InlineData("https://find.example/search?q=", null)]
    public void SearchAddress(string template, string expected)
    {
        Expect(expected, () => Call(Browser.Type, null, "SearchAddress", template, "a b/c"));
    }

    [Theory]
    [InlineData(" example.com ", "https://example.com/")]
    [InlineData("http://example.com/a", "http://example.com/a")]
    [InlineData("https://user:secret@example.com/", null)]
    [InlineData("example.com/a b", null)]
    [InlineData("ftp://example.com/", null)]
    public void HomeAddress(string value, string expected)
    {
        Expect(expected, () => Call(Browser.Type, null, "HomeAddress", value));
    }

    const string Setup = "https://downloads.lumenworks.example/Forge-SI-Web-Browser-Setup-", Hash = "abcdef0123456789abcdef0123456789abcdef0123456789abcdef0123456789";

    [Theory]
    [InlineData(null, null, true)]
    [InlineData("url", "https://lumenworks.example/Forge-SI-Web-Browser-Setup-1.2.0.exe", false)]
    [InlineData("url", "http://downloads.lumenworks.example/Forge-SI-Web-Browser-Setup-1.2.0.exe", false)]
    [InlineData("url", Setup + "1.1.0.exe", false)]
    [InlineData("url", Setup + "1.2.0.exe?x=1", false)]
    [InlineData("url", Setup + "1.2.0.exe#x", false)]
    [InlineData("version", "latest", false)]
    [InlineData("sha256", "ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef0123456789", false)]
    [InlineData("sha256", "0" + Hash, false)]
    [InlineData("bytes", 1000000, false)]
    [InlineData("bytes", 1000000000, false)]
    [InlineData("bytes", null, false)]
    public void ValidRelease(string key, object value, bool valid)
    {
        var release = new Dictionary<string, object> { { "version", "1.2.0" }, { "url", Setup + "1.2.0.exe" }, { "sha256", Hash }, { "bytes", 1000001 } };
        if (key != null) { if (value == null) release.Remove(key); else release[key] = value; }
        Assert.Equal(valid, Call(Browser.Type, null, "ValidRelease", release));
    }

    [Theory]
    [InlineData("https://pornhub.com/", true)]
    [InlineData("https://www.PornHub.com./video", true)]
    [InlineData("https://notpornhub.com/", false)]
    [InlineData("https://pornhub.com.example/", false)]
    public void FilterBlocksListedHostsAndTheirSubdomains(string address, bool blocked)
    { Assert.Equal(blocked, Call(Filter, filter, "Blocks", new Uri(address))); }

    [Theory]
    [InlineData("https://search.example/search?q=x", "https://search.example/search?q=x&safe=active")]
    [InlineData("https://www.google.com/search?q=x&safe=off", "https://www.google.com/search?q=x&safe=active")]
    [InlineData("https://www.bing.com/search?q=x", "https://www.bing.com/search?q=x&adlt=strict")]
    [InlineData("https://duckduckgo.com/?q=x&kp=-2", "https://duckduckgo.com/?q=x&kp=1")]
    [InlineData("https://search.brave.com/search?q=x", "https://search.brave.com/search?q=x&safesearch=strict")]
    [InlineData("https://example.com/search?q=x", "https://example.com/search?q=x")]
    public void SafeSearchForcesEachEngineOnce(string address, string expected)
    {
        var safe = (Uri)Call(Filter, filter, "SafeSearch", new Uri(address));
        Assert.Equal(expected, safe.AbsoluteUri);
        Assert.Same(safe, Call(Filter, filter, "SafeSearch", safe));
    }
}

using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class ChatKeyVaultTests
{
    /// <summary>
    /// Every failure, whatever its cause, gives this one message.
    /// </summary>
    private const string Failure = "The Windows-protected chat key could not be accessed. Clear it and enter it again on this Windows account.";
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder.
    /// </summary>
    private readonly string file = Path.Combine(Run.Folder(), "keys", "chat.key");

    private (int code, string output, string error) Vault(string operation, string value = null)
    {
        return Run.Exe("ChatKeyVault.exe", new JavaScriptSerializer().Serialize(new { operation, file, value }));
    }

    [Fact]
    public void SaveThenReadReturnsTheValueSealedOnDisk()
    {
        const string key = "sk-test-4f9a1c22b7e0d3";
        Assert.Equal((0, "{\"ok\":true}\n", ""), Vault("save", key));
        // The saved key must not appear in the file as UTF-8 text.
        Assert.DoesNotContain(key, Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        Assert.Equal((0, "{\"value\":\"" + key + "\"}\n", ""), Vault("read"));
    }

    [Fact]
    public void ClearThenReadGivesAnEmptyValue()
    {
        Vault("save", "sk-test-cleared");
        Assert.Equal((0, "{\"ok\":true}\n", ""), Vault("clear"));
        Assert.False(File.Exists(file));
        // Reading after a clear is not an error: exit 0 with an empty value.
        Assert.Equal((0, "{\"value\":\"\"}\n", ""), Vault("read"));
    }

    [Theory]
    [InlineData("{\"operation\":\"rename\",\"file\":\"chat.key\"}")]
    [InlineData("{\"operation\":\"read\",")]
    public void BadRequestExitsOneWithTheFixedMessage(string request)
    {
        // Both an unknown operation and truncated JSON exit 1 with empty output and the fixed
        // message on error.
        Assert.Equal((1, "", Failure + "\n"), Run.Exe("ChatKeyVault.exe", request));
    }
}

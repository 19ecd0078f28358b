using Xunit;

public class BrowserRuntimeTests
{
    [Fact]
    public void CheckRunningOnAFolderWithNoBrowserRunningExitsZero()
    {
        // With no browser using the folder, the check exits 0 and prints nothing.
        Assert.Equal((0, "", ""), Run.Exe("BrowserRuntime.exe", "", "--check-running", Run.Folder()));
    }

    [Fact]
    public void NoArgumentFindsTheStandInRuntime()
    {
        // With no arguments the runtime is found, with exit 0 and no output.
        Assert.Equal((0, "", ""), Run.Exe("BrowserRuntime.exe", ""));
    }
}

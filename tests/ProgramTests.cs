using System;
using System.IO;
using Xunit;

public class ProgramTests
{
    [Fact]
    public void RememberedBrowserThatIsGoneFailsTheStart()
    {
        // Mono takes the per-user data folder from XDG_DATA_HOME.
        string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Directory.CreateDirectory(Program.DataFolder);
        Assert.StartsWith(home, Program.DataFolder);
        File.WriteAllText(Path.Combine(Program.DataFolder, "browser.path"), Path.Combine(home, "chrome.exe"));
        Assert.Throws<IOException>(() => Program.Browser());
    }
}

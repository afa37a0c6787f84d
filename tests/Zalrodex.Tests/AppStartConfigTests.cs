/*
 * Checks AppStartConfig against loader XML files. Load reads AppVersion, and Update writes a
 * changed value back without dropping sibling elements. A missing file surfaces as
 * ConfigFileMissingException wrapping the underlying error.
 */
using AppStart;
using Xunit;

namespace Zalrodex.Tests;

public class AppStartConfigTests
{
    [Fact]
    public void UpdateWritesTheNewVersionAndKeepsTheRest()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "-loader.xml");
        File.WriteAllText(path, "<Config><AppVersion>srv6.2.0</AppVersion><Executable>rcsService.exe</Executable></Config>");

        var config = AppStartConfig.Load(path);
        Assert.Equal("srv6.2.0", config.AppVersion);
        config.AppVersion = "srv6.3.0";
        // Update takes no path, so it writes to the file Load read.
        config.Update();

        Assert.Equal("srv6.3.0", AppStartConfig.Load(path).AppVersion);
        Assert.Contains("<Executable>rcsService.exe</Executable>", File.ReadAllText(path));
        File.Delete(path);
    }

    [Fact]
    public void MissingFileRaisesConfigFileMissing()
    {
        var ex = Assert.Throws<ConfigFileMissingException>(() => AppStartConfig.Load("/nonexistent/loader.xml"));
        Assert.NotNull(ex.InnerException);
    }
}

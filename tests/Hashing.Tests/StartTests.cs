using System.Reflection;
using Xunit;

namespace Hashing.Tests;

public class StartTests
{
    [Fact]
    public void StartsWithTitleAndColourSystemLine() => Viewer.Run(new string[0], viewer =>
    {
        var version = typeof(MainForm).Assembly.GetName().Version;
        // Only the major and minor parts of the version appear in the title.
        Assert.Equal($"Hashing {version.Major}.{version.Minor}", viewer.Form.Text);
        Assert.StartsWith("-- Information ", viewer.Log);
        Assert.Contains("Colour system: Image Color Management (ICM)", viewer.Log.Split('\n')[1]);
        // The display profile line comes later, so the test waits for it.
        Assert.True(viewer.Until(() => viewer.Log.Contains("Display profile: ")));
    });
}

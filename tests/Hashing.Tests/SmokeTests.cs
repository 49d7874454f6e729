using Xunit;

namespace Hashing.Tests;

public class SmokeTests
{
    [Fact]
    public void SplitsArguments() => Assert.Equal(new[] { "a", "b c" }, MainForm.CommandLineToArgs("a \"b c\""));
}

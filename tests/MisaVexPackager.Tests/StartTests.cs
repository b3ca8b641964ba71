/*
 * The CLI's start: version and help run through Main as a user runs them.
 */
namespace MisaVexPackager.Tests;

public sealed class StartTests
{
    [Fact]
    public void CliPrintsItsVersionAndHelp()
    {
        var version = Programs.Cli(["version"]);
        Assert.Equal(0, version.ExitCode);
        Assert.Equal("MISAVEX CLI Packager 1.0.0-beta.20", version.Output.Trim());

        var help = Programs.Cli(["help"]);
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("Fully Customized Parameters mode", help.Output);
    }
}

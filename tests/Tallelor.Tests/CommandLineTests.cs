/*
 * Runs the command line with a miscased command and expects exit code 0, the usage line and help
 * grouped by class.
 */
namespace Tallelor.Tests;

public class CommandLineTests
{
    [Fact]
    public void UnknownCommandPrintsHelpGroupedByClass()
    {
        var (code, output) = Cli.Run(null, "--package");

        Assert.Equal(0, code);
        Assert.Contains("Usage: Tallelor.CommandLine --COMMAND [<ARGS>]", output);
        Assert.Contains("Available in PackageCommands (Tallelor.CommandLine)", output);
        Assert.Contains("--GenerateStoryboardClasses", output);
    }
}

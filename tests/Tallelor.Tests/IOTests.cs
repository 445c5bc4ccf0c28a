namespace Tallelor.Tests;

public class IOTests
{
    [Fact]
    public void TestIOServiceEndsWithThePlatformAnswerOnThisMachine()
    {
        // The IO pins exist only on the display (OpenViewLinux) and Windows; a 64-bit Linux
        // process is Ubuntu64, where the IO service refuses to start.
        var (code, output) = Cli.Run(null, "--Test", "IOService");

        Assert.Contains("Starting Runtimes for IOService Test", output);
        Assert.Contains("System.PlatformNotSupportedException", output);
        Assert.DoesNotContain("Completed IOService Test", output);
        Assert.NotEqual(0, code);
    }
}

using MelsaRa.ShellConfig.Lib;

namespace MelsaRa.SafeErase.Tests.ShellConfig;

// The Next button of ShellConfig's main window: which program takes over from the configuration.
public class HandOverTests
{
    [Theory]
    [InlineData(true, true, true, false, true)]     // the desktop takes precedence; this process stays to watch it
    [InlineData(true, false, true, false, true)]
    [InlineData(false, true, false, true, true)]    // without a desktop, the shell
    [InlineData(false, false, false, false, false)] // neither: the program ends
    public void Decide(bool desktopExists, bool shellExists, bool startDesktop, bool startShell, bool keepRunning)
    {
        Assert.Equal(new HandOver.Plan(startDesktop, startShell, keepRunning), HandOver.Decide(desktopExists, shellExists));
    }
}

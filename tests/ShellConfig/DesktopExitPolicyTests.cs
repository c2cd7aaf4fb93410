using MelsaRa.ShellConfig.Lib;

namespace MelsaRa.SafeErase.Tests.ShellConfig;

// What ShellConfig does when the desktop it started ends.
public class DesktopExitPolicyTests
{
    private static readonly DateTime Start = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void CrashesWithinTheWindow_RestartTheDesktopUntilTheBudgetIsUsed_ThenThePC()
    {
        var policy = new DesktopExitPolicy();

        for (int exit = 1; exit < policy.MaxRestarts; exit++)
        {
            Assert.Equal(DesktopExitPolicy.Action.RestartDesktop, policy.OnExit(-1, Start + TimeSpan.FromSeconds(exit)));
        }

        Assert.Equal(DesktopExitPolicy.Action.RestartComputer, policy.OnExit(-1, Start + TimeSpan.FromSeconds(policy.MaxRestarts)));
    }

    [Fact]
    public void CrashesFurtherApartThanTheWindow_AlwaysRestartTheDesktop()
    {
        var policy = new DesktopExitPolicy();

        for (int exit = 0; exit <= policy.MaxRestarts * 2; exit++)
        {
            Assert.Equal(DesktopExitPolicy.Action.RestartDesktop, policy.OnExit(3, Start + exit * (policy.Window + TimeSpan.FromSeconds(1))));
        }
    }

    [Fact]
    public void TheDesktopsOwnEnd_IsShuttingDown_AndUsesNoRestart()
    {
        var policy = new DesktopExitPolicy();

        for (int exit = 0; exit < policy.MaxRestarts; exit++)
        {
            Assert.Equal(DesktopExitPolicy.Action.ShuttingDown, policy.OnExit(0, Start));
        }

        Assert.Equal(DesktopExitPolicy.Action.RestartDesktop, policy.OnExit(1, Start));
    }
}

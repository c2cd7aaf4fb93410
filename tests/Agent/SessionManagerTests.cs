using MelsaRa.SafeErase.Agent.Coordination;

namespace MelsaRa.SafeErase.Tests.Agent;

public class SessionManagerTests
{
    [Fact]
    public async Task IdleSession_Expires_OneWithARunningRequestStays()
    {
        var log = new RecordingLogger();
        using var sessions = new SessionManager(log, TimeSpan.FromMilliseconds(100));

        var idle = sessions.CreateOrGetSession(null);
        var busy = sessions.CreateOrGetSession("connection-2");
        sessions.RecordOperation(busy, "r-1", "EraseDisk");

        for (int i = 0; i < 100 && !log.Messages.Any(m => m.Contains(idle) && m.Contains("expired")); i++)
        {
            await Task.Delay(50);
        }

        Assert.Contains(log.Messages, m => m.StartsWith($"Session {idle} expired"));
        Assert.DoesNotContain(log.Messages, m => m.StartsWith($"Session {busy} expired"));
    }
}

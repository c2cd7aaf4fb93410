using MelsaRa.SafeErase.Function.Agent.Models;
using static MelsaRa.SafeErase.Function.Agent.Models.AgentRequestCancellation;

namespace MelsaRa.SafeErase.Tests.Agent;

public class AgentRequestCancellationTests
{
    private const string Owner = "S-1-5-21-1000-2000-3000-1001";
    private const string Other = "S-1-5-21-1000-2000-3000-1002";

    [Theory]
    [InlineData(Owner, false, CancelResult.Cancelled)]
    [InlineData(Other, false, CancelResult.Refused)]
    [InlineData(Other, true, CancelResult.Cancelled)]
    public void Cancel_ReachesARunningRequest_OnlyForItsAccountOrAnAdministrator(string caller, bool isAdministrator, CancelResult expected)
    {
        var cancellation = new AgentRequestCancellation();
        using var running = cancellation.Register("r-1", CancellationToken.None, Owner);

        Assert.Equal(expected, cancellation.Cancel("r-1", caller, isAdministrator));
        Assert.Equal(expected == CancelResult.Cancelled, running.Token.IsCancellationRequested);
    }

    [Fact]
    public void CancelArrivingBeforeItsRequest_CancelsTheRequestWhenItRegisters()
    {
        var cancellation = new AgentRequestCancellation();

        Assert.Equal(CancelResult.Remembered, cancellation.Cancel("r-2", Owner, callerIsAdministrator: false));
        using var late = cancellation.Register("r-2", CancellationToken.None, Owner);

        Assert.True(late.Token.IsCancellationRequested);
    }
}

namespace MelsaRa.SafeErase.Function.Agent
{
    /// <summary>
    /// Where the operations run, see <see cref="ExecutionStrategyFactory.Create"/>.
    /// </summary>
    public enum OperationMode
    {
        /// <summary>In this process, never through the agent.</summary>
        AgentlessOnly,

        /// <summary>Through the agent service; fails when it can't be connected or isn't compatible.</summary>
        AgentRequired,

        /// <summary>Through the agent service when it runs and is compatible, else in this process.</summary>
        AgentPreferred
    }
}

using System;
using MelsaRa.SafeErase.Function.Agent.Communication;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Agent
{
    /// <summary>
    /// Factory for creating the appropriate operation executor based on operation mode.
    /// Selects between local (in-process) and remote (Agent service) execution.
    /// </summary>
    public static class ExecutionStrategyFactory
    {
        private const int AgentConnectionTimeoutMs = 5000;

        /// <summary>
        /// Creates the appropriate executor based on operation mode.
        /// </summary>
        /// <param name="mode">Mode determining execution location.</param>
        /// <param name="connectionTimeoutMs">Connection timeout for Agent (milliseconds).</param>
        /// <returns>Executor instance for the mode (either local or agent-based). Caller must dispose.</returns>
        /// <exception cref="InvalidOperationException">Thrown if AgentRequired but Agent unavailable.</exception>
        public static IOperationExecutor Create(OperationMode mode, int connectionTimeoutMs = AgentConnectionTimeoutMs)
        {
            // Undefined enum values, such as casts from int, throw rather than silently choosing a
            // mode.
            return mode switch
            {
                OperationMode.AgentlessOnly => CreateLocalExecutor(),
                OperationMode.AgentRequired => CreateAgentExecutorOrThrow(connectionTimeoutMs),
                OperationMode.AgentPreferred => CreateAgentExecutorWithFallback(connectionTimeoutMs),
                _ => throw new ArgumentException($"Unknown operation mode: {mode}", nameof(mode))
            };
        }

        /// <summary>
        /// Checks if Agent service is currently running.
        /// </summary>
        public static bool IsAgentServiceRunning()
        {
            return AgentStatusChecker.IsAgentRunning();
        }

        /// <summary>
        /// Connects to the local Agent via named pipe and verifies it is compatible.
        /// Returns null on a connection failure, and also when the Agent answered but is
        /// not compatible — <paramref name="incompatibleVersion"/> is then set so the
        /// caller can raise a distinct, actionable error rather than a misleading
        /// "could not connect".
        /// </summary>
        private static NamedPipeAgentClient TryConnectToAgent(int timeoutMs, out AgentVersionInfo incompatibleVersion)
        {
            // Assigned first so every exit, including the catch, leaves the out value defined. It
            // is non-null only for an answered but incompatible Agent.
            incompatibleVersion = null;
            NamedPipeAgentClient client = null;
            try
            {
                client = new NamedPipeAgentClient();
                client.ConnectAsync(timeoutMs).GetAwaiter().GetResult();

                if (!client.IsConnected)
                {
                    return null;
                }

                // Refuse to drive an Agent this Desktop can't speak to.
                var version = client.GetAgentVersion();
                // A null version is not treated as a mismatch. It fails the check below, so the
                // caller sees a plain connection failure.
                if (version is not null && !version.IsCompatible)
                {
                    incompatibleVersion = version;
                    return null;
                }

                // Only an Agent that reported its version is used, and the pipe must be able
                // to carry an operation. The Ping is what detects a stranded,
                // half-dead server object.
                if (version != null && client.Ping())
                {
                    var connected = client;
                    // Clearing the local keeps the finally block from disposing the connection
                    // being returned.
                    client = null; // ownership moves to the caller's executor
                    return connected;
                }

                return null;
            }
            catch
            {
                // Exceptions from connect, version query or Ping all read as "could not connect",
                // with incompatibleVersion left null.
                return null;
            }
            finally
            {
                // Disposes the client on every path where ownership did not move to the caller.
                client?.Dispose();
            }
        }

        /// <summary>
        /// Creates the local (direct) executor that runs erasure in-process.
        /// </summary>
        private static IOperationExecutor CreateLocalExecutor()
        {
            return new LocalOperationExecutor();
        }

        /// <summary>
        /// Creates an agent-based executor, throwing if Agent is unavailable.
        /// Use when Agent is absolutely required.
        /// </summary>
        private static IOperationExecutor CreateAgentExecutorOrThrow(int timeoutMs)
        {
            var agentClient = TryConnectToAgent(timeoutMs, out var incompatibleVersion);
            // An incompatible Agent always comes with a null client, so this check must come first
            // for the mismatch error to win over the generic connect error.
            if (incompatibleVersion is not null)
            {
                throw new AgentVersionMismatchException(incompatibleVersion);
            }

            if (agentClient != null)
            {
                return new AgentOperationExecutor(agentClient);
            }

            // Agent unavailable but required
            throw new InvalidOperationException(
                $"Failed to connect to Agent service within {timeoutMs}ms. " +
                "Verify that the service is running and accessible.");
        }

        /// <summary>
        /// Creates an agent-based executor with automatic fallback to local if Agent unavailable.
        /// Preferred mode.
        /// </summary>
        private static IOperationExecutor CreateAgentExecutorWithFallback(int timeoutMs)
        {
            // Only try to connect if service is running
            if (IsAgentServiceRunning())
            {
                // Reached only when the SCM reports Running, so a stopped Agent skips the connect
                // timeout entirely.
                var agentClient = TryConnectToAgent(timeoutMs, out var incompatibleVersion);
                if (agentClient is not null)
                {
                    return new AgentOperationExecutor(agentClient);
                }

                // Unlike AgentRequired, a version mismatch here is only logged, and execution
                // continues locally.
                if (incompatibleVersion is not null)
                {
                    // Name the exact failing pair (Desktop vs Agent version).
                    // Falling back to direct execution is deliberate (graceful degradation).
                    Internals.Log?.Warning("Not using the Agent service: " + new AgentVersionMismatchException(incompatibleVersion).Message +
                        " Falling back to direct execution.");
                }
            }

            // Fallback to local execution
            return CreateLocalExecutor();
        }
    }
}

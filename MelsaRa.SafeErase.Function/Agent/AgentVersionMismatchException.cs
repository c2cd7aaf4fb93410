using System;
using MelsaRa.SafeErase.Function.Agent.Models;

namespace MelsaRa.SafeErase.Function.Agent
{
    /// <summary>
    /// Raised when the Agent answers but its build is not compatible with the calling
    /// Desktop — for example when a new Desktop runs against an Agent service that did
    /// not get upgraded.
    ///
    /// Deliberately distinct from "could not connect": the Agent is RUNNING and reachable,
    /// so a connection-failure message would be misleading and looks transient.
    /// Carries the Agent's <see cref="AgentVersionInfo"/> so the UI can name the exact
    /// pair that failed to match.
    /// </summary>
    public class AgentVersionMismatchException : InvalidOperationException
    {
        public AgentVersionMismatchException(AgentVersionInfo agentVersion)
            : base($"The SafeErase Agent {agentVersion?.AgentVersion ?? "unknown"} uses communication protocol " +
                   $"{agentVersion?.ProtocolVersion}, this program uses protocol {AgentProtocol.Version}.")
        {
            AgentVersion = agentVersion;
        }

        /// <summary>
        /// The incompatible build identity the Agent reported.
        /// </summary>
        public AgentVersionInfo AgentVersion { get; }
    }
}

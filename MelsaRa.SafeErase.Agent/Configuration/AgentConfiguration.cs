using MelsaRa.SafeErase.Function.Agent.Models;

namespace MelsaRa.SafeErase.Agent.Configuration;

/// <summary>
/// The "Agent" section of appsettings.json.
/// </summary>
public class AgentConfiguration
{
    /// <summary>The pipe the agent serves its clients on; the clients connect to <see cref="AgentProtocol.PipeName"/>.</summary>
    public string PipeName { get; set; } = AgentProtocol.PipeName;

    /// <summary>How many queued operations run at the same time.</summary>
    public int MaxConcurrentOperations { get; set; } = 4;

    /// <summary>After how many idle minutes a client session is dropped.</summary>
    public int SessionTimeoutMinutes { get; set; } = 30;

    /// <summary>Erasing through the service always needs an administrator; false is only warned about.</summary>
    public bool RequireAdminForOperations { get; set; } = true;

    public bool Validate(out string error)
    {
        if (string.IsNullOrWhiteSpace(PipeName))
        {
            error = "PipeName must not be empty";
            return false;
        }

        if (MaxConcurrentOperations <= 0)
        {
            error = "MaxConcurrentOperations must be greater than 0";
            return false;
        }

        if (SessionTimeoutMinutes <= 0)
        {
            error = "SessionTimeoutMinutes must be greater than 0";
            return false;
        }

        error = string.Empty;
        return true;
    }
}

using System;
using System.ServiceProcess;
using MelsaRa.SafeErase.Function.Agent.Communication;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Configuration;

namespace MelsaRa.SafeErase.Function.Agent
{
    /// <summary>
    /// Agent service status checking utility.
    /// </summary>
    public static class AgentStatusChecker
    {
        /// <summary>
        /// Default wait when the service is being (re)started on demand.
        /// </summary>
        public static readonly TimeSpan DefaultStartTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Checks if the Agent service is currently running.
        /// </summary>
        /// <returns>True if the service exists and is running.</returns>
        public static bool IsAgentRunning()
        {
            // Any failure to open or read the service (not installed, access denied) is reported
            // as "not running", so this method never throws.
            try
            {
                // Use SharedGlobals.AgentName — the single source of truth for the service name.
                using var serviceController = new ServiceController(SharedGlobals.AgentName);
                return serviceController.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                // Service doesn't exist or can't be accessed
                return false;
            }
        }

        /// <summary>
        /// Makes sure the Agent is running, starting it on demand if Windows allows.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Must be called BEFORE opening the Agent's named pipe. A pipe created while the
        /// service is starting belongs to that instance and is left stranded the moment
        /// the real service binds the same name (its first connection then waits forever),
        /// so the only robust order is: check the SCM status, then begin a new RPC session.
        /// </para>
        /// <para>
        /// StartType is respected rather than bypassed: a Disabled service is not started
        /// here, and <c>AgentPreferredExecutor</c> falls back to direct erasure when this
        /// returns <c>false</c>. A failing <c>Start()</c> (for example because of
        /// per-service ACLs) does not throw out of this method; it then only waits for a
        /// start already in progress.
        /// </para>
        /// </remarks>
        /// <param name="tryStart">Attempt to start a stopped service.</param>
        /// <param name="timeout">How long to wait for the service to reach Running.</param>
        /// <returns>True if the service is running when this returns.</returns>
        public static bool EnsureAgentRunning(bool tryStart, TimeSpan timeout)
        {
            try
            {
                // Use SharedGlobals.AgentName — the single source of truth for the service name.
                using var serviceController = new ServiceController(SharedGlobals.AgentName);

                // Refresh before the first Status read so the decision rests on the current SCM
                // state.
                serviceController.Refresh();
                if (serviceController.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }

                // A Disabled service must not be brought up on demand — the administrator
                // turned it off deliberately, and AgentPreferred falls back to un-enforced
                // direct erasure when this returns false.
                if (GetServiceStartMode() == ServiceStartMode.Disabled)
                {
                    return false;
                }

                // A start already in progress counts as requested, so it is waited on even when
                // tryStart is false.
                bool startRequested = serviceController.Status == ServiceControllerStatus.StartPending;
                // Only a Stopped service is started here. Paused or other pending states fall to
                // the re-check below and yield false unless something else moves them to
                // StartPending or Running.
                if (tryStart && serviceController.Status == ServiceControllerStatus.Stopped)
                {
                    try
                    {
                        serviceController.Start();
                        startRequested = true;
                    }
                    catch
                    {
                        // Could not start it (e.g. service ACL) — fall through to the check
                        // below, which still succeeds if an elevated caller already did.
                    }
                }

                // Neither we nor anyone else had started it. Re-read once, since another process
                // may have begun a start since the first check.
                if (!startRequested)
                {
                    serviceController.Refresh();
                    if (serviceController.Status != ServiceControllerStatus.StartPending &&
                        serviceController.Status != ServiceControllerStatus.Running)
                    {
                        return false;
                    }
                }

                // Reached when the service is StartPending, Running, or a Start() was just issued.
                // Blocks the caller for up to the timeout.
                return WaitForRunning(serviceController, timeout);
            }
            catch
            {
                return false;
            }
        }

        private static bool WaitForRunning(ServiceController serviceController, TimeSpan timeout)
        {
            // UtcNow keeps the deadline unaffected by local clock shifts such as daylight saving.
            var deadline = DateTime.UtcNow + timeout;

            while (true)
            {
                try
                {
                    serviceController.Refresh();
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        return true;
                    }
                }
                catch
                {
                    // A status read that fails mid-wait (for example, the service was deleted)
                    // ends the wait with false instead of looping until the deadline.
                    return false;
                }

                // The deadline is checked after the status read, so a zero or negative timeout
                // still gets one check. With the 30 s default and 250 ms sleeps that is about 120
                // polls.
                if (DateTime.UtcNow >= deadline)
                {
                    return false;
                }

                System.Threading.Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Gets the configured start mode of the Agent service.
        /// </summary>
        /// <returns>Service start mode, or <see cref="ServiceStartMode.Disabled"/> if not found.</returns>
        public static ServiceStartMode GetServiceStartMode()
        {
            try
            {
                using var serviceController = new ServiceController(SharedGlobals.AgentName);
                return serviceController.StartType;
            }
            catch
            {
                // A missing or unreadable service maps to Disabled, so EnsureAgentRunning and
                // IsServiceEnabled both report false for it.
                return ServiceStartMode.Disabled;
            }
        }

        /// <summary>
        /// Checks if the Agent service is enabled for operation.
        ///
        /// "Enabled" means the service is installed and its start mode is not Disabled.
        ///
        /// Note: This checks the Windows service state, not whether safe erase is
        /// allowed by license or security policy.
        /// </summary>
        /// <returns>True if the service can start (not disabled).</returns>
        public static bool IsServiceEnabled()
        {
            var startMode = GetServiceStartMode();
            return startMode != ServiceStartMode.Disabled;
        }

        /// <summary>
        /// Queries the Agent for its build identity. Returns <c>null</c> when the Agent
        /// isn't reachable — the caller treats that as "no Agent / needs attention"
        /// rather than a fault, because an absent or stopped Agent is an expected state.
        /// </summary>
        public static AgentVersionInfo QueryAgentVersion(int timeoutMs = 5000)
        {
            try
            {
                // Connect inside a using so its pipe handle and streams are disposed on
                // every exit path.
                using var agentClient = new NamedPipeAgentClient();
                // Blocks synchronously on the async connect, for up to timeoutMs on the calling
                // thread.
                agentClient.ConnectAsync(timeoutMs).GetAwaiter().GetResult();
                // A connect that completes without connecting is treated like an exception: null.
                if (!agentClient.IsConnected)
                {
                    return null;
                }
                return agentClient.GetAgentVersion();
            }
            catch
            {
                // Not reachable (service stopped, pipe rejected, timeout) — callers treat
                // this as "no Agent running".
                return null;
            }
        }
    }
}

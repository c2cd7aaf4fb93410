namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// What happens when the configuration is done: the desktop takes over when it is on the medium, else the shell;
    /// with neither the program ends.
    /// </summary>
    public static class HandOver
    {
        /// <param name="StartDesktop">Start the desktop (this process watches it and restarts it when it ends).</param>
        /// <param name="StartShell">Start the shell.</param>
        /// <param name="KeepRunning">This process keeps running after its window closes.</param>
        public record Plan(bool StartDesktop, bool StartShell, bool KeepRunning);

        public static Plan Decide(bool desktopExists, bool shellExists)
        {
            if (desktopExists)
            {
                return new Plan(true, false, true);
            }

            return shellExists ? new Plan(false, true, true) : new Plan(false, false, false);
        }
    }
}

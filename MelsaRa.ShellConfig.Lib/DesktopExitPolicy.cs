using System;
using System.Collections.Generic;

namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// Decides what follows when the desktop process ends. Exit code 0 is the desktop's own end when it shuts the PC down
    /// or restarts it; any other end is unexpected and the desktop is started again, unless it already ended
    /// <see cref="MaxRestarts"/> times within <see cref="Window"/>: then the PC is restarted.
    /// </summary>
    public class DesktopExitPolicy
    {
        public enum Action
        {
            RestartDesktop,
            ShuttingDown,
            RestartComputer,
        }

        public int MaxRestarts { get; } = 3;

        public TimeSpan Window { get; } = TimeSpan.FromMinutes(2);

        private readonly Queue<DateTime> _exits = new Queue<DateTime>();

        public Action OnExit(int exitCode, DateTime utcNow)
        {
            if (exitCode == 0)
            {
                return Action.ShuttingDown;
            }

            _exits.Enqueue(utcNow);
            while (_exits.Count > 0 && utcNow - _exits.Peek() > Window)
            {
                _exits.Dequeue();
            }

            return _exits.Count < MaxRestarts ? Action.RestartDesktop : Action.RestartComputer;
        }
    }
}

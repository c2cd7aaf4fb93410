namespace MelsaRa.SafeErase.Function.Agent.Models;

/// <summary>
/// Event arguments for progress updates.
/// </summary>
public class ProgressEventArgs : EventArgs
{
    /// <summary>
    /// A null progress is rejected here, so handlers can read Progress without a null check.
    /// </summary>
    public ProgressEventArgs(ProgressUpdate progress)
    {
        Progress = progress ?? throw new ArgumentNullException(nameof(progress));
    }

    public ProgressUpdate Progress { get; }
}

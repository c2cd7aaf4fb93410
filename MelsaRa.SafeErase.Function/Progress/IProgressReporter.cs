namespace MelsaRa.SafeErase.Function.Progress;

/// <summary>
/// Receives the progress of an operation and tells it whether to stop.
/// </summary>
/// <typeparam name="T">The progress data.</typeparam>
public interface IProgressReporter<T> where T : struct
{
    void Report(T progress);

    bool ShouldCancel();
}

namespace MelsaRa.SafeErase.Function.Orchestration.Threading;

/// <summary>
/// A piece of work the WorkerManager runs on a worker of its own.
/// </summary>
public interface IWorkerItem
{
    void Start();
}

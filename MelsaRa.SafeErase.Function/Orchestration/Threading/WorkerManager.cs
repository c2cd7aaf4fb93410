/*
 * Runs a batch of work items on BackgroundWorkers, at most maxWorkers at a time. StartExecution
 * fills the shared static queue, then polls every half second and starts one worker per poll while
 * items remain and the limit allows. Each worker dequeues a single item under the queue lock, runs
 * it, logs any exception and removes itself from the list when it completes. The call blocks until
 * the queue is empty and no worker is left, or until the token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace MelsaRa.SafeErase.Function.Orchestration.Threading;

internal class WorkerManager
{
    private static readonly List<BackgroundWorker> Workers = [];
    private static Queue<IWorkerItem>? WorkItems;

    private static void AddWorker()
    {
        BackgroundWorker worker = new() { WorkerSupportsCancellation = true };
        worker.DoWork += Worker_DoWork;
        worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        lock (Workers)
        {
            Workers.Add(worker);
        }

        worker.RunWorkerAsync();
    }

    private static void Worker_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
    {
        _ = e.Cancelled;
        if (e.Error is not null)
        {
            Shared.Lib.Base.Logging.Internals.Log?.Error(e.Error, "Worker failed");
        }

        if (sender is BackgroundWorker worker)
        {
            lock (Workers)
            {
                Workers.Remove(worker);
            }
        }
    }

    private static int WorkerCount
    {
        get
        {
            lock (Workers)
            {
                return Workers.Count;
            }
        }
    }

    internal static void StartExecution(int maxWorkers, IEnumerable<IWorkerItem> workToDo, CancellationToken cancellationToken = default)
    {
        // A new queue is built on each call, and every item is enqueued before any worker starts.
        WorkItems = [];
        foreach (var item in workToDo)
        {
            WorkItems.Enqueue(item);
        }

        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            if (WorkItems.Count > 0 && WorkerCount < maxWorkers)
            {
                AddWorker();
            }

            // Both conditions are needed, since an empty queue alone would end the loop while
            // dequeued items are still running.
            if (WorkItems.Count == 0 && WorkerCount == 0)
            {
                break;
            }

            Thread.Sleep(500);
        }
    }

    private static void Worker_DoWork(object? sender, DoWorkEventArgs e)
    {
        IWorkerItem? item = null;
        if (WorkItems is not null)
        {
            lock (WorkItems)
            {
                // The last item may have been taken between the poll's check and this lock, in
                // which case the worker ends without doing anything.
                if (WorkItems.Count > 0)
                {
                    item = WorkItems.Dequeue();
                }

                _ = WorkItems.Count;
            }
        }

        if (item is not null)
        {
            try
            {
                item.Start();
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Error(ex, "Worker failed processing {0}", item);
            }
        }
    }
}

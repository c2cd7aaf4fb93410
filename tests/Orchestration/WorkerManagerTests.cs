using System.Collections.Concurrent;
using MelsaRa.SafeErase.Function.Orchestration.Threading;

namespace MelsaRa.SafeErase.Tests.Orchestration;

public class WorkerManagerTests
{
    private sealed class Item(int number, ConcurrentBag<int> done, bool fails = false) : IWorkerItem
    {
        public void Start()
        {
            Thread.Sleep(50);
            if (fails) throw new InvalidOperationException("item " + number);
            done.Add(number);
        }
    }

    [Fact]
    public void StartExecution_RunsEveryItemAndGoesOnAfterAFailingOne()
    {
        var done = new ConcurrentBag<int>();
        var items = Enumerable.Range(1, 4).Select(number => new Item(number, done, fails: number == 2)).ToList();

        WorkerManager.StartExecution(2, items);

        Assert.Equal([1, 3, 4], done.Order());
    }

    [Fact]
    public void StartExecution_StopsStartingItemsWhenCancelled()
    {
        var done = new ConcurrentBag<int>();
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        WorkerManager.StartExecution(2, [new Item(1, done)], cancelled.Token);

        Thread.Sleep(200);
        Assert.Empty(done);
    }
}

/*
 * A single background thread takes posted callbacks from a blocking queue and runs them in order.
 * It also installs this context on itself, so awaits inside posted work resume on that same
 * thread. Run posts async work to the thread and returns a task completed with the work's result
 * or exception. Until polls a condition there. Dispose ends the queue, which lets the thread's
 * loop finish.
 */
using System.Collections.Concurrent;
using LordaRo.AppModel;

namespace LordaRo.Tests;

/// <summary>
/// Stands in for the UI thread: one thread that runs posted work and continuations in order.
/// </summary>
internal sealed class UiThread : SynchronizationContext, IUiDispatcher, IDisposable
{
    private readonly BlockingCollection<(SendOrPostCallback Work, object? State)> queue = new();

    internal UiThread()
    {
        new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (work, state) in queue.GetConsumingEnumerable())
            {
                work(state);
            }
        }) { IsBackground = true }.Start();
    }

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    public bool Post(Action action)
    {
        Post(_ => action(), null);
        return true;
    }

    internal Task<T> Run<T>(Func<Task<T>> work)
    {
        // The task is completed by hand because an async lambda passed as a SendOrPostCallback is
        // async void, so its own task can't be observed.
        var done = new TaskCompletionSource<T>();
        Post(async _ =>
        {
            try
            {
                done.SetResult(await work());
            }
            catch (Exception exception)
            {
                done.SetException(exception);
            }
        }, null);
        return done.Task;
    }

    internal Task Run(Func<Task> work) => Run(async () =>
    {
        await work();
        return true;
    });

    /// <summary>Waits on the UI thread until <paramref name="done"/> holds there.</summary>
    internal Task Until(Func<bool> done) => Run(async () =>
    {
        // 200 polls 25 ms apart allow about five seconds before TimeoutException.
        for (var i = 0; !done(); i++)
        {
            if (i == 200)
            {
                throw new TimeoutException("The session never reached the state asked for.");
            }
            await Task.Delay(25);
        }
    });

    public void Dispose() => queue.CompleteAdding();
}

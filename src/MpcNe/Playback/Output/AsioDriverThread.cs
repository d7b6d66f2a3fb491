using System.Collections.Concurrent;

namespace MpcNe.Playback.Output;

/// <summary>
/// Runs every ASIO driver call on one dedicated thread: ASIO drivers are COM objects that expect
/// all calls from the thread that created them, an STA thread where the OS has one.
/// </summary>
public static class AsioDriverThread
{
    private static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(2);
    private static readonly object _lock = new();
    private static BlockingCollection<Action>? _queue;
    private static Thread? _thread;
    [ThreadStatic]
    private static bool _isDriverThread;

    public static Task InvokeAsync(Action action) => InvokeAsync<object?>(() =>
    {
        action();
        return null;
    });

    /// <summary>
    /// Queues <paramref name="func"/> for the driver thread, starting the thread when none runs.
    /// Called on the driver thread itself it runs at once, so driver callbacks cannot deadlock on
    /// their own queue.
    /// </summary>
    public static Task<T> InvokeAsync<T>(Func<T> func)
    {
        if (_isDriverThread)
        {
            try
            {
                return Task.FromResult(func());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }

        // Continuations run off the driver thread, so an awaiting caller never holds it up.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            if (_queue == null)
            {
                var queue = new BlockingCollection<Action>();
                var thread = new Thread(() => Run(queue)) { IsBackground = true, Name = "VeltaRio.AsioDriver" };
                if (OperatingSystem.IsWindows())
                {
                    thread.SetApartmentState(ApartmentState.STA);
                }
                thread.Start();
                _queue = queue;
                _thread = thread;
            }
            _queue.Add(() =>
            {
                try
                {
                    tcs.SetResult(func());
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
        }
        return tcs.Task;
    }

    /// <summary>
    /// Lets the thread run what is already queued and end, waiting for it a bounded time. A later
    /// InvokeAsync starts a new thread. Calling it again is harmless.
    /// </summary>
    public static void ShutdownAfterDrain()
    {
        Thread? thread;
        lock (_lock)
        {
            _queue?.CompleteAdding();
            _queue = null;
            thread = _thread;
            _thread = null;
        }
        if (thread != null && !_isDriverThread)
        {
            thread.Join(ShutdownWait);
        }
    }

    private static void Run(BlockingCollection<Action> queue)
    {
        _isDriverThread = true;
        // Ends once CompleteAdding was called and the queue is empty.
        foreach (var work in queue.GetConsumingEnumerable())
        {
            work();
        }
        queue.Dispose();
    }
}

// Stands in for the main run loop of macOS and MAUI's dispatcher on it (Microsoft.Maui.Dispatching on Apple targets):
// a queue of work run one item at a time on the thread that called UIApplication.Main.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Maui.Dispatching;

namespace MacCatalyst;

internal sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = new();
    private readonly Thread thread = Thread.CurrentThread;
    private volatile bool stopping;

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    /// <summary>
    /// Runs queued work until Stop. An exception thrown by one item is written out and the loop goes on.
    /// </summary>
    public void Run()
    {
        while (!stopping)
        {
            var (callback, state) = queue.Take();
            try
            {
                callback(state);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Unhandled exception on the main thread: {ex}");
            }
        }
    }

    public void Stop()
    {
        stopping = true;
        queue.Add((_ => { }, null));
    }

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (!IsDispatchRequired)
        {
            d(state);
            return;
        }

        using var done = new ManualResetEventSlim();
        Exception? error = null;
        Post(_ =>
        {
            try
            {
                d(state);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                done.Set();
            }
        }, null);
        done.Wait();
        if (error is not null)
        {
            throw new TargetInvocationException(error);
        }
    }

    public override SynchronizationContext CreateCopy() => this;

    public bool Dispatch(Action action)
    {
        Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    /// <summary>
    /// As on the Apple platforms, only the main thread has a dispatcher.
    /// </summary>
    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    private sealed class LoopTimer : IDispatcherTimer
    {
        private readonly MainLoop loop;
        private Timer? timer;

        public LoopTimer(MainLoop loop)
        {
            this.loop = loop;
        }

        public TimeSpan Interval { get; set; }

        public bool IsRepeating { get; set; } = true;

        public bool IsRunning => timer is not null;

        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            timer = new Timer(_ => loop.Dispatch(() =>
            {
                if (!IsRepeating)
                {
                    Stop();
                }

                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}

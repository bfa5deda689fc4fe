// Part of the headless platform stand-in: the one UI thread. It pumps a queue, is the
// SynchronizationContext awaits return to, and the MAUI dispatcher of every element.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace BrireLor.Host;

public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();
    readonly Thread _thread;
    long _posted, _ran;

    public static UiThread Instance { get; } = new();

    /// <summary>Exceptions thrown by work on the UI thread (an async void handler's, say).</summary>
    public ConcurrentQueue<Exception> Errors { get; } = new();

    UiThread()
    {
        _thread = new Thread(Pump) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    void Pump()
    {
        SetSynchronizationContext(this);
        foreach (var (callback, state) in _queue.GetConsumingEnumerable())
        {
            try { callback(state); }
            catch (Exception ex) { Errors.Enqueue(ex); }
            finally { Interlocked.Increment(ref _ran); }
        }
    }

    /// <summary>No work is queued or running on the UI thread.</summary>
    public bool IsIdle => Volatile.Read(ref _ran) == Volatile.Read(ref _posted);

    /// <summary>Work items queued so far. Once Ran passes a count of Posted read earlier, something queued since has run.</summary>
    public long Posted => Volatile.Read(ref _posted);

    /// <summary>Work items run so far.</summary>
    public long Ran => Volatile.Read(ref _ran);

    public override void Post(SendOrPostCallback d, object? state)
    {
        Interlocked.Increment(ref _posted);
        _queue.Add((d, state));
    }

    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => { d(state); return 0; });

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs func on the UI thread and returns its result (inline when called there).</summary>
    public T Invoke<T>(Func<T> func)
    {
        if (!IsDispatchRequired) return func();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ => { try { done.SetResult(func()); } catch (Exception ex) { done.SetException(ex); } }, null);
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action) => Invoke(() => { action(); return 0; });

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Timer? timer = null;
        timer = new Timer(_ => { GC.KeepAlive(timer); Dispatch(action); }, this, delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    public IDispatcher GetForCurrentThread() => this;

    sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            // One-shot until the first tick, so the host's wait for idle sees it coming (debounces).
            _timer = new Timer(_ => ui.Dispatch(OnTick), this, Interval, Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        void OnTick()
        {
            if (_timer is null) return;
            if (IsRepeating) _timer.Change(Interval, Interval);
            else Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}

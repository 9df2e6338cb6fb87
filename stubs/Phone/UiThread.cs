// Stand-in for the phone's platform: the one UI thread, its dispatcher with timers and its
// synchronization context.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace BrivoZo.Phone;

sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _thread;

    public UiThread()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    void Run()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception ex) { Console.WriteLine("[phone] unhandled: " + ex); }
        }
    }

    /// <summary>
    /// Runs the function on the UI thread and waits for the task it returns.
    /// </summary>
    public Task Invoke(Func<Task> function)
    {
        var done = new TaskCompletionSource();
        _queue.Add(async () =>
        {
            try { await function(); done.SetResult(); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));
    public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return Task.CompletedTask; }).Wait();
    public override SynchronizationContext CreateCopy() => this;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;
    public bool Dispatch(Action action) { _queue.Add(action); return true; }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => _queue.Add(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);
    public IDispatcher GetForCurrentThread() => this;

    sealed class Timer : IDispatcherTimer
    {
        readonly UiThread _ui;
        System.Threading.Timer _timer;

        public Timer(UiThread ui) { _ui = ui; }

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => _ui.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}

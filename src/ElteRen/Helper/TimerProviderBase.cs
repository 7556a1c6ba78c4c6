/*
 * Drives a subclass's periodic work as a chain of one-shot timer ticks: each tick runs
 * OnTimerElapsed and only then re-arms the timer, so the interval runs from the end of one call to
 * the start of the next. The timer also serves as the lock that keeps a re-arm from racing
 * Dispose, so no re-arm follows it.
 */
namespace ElteRen.Helper;

/// <summary>
/// Calls OnTimerElapsed every 1/framesPerSecond seconds, from construction or from StartTimer(); ticks never overlap.
/// </summary>
public abstract class TimerProviderBase : IDisposable
{
    private readonly Timer _timer;
    private readonly TimeSpan _interval;
    private bool _disposed;

    protected TimerProviderBase(double framesPerSecond, bool startNow = true)
    {
        // A framesPerSecond of 0 gives infinity, which TimeSpan.FromSeconds rejects with an
        // OverflowException.
        _interval = TimeSpan.FromSeconds(1 / framesPerSecond);
        _timer = new Timer(_ => Tick());

        if (startNow)
        {
            StartTimer();
        }
    }

    protected abstract void OnTimerElapsed();

    protected void StartTimer()
    {
        lock (_timer)
        {
            if (!_disposed)
            {
                _timer.Change(_interval, Timeout.InfiniteTimeSpan);
            }
        }
    }

    private void Tick()
    {
        OnTimerElapsed();
        StartTimer();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        lock (_timer)
        {
            _disposed = true;
            _timer.Dispose();
        }
    }
}

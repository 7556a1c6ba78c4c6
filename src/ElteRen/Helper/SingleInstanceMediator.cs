/*
 * Coordinates instances per user through a named manual-reset event. The instance that creates the
 * event can wait on it, and each later instance pulses it with Set then Reset, so a pending wait
 * returns true; a timeout returns false.
 */
namespace ElteRen.Helper;

public class SingleInstanceMediator
{
    private static string AppId => "TELVEVEX-B8A247D2-4173-4B9D-A168-97AF3BE06288";

    private readonly EventWaitHandle _singleInstanceHandle;

    public SingleInstanceMediator(string? userName = null)
    {
        var id = AppId + "-" + (userName ?? Environment.UserName);
        _singleInstanceHandle = new EventWaitHandle(false, EventResetMode.ManualReset, id, out var created);
        if (created) return;

        _singleInstanceHandle.Set();
        _singleInstanceHandle.Reset();
    }

    public Task<bool> WaitForSignalAsync(int timeoutMs = Timeout.Infinite)
    {
        return Task.Run(() => _singleInstanceHandle.WaitOne(timeoutMs));
    }
}

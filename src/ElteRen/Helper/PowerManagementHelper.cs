/*
 * Subscribes at construction to system suspend and resume notifications through a callback. Each
 * raw power event code is converted to PowerEvent and passed to the action supplied by the caller.
 * Dispose unregisters the subscription and releases the handle.
 */
using Vanara.PInvoke;

using static Vanara.PInvoke.PowrProf;
using DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS = Vanara.PInvoke.PowrProf.DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS;
using SafeHPOWERNOTIFY = Vanara.PInvoke.PowrProf.SafeHPOWERNOTIFY;

namespace ElteRen.Helper;

public sealed class PowerManagementHelper : IDisposable
{
    public enum PowerEvent
    {
        Suspend = 0,
        Resume = 1,
        Unknown = 2,
    }
    
    private readonly DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS _subscribeParameters;
    private readonly SafeHPOWERNOTIFY _powerHandle;
    private readonly Action<PowerEvent> _onPowerEventAction;

    public PowerManagementHelper(Action<PowerEvent> onPowerEventAction)
    {
        _onPowerEventAction = onPowerEventAction;

        // Storing the callback in a field keeps the delegate reachable for as long as this object
        // lives.
        _subscribeParameters.Callback = OnPowerEvent;

        PowerRegisterSuspendResumeNotification(RegisterSuspendResumeNotificationFlags.DEVICE_NOTIFY_CALLBACK,
            ref _subscribeParameters, ref _powerHandle);
    }

    private Win32Error OnPowerEvent(IntPtr context, uint powerEventType, IntPtr setting)
    {
        _onPowerEventAction.Invoke(ToPowerEvent(powerEventType));
        // Every notification is answered with success.
        return Win32Error.NO_ERROR;
    }

    public static PowerEvent ToPowerEvent(uint powerEventType)
    {
        return powerEventType switch
        {
            PBT_APMSUSPEND => PowerEvent.Suspend,
            PBT_APMRESUMESUSPEND or PBT_APMRESUMEAUTOMATIC => PowerEvent.Resume,
            _ => PowerEvent.Unknown,
        };
    }
    
    public void Dispose()
    {
        PowerUnregisterSuspendResumeNotification(_powerHandle);
        _powerHandle.Dispose();
    }
}

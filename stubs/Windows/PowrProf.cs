// Stand-in for Windows' power notifications (PowrProf, as Vanara wraps it): the process being stopped (SIGTSTP)
// and continued (SIGCONT) stands in for the machine suspending and resuming.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static class PowrProf
{
    public const uint PBT_APMSUSPEND = 0x4;
    public const uint PBT_APMRESUMESUSPEND = 0x7;
    public const uint PBT_APMRESUMEAUTOMATIC = 0x12;

    public enum RegisterSuspendResumeNotificationFlags : uint
    {
        DEVICE_NOTIFY_CALLBACK = 2,
    }

    public delegate Win32Error DeviceNotifyCallbackRoutine(IntPtr context, uint type, IntPtr setting);

    public struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
    {
        public DeviceNotifyCallbackRoutine Callback;
        public IntPtr Context;
    }

    public sealed class SafeHPOWERNOTIFY(params PosixSignalRegistration[] registrations) : IDisposable
    {
        public void Dispose()
        {
            foreach (var registration in registrations)
                registration.Dispose();
        }
    }

    /// <summary>
    /// Flags is ignored here, unlike Windows, where it tells whether recipient is a callback or a
    /// window handle.
    /// </summary>
    public static Win32Error PowerRegisterSuspendResumeNotification(RegisterSuspendResumeNotificationFlags flags,
        ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient, ref SafeHPOWERNOTIFY registrationHandle)
    {
        var parameters = recipient;
        registrationHandle = new SafeHPOWERNOTIFY(
            PosixSignalRegistration.Create(PosixSignal.SIGTSTP, _ => parameters.Callback(parameters.Context, PBT_APMSUSPEND, IntPtr.Zero)),
            PosixSignalRegistration.Create(PosixSignal.SIGCONT, _ => parameters.Callback(parameters.Context, PBT_APMRESUMEAUTOMATIC, IntPtr.Zero)));
        return Win32Error.ERROR_SUCCESS;
    }

    public static Win32Error PowerUnregisterSuspendResumeNotification(SafeHPOWERNOTIFY registrationHandle)
    {
        registrationHandle.Dispose();
        return Win32Error.ERROR_SUCCESS;
    }
}

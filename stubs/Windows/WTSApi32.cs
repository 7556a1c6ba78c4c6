// Stand-in for Windows' terminal sessions (WTSApi32, as Vanara wraps it): the active console session is the
// [Session] section of the stand-in machine, with ActiveUser logged on; no [Session], no active session.
using Stubs;

namespace Vanara.PInvoke;

public static class WTSApi32
{
    public static readonly HWTSSERVER WTS_CURRENT_SERVER = HWTSSERVER.NULL;

    public readonly struct HWTSSERVER
    {
        public static readonly HWTSSERVER NULL = default;
    }

    public enum WTS_CONNECTSTATE_CLASS
    {
        WTSActive,
        WTSConnected,
        WTSConnectQuery,
        WTSShadow,
        WTSDisconnected,
        WTSIdle,
        WTSListen,
        WTSReset,
        WTSDown,
        WTSInit,
    }

    public enum WTS_INFO_CLASS
    {
        WTSUserName = 5,
        WTSConnectState = 8,
    }

    public struct WTS_SESSION_INFO
    {
        public uint SessionId;
        public string pWinStationName;
        public WTS_CONNECTSTATE_CLASS State;
    }

    /// <summary>What a WTS call returns, held as objects rather than unmanaged memory.</summary>
    public sealed class SafeWTSMemoryHandle(params object[] items)
    {
        public T[] ToArray<T>(int count) => items.Take(count).Cast<T>().ToArray();

        public T ToStructure<T>(uint size) => (T)items[0];
    }

    private const uint CONSOLE_SESSION_ID = 1;

    private static string? ActiveUser => StandInMachine.Section("Session")?["ActiveUser"];

    public static bool WTSEnumerateSessions(HWTSSERVER hServer, uint reserved, uint version, out SafeWTSMemoryHandle ppSessionInfo, out uint pCount)
    {
        // Only the console session is listed, or none; Windows also lists session 0, which exists
        // with no user logged on.
        var sessions = ActiveUser == null
            ? []
            : new object[] { new WTS_SESSION_INFO { SessionId = CONSOLE_SESSION_ID, pWinStationName = "Console", State = WTS_CONNECTSTATE_CLASS.WTSActive } };
        ppSessionInfo = new SafeWTSMemoryHandle(sessions);
        pCount = (uint)sessions.Length;
        return true;
    }

    public static bool WTSQuerySessionInformation(HWTSSERVER hServer, uint SessionId, WTS_INFO_CLASS WTSInfoClass, out SafeWTSMemoryHandle ppBuffer, out uint pBytesReturned)
    {
        ppBuffer = new SafeWTSMemoryHandle();
        pBytesReturned = 0;
        if (SessionId != CONSOLE_SESSION_ID || ActiveUser is not { } user)
            return false;

        ppBuffer = WTSInfoClass == WTS_INFO_CLASS.WTSUserName ? new SafeWTSMemoryHandle(user) : new SafeWTSMemoryHandle(WTS_CONNECTSTATE_CLASS.WTSActive);
        // This is 4 for the user name too, where Windows gives the size of the returned string in
        // bytes.
        pBytesReturned = sizeof(uint);
        return true;
    }
}

/*
 * Finds the user name of the first session on the local server whose connect state is active. It
 * enumerates terminal sessions and queries each one's state and then its user name, returning null
 * when no session is active.
 */
using CladdCommon.Helper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;

using Vanara.PInvoke;

using static Vanara.PInvoke.WTSApi32;

namespace ElteRen.Helper;

public static class UserHelper
{
    public static string? GetActiveUser()
    {
        WTSEnumerateSessions(WTS_CURRENT_SERVER, 0, 1, out var pSessionInfo, out var sessionCount);

        foreach (var sessionId in pSessionInfo.ToArray<WTS_SESSION_INFO>((int)sessionCount)
                     .Select(s => s.SessionId))
        {
            var state = GetSessionState(sessionId);
            // A failed state query gives null, which never equals WTSActive, so that session is
            // skipped.
            if (state != WTS_CONNECTSTATE_CLASS.WTSActive) continue;

            var userName = GetUserName(sessionId);
            LogHelper.Logger.LogTrace("Active user found: {user}, env user: {eu}", userName, Environment.UserName);
            // The first active session wins even if its user name lookup returned null.
            return userName;
        }

        return null;
    }


    private static string? GetUserName(uint sessionId)
    {
        // A failed query or an empty buffer yields null.
        if (!WTSQuerySessionInformation(HWTSSERVER.NULL, sessionId, WTS_INFO_CLASS.WTSUserName,
                out var buffer, out var bufferLength) || bufferLength == 0)
            return null;

        return buffer.ToStructure<string>(bufferLength);
    }

    private static WTS_CONNECTSTATE_CLASS? GetSessionState(uint sessionId)
    {
        if (!WTSQuerySessionInformation(HWTSSERVER.NULL, sessionId, WTS_INFO_CLASS.WTSConnectState,
                out var buffer, out var bufferLength) || bufferLength == 0)
            return null;

        return buffer.ToStructure<WTS_CONNECTSTATE_CLASS>(bufferLength);
    }
}

// Stand-in for Windows' display configuration (Gdi32 and User32, as Vanara wraps them): one integrated panel that
// is also \\.\DISPLAY1, rotated as [Display] Rotation of the stand-in machine says; no [Display], no display.
using Stubs;

namespace Vanara.PInvoke;

public static class Gdi32
{
    // Stands in for the system message text that kernel32's FormatMessage gives a Win32Error when it is written out;
    // there is no kernel32 here, so the text is the error code.
    static Gdi32() => ErrorHelper.AddErrorMessageLookupFunction<Win32Error>((code, lib) => $"0x{code:X8}");

    public enum QDC : uint
    {
        QDC_ALL_PATHS = 1,
        QDC_ONLY_ACTIVE_PATHS = 2,
    }

    public enum DISPLAYCONFIG_ROTATION : uint
    {
        DISPLAYCONFIG_ROTATION_IDENTITY = 1,
        DISPLAYCONFIG_ROTATION_ROTATE90 = 2,
        DISPLAYCONFIG_ROTATION_ROTATE180 = 3,
        DISPLAYCONFIG_ROTATION_ROTATE270 = 4,
    }

    public enum DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY : uint
    {
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL = 0x80000000,
    }

    public enum DISPLAYCONFIG_DEVICE_INFO_TYPE
    {
        DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2,
    }

    public struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        public ulong adapterId;
        public uint id;
        public DISPLAYCONFIG_ROTATION rotation;
    }

    public struct DISPLAYCONFIG_PATH_INFO
    {
        public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
    }

    public struct DISPLAYCONFIG_MODE_INFO
    {
    }

    public struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY outputTechnology;
        public string monitorFriendlyDeviceName;
        public string monitorDevicePath;
    }

    /// <summary>The [Display] rotation in degrees, or null when the machine has no display.</summary>
    internal static int? Rotation => StandInMachine.Section("Display") is { } keys ? int.Parse(keys["Rotation"] ?? "0") : null;

    public static Win32Error GetDisplayConfigBufferSizes(QDC flags, out uint numPathArrayElements, out uint numModeInfoArrayElements)
    {
        numPathArrayElements = numModeInfoArrayElements = Rotation == null ? 0u : 1u;
        return Win32Error.ERROR_SUCCESS;
    }

    public static Win32Error QueryDisplayConfig(QDC flags, ref uint numPathArrayElements, DISPLAYCONFIG_PATH_INFO[] pathArray,
        ref uint numModeInfoArrayElements, DISPLAYCONFIG_MODE_INFO[] modeInfoArray, IntPtr currentTopologyId)
    {
        if (Rotation is not { } rotation || pathArray.Length == 0)
            return Win32Error.ERROR_INSUFFICIENT_BUFFER;

        pathArray[0].targetInfo.rotation = DISPLAYCONFIG_ROTATION.DISPLAYCONFIG_ROTATION_IDENTITY + (uint)(rotation / 90 % 4);
        numPathArrayElements = numModeInfoArrayElements = 1;
        return Win32Error.ERROR_SUCCESS;
    }

    public static T DisplayConfigGetDeviceInfo<T>(ulong adapterId, uint id, DISPLAYCONFIG_DEVICE_INFO_TYPE type) where T : struct =>
        (T)(object)new DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            outputTechnology = DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL,
            monitorFriendlyDeviceName = "Integrated panel",
            monitorDevicePath = @"\\?\DISPLAY#INTERNAL",
        };
}

public static class User32
{
    public static bool EnumDisplaySettings(string lpszDeviceName, uint iModeNum, ref DEVMODE lpDevMode)
    {
        if (lpszDeviceName != @"\\.\DISPLAY1" || Gdi32.Rotation is not { } rotation)
            return false;

        lpDevMode.dmDisplayOrientation = (DMDO)(rotation / 90 % 4);
        return true;
    }
}

/*
 * Reports the orientation of the built-in display. One route asks the Windows
 * display-configuration API for the active paths. It wraps each path in a DisplayInfo that looks
 * up the target's name and output technology and maps its rotation, then picks the first path
 * whose technology is internal. A second route reads the display mode of \\.\DISPLAY1 through
 * EnumDisplaySettings. Both routes map Windows rotation values onto DisplayOrientation and give
 * None for anything unrecognised.
 */
using System.Runtime.InteropServices;
using CladdCommon.Helper;
using ElteRen.Models;
using Microsoft.Extensions.Logging;

using Vanara.PInvoke;

using static Vanara.PInvoke.Gdi32;
using static Vanara.PInvoke.Gdi32.DISPLAYCONFIG_ROTATION;
using static Vanara.PInvoke.User32;

namespace ElteRen.Helper;

public static class DisplayOrientationHelper
{
    public static DisplayOrientation? GetIntegratedDisplayOrientation()
    {
        var info = GetIntegratedDisplayInfo();
        // Null when no display is active or none of them is internal.
        return info?.Orientation;
    }

    private static DisplayInfo? GetIntegratedDisplayInfo()
    {
        var infos = GetDisplayInfos();
        return infos.Count == 0 ? null : infos.FirstOrDefault(info => info.IntegratedDisplay);
    }

    private static List<DisplayInfo> GetDisplayInfos()
    {
        // This first call only sizes the arrays; a failure or a zero path or mode count is logged
        // and yields an empty list.
        var result = GetDisplayConfigBufferSizes(QDC.QDC_ONLY_ACTIVE_PATHS, out var pathCount, out var modeCount);
        if (result != Win32Error.ERROR_SUCCESS || modeCount == 0 || pathCount == 0)
        {
            LogHelper.Logger.LogError(
                "GetDisplayConfigBufferSizes failed with error: {error}, modeCount: {modeCount}, pathCount: {pathCount}",
                result, modeCount, pathCount);
            return [];
        }

        var paths = new DISPLAYCONFIG_PATH_INFO[pathCount];
        var modes = new DISPLAYCONFIG_MODE_INFO[modeCount];

        // The counts are passed by ref and may come back smaller, so the loop below uses the
        // returned pathCount rather than the array length.
        result = QueryDisplayConfig(QDC.QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero);
        if (result != Win32Error.ERROR_SUCCESS)
        {
            LogHelper.Logger.LogError("QueryDisplayConfig failed with error: {error}", result);
            return [];
        }

        var infos = new List<DisplayInfo>();
        for (var i = 0; i < pathCount; i++)
        {
            var info = new DisplayInfo(paths[i]);
            infos.Add(info);
        }

        return infos;
    }


    public static DisplayOrientation GetDisplayOrientationDevMode()
    {
        var devMode = new DEVMODE();
        // EnumDisplaySettings needs dmSize set to the structure size before the call.
        devMode.dmSize = (ushort)Marshal.SizeOf(devMode);

        var displayIndex = 1;
        var orientation = DMDO.DMDO_DEFAULT;
        // The orientation comes from DISPLAY1 only when DISPLAY2 does not enumerate. With a single
        // display rotated 90 the result is Portrait, while a second display resets it to
        // DMDO_DEFAULT and Landscape is returned. If DISPLAY1 itself fails, the default also gives
        // Landscape.
        while (EnumDisplaySettings($@"\\.\DISPLAY{displayIndex}", 0, ref devMode))
        {
            if (displayIndex > 1)
            {
                orientation = DMDO.DMDO_DEFAULT;
                break;
            }
            
            orientation = devMode.dmDisplayOrientation;
            displayIndex++;
        }

        return DmdoToDisplayOrientation(orientation);
    }

    private static DisplayOrientation DmdoToDisplayOrientation(DMDO value)
    {
        return value switch
        {
            DMDO.DMDO_DEFAULT => DisplayOrientation.Landscape,
            DMDO.DMDO_90 => DisplayOrientation.Portrait,
            DMDO.DMDO_180 => DisplayOrientation.LandscapeFlipped,
            DMDO.DMDO_270 => DisplayOrientation.PortraitFlipped,
            _ => DisplayOrientation.None
        };
    }

    private sealed class DisplayInfo
    {
        public string Path { get; }
        public string FriendlyName { get; }
        public DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY OutputTechnology { get; }
        public DisplayOrientation Orientation { get; }
        public bool IntegratedDisplay { get; }

        public DisplayInfo(DISPLAYCONFIG_PATH_INFO pathInfo)
        {
            // One device-info query per path fetches the target's name and output technology.
            var deviceName = DisplayConfigGetDeviceInfo<DISPLAYCONFIG_TARGET_DEVICE_NAME>(
                pathInfo.targetInfo.adapterId,
                pathInfo.targetInfo.id,
                DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME);

            Path = deviceName.monitorDevicePath;
            FriendlyName = deviceName.monitorFriendlyDeviceName;
            OutputTechnology = deviceName.outputTechnology;
            Orientation = RotationToDisplayOrientation(pathInfo.targetInfo.rotation);
            // Internal output technology is what marks a path as the integrated display.
            IntegratedDisplay = deviceName.outputTechnology == DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL;
        }

        private static DisplayOrientation RotationToDisplayOrientation(DISPLAYCONFIG_ROTATION rotation)
        {
            return rotation switch
            {
                DISPLAYCONFIG_ROTATION_IDENTITY => DisplayOrientation.Landscape,
                DISPLAYCONFIG_ROTATION_ROTATE90 => DisplayOrientation.Portrait,
                DISPLAYCONFIG_ROTATION_ROTATE180 => DisplayOrientation.LandscapeFlipped,
                DISPLAYCONFIG_ROTATION_ROTATE270 => DisplayOrientation.PortraitFlipped,
                _ => DisplayOrientation.None
            };
        }
    }
}

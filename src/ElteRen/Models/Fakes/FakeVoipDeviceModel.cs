/*
 * Device model that reports VoIP executables from the FakeVoipApps feature toggle instead of from
 * the device. Only capture devices or those with Cirrus APO enabled report any. Session changes
 * are never reported, and Invalidate does nothing.
 */
using System.Linq;
using CladdCommon.Helper;
using CladdCoreAudioExtensions.Interfaces;
using CladdCoreAudioExtensions.Models;
using ElteRen.Helper;
using Microsoft.Extensions.DependencyInjection;
using NAudio.CoreAudioApi;

namespace ElteRen.Models.Fakes;

public class FakeVoipDeviceModel : VoipDetectionDeviceModelBase
{
    /// <summary>
    /// The list is rebuilt from the toggle on every read.
    /// </summary>
    public override IEnumerable<string> VoipExes =>
        ShouldAddFakeVoipApps
            ? GetVoipAppsFromFeatureToggle()
            : [];

    public override bool IsFake => true;
    private bool ShouldAddFakeVoipApps { get; }

    public FakeVoipDeviceModel(ApoDevice device) : base(device)
    {
        HostHelper.AppHost.Services.GetRequiredService<ICLMMDeviceEnumerator>();

        ShouldAddFakeVoipApps = device.IsCirrusApoEnabled || device.Flow == DataFlow.Capture;
    }

    private static List<string> GetVoipAppsFromFeatureToggle()
    {
        var toggles = FeatureToggles.Instance.GetFeatureValue(FeatureToggles.Feature.FakeVoipApps, true);
        if (toggles == null)
            return [];

        // Example with VoipAllExe off: "Zoom, foo.exe" gives "Zoom", which is not an exe name but
        // is an app name and maps to zoom.exe, while "foo.exe" is dropped.
        var fakeApps = toggles.Split(',').Select(s => s.Trim());

        var list = new List<string>();

        foreach (var app in fakeApps)
            if (VoipAppsHelper.IsVoipExe(app))
                list.Add(app);
            else if (VoipAppsHelper.IsVoipAppName(app))
            {
                var exe = VoipAppsHelper.AppNameToExe(app);
                if (exe != null)
                    list.Add(exe);
            }

        return list;
    }

    protected override bool DidSessionStatesChange()
    {
        return false;
    }

    public override void Invalidate()
    {
    }
}

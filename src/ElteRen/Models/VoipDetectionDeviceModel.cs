/*
 * Tracks, for one audio device, which executables with sessions on it count as VoIP apps. It also
 * reports whether that set or the session states changed since the last poll. The abstract base
 * keeps the device ID, the data flow and the last-seen exe list, and implements the change check.
 * The sealed subclass supplies live data from the device's DeviceAudioSessions.
 */
using ElteRen.Helper;
using ElteRen.Interfaces;
using CladdCoreAudioExtensions.Helper;
using CladdCoreAudioExtensions.Interfaces;
using CladdCoreAudioExtensions.Models;
using System.Collections.Generic;
using System.Linq;
using CladdCommon.Helper;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi.Interfaces;

namespace ElteRen.Models;

public sealed class VoipDetectionDeviceModel(IDevice device) : VoipDetectionDeviceModelBase(device)
{
    public override bool IsFake => false;

    private DeviceAudioSessions DeviceAudioSessions { get; } = device.DeviceAudioSessions;

    /// <summary>
    /// Takes the keys of the session exe-to-pid map and keeps only those VoipAppsHelper.IsVoipExe
    /// accepts.
    /// </summary>
    public override IEnumerable<string> VoipExes => DeviceAudioSessions.GetExeToPidMap().Keys
        .Where(VoipAppsHelper.IsVoipExe);

    protected override bool DidSessionStatesChange() => DeviceAudioSessions.CheckSessionStatesChanged();

    public override void Invalidate() => DeviceAudioSessions.Invalidate();
}

public abstract class VoipDetectionDeviceModelBase : IProvideVoipDeviceDetection
{
    public string DeviceId { get; }
    public NAudio.CoreAudioApi.DataFlow Flow { get; }

    // ReSharper disable once InconsistentNaming
    private IEnumerable<string> CachedVoipExes { get; set; } = Array.Empty<string>();
    public abstract IEnumerable<string> VoipExes { get; }
    public abstract bool IsFake { get; }
    protected abstract bool DidSessionStatesChange();
    public abstract void Invalidate();

    protected VoipDetectionDeviceModelBase(IDevice device)
    {
        DeviceId = device.Id;
        Flow = device.Flow;
    }

    // ReSharper disable once InconsistentNaming
    public bool CheckChangedAndUpdateCache()
    {
        // ToList evaluates the lazy query once, so the cache stores a snapshot rather than a live
        // query.
        var newList = VoipExes.ToList();
        // SequenceEqual is order-sensitive, so the same exes in a different order count as a
        // change.
        var changedCached = !newList.SequenceEqual(CachedVoipExes);
        CachedVoipExes = newList;
        // This runs even when the list already differs, so the session-state check is performed on
        // every poll and is never skipped.
        var changedSessions = DidSessionStatesChange();
        return changedCached || changedSessions;
    }
}

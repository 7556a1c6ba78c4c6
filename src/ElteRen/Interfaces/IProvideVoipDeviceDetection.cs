/*
 * Per-device contract: id, NAudio data flow, VoIP executables, a fake flag, plus cache change
 * checking and invalidation.
 */
using System.Collections.Generic;
using NAudio.CoreAudioApi;

namespace ElteRen.Interfaces;

public interface IProvideVoipDeviceDetection
{
    public string DeviceId { get; }
    public DataFlow Flow { get; }
    public IEnumerable<string> VoipExes { get; }
    public bool IsFake { get; }

    bool CheckChangedAndUpdateCache();
    void Invalidate();
}

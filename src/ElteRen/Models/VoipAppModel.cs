/*
 * Describes one VoIP process by its lowercase executable file name, plus the device IDs it plays
 * or records through. The constructor seeds exactly one list from a single device detection model,
 * chosen by that model's data flow. Callers append further device IDs to the public lists.
 * ToString resolves the stored IDs to friendly names through the enumerator.
 */
using ElteRen.Interfaces;
using CladdCoreAudioExtensions.Interfaces;
using CladdCommon.Helper;
using Microsoft.Extensions.DependencyInjection;

namespace ElteRen.Models;

public class VoipAppModel
{
    private readonly ICLMMDeviceEnumerator _enumerator;

    public string ExeName { get; }
    public List<string> PlaybackDevices { get; } = [];
    public List<string> RecordingDevices { get; } = [];
    private bool IsFake { get; }

    public override string ToString()
    {
        var playbackNames = PlaybackDevices.Select(devId => _enumerator.GetDevice(devId).FriendlyName);
        var playback = string.Join(",", playbackNames);

        var recordingNames = RecordingDevices.Select(devId => _enumerator.GetDevice(devId).FriendlyName);
        var recording = string.Join(",", recordingNames);

        var prefix = IsFake ? "Fake " : "";

        return $"{prefix}Exe: {ExeName}, PlaybackDevices: {playback}, RecordingDevices: {recording}";
    }

    public VoipAppModel(string exeName, IProvideVoipDeviceDetection deviceModel)
    {
        IsFake = deviceModel.IsFake;

        // The enumerator is resolved from the app host's service container, so the host must
        // already be built and must register ICLMMDeviceEnumerator before any instance is created.
        _enumerator = HostHelper.AppHost.Services.GetRequiredService<ICLMMDeviceEnumerator>();

        // Strips the directory and lowercases the name, e.g. "C:\Apps\Teams.EXE" becomes
        // "teams.exe".
        ExeName = Path.GetFileName(exeName).ToLower();    // Process Name
        switch (deviceModel.Flow)
        {
            case NAudio.CoreAudioApi.DataFlow.Render:
                PlaybackDevices.Add(deviceModel.DeviceId);
                break;
            case NAudio.CoreAudioApi.DataFlow.Capture:
                RecordingDevices.Add(deviceModel.DeviceId);
                break;
            // Any flow other than Render or Capture throws, so only render or capture devices can
            // create an app model.
            case NAudio.CoreAudioApi.DataFlow.All:
            default:
                throw new InvalidDataException($"Unsupported DataFlow {deviceModel.Flow}");
        }
    }
}

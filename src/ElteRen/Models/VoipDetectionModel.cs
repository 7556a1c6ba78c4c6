/*
 * Aggregates per-device VoIP detection into a per-executable view and raises VoipAppsChanged when
 * that view changes. A background task creates one device model per device from the manager,
 * builds the initial map and starts the timer. Device add and remove events, and timer ticks on
 * which some device model reports a change, rebuild the map. One lock guards both the device model
 * list and the map. GetCurrentVoipAppModels waits for initialization before returning a copy. The
 * sealed subclass only chooses which device model type to create.
 */
using CladdCoreAudioExtensions.Helper;
using CladdCoreAudioExtensions.Models;
using CladdCoreAudioExtensions.Events;
using CladdCoreAudioExtensions.Interfaces;
using ElteRen.Helper;
using ElteRen.Interfaces;
using CladdCommon.Helper;
using Microsoft.Extensions.Logging;

namespace ElteRen.Models;

public sealed class VoipDetectionModel(DeviceManager<ApoDevice> deviceManager)
    : VoipDetectionModelBase(deviceManager)
{
    protected override IProvideVoipDeviceDetection NewVoipDetectionDeviceModel(ApoDevice device)
        => new VoipDetectionDeviceModel(device);
}

public abstract class VoipDetectionModelBase : TimerProviderBase, IProvideVoipDetection
{
    /// <summary>
    /// Guards both _voipDetectionDeviceModels and _currentVoipAppModels.
    /// </summary>
    private readonly object _modelListLock = new();
    private readonly List<IProvideVoipDeviceDetection> _voipDetectionDeviceModels = [];

    // Dictionary of <exe name: VoipAppModel> based on _voipDetectionDeviceModels.
    // Represent voip apps in the system, unique exe name == voip app
    private readonly Dictionary<string, VoipAppModel> _currentVoipAppModels = [];

    private readonly DeviceManager<ApoDevice> _deviceManager;

    // The constructor will spawn a task to do most of the things in itself, this
    // initialization task allows other public actions wait for it to complete
    // before returning values.
    private readonly Task _initializationTask;

    private bool _disposed;

    private const int FRAME_RATE = 5;

    protected abstract IProvideVoipDeviceDetection NewVoipDetectionDeviceModel(ApoDevice device);

    // ReSharper disable once ConvertToPrimaryConstructor
    protected VoipDetectionModelBase(
        DeviceManager<ApoDevice> deviceManager)
        : base(FRAME_RATE, false)
    {
        // Device models are created and the map is built off the constructor thread. Readers that
        // need the map wait on _initializationTask.
        _initializationTask = Task.Run(() =>
        {
            var allDevices = deviceManager.GetAllDevices();
            foreach (var device in allDevices)
            {
                var voipDetectionDeviceModel = NewVoipDetectionDeviceModel(device);
                _voipDetectionDeviceModels.Add(voipDetectionDeviceModel);
            }

            // The device caches are still empty at this point, so the first timer tick reports a
            // change whenever any VoIP exe is present and raises VoipAppsChanged then.
            UpdateCurrentVoipAppModels();

            // Don't invoke model changed event during initialization, let it bubble up
            // to the main event handler when it is up.
            StartTimer();
        });

        _deviceManager = deviceManager;
        _deviceManager.DeviceChanged += OnDeviceChanged;
    }

    /// <inheritdoc />
    public string VoipAppsMessage
    {
        get
        {
            lock (_modelListLock)
            {
                // An empty map yields a fixed message instead of a bare header.
                if (_currentVoipAppModels.Count == 0)
                {
                    return "No processes detected";
                }

                List<string> lines = ["Processes detected:"];
                lines.AddRange(_currentVoipAppModels.Values.Select(model => $"{model}"));

                // Joining with a newline plus tab indents each app under the header. For example,
                // two apps produce "Processes detected:", then each app on its own tab-indented
                // line.
                return string.Join($"{Environment.NewLine}\t", lines);
            }
        }
    }

    /// <inheritdoc />
    public event EventHandler<EventArgs>? VoipAppsChanged;

    #region Event handlers

    private void OnDeviceChanged(object? sender, DeviceEventArgs e)
    {
        // The cast assumes the manager reports ApoDevice instances; any other device type throws
        // InvalidCastException.
        var apoDevice = (ApoDevice)e.Device;
        switch (e.ChangeType)
        {
            case DeviceEventArgs.Type.Added:
                OnDeviceAdded(apoDevice);
                break;
            case DeviceEventArgs.Type.Removed:
                OnDeviceRemoved(apoDevice);
                break;
            default:
                // Change types other than Added and Removed throw.
                throw new ArgumentOutOfRangeException($"ChangeType {e.ChangeType} not supported");
        }
    }

    private void OnDeviceAdded(ApoDevice device)
    {
        // The model is created outside the lock, and only the list insertion is guarded.
        var deviceModel = NewVoipDetectionDeviceModel(device);

        lock (_modelListLock)
        {
            _voipDetectionDeviceModels.Add(deviceModel);
        }

        ModelOnVoipAppsChanged(this, EventArgs.Empty);
    }

    private void OnDeviceRemoved(IDevice device)
    {
        lock (_modelListLock)
        {
            // Matches on device ID, and only the first matching model is removed.
            var modelToRemove = _voipDetectionDeviceModels
                .FirstOrDefault(m => m.DeviceId.Equals(device.Id), null);
            if (modelToRemove is null)
            {
                // For an unknown device the method only logs; no rebuild happens and no event is
                // raised.
                LogHelper.Logger.LogInformation(
                    "Detected device remove event but no model was created for it");
                return;
            }

            _voipDetectionDeviceModels.Remove(modelToRemove);
        }

        ModelOnVoipAppsChanged(this, EventArgs.Empty);
    }

    /// <summary>
    /// The map is rebuilt before VoipAppsChanged is raised, so handlers that read it see the new
    /// state. The original sender is forwarded to them.
    /// </summary>
    private void ModelOnVoipAppsChanged(object? sender, EventArgs e)
    {
        UpdateCurrentVoipAppModels();
        LogHelper.Logger.LogInformation("Voip apps changed: {Voip}",
            VoipAppsMessage);
        VoipAppsChanged?.Invoke(sender, e);
    }

    #endregion

    /// <inheritdoc />
    public List<VoipAppModel> GetCurrentVoipAppModels()
    {
        // Blocks until initialization finishes; an exception thrown in the init task surfaces here
        // wrapped in an AggregateException.
        _initializationTask.Wait();

        lock (_modelListLock)
        {
            // Returns a new list so callers can enumerate it without the lock, although the
            // VoipAppModel instances themselves are shared.
            return [.. _currentVoipAppModels.Values];
        }
    }

    /// <summary>
    /// Get models from _deviceModelList, iterate their VoipExes
    /// to know which processes are associated with devices, create a VoipAppModel
    /// objects based on that.
    /// </summary>
    private void UpdateCurrentVoipAppModels()
    {
        lock (_modelListLock)
        {
            // The map is rebuilt from scratch on every call.
            _currentVoipAppModels.Clear();
            foreach (var deviceModel in _voipDetectionDeviceModels)
            {
                foreach (var exe in deviceModel.VoipExes)
                {
                    // For example, "teams.exe" seen on render device A and then on capture device
                    // B yields one model with A in PlaybackDevices and B in RecordingDevices.
                    if (_currentVoipAppModels.TryGetValue(exe, out var appModel))
                    {
                        switch (deviceModel.Flow)
                        {
                            case NAudio.CoreAudioApi.DataFlow.Render:
                                appModel.PlaybackDevices.Add(deviceModel.DeviceId);
                                break;
                            case NAudio.CoreAudioApi.DataFlow.Capture:
                                appModel.RecordingDevices.Add(deviceModel.DeviceId);
                                break;
                            // This branch only covers exes already in the map; an exe first seen
                            // on such a device instead reaches the VoipAppModel constructor, which
                            // throws.
                            default:
                                LogHelper.Logger.LogWarning(
                                    "Invalid DataFlow '{flow}' for device '{device}",
                                    deviceModel.Flow, deviceModel.DeviceId);
                                break;
                        }
                    }
                    else
                    {
                        _currentVoipAppModels[exe] = new VoipAppModel(exe, deviceModel);
                    }
                }
            }
        }
    }

    #region TimerProviderBase Overrides
    protected override void OnTimerElapsed()
    {
        // Run the refreshing logic on timer
        lock (_modelListLock)
        {
            // Any stops at the first model that returns true, so models after it are checked and
            // re-cached on a later tick.
            var changed = _voipDetectionDeviceModels
                .Select(model => model.CheckChangedAndUpdateCache())
                .Any(b => b);
            if (changed)
            {
                // Runs while the lock is held. Monitor locks are reentrant, so the rebuild and
                // VoipAppsMessage can take the same lock again on this thread.
                ModelOnVoipAppsChanged(this, EventArgs.Empty);
            }
        }
    }
    #endregion

    #region IDisposable Implementation

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // Base disposal runs on every call, before the _disposed guard.
        base.Dispose(disposing);

        if (_disposed || !disposing)
        {
            return;
        }

        // Wait for up to 2 seconds for the init task to finish;
        // spawning a thread here is not ideal but throwing an
        // unhandled exception is even more not ideal.
        var initCompleted = _initializationTask.Wait(TimeSpan.FromSeconds(2));
        // The logged value is true when initialization finished within the two-second wait.
        LogHelper.Logger.LogInformation("Disposing VDM, init wait time out: {t}", initCompleted);

        // Detaches from the manager so later device events no longer reach this instance.
        _deviceManager.DeviceChanged -= OnDeviceChanged;

        _disposed = true;
    }
    #endregion

    /// <inheritdoc />
    public void ForceRefresh()
    {
        // Only invalidates each device model; no rebuild or event happens here, because comparing
        // and raising happen on the timer tick.
        foreach (var model in _voipDetectionDeviceModels)
        {
            model.Invalidate();
        }
    }
}

/*
 * Tracks two orientations of the device. The physical one comes from the Windows simple
 * orientation sensor, pushed through its OrientationChanged event. The display's rotation is
 * polled once a second by the base timer. Each is read once in the constructor, and an event is
 * raised only when a new reading differs from the stored one. Without a sensor (on other
 * platforms, when none is found, or after an error while opening it) CurrentOrientation keeps its
 * default and only the display is tracked. Dispose stops the polling before unhooking the sensor
 * handler.
 */
using CladdCommon.Helper;
using ElteRen.Helper;
using ElteRen.Interfaces;
using Microsoft.Extensions.Logging;
using Windows.Devices.Sensors;

namespace ElteRen.Models;

public sealed class OrientationModel : TimerProviderBase, IProvideOrientation
{
    private const int FRAMES_PER_SEC = 1;

    private readonly SimpleOrientationSensor? _sensor;

    public event EventHandler<OrientationEventArgs>? OnOrientationChanged;
    public event EventHandler<DisplayOrientationEventArgs>? OnDisplayOrientationChanged;

    public SimpleOrientation CurrentOrientation { get; private set; }
    public DisplayOrientation DisplayOrientation { get; private set; }

    public bool HasOrientationSensor => _sensor != null;
    public string OrientationMessage =>
        !HasOrientationSensor ? $"No sensor. Pretending orientation is {CurrentOrientation}" : $"{CurrentOrientation}";
    public string DisplayOrientationMessage => $"{DisplayOrientation}";

    public OrientationModel() : base(FRAMES_PER_SEC)
    {
        DisplayOrientation = GetDisplayOrientation();

        try
        {
            // Elsewhere the WinRT runtime fails to load, and its half-made module then crashes the process when finalized.
            _sensor = OperatingSystem.IsWindows() ? SimpleOrientationSensor.GetDefault() : null;
            if (_sensor != null)
            {
                CurrentOrientation = _sensor.GetCurrentOrientation();
                _sensor.OrientationChanged += SensorOnOrientationChanged;
            }
        }
        catch (Exception sensorEx)
        {
            LogHelper.Logger.LogError("exception using simple orientation sensor {e}", sensorEx.ToString());
        }
    }

    /// <summary>
    /// Prefers the rotation of the integrated display and falls back to the DevMode reading only
    /// when the first gives null.
    /// </summary>
    private static DisplayOrientation GetDisplayOrientation() =>
        DisplayOrientationHelper.GetIntegratedDisplayOrientation() ?? DisplayOrientationHelper.GetDisplayOrientationDevMode();

    private void SensorOnOrientationChanged(SimpleOrientationSensor sender, SimpleOrientationSensorOrientationChangedEventArgs args)
    {
        // Repeated sensor reports of an unchanged orientation raise no event.
        if (args.Orientation == CurrentOrientation)
        {
            return;
        }

        CurrentOrientation = args.Orientation;
        LogHelper.Logger.LogInformation("Orientation changed: {Orientation}", CurrentOrientation);
        OnOrientationChanged?.Invoke(this, new OrientationEventArgs(CurrentOrientation));
    }

    protected override void OnTimerElapsed()
    {
        // Runs on a timer thread each second; comparing with the stored value means subscribers
        // hear each rotation once, not once per poll.
        var displayOrientation = GetDisplayOrientation();
        if (displayOrientation == DisplayOrientation)
        {
            return;
        }

        DisplayOrientation = displayOrientation;
        LogHelper.Logger.LogInformation("Display orientation changed: {DisplayOrientation}", DisplayOrientation);
        OnDisplayOrientationChanged?.Invoke(this, new DisplayOrientationEventArgs(DisplayOrientation));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing && _sensor != null)
        {
            _sensor.OrientationChanged -= SensorOnOrientationChanged;
        }
    }
}

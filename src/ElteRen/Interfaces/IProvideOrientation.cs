/*
 * Contract for a disposable source of sensor SimpleOrientation and DisplayOrientation, with change
 * events for each, a sensor-presence flag and message strings.
 */
using System;
using ElteRen.Models;
using Windows.Devices.Sensors;

namespace ElteRen.Interfaces;

public interface IProvideOrientation : IDisposable
{
    event EventHandler<OrientationEventArgs>? OnOrientationChanged;
    event EventHandler<DisplayOrientationEventArgs>? OnDisplayOrientationChanged;
    SimpleOrientation CurrentOrientation { get; }
    DisplayOrientation DisplayOrientation { get; }
    bool HasOrientationSensor { get; }
    string OrientationMessage { get; }
    string DisplayOrientationMessage { get; }
}

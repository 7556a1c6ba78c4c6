/*
 * Relays orientation readings that arrive through a UDP subscription to IProvideOrientation
 * consumers. The constructor hooks the subscriber's payload event. Each payload whose declared
 * type matches one of the two orientation event-args types is deserialized and stored as the
 * current value. A change event is raised only when the new value differs from the stored one.
 * Dispose detaches the handler, so later payloads no longer update state.
 */
using ElteRen.Helper;
using ElteRen.Interfaces;
using CladdCommon.Helper;
using Microsoft.Extensions.Logging;
using Windows.Devices.Sensors;

namespace ElteRen.Models;

public sealed class UdpOrientation : IProvideOrientation
{
    #region IProvideOrientation Properties

    /// <inheritdoc />
    public event EventHandler<OrientationEventArgs>? OnOrientationChanged;

    /// <inheritdoc />
    public event EventHandler<DisplayOrientationEventArgs>? OnDisplayOrientationChanged;

    /// <inheritdoc />
    public SimpleOrientation CurrentOrientation { get; private set; }

    /// <inheritdoc />
    public DisplayOrientation DisplayOrientation { get; private set; }

    /// <inheritdoc />
    public bool HasOrientationSensor => true;

    /// <inheritdoc />
    public string OrientationMessage => $"UDP: {CurrentOrientation}";

    /// <inheritdoc />
    public string DisplayOrientationMessage => $"UDP: {DisplayOrientation}";

    /// <summary>
    /// Kept so that Dispose detaches from the same subscriber instance the constructor attached to.
    /// </summary>
    private UdpSubscriber Subscriber { get; }
    #endregion

    public UdpOrientation(UdpSubscriber subscriber)
    {
        // Until Dispose removes this handler, the subscriber's delegate keeps this instance
        // reachable.
        subscriber.OnPayloadArrived += SubscriberOnOnPayloadArrived;
        Subscriber = subscriber;
    }

    #region Event Handlers

    /// <summary>
    /// The two type checks are independent, so a payload matching neither type is silently ignored.
    /// A null deserialization result leaves both state and events untouched.
    /// </summary>
    private void SubscriberOnOnPayloadArrived(object? sender, UdpPayloadEventArgs e)
    {
        if (e.Payload.Type == typeof(OrientationEventArgs))
        {
            var orientation = e.Payload.Data.ToObject<OrientationEventArgs>();
            if (orientation is not null)
            {
                // The previous value is captured before overwriting so that repeats raise nothing.
                // Because the property starts at the enum's default value, a first payload equal
                // to that default raises no event either.
                var currOrientation = CurrentOrientation;
                CurrentOrientation = orientation.Orientation;
                if (currOrientation != CurrentOrientation)
                {
                    LogHelper.Logger.LogInformation("UDP received orientation: {orientation}", CurrentOrientation);
                    OnOrientationChanged?.Invoke(this, orientation);
                }
            }
        }

        if (e.Payload.Type == typeof(DisplayOrientationEventArgs))
        {
            var orientation = e.Payload.Data.ToObject<DisplayOrientationEventArgs>();
            if (orientation is null)
            {
                // An early return is enough here because this is the handler's last branch.
                return;
            }

            var currOrientation = DisplayOrientation;
            DisplayOrientation = orientation.Orientation;
            if (currOrientation != DisplayOrientation)
            {
                LogHelper.Logger.LogInformation("UDP received display orientation: {orientation}", DisplayOrientation);
                OnDisplayOrientationChanged?.Invoke(this, orientation);
            }
        }
    }
    #endregion

    #region IDisposable Implementation

    /// <inheritdoc />
    public void Dispose()
    {
        Subscriber.OnPayloadArrived -= SubscriberOnOnPayloadArrived;
    }

    #endregion
}

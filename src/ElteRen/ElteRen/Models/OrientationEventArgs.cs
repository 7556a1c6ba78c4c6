/*
 * Wraps one Windows SimpleOrientation value from the device sensors API as read-only event data.
 */
using System;
using Windows.Devices.Sensors;

namespace ElteRen.Models
{
    public class OrientationEventArgs : EventArgs
    {
        public SimpleOrientation Orientation { get; }

        public OrientationEventArgs(SimpleOrientation orientation)
        {
            Orientation = orientation;
        }
    }
}

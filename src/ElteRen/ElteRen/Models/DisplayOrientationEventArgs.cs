/*
 * Wraps one DisplayOrientation value as read-only event data, set once through the constructor.
 */
using System;

namespace ElteRen.Models
{
    public class DisplayOrientationEventArgs : EventArgs
    {
        public DisplayOrientation Orientation { get; }

        public DisplayOrientationEventArgs(DisplayOrientation orientation)
        {
            Orientation = orientation;
        }
    }
}

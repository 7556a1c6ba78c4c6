/*
 * Carries one UdpPublisher.Payload to handlers of a subscriber's payload event.
 */
using ElteRen.Helper;

namespace ElteRen.Models;

public class UdpPayloadEventArgs : EventArgs
{
    public UdpPublisher.Payload Payload { get; }
    public UdpPayloadEventArgs(UdpPublisher.Payload payload)
    {
        Payload = payload;
    }
}

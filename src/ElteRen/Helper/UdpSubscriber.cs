/*
 * Listens on a local address and port. A background task started by the constructor turns each
 * datagram into a UdpPublisher.Payload and raises OnPayloadArrived for it on that task's thread.
 */
using CladdCommon.Helper;
using ElteRen.Models;
using System.Net.Sockets;
using System.Net;
using System.Text;

namespace ElteRen.Helper;

public class UdpSubscriber
{
    public event EventHandler<UdpPayloadEventArgs>? OnPayloadArrived;
    
    private UdpClient UdpClient { get; }
    private ManualResetEvent ResetEvent { get; } = new(false);
    
    public UdpSubscriber(IPAddress host, int port)
    {
        UdpClient = new UdpClient(new IPEndPoint(host, port));

        _ = Task.Run(async () =>
        {
            // ResetEvent is polled without waiting before each receive; once it is signalled, the
            // loop ends.
            while (!ResetEvent.WaitOne(0))
            {
                var receiveResult = await UdpClient.ReceiveAsync();
                var json = Encoding.ASCII.GetString(receiveResult.Buffer, 0, receiveResult.Buffer.Length);
                var payload = JsonHelper.ToObject<UdpPublisher.Payload>(json);
                // Datagrams that deserialise to null raise nothing.
                if (payload != null)
                {
                    OnPayloadArrived?.Invoke(this, new UdpPayloadEventArgs(payload));
                }
            }
        });
    }
}

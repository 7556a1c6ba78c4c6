/*
 * Sends objects as UDP datagrams to a host and port fixed at construction, where the client is
 * connected.
 */
using CladdCommon.Helper;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Sockets;
using System.Text;
using ElteRen.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ElteRen.Helper;

public class UdpPublisher
{
    public class Payload
    {
        public Type Type { get; set; }
        public string Data { get; set; }

        public Payload(Type type, string data)
        {
            Type = type;
            Data = data;
        }
    }

    private UdpClient UdpClient { get; } = new();

    public UdpPublisher(string host, int port)
    {
        UdpClient.Connect(host, port);
    }

    public void Send(object data)
    {
        // The object is serialised on its own and then wrapped with its runtime type, so Data
        // carries a JSON string nested inside the outer JSON that is sent as ASCII.
        var json = JsonHelper.Stringify(new Payload(data.GetType(), JsonHelper.Stringify(data)));
        LogHelper.Logger.LogInformation("Sending UDP data: {json}", json);

        var bytes = Encoding.ASCII.GetBytes(json);
        UdpClient.Send(bytes, bytes.Length);
    }
}

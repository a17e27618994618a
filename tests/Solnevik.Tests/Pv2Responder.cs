using System.Net;
using System.Net.Sockets;
using System.Text;
using Solnevik.Scale;

namespace Solnevik.Tests;

/// <summary>A fake PV2 scale on 127.0.0.1: answers connect queries and weight queries with the current weight.</summary>
internal sealed class Pv2Responder : IDisposable
{
    private readonly UdpClient socket = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly CancellationTokenSource stop = new();
    public string Weight = "0001.250";
    public bool Garbled;
    public IPEndPoint EndPoint => (IPEndPoint)socket.Client.LocalEndPoint!;

    public Pv2Responder() => _ = Task.Run(Serve);

    private async Task Serve()
    {
        while (!stop.IsCancellationRequested)
        {
            UdpReceiveResult query;
            try { query = await socket.ReceiveAsync(); } catch { return; }
            byte[] reply;
            if (query.Buffer[0] == 0x0e && query.Buffer[1] == 1)
            {
                reply = new byte[261];
                new byte[] { 0x0e, 1, 0 }.CopyTo(reply, 0);
                Encoding.ASCII.GetBytes("RONGTA_PV2.0").CopyTo(reply, 3);
                int sum = reply.Take(259).Sum(b => b);
                reply[259] = (byte)sum; reply[260] = (byte)(sum >> 8);
            }
            else if (query.Buffer[0] == 0xd2) reply = Packet(Garbled ? "00x1.250" : Weight);
            else continue;
            await socket.SendAsync(reply, reply.Length, query.RemoteEndPoint);
        }
    }

    public static byte[] Packet(string weight)
    {
        byte[] packet = new byte[263];
        ScaleWeight.Query().AsSpan(0, 7).CopyTo(packet);
        Encoding.ASCII.GetBytes("{Wei S=").CopyTo(packet, 7);
        Encoding.ASCII.GetBytes(new string(weight.Reverse().ToArray())).CopyTo(packet, 14);
        packet[22] = 0x7d;
        return packet;
    }

    public void Dispose() { stop.Cancel(); socket.Dispose(); }
}

using System.Net;
using System.Net.Sockets;
using System.Text;
using Solnevik.Scale;
using Xunit;

namespace Solnevik.Tests;

/// <summary>A fake PV2 scale on 127.0.0.1: answers connect queries and weight queries with the current weight.</summary>
internal sealed class Pv2Responder : IDisposable
{
    private readonly UdpClient socket = new(new IPEndPoint(IPAddress.Loopback, 0));
    public string Weight = "0001.250";
    public bool Garbled;
    private volatile bool disposed;
    public IPEndPoint EndPoint => (IPEndPoint)socket.Client.LocalEndPoint!;

    public Pv2Responder() => new Thread(Serve) { IsBackground = true }.Start();

    // A thread of its own: the sessions under test block pool threads while they wait for replies.
    private void Serve()
    {
        while (!disposed)
        {
            byte[] query;
            IPEndPoint from = new(IPAddress.Any, 0);
            try { query = socket.Receive(ref from); }
            catch when (disposed) { return; } // Mono's half-disposed client may throw anything here
            catch (SocketException) { continue; } // an ICMP error from a session that already closed
            byte[] reply;
            if (query[0] == 0x0e && query[1] == 1)
            {
                reply = new byte[261];
                new byte[] { 0x0e, 1, 0 }.CopyTo(reply, 0);
                Encoding.ASCII.GetBytes("RONGTA_PV2.0").CopyTo(reply, 3);
                int sum = reply.Take(259).Sum(b => b);
                reply[259] = (byte)sum; reply[260] = (byte)(sum >> 8);
            }
            else if (query[0] == 0xd2) reply = Packet(Garbled ? "00x1.250" : Weight);
            else continue;
            try { socket.Send(reply, reply.Length, from); }
            catch when (disposed) { return; }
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

    public void Dispose()
    {
        disposed = true;
        socket.Dispose();
    }
}

/*
 * Holds a UDP connection to one scale and proves a PV2 handshake in the constructor before any
 * weight is read. Control packets are 261 bytes, with a little-endian byte sum after 259 data
 * bytes. The connect packet also carries the local time as BCD and a protocol marker. Each
 * Exchange sends one datagram and waits for one reply within the shared timeout. After any failed
 * read the session refuses further reads. Dispose sends the disconnect packet only when the
 * handshake had succeeded.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Solnevik.Scale;

/// A PV2 UDP session that reads validated live-weight responses.
/// Each response waits one second by default, at most two, and the connection is always closed.
public sealed class ScaleWeightSession : IDisposable
{
    private readonly UdpClient socket;
    private readonly TimeSpan timeout;
    private bool connected;
    private bool failed;
    private bool disposed;

    public static byte[] ConnectQuery(DateTime localTime)
    {
        var packet = ControlQuery(1);
        // Each part is packed into two BCD digits in bytes 7 to 12, so 45 minutes becomes 0x45 and
        // the year 2031 becomes 0x31.
        int[] day =
        [
            localTime.Year % 100, localTime.Month, localTime.Day,
            localTime.Hour, localTime.Minute, localTime.Second
        ];
        for (var i = 0; i < day.Length; i++)
            packet[7 + i] = (byte)(day[i] / 10 << 4 | day[i] % 10);
        "RONGTA_PV2.0"u8.CopyTo(packet.AsSpan(15));
        // ControlQuery already set a sum, so the date and marker bytes need it computed again.
        Checksum(packet);
        return packet;
    }

    public static byte[] DisconnectQuery() => ControlQuery(2);

    private static byte[] ControlQuery(byte command)
    {
        var packet = new byte[259 + 2];
        packet[0] = 0x0e;
        packet[1] = command;
        packet[3] = 0x34;
        packet[4] = 0x12;
        Checksum(packet);
        return packet;
    }

    private static void Checksum(byte[] packet)
    {
        // Same scheme as the weight query, but over 259 bytes, with the low byte at 259 and the
        // high byte at 260.
        var sum = packet.Take(259).Sum(b => b);
        packet[259] = (byte)sum;
        packet[260] = (byte)(sum >> 8);
    }

    /// Accepts the 259-byte reply as well as the 261-byte one, whose trailing
    /// checksum must then match; live-weight responses remain strictly 263/265 bytes.
    public static bool IsConnectReply(byte[] packet) => packet.Length is 259 or 261 &&
        packet.AsSpan(0, 3).SequenceEqual<byte>([0x0e, 1, 0]) &&
        packet.AsSpan(3, 12).SequenceEqual("RONGTA_PV2.0"u8) &&
        !packet.AsSpan(15, 244).ContainsAnyExcept((byte)0) &&
        (packet.Length == 259 || packet.Take(259).Sum(b => b) ==
            packet[259] + 256 * packet[260]);

    /// Bind the given local address or any adapter, connect the UDP socket to the explicitly
    /// selected weighing target, and prove the PV2 connection before weighing.
    public ScaleWeightSession(IPEndPoint target, IPAddress source = null,
        TimeSpan? responseTimeout = null)
    {
        // The default is one second; zero, a negative value, or more than two seconds is rejected,
        // as is a non-IPv4 target.
        timeout = responseTimeout ?? TimeSpan.FromSeconds(1);
        if (target.AddressFamily != AddressFamily.InterNetwork ||
            timeout <= TimeSpan.Zero || timeout > TimeSpan.FromSeconds(2))
            throw new ArgumentOutOfRangeException(nameof(target));
        // Port 0 lets the system choose a local port. Connecting the socket makes receives accept
        // only datagrams from the target.
        socket = new UdpClient(new IPEndPoint(source ?? IPAddress.Any, 0));
        try
        {
            socket.Connect(target);
            if (!IsConnectReply(Exchange(ConnectQuery(DateTime.Now))))
                throw new InvalidDataException(
                    "Весы не подтвердили протокол чтения веса PV2. Показание не использовано.");
            connected = true;
        }
        catch
        {
            // A failed handshake closes the socket here, because the caller gets no instance to
            // dispose.
            socket.Dispose();
            throw;
        }
    }

    private byte[] Exchange(byte[] query)
    {
        // A datagram already waiting would be taken as the reply to this query, so leftover or
        // unsolicited data aborts the exchange.
        if (socket.Client.Poll(0, SelectMode.SelectRead))
            throw new InvalidDataException("Получен несвоевременный ответ весов. Повторите чтение.");
        // One timeout covers both the send and the receive. Cancellation is reported as a timeout
        // error.
        using var cancellation = new CancellationTokenSource(timeout);
        try
        {
            socket.SendAsync(query, cancellation.Token).AsTask().GetAwaiter().GetResult();
            return socket.ReceiveAsync(cancellation.Token).AsTask()
                .GetAwaiter().GetResult().Buffer;
        }
        catch (OperationCanceledException)
        {
            throw new InvalidDataException(
                "Весы не ответили вовремя. Проверьте связь и повторите взвешивание.");
        }
    }

    public int ReadWeight()
    {
        if (disposed || failed || !connected)
            throw new InvalidDataException("Сеанс чтения веса завершён. Повторно подключите весы.");
        try
        {
            return ScaleWeight.Parse(Exchange(ScaleWeight.Query()));
        }
        catch
        {
            // Any error, including a malformed reply, ends the session for reading; the caller
            // must dispose it and connect again.
            failed = true;
            throw;
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try
        {
            // The disconnect is best effort: socket errors are ignored and the socket is closed
            // regardless.
            if (connected) socket.Send(DisconnectQuery());
        }
        catch (SocketException)
        {
        }
        finally
        {
            socket.Dispose();
        }
    }
}

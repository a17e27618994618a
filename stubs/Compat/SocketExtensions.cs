// Stand-in for Socket.ConnectAsync(IPAddress, int, CancellationToken), which net48 lacks; hands on to
// Polyfill's ConnectAsync(EndPoint, CancellationToken).
namespace System.Net.Sockets;

public static class SocketConnectAddress
{
    extension(Socket socket)
    {
        public ValueTask ConnectAsync(IPAddress address, int port, CancellationToken token) => socket.ConnectAsync(new IPEndPoint(address, port), token);
    }
}

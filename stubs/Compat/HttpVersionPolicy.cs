// Stand-in for HttpVersionPolicy and HttpRequestMessage.VersionPolicy, which net48 lacks. The compat
// SocketsHttpHandler speaks HTTP/1.1 only, so every policy is met and the value is not kept.
namespace System.Net.Http;

public enum HttpVersionPolicy { RequestVersionOrLower, RequestVersionOrHigher, RequestVersionExact }

public static class HttpRequestMessageVersionPolicy
{
    extension(HttpRequestMessage request)
    {
        public HttpVersionPolicy VersionPolicy { set { } }
    }
}

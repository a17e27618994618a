/*
 * Contract for reading and writing lists of JSON objects.
 */
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Solnevik.Scale;

public interface IScaleTransport
{
    List<JsonObject> Read();
    void Write(IReadOnlyList<JsonObject> items, int packet);
}

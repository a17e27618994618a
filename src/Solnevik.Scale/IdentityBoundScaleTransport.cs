/*
 * Wraps another scale transport so every read and write checks the current identity against the
 * approved one both before and after the inner call.
 */
using System.Text.Json.Nodes;

namespace Solnevik.Scale;

/// <summary>Revalidates the approved scale identity around protected transactions.</summary>
public sealed class IdentityBoundScaleTransport(IScaleTransport transport, string approved, Func<string> current): IScaleTransport
{
    void Check()=>ScaleNetworkAccess.RequireIdentity(approved,current());
    /// <summary>
    /// If the second check throws, the items already read are never returned.
    /// </summary>
    public List<JsonObject> Read(){Check();var result=transport.Read();Check();return result;}
    public void Write(IReadOnlyList<JsonObject>items,int packet){Check();transport.Write(items,packet);Check();}
}

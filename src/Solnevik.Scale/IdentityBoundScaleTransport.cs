using System.Text.Json.Nodes;
using Solnevik.Scale;

namespace Solnevik.Scale;

/// <summary>Revalidates the approved scale identity around protected transactions.</summary>
public sealed class IdentityBoundScaleTransport(IScaleTransport inner, string expected, Func<string> identity): IScaleTransport
{
    /// <summary>
    /// The expected identity is fixed at construction, while the current one is read again through
    /// the delegate on every check.
    /// </summary>
    IScaleTransport transport=inner; string approved=expected; Func<string>current=identity;
    void Check()=>ScaleNetworkAccess.RequireIdentity(approved,current());
    /// <summary>
    /// Checking both before and after catches a scale swapped during the transfer; an exception
    /// from either check discards the read result.
    /// </summary>
    public List<JsonObject> Read(){Check();var result=transport.Read();Check();return result;}
    public void Write(IReadOnlyList<JsonObject>items,int packet){Check();transport.Write(items,packet);Check();}
}

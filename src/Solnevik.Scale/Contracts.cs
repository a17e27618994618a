/*
 * Declares immutable record types that carry scale previews, acknowledgements, inventory rows,
 * results and adapter descriptions, plus an exception that pairs a message with a separate code
 * string.
 */
using System.Diagnostics.CodeAnalysis;

namespace Solnevik.Scale;

/// <summary>
/// The trailing parameters are optional and default to not new, label id zero, empty hashes and
/// false flags, so callers set only the fields a given case needs.
/// </summary>
public sealed record ScalePreview(
    ScaleItem Item,
    string PreviousName,
    int PreviousPrice,
    string BeforeHash,
    string Problem,
    bool Changed,
    bool IsNew = false,
    int LabelId = 0,
    string CreationHash = "",
    bool NeedsBinding = false,
    bool Recovered = false,
    string ExpectedHash = "",
    bool CanVerifyNewLabel = false);

public sealed record ScaleAcknowledgement(string ProductId, int LfCode, string Code, string CreationHash);
public sealed record ScaleInventoryRow(int LfCode, string ProductId);
/// <summary>
/// Created defaults to null rather than an empty array, and RequiresReview defaults to false.
/// </summary>
public sealed record ScaleResult(bool Ok, int Verified, int Total, string Message, ScaleAcknowledgement[]? Created = null, bool RequiresReview = false);
public sealed record ScaleAdapter(string Name, string Description, string Status, string Excluded, ScaleNetwork[] Networks);
[SuppressMessage("Design", "CA1032:Add a public constructor with the three standard exception arguments or remove this exception", Justification = "This exception has a specialized domain-specific constructor and its family requires the entire standard constructor set")]
[SuppressMessage("Design", "CA1064:Provide a message and inner exception constructor for this exception", Justification = "This exception has a specialized domain-specific constructor and its family requires the entire standard constructor set")]
public sealed class ScaleNetworkException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Code is kept apart from the message, which is passed on to the base Exception.
    /// </summary>
    public string Code { get; } = code;
}

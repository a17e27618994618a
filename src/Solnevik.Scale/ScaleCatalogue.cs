namespace Solnevik.Scale;

/// <summary>
/// One weight product of the Solnevik catalogue as the page sends it. LfCode 0 and Code "" mean not yet bound
/// to a scale row; PendingHashes joins with '|' the creation hashes reserved for a new row; RequestedLfCode is
/// the PLU wanted for a new row (0 for any). Only scalars and strings, so previews compare by value after JSON.
/// </summary>
public sealed record ScaleItem(int LfCode, string Code, string Name, int Price, string ProductId, string PendingHashes, string Barcode, int RequestedLfCode);

/// <summary>The page's scale catalogue for one shop and device, with its verified barcode profile.</summary>
public sealed record ScaleCatalogue(int Protocol, string ShopId, string DeviceId, string Format, string Prefix, ScaleItem[] Items);

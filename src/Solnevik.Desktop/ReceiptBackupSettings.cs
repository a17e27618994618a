/*
 * Holds the settings for backing up receipts to a folder.
 */
namespace Solnevik.Desktop;

internal sealed record ReceiptBackupSettings(
    string Folder,string TargetId,string ShopId,string DeviceId,string ProtectedKey);

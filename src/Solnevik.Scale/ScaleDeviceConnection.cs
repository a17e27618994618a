/*
 * Stores one confirmed scale identity per shop/device pair as a JSON file under Rongta/Devices.
 * Read rejects stored data that fails the same checks Save applies before writing. Write copies
 * any previous file into History, then writes a temp file and moves it over the target. Apply
 * turns the record into a WeightConnection that keeps an earlier verification only for unchanged
 * hardware.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solnevik.Scale;

/// <summary>Durable proposed hardware identity for one exact shop/device tuple.</summary>
public sealed record ScaleDeviceConnection(
    string ShopId, string DeviceId, string Address, string DriverDirectory, string? HardwareAddress)
{
    /// <summary>
    /// The pair is serialized as a JSON array before hashing, so ids such as "a"+"bc" and "ab"+"c"
    /// get different names; the name is 64 uppercase hex characters.
    /// </summary>
    static string FileName(string directory, string shop, string device) => Path.Combine(directory, "Rongta", "Devices",
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize<string[]>([shop, device])))) + ".json");

    public static ScaleDeviceConnection? Read(string directory, string shop, string device) {
        var file = FileName(directory, shop, device);
        if (!File.Exists(file)) return null;
        var existing = JsonSerializer.Deserialize<ScaleDeviceConnection>(File.ReadAllText(file), ScaleExchange.Json);
        // Comparing the stored ShopId and DeviceId with the requested pair catches a file renamed
        // or copied from another pair; a null result counts as damage too.
        if (existing is null || existing.ShopId != shop || existing.DeviceId != device
            || !ScaleExchange.LocalAddress(existing.Address) || !WeightReconnect.ValidIdentity(existing.HardwareAddress))
            throw new InvalidDataException("Сохранённое оборудование повреждено. Сохраните отчёт подключения; данные кассы не изменены.");
        return existing;
    }

    public static void Save(string directory, ScaleDeviceConnection connection) {
        if (!ScaleExchange.LocalAddress(connection.Address) || !WeightReconnect.ValidIdentity(connection.HardwareAddress)
            || string.IsNullOrWhiteSpace(connection.ShopId) || string.IsNullOrWhiteSpace(connection.DeviceId))
            throw new InvalidDataException("Сначала подтвердите устройство для этой кассы.");
        Write(FileName(directory, connection.ShopId, connection.DeviceId), connection);
    }

    /// <summary>Keeps byte-identical settings history before an atomic state transition.</summary>
    public static void Preserve(string file) {
        if (!File.Exists(file)) return;
        var old = File.ReadAllBytes(file);
        // The suffix is the hash of the old bytes, so saving identical settings again adds no new
        // History copy.
        var copy = Path.Combine(Path.GetDirectoryName(file)!, "History", Path.GetFileName(file) + "." +
            Convert.ToHexString(SHA256.HashData(old)));
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        if (!File.Exists(copy)) File.WriteAllBytes(copy, old);
        // Reading the copy back means an existing copy with different bytes stops Write before the
        // target is replaced.
        if (!File.ReadAllBytes(copy).SequenceEqual(old)) throw new IOException("Не удалось сохранить предыдущие настройки оборудования.");
    }

    public static void Write<T>(string file, T value) {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        Preserve(file);
        // A GUID name with FileMode.CreateNew keeps concurrent writers from truncating each
        // other's temp file.
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                JsonSerializer.Serialize(stream, value, ScaleExchange.Json);
                stream.Flush(flushToDisk: true);
            }
            // After a successful move the temp file no longer exists, so the finally block deletes
            // only a leftover from a failure.
            File.Move(temp, file, overwrite: true);
        }
        // The completed durable target is never replaced with partial data.
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// If accepted has the same HardwareAddress but a different DriverDirectory, VerifiedVersion
    /// becomes 0 and VerifiedAt null, so the connection must be verified again.
    /// </summary>
    public WeightConnection Apply(WeightConnection? accepted) => new(ShopId, DeviceId, Address, DriverDirectory,
        accepted is not null && accepted.HardwareAddress == HardwareAddress && accepted.DriverDirectory == DriverDirectory ? accepted.VerifiedVersion : 0,
        accepted is not null && accepted.HardwareAddress == HardwareAddress && accepted.DriverDirectory == DriverDirectory ? accepted.VerifiedAt : null, HardwareAddress);
}

using System.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace Solnevik.Scale;

/// <summary>
/// A till's saved scale connection. CanWeigh accepts only VerifiedVersion 1 or 2, so any other
/// version is stored but cannot be used for weighing.
/// </summary>
public sealed record WeightConnection(
    string ShopId,
    string DeviceId,
    string Address,
    string DriverDirectory,
    int VerifiedVersion = 1,
    string? VerifiedAt = null,
    string? HardwareAddress = null)
{
    public bool CanWeigh => VerifiedVersion is 1 or 2;

    /// <summary>
    /// The shop and device ids are serialized together as a JSON array before hashing, so ids that
    /// contain separators cannot collide, and the file name is a fixed-length hex string whatever
    /// characters the ids hold.
    /// </summary>
    static string ScopedFile(string directory, string shop, string device)
    {
        return Path.Combine(
            directory, "Rongta", "Connections",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[] { shop, device }))))
            + ".json");
    }

    static string AuthoritativeFile(string directory, string shop, string device) =>
        Path.ChangeExtension(
            ScopedFile(directory, shop, device), ".v2.json");

    /// <summary>
    /// A device-level record, when present, is applied over the connection read from the connection
    /// files. The connection may be null here.
    /// </summary>
    public static WeightConnection? ReadFor(
        string directory, string shop, string device)
    {
        var connection = ReadLegacyFor(directory, shop, device);
        var deviceRecord = ScaleDeviceConnection.Read(directory, shop, device);
        return deviceRecord?.Apply(connection) ?? connection;
    }

    static WeightConnection? ReadLegacyFor(
        string directory, string shop, string device)
    {
        // The .v2 scoped file wins whenever it exists. If it names another shop or device, reading
        // throws instead of falling back to an older slot.
        var authoritative = AuthoritativeFile(directory, shop, device);
        if (File.Exists(authoritative))
        {
            var saved = JsonSerializer.Deserialize<WeightConnection>(
                File.ReadAllText(authoritative), ScaleExchange.Json);
            if (saved?.ShopId != shop || saved.DeviceId != device)
                throw new InvalidDataException(
                    "Сохранённое подключение относится к другой кассе. Откройте настройку весов заново.");
            return saved;
        }
        // The shared compatibility slot counts only when it belongs to this shop and device.
        // Otherwise the retained scoped file is tried, and it is checked the same way.
        var legacy = Read(directory);
        if (legacy?.ShopId == shop && legacy.DeviceId == device) return legacy;
        var file = ScopedFile(directory, shop, device);
        var retained = File.Exists(file)
            ? JsonSerializer.Deserialize<WeightConnection>(File.ReadAllText(file), ScaleExchange.Json)
            : null;
        return retained?.ShopId == shop && retained.DeviceId == device ? retained : null;
    }

    public static string FileName(string dataDirectory) =>
        Path.Combine(dataDirectory, "Rongta", "weight-connection.json");

    public static WeightConnection? Read(string dataDirectory)
    {
        if (!File.Exists(FileName(dataDirectory))) return null;
        return JsonSerializer.Deserialize<WeightConnection>(
            File.ReadAllText(FileName(dataDirectory)), ScaleExchange.Json);
    }

    public static void Save(string dataDirectory, WeightConnection connection)
    {
        // Retain the outgoing scale under its own
        // scope before overwriting the compatibility slot.
        WeightConnection? previous = null;
        // A corrupt shared slot is ignored so that saving still succeeds. The previous connection
        // then simply is not retained.
        try { previous = Read(dataDirectory); }
        catch (JsonException) { /* corrupt legacy slot: scoped slot decides */ }
        if (previous is not null
            && (previous.ShopId != connection.ShopId
                || previous.DeviceId != connection.DeviceId))
        {
            // The outgoing till's connection is copied into its own scoped slot. Its .v2 file is
            // written only if missing, so an existing authoritative record is never replaced by
            // the older shared copy.
            Write(ScopedFile(dataDirectory, previous.ShopId, previous.DeviceId), previous);
            var preserved = AuthoritativeFile(dataDirectory, previous.ShopId, previous.DeviceId);
            if (!File.Exists(preserved)) Write(
                preserved, previous);
        }
        // The authoritative file is written before the shared slot. If a failure happens between
        // the two writes, ReadFor for this till still returns the new connection.
        Write(AuthoritativeFile(dataDirectory, connection.ShopId, connection.DeviceId), connection);
        Write(FileName(dataDirectory), connection);
        // Persist a valid hardware identity for exact reconnect.
        if (WeightReconnect.ValidIdentity(connection.HardwareAddress))
            ScaleDeviceConnection.Save(dataDirectory,
                new ScaleDeviceConnection(connection.ShopId, connection.DeviceId,
                    connection.Address, connection.DriverDirectory,
                    connection.HardwareAddress));
    }

    // A candidate is the same accepted device only when the shop, device id,
    // address, driver binding and a valid hardware identity all match.
    public bool SameAcceptedDevice(WeightConnection candidate) =>
        CanWeigh && ShopId == candidate.ShopId && DeviceId == candidate.DeviceId
        && Address == candidate.Address
        && DriverDirectory == candidate.DriverDirectory
        && WeightReconnect.ValidIdentity(HardwareAddress)
        && HardwareAddress == candidate.HardwareAddress;

    /// <summary>
    /// Writes through a uniquely named temp file flushed to disk and then moved over the target, so
    /// readers see either the old file or the complete new one. The finally block removes the temp
    /// file when the write or move fails.
    /// </summary>
    static void Write(string file, WeightConnection connection)
    {
        ScaleDeviceConnection.Preserve(file);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temporary = $"{file}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, connection, ScaleExchange.Json);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, file, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

/// <summary>
/// Checking the low bit of the first byte rejects multicast addresses. For example, "01..." is
/// rejected and "00..." is accepted.
/// </summary>
public static class WeightReconnect
{
    // A hardware address as twelve hex digits: neither all zeros, all ones
    // nor a multicast address.
    public static bool ValidIdentity(string? identity) =>
        identity is { Length: 12 } && identity.All(Uri.IsHexDigit)
        && identity is not "000000000000" and not "FFFFFFFFFFFF"
        && (Convert.ToByte(identity[..2], 16) & 1) == 0;

    // Preserve the proven device when its IP moved. Try the configured IP
    // first and inspect discovered local endpoints only when necessary.
    // Only the hardware address is identity; no match or a second match
    // fails closed: we refuse to attach to the wrong scale.
    public static async Task<WeightConnection> Resolve(
        WeightConnection saved, Func<string, CancellationToken, Task<string>> identity,
        Func<CancellationToken, Task<string[]>> discover, CancellationToken token)
    {
        // Without a confirmed version and a valid stored hardware address there is nothing to
        // match against, so discovery is never attempted.
        if (!saved.CanWeigh || !ValidIdentity(saved.HardwareAddress))
            throw new InvalidDataException(
                "Подтвердите вес один раз в «Оборудование», чтобы Solnevik запомнила именно ваши весы.");
        string? configured;
        try { configured = await identity(saved.Address, token); }
        catch (ScaleNetworkException ex) when (ex.Code is "not-on-link" or "own-address" or "no-route")
        // An unreachable configured address falls through to discovery.
        { configured = null; }
        token.ThrowIfCancellationRequested();
        // If the configured address still answers with the saved identity, the saved connection is
        // returned unchanged. Any other identity, or no answer, leads to a scan.
        if (configured == saved.HardwareAddress) return saved;
        var matches = new List<string>();
        // Only local addresses are probed, and each one only once. Every probe is compared against
        // the saved hardware address; an endpoint the network cannot reach is not a match.
        var directCandidates = (await discover(token)).Where(ScaleExchange.LocalAddress).Distinct();
        foreach (var address in directCandidates)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                if (await identity(address, token) == saved.HardwareAddress)
                    matches.Add(address);
            }
            catch (ScaleNetworkException) { }
        }
        token.ThrowIfCancellationRequested();
        // Zero matches or more than one match are both refused. Only the address changes in the
        // returned copy.
        if (matches.Count != 1)
            throw new InvalidDataException(
                "Не удалось найти сохранённые весы. Проверьте питание и кабель. " +
                "Другие весы автоматически не подключаются.");
        return saved with { Address = matches[0] };
    }

    // The requested endpoint must currently own the saved hardware identity.
    // On failure the caller must present setting up again instead of
    // treating an IP match as proof about a different scale.
    public static async Task CheckIdentity(
        WeightConnection connection, Func<string, CancellationToken, Task<string>> identity,
        CancellationToken token)
    {
        var actual = await identity(connection.Address, token);
        token.ThrowIfCancellationRequested();
        // Both the stored and the reported identity must be valid and equal. A reachable IP alone
        // is not enough.
        if (!ValidIdentity(connection.HardwareAddress) || actual != connection.HardwareAddress)
            throw new InvalidDataException(
                "Устройство изменилось или связь потеряна. Вес не использован. " +
                "Повторите подключение оборудования.");
    }
}

using System.Text.Json;
using System.Text.RegularExpressions;

namespace Solnevik.Update;

/// <summary>
/// A Windows release offered by the server: its three-part version, the installer's URL relative to Origin and the
/// installer's lower-case SHA-256. request.json carries it with default JSON options.
/// </summary>
public sealed record Release(string Version, string Url, string Sha256)
{
    public static Uri Origin => Solnevik.Desktop.AppOptions.Production.Origin;

    /// <summary>The server's windows/release answer, or null when it is not newer than the installed version.</summary>
    public static Release? Read(string json, System.Version installed)
    {
        Release release;
        try { release = JsonSerializer.Deserialize<Release>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new InvalidDataException(); }
        catch (JsonException) { throw new InvalidDataException("Неверное описание выпуска"); }
        release.Validate();
        return ParseVersion(release.Version) > installed ? release : null;
    }

    public static System.Version ParseVersion(string value)
    {
        if (value is null || !Regex.IsMatch(value, @"^\d{1,9}\.\d{1,9}\.\d{1,9}$"))
            throw new InvalidDataException("Неверная версия выпуска");
        var parsed = System.Version.Parse(value);
        return new System.Version(parsed.Major, parsed.Minor, parsed.Build);
    }

    /// <summary>A relative URL only: an absolute or host-relative one would leave Origin's host.</summary>
    public void Validate()
    {
        ParseVersion(Version);
        if (Sha256 is null || !Regex.IsMatch(Sha256, "^[a-f0-9]{64}$"))
            throw new InvalidDataException("Неверная контрольная сумма выпуска");
        if (Url is null || !Regex.IsMatch(Url, @"^[A-Za-z0-9][A-Za-z0-9._~\-/]*$") || Url.Contains("..") || Url.Contains("//"))
            throw new InvalidDataException("Неверный адрес установщика");
    }
}

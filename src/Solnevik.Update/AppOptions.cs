using System.Text.Json;

namespace Solnevik.Desktop;

/// <summary>
/// Where the till keeps its data and which web origin it serves. Production reads the origin from SOLNEVIK_ORIGIN
/// when it is set; tests build their own with ForTest.
/// </summary>
public sealed record AppOptions(string DataDirectory, string MutexName, Uri Origin, bool Test, string DataIdentity)
{
    public static AppOptions Production { get; } = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolnevikNext"),
        @"Local\SolnevikNext",
        new Uri(Environment.GetEnvironmentVariable("SOLNEVIK_ORIGIN") is { Length: > 0 } origin ? origin : "https://app.solnevik.kz/"),
        false, "production");

    public static AppOptions ForTest(Uri origin, string dataDirectory) => new(
        Path.GetFullPath(dataDirectory).TrimEnd(Path.DirectorySeparatorChar), @"Local\SolnevikNext-test-" + Guid.NewGuid().ToString("N"), origin, true, "test");

    /// <summary>True only for a page of this origin: the same scheme, host and port.</summary>
    public bool Allows(string? source) => Uri.TryCreate(source, UriKind.Absolute, out var uri)
        && uri.Scheme == Origin.Scheme && string.Equals(uri.Host, Origin.Host, StringComparison.OrdinalIgnoreCase) && uri.Port == Origin.Port;
}

/// <summary>Who a client diagnostic came from: the client version and the page's shop, device and cashier.</summary>
public sealed record ClientDiagnosticContext(string Client, string? ShopId, string? DeviceId, string? CashierId)
{
    public string Json() => JsonSerializer.Serialize(this, new JsonSerializerOptions(JsonSerializerDefaults.Web));
}

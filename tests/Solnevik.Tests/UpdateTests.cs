/*
 * Tests the update path from end to end: discovering and downloading a release over a fake HTTP
 * handler, validating release metadata and staged requests, pruning old payloads, holding a
 * verified package, and the native event journal. The helpers build a tiny runnable Solnevik.exe
 * that records its own version in a marker file, so installing and restarting can be checked by
 * reading that file. The updater test assembles a staged folder (package, request, apply flag,
 * updater binaries), runs the updater under mono with a temporary HOME, then inspects result.json,
 * the installed file version and the marker.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text.Json;
using Solnevik.Desktop;
using Solnevik.Update;
using Xunit;

namespace Solnevik.Tests;

public class UpdateTests
{
    /// <summary>
    /// Walks up from the test output directory to the first folder that holds Solnevik.sln; First
    /// throws if no ancestor has it.
    /// </summary>
    internal static string Repository { get; } = Ancestors(AppContext.BaseDirectory).First(d => File.Exists(Path.Combine(d, "Solnevik.sln")));

    /// <summary>
    /// Yields the starting directory itself first, then each parent up to the filesystem root.
    /// </summary>
    private static IEnumerable<string> Ancestors(string path) { for (var d = new DirectoryInfo(path); d != null; d = d.Parent) yield return d.FullName; }

    /// <summary>Writes a managed exe with the given file version that, when run, writes its version into <paramref name="marker"/>.</summary>
    internal static void StandInApp(string folder, string version, string marker)
    {
        var name = new AssemblyName("Solnevik") { Version = new Version(version) };
        var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, folder);
        // The file version attribute, turned into a version resource at DefineVersionInfoResource
        // below, is what FileVersionInfo reads when the updater test checks the installed exe.
        assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor([typeof(string)])!, [version]));
        var type = assembly.DefineDynamicModule("Solnevik.exe", "Solnevik.exe").DefineType("App", TypeAttributes.Public | TypeAttributes.Class);
        var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
        var il = main.GetILGenerator();
        // The emitted Main is File.WriteAllText(marker, version): the two strings are pushed in
        // argument order before the call.
        il.Emit(OpCodes.Ldstr, marker);
        il.Emit(OpCodes.Ldstr, version);
        il.Emit(OpCodes.Call, typeof(File).GetMethod(nameof(File.WriteAllText), [typeof(string), typeof(string)])!);
        il.Emit(OpCodes.Ret);
        type.CreateType();
        assembly.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
        assembly.DefineVersionInfoResource();
        assembly.Save("Solnevik.exe");
    }

    /// <summary>
    /// Produces lowercase hex; Release.Validate rejects the uppercase form, so every expected hash
    /// in these tests goes through this helper.
    /// </summary>
    internal static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.Create().ComputeHash(bytes));

    internal static byte[] Package(string version, string marker)
    {
        using var folder = new TempFolder();
        StandInApp(folder.Path, version, marker);
        using var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed; disposing the
        // archive first writes the zip's central directory, so ToArray returns a complete archive.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            archive.CreateEntryFromFile(Path.Combine(folder.Path, "Solnevik.exe"), "Solnevik.exe");
        return zip.ToArray();
    }

    [Fact]
    public void UpdaterInstallsAStagedPackageAndStartsTheTillAgain()
    {
        using var home = new TempFolder();
        // Paths sit under HOME/.local/share, which is where the XDG data directory falls once
        // XDG_DATA_HOME is removed from the child's environment below.
        string share = Path.Combine(home.Path, ".local", "share"), install = Path.Combine(share, "Programs", "SolnevikNext");
        string staged = Path.Combine(share, "SolnevikNext", "Updates", Guid.NewGuid().ToString("N")), marker = Path.Combine(home.Path, "started");
        Directory.CreateDirectory(install);
        Directory.CreateDirectory(staged);
        // The installed exe reports 1.0.0 and the package holds one reporting 1.0.1, so the
        // marker's contents tell which copy was started.
        StandInApp(install, "1.0.0", marker);
        byte[] package = Package("1.0.1", marker);
        File.WriteAllBytes(Path.Combine(staged, "update.msi"), package);
        // The updater runs from the staged folder, so it needs its own exe and every dll from the
        // test output copied beside it.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Append(Path.Combine(AppContext.BaseDirectory, "Solnevik.Updater.exe")))
            File.Copy(file, Path.Combine(staged, Path.GetFileName(file)));
        var release = new Release("1.0.1", "windows/installer/1.0.1.msi", Sha(package));
        // FromVersion 1.0.0 matches the installed exe, and the release hash is taken from the
        // exact bytes written as update.msi.
        File.WriteAllText(Path.Combine(staged, "request.json"), JsonSerializer.Serialize(new UpdateRequest(int.MaxValue - 1, 0, Path.Combine(install, "Solnevik.exe"), "1.0.0", release)));
        File.WriteAllText(Path.Combine(staged, "apply"), "1");

        // UseShellExecute must be false for the EnvironmentVariables changes below to reach the
        // child process.
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(staged, "Solnevik.Updater.exe")}\" \"{staged}\"") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home.Path;
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        // Putting the repository's stubs/msiexec directory first means an msiexec found there is
        // used before any other on PATH.
        start.EnvironmentVariables["PATH"] = Path.Combine(Repository, "stubs", "msiexec") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        // Fails the test if the updater has not exited within 120000 ms, two minutes.
        using (var updater = Process.Start(start)!) Assert.True(updater.WaitForExit(120000));

        var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(staged, "result.json"))).RootElement;
        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
        Assert.Equal("1.0.1", result.GetProperty("version").GetString());
        Assert.Equal("1.0.1", FileVersionInfo.GetVersionInfo(Path.Combine(install, "Solnevik.exe")).FileVersion);
        // The restarted exe writes the marker on its own schedule, so this polls for up to 30
        // seconds rather than checking once.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(marker), 30000));
        Assert.Equal("1.0.1", File.ReadAllText(marker));
        Assert.True(File.Exists(Path.Combine(staged, "install.log")));
    }

    /// <summary>Plays the update server: windows/release and the installer.</summary>
    internal sealed class ReleaseServer(string metadata, byte[] installer, long? declaredLength = null) : HttpMessageHandler
    {
        /// <summary>
        /// Records every request path in arrival order so tests can assert exactly which URLs were
        /// fetched.
        /// </summary>
        public readonly List<string> Paths = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Paths.Add(request.RequestUri!.AbsolutePath);
            // Only paths ending in /windows/release receive the metadata string; any other path
            // receives the installer bytes.
            HttpContent content = request.RequestUri.AbsolutePath.EndsWith("/windows/release") ? new StringContent(metadata) : new StreamContent(new MemoryStream(installer));
            // Overrides Content-Length only on installer responses, letting a test declare a
            // length that differs from the body, such as 9 for a 5-byte body.
            if (declaredLength is not null && content is StreamContent) content.Headers.ContentLength = declaredLength;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
    }

    internal static string Metadata(string version, byte[] installer) => JsonSerializer.Serialize(new { version, url = $"windows/installer/{version}.msi", sha256 = Sha(installer) });

    [Fact]
    public async Task ClientFindsANewerReleaseAndDownloadsItVerified()
    {
        // 200,000 bytes seeded with 1 give the same installer content on every run.
        byte[] installer = new byte[200_000];
        new Random(1).NextBytes(installer);
        var server = new ReleaseServer(Metadata("2.1.0", installer), installer);
        using var client = new UpdateClient(server);
        // The current version 2.0.9 is below 2.1.0, so Check returns the release rather than null.
        var release = await client.Check(new Version(2, 0, 9), default);
        Assert.Equal("2.1.0", release!.Version);
        using var folder = new TempFolder();
        string file = Path.Combine(folder.Path, "update.msi");
        var progress = new List<int>();
        await client.Download(release, file, new SyncProgress<int>(progress.Add), default);
        Assert.Equal(installer, File.ReadAllBytes(file));
        Assert.Equal(100, progress.Last());
        // OrderBy is stable, so this equality holds only if the reported percentages never
        // decrease.
        Assert.Equal(progress.OrderBy(p => p), progress);
        Assert.Equal(["/windows/release", "/windows/installer/2.1.0.msi"], server.Paths);
    }

    [Fact]
    public async Task DownloadsAreRefusedWhenTheyDoNotMatch()
    {
        byte[] installer = [1, 2, 3, 4, 5];
        using var folder = new TempFolder();
        string file = Path.Combine(folder.Path, "update.msi");
        var release = new Release("2.1.0", "windows/installer/2.1.0.msi", Sha(installer));
        // Metadata of 17 × 1024 = 17,408 spaces must be refused with InvalidDataException before
        // any parsing succeeds.
        using (var big = new UpdateClient(new ReleaseServer(new string(' ', 17 * 1024), installer)))
            await Assert.ThrowsAsync<InvalidDataException>(() => big.Check(new Version(1, 0, 0), default));
        // The body differs from the expected bytes only in its last byte, so the hash check is
        // what fails, and no file may be left behind.
        using (var wrong = new UpdateClient(new ReleaseServer("", [1, 2, 3, 4, 6])))
            await Assert.ThrowsAsync<InvalidDataException>(() => wrong.Download(release, file, new Progress<int>(), default));
        Assert.False(File.Exists(file));
        // The declared length of 9 exceeds the 5 bytes actually sent, and this mismatch must also
        // be refused without leaving a file.
        using (var shorter = new UpdateClient(new ReleaseServer("", installer, 9)))
            await Assert.ThrowsAsync<InvalidDataException>(() => shorter.Download(release, file, new Progress<int>(), default));
        Assert.False(File.Exists(file));
        // A file already at the destination makes Download throw IOException, and it must not end
        // up holding the installer's bytes.
        File.WriteAllText(file, "earlier");
        using (var client = new UpdateClient(new ReleaseServer("", installer)))
            await Assert.ThrowsAsync<IOException>(() => client.Download(release, file, new Progress<int>(), default));
        Assert.False(File.Exists(file) && File.ReadAllBytes(file).SequenceEqual(installer));
    }

    [Fact]
    public void ReleasesAreParsedAndValidated()
    {
        byte[] installer = [1];
        // An equal version yields null; only a strictly newer one, 1.4.8 against 1.4.7, yields a
        // release.
        Assert.Null(Release.Read(Metadata("1.4.7", installer), new Version(1, 4, 7)));
        Assert.Equal("1.4.8", Release.Read(Metadata("1.4.8", installer), new Version(1, 4, 7))!.Version);
        Assert.Equal(new Version(1, 4, 8), Release.ParseVersion("1.4.8"));
        // Versions need exactly three numeric parts with no prefix, so two parts, four parts, a
        // leading v and empty text all throw.
        foreach (var version in new[] { "1.4", "1.4.8.1", "v1.4.8", "" })
            Assert.Throws<InvalidDataException>(() => Release.ParseVersion(version));
        var good = new Release("1.4.8", "windows/installer/1.4.8.msi", Sha(installer));
        good.Validate();
        // Each case breaks one rule: uppercase or short hash, absolute or protocol-relative URL, a
        // .. segment, or a two-part version.
        foreach (var bad in new[] { good with { Sha256 = good.Sha256.ToUpperInvariant() }, good with { Sha256 = "abc" }, good with { Url = "https://elsewhere.example/x.msi" },
                     good with { Url = "//elsewhere.example/x.msi" }, good with { Url = "windows/../x.msi" }, good with { Version = "1.4" } })
            Assert.Throws<InvalidDataException>(bad.Validate);
    }

    [Fact]
    public void RequestsArePlacedAndVersionedAsTheUpdaterAccepts()
    {
        // A valid folder is a 32-hex-character name directly under the production data directory's
        // Updates folder.
        string updates = Path.Combine(AppOptions.Production.DataDirectory, "Updates"), folder = Path.Combine(updates, Guid.NewGuid().ToString("N"));
        var release = new Release("1.0.1", "windows/installer/1.0.1.msi", new string('a', 64));
        var request = new UpdateRequest(1, 0, UpdateRunner.InstalledExe, "1.0.0", release);
        UpdateRunner.ValidateRequest(folder, request);
        // A request without a release is accepted as well.
        UpdateRunner.ValidateRequest(folder, request with { Release = null });
        Assert.Throws<InvalidDataException>(() => UpdateRunner.ValidateRequest(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), request));
        Assert.Throws<InvalidDataException>(() => UpdateRunner.ValidateRequest(Path.Combine(updates, "not-hex"), request));
        Assert.Throws<InvalidDataException>(() => UpdateRunner.ValidateRequest(folder, request with { Exe = "/tmp/Solnevik.exe" }));
        // FromVersion equal to the release version is rejected.
        Assert.Throws<InvalidDataException>(() => UpdateRunner.ValidateRequest(folder, request with { FromVersion = "1.0.1" }));
    }

    [Fact]
    public void PruningKeepsTheTwoNewestFinishedPayloads()
    {
        string updates = Path.Combine(AppOptions.Production.DataDirectory, "Updates");
        var folders = Enumerable.Range(0, 3).Select(i => Path.Combine(updates, Guid.NewGuid().ToString("N"))).ToArray();
        try
        {
            for (int i = 0; i < folders.Length; i++)
            {
                Directory.CreateDirectory(folders[i]);
                foreach (var name in new[] { "update.msi", "Solnevik.Updater.exe", "result.json" }) File.WriteAllText(Path.Combine(folders[i], name), "x");
                // Creation times of 10, 9 and 8 minutes ago make folders[0] the oldest.
                Directory.SetCreationTimeUtc(folders[i], DateTime.UtcNow.AddMinutes(i - 10));
            }
            // With three finished payloads, the oldest loses its package and updater exe but keeps
            // result.json, and the two newest stay whole.
            UpdateRunner.PrunePayloads();
            Assert.False(File.Exists(Path.Combine(folders[0], "update.msi")) || File.Exists(Path.Combine(folders[0], "Solnevik.Updater.exe")));
            Assert.True(File.Exists(Path.Combine(folders[0], "result.json")));
            Assert.All(folders.Skip(1), f => Assert.True(File.Exists(Path.Combine(f, "update.msi"))));
        }
        finally { foreach (var f in folders) Directory.Delete(f, true); }
    }

    [Fact]
    public void PackagesAreHeldAndRefusedWhenChanged()
    {
        using var folder = new TempFolder();
        string msi = Path.Combine(folder.Path, "update.msi");
        File.WriteAllBytes(msi, [1, 2, 3]);
        var plan = new Release("1.0.1", "windows/installer/1.0.1.msi", Sha([1, 2, 3]));
        // While the object returned by Verify is held, the file cannot be written, so the package
        // cannot change between check and install.
        using (MsiPackage.Verify(msi, plan))
            Assert.Throws<IOException>(() => File.WriteAllBytes(msi, [9]));
        File.WriteAllBytes(msi, [1, 2, 4]);
        // Changed content fails the hash check, and the message must contain the given word.
        Assert.Contains("изменён", Assert.Throws<InvalidDataException>(() => MsiPackage.Verify(msi, plan)).Message);
        File.WriteAllBytes(msi, []);
        // An empty file is refused even though its hash matches the plan.
        Assert.Throws<InvalidDataException>(() => MsiPackage.Verify(msi, plan with { Sha256 = Sha([]) }));
    }

    [Fact]
    public void JournalKeepsEventsUntilAcknowledged()
    {
        string tag = Guid.NewGuid().ToString("N");
        // The journal is shared, so only events whose detail starts with this test's unique tag
        // are considered.
        NativeEvent[] Mine() => [.. NativeJournal.Batch().Where(e => e.Detail?.StartsWith(tag) == true)];
        NativeJournal.Record("update-offered", tag + "a");
        NativeJournal.RecordDiagnostic(new ClientDiagnosticContext("1.0.0", "shop1", "device1", null), tag + "b");
        var batch = Mine();
        Assert.Equal(["update-offered", "diagnostic"], batch.Select(e => e.Kind));
        Assert.Contains("\"shopId\":\"shop1\"", batch[1].Context);
        NativeJournal.Record("update-failed", tag + "c");
        // Acknowledging the first two ids removes them while the later event, c, stays; the final
        // Acknowledge clears c so nothing is left behind.
        NativeJournal.Acknowledge(batch.Select(e => e.Id));
        Assert.Equal([tag + "c"], Mine().Select(e => e.Detail));
        NativeJournal.Acknowledge(Mine().Select(e => e.Id));
    }
}

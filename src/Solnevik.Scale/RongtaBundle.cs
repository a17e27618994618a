using System.Security.Cryptography;

namespace Solnevik.Scale;

/// <summary>Locates and authenticates the Rongta runtime files used by the scale worker.</summary>
public static class RongtaBundle
{
    /// <summary>
    /// Uppercase hex SHA-256 digests, matching Convert.ToHexString output, so the comparison is
    /// exact and case-sensitive.
    /// </summary>
    public const string DriverHash="C08476BC189DF52774C3A0675EF2E90E53F61174C0837A770DD825E77AA54C78";
    public const string MemoryHash="C36C66CFFEF5471D58CD81D61C9D799303FB44ABC784FC75FBCC2B5C6C44AA3A";
    public const string ConfigHash="7CB6A79A5ED2854430A714ABE7D6EDD9FAE34BEC8DA0C762629F018B40E6A770";
    public const string Bundled="solnevik-bundled-rongta-v1";
    /// <summary>Returns the fixed library directory beneath an application directory.</summary>
    public static string DirectoryIn(string applicationDirectory)=>Path.Combine(applicationDirectory,"ScaleWorker","Rongta");
    /// <summary>Fails closed for a non-local directory or for missing or modified bundle files.</summary>
    public static void Validate(string directory,bool bundled)
    {
        // Relative paths and UNC paths beginning with two backslashes are refused before any file
        // is touched.
        if(!Path.IsPathFullyQualified(directory)||directory.StartsWith(@"\\"))throw new InvalidDataException("Не найдена локальная библиотека весов. Переустановите Solnevik поверх текущей версии.");
        (string Name,string Hash)[]files={("rtslabelscale.dll",DriverHash),("borlndmm.dll",MemoryHash),("SYSTEM.CFG",bundled?ConfigHash:"")};
        // An empty hash only requires the file to exist, so SYSTEM.CFG is hashed only for the
        // bundled layout.
        foreach(var(file,hash)in files)
        {
            string path=Path.Combine(directory,file);
            // Any missing file or digest mismatch throws, so the scale driver never starts from a
            // partly valid directory.
            if(!File.Exists(path)||(hash!=""&&Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))!=hash))throw new InvalidDataException("Библиотека весов отсутствует или повреждена. Переустановите Solnevik поверх текущей версии; данные сохранятся.");
        }
    }
}

/// <summary>A queue item plus its current delivery state and batch fingerprints.</summary>
public sealed record ScaleQueueEntry(ScaleItem Item,string State="queued",string Message="Ожидает отправки",DateTimeOffset? VerifiedAt=null,string BeforeHash="",string ExpectedHash="");
/// <summary>The serialized queue with retry/review state and hardware identity.</summary>
public sealed record ScaleQueueState(int Version,string Context,ScaleQueueEntry[]Entries,int Failures=0,DateTimeOffset? RetryAt=null,bool RequiresReview=false,string?HardwareAddress=null);

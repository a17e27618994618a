using System.Security.Cryptography;

namespace Solnevik.Update;

public static class MsiPackage
{
    private const long MaxBytes = 256 * 1024 * 1024;

    /// <summary>
    /// Opens the staged package so that nobody can change it until the returned handle is disposed, and refuses a
    /// package that is empty, too large, or whose SHA-256 is not the plan's.
    /// </summary>
    public static IDisposable Verify(string path, Release plan)
    {
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (file.Length is 0 or > MaxBytes) throw new InvalidDataException("Размер пакета обновления неверный. Повторите обновление.");
            using var sha = SHA256.Create();
            if (Convert.ToHexStringLower(sha.ComputeHash(file)) != plan.Sha256)
                throw new InvalidDataException("Пакет обновления изменён или повреждён. Повторите обновление.");
            return file;
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }
}

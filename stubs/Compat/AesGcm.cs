// Stand-in for System.Security.Cryptography.AesGcm, which net48 and Mono lack; hands on to BouncyCastle's
// GCM mode. Only the byte-array calls the desktop makes; a failed tag check throws CryptographicException.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>
/// Encrypts and decrypts with AES-GCM through BouncyCastle. Unlike .NET's AesGcm, the constructor
/// checks neither the key size nor the tag size, and no buffer length is checked, so a bad size
/// fails only later.
/// </summary>
internal sealed class AesGcm(byte[] key, int tagSizeInBytes) : IDisposable
{
    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
    {
        var output = Run(true, nonce, plaintext, associatedData);
        Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
        Buffer.BlockCopy(output, plaintext.Length, tag, 0, tagSizeInBytes);
    }

    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, input, ciphertext.Length, tag.Length);
        try
        {
            var output = Run(false, nonce, input, associatedData);
            Buffer.BlockCopy(output, 0, plaintext, 0, output.Length);
        }
        catch (InvalidCipherTextException error)
        {
            throw new CryptographicException(error.Message, error);
        }
    }

    private byte[] Run(bool encrypt, byte[] nonce, byte[] input, byte[]? associatedData)
    {
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSizeInBytes * 8, nonce, associatedData));
        var output = new byte[cipher.GetOutputSize(input.Length)];
        var length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        cipher.DoFinal(output, length);
        return output;
    }

    public void Dispose()
    {
    }
}

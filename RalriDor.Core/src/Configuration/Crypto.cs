/*
 * Encrypts and decrypts credential strings with AES, using a fresh random IV for each call and
 * storing that IV ahead of the ciphertext, Base64-encoded behind a version prefix. The key is the
 * SHA-256 hash of RALRIDOR_KEY when that variable is set, otherwise a built-in derived key. Null
 * or empty input becomes "" in both directions, and text already in the expected form passes
 * through unchanged, so repeated calls are harmless.
 */
using System.Security.Cryptography;
using System.Text;

namespace RalriDor.Core.Configuration;

public static class Crypto
{
    private static readonly byte[] DefaultKey = SHA256.HashData(
        Encoding.UTF8.GetBytes("<DEFAULT_KEY_SEED>"));

    private const string Prefix = "enc:v1:";

    public static string Encrypt(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext))
        {
            return "";
        }

        // An already-prefixed value is returned as is, so saving a loaded config again does not
        // encrypt it twice.
        if (IsEncrypted(plaintext))
        {
            return plaintext;
        }

        using var aes = Aes.Create();
        aes.Key = GetKey();
        aes.GenerateIV();

        using var encryptor = aes.CreateEncryptor();
        var plainBytes = Encoding.UTF8.GetBytes(plaintext);
        var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

        // The layout is the IV first and then the ciphertext; Decrypt splits them at the 16-byte
        // AES IV length.
        var combined = new byte[aes.IV.Length + cipherBytes.Length];
        Buffer.BlockCopy(aes.IV, 0, combined, 0, aes.IV.Length);
        Buffer.BlockCopy(cipherBytes, 0, combined, aes.IV.Length, cipherBytes.Length);

        return Prefix + Convert.ToBase64String(combined);
    }

    public static string Decrypt(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        if (!IsEncrypted(value))
        {
            return value;
        }

        var combined = Convert.FromBase64String(value[Prefix.Length..]);
        using var aes = Aes.Create();
        aes.Key = GetKey();

        var iv = new byte[16];
        Buffer.BlockCopy(combined, 0, iv, 0, 16);
        aes.IV = iv;

        using var decryptor = aes.CreateDecryptor();
        var cipherBytes = new byte[combined.Length - 16];
        Buffer.BlockCopy(combined, 16, cipherBytes, 0, cipherBytes.Length);
        var plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
        return Encoding.UTF8.GetString(plainBytes);
    }

    public static bool IsEncrypted(string value) =>
        !string.IsNullOrEmpty(value) && value.StartsWith(Prefix, StringComparison.Ordinal);

    private static byte[] GetKey()
    {
        // The key is read on every call, so the variable must hold the same value when values are
        // saved and when they are read back.
        var envKey = Environment.GetEnvironmentVariable("RALRIDOR_KEY");
        if (!string.IsNullOrEmpty(envKey))
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(envKey));
        }
        return DefaultKey;
    }
}

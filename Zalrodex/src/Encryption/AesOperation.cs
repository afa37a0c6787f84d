using System.Security.Cryptography;
using System.Text;

namespace Zalrodex.Encryption;

/// <summary>
/// AES-GCM with a 256-bit key taken as the SHA-256 of the given string. The cipher text is
/// base64 of nonce, tag and encrypted bytes, so a wrong key fails the tag check and throws.
/// </summary>
public static class AesOperation
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static string EncryptString(string key, string plainText)
    {
        var plain = Encoding.UTF8.GetBytes(plainText);
        var data = new byte[NonceSize + TagSize + plain.Length];
        var nonce = data.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(key)), TagSize);
        aes.Encrypt(nonce, plain, data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(data);
    }

    /// <summary>
    /// An empty cipher text (a fresh database stores "") gives an empty string.
    /// </summary>
    public static string DecryptString(string key, string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText)) return "";
        var data = Convert.FromBase64String(cipherText);
        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(key)), TagSize);
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }
}

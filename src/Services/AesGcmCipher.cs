/*
 * Encrypts strings with AES-GCM into one Base64 string laid out as nonce, ciphertext and tag, and
 * Decrypt reverses that layout. IsEncrypted only checks that a value decodes as Base64 and is long
 * enough to hold a nonce and a tag. FixedKey is the SHA-256 hash of a constant phrase, which gives
 * the 32-byte key AES-256 needs.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace EvvoDex.Services;

/// <summary>AES-256-GCM с фиксированной парольной фразой.</summary>
public static class AesGcmCipher
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const string FixedKeyPhrase = "<encryption-key-passphrase>";

    /// <summary>Ключ фиксирован и одинаков для всех экземпляров приложения.</summary>
    public static readonly byte[] FixedKey = SHA256.HashData(Encoding.UTF8.GetBytes(FixedKeyPhrase));

    public static string Encrypt(string plainText, byte[] key)
    {
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        // A fresh random nonce on each call makes two encryptions of the same text differ; Decrypt
        // reads the nonce back from the first 12 bytes.
        var nonce = new byte[NonceSize];
        var cipherBytes = new byte[plainBytes.Length];
        var tag = new byte[TagSize];
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plainBytes, cipherBytes, tag);

        // GCM ciphertext is as long as the plaintext, so a 5-byte UTF-8 input gives 12 + 5 + 16 =
        // 33 bytes before Base64.
        var combined = new byte[NonceSize + cipherBytes.Length + TagSize];
        Buffer.BlockCopy(nonce, 0, combined, 0, NonceSize);
        Buffer.BlockCopy(cipherBytes, 0, combined, NonceSize, cipherBytes.Length);
        Buffer.BlockCopy(tag, 0, combined, NonceSize + cipherBytes.Length, TagSize);
        return Convert.ToBase64String(combined);
    }

    /// <summary>Расшифровывает AES-GCM, возвращает null при ошибке или если данные не в формате шифртекста.</summary>
    public static string? Decrypt(string encryptedBase64, byte[] key)
    {
        try
        {
            var combined = Convert.FromBase64String(encryptedBase64);
            // Fewer than 28 bytes cannot hold a nonce and a tag; exactly 28 bytes means empty
            // plaintext.
            if (combined.Length < NonceSize + TagSize)
                return null;

            var nonce = new byte[NonceSize];
            var tag = new byte[TagSize];
            var cipherBytes = new byte[combined.Length - NonceSize - TagSize];
            Buffer.BlockCopy(combined, 0, nonce, 0, NonceSize);
            Buffer.BlockCopy(combined, NonceSize, cipherBytes, 0, cipherBytes.Length);
            Buffer.BlockCopy(combined, NonceSize + cipherBytes.Length, tag, 0, TagSize);

            var plainBytes = new byte[cipherBytes.Length];
            using var aes = new AesGcm(key, TagSize);
            // Throws when the tag does not verify, for example with a wrong key or altered data;
            // the catch turns that, bad Base64 or an invalid key size into null.
            aes.Decrypt(nonce, cipherBytes, tag, plainBytes);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
            return null;
        }
    }

    public static bool IsEncrypted(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        try
        {
            var bytes = Convert.FromBase64String(value);
            // Only the length is checked, not the tag, so Decrypt can still return null for a
            // value that passes here.
            return bytes.Length >= NonceSize + TagSize;
        }
        catch
        {
            return false;
        }
    }
}

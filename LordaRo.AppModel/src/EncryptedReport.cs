/*
 * Encrypts a report with AES-GCM under a key derived from a password by PBKDF2-SHA256, and
 * decrypts it again. The output holds the 9-byte magic, a 16-byte salt, a 12-byte nonce, the
 * 16-byte tag and then the ciphertext. The whole 37-byte header is passed as associated data, so
 * changing any header byte makes Decrypt fail.
 */
using System.Security.Cryptography;

namespace LordaRo.AppModel;

public static class EncryptedReport
{
    public const int MaxPlainBytes = 4 * 1024 * 1024;
    /// <summary>
    /// The 53 bytes of fixed overhead are 9 magic + 16 salt + 12 nonce + 16 tag.
    /// </summary>
    public const int MaxFileBytes = MaxPlainBytes + 53;
    public const int MinPasswordLength = 12, MaxPasswordLength = 512;
    private const int KeySize = 32, SaltSize = 16, NonceSize = 12, TagSize = 16, Rounds = 600_000;
    private static ReadOnlySpan<byte> Magic => "LBREPORT\x01"u8;
    private static int HeaderSize => Magic.Length + SaltSize + NonceSize;

    public static byte[] Encrypt(byte[] plain, string password)
    {
        if (plain.Length is 0 or > MaxPlainBytes) throw new InvalidDataException();
        var output = new byte[HeaderSize + TagSize + plain.Length];
        Magic.CopyTo(output);
        // Fills the salt and the nonce together; both are fresh random values for every report.
        RandomNumberGenerator.Fill(output.AsSpan(Magic.Length, SaltSize + NonceSize));
        var key = DeriveKey(output, password);
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(output.AsSpan(HeaderSize - NonceSize, NonceSize), plain,
                output.AsSpan(HeaderSize + TagSize), output.AsSpan(HeaderSize, TagSize),
                output.AsSpan(0, HeaderSize));
            return output;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public static byte[] Decrypt(byte[] data, string password)
    {
        // Requires at least one ciphertext byte, which matches Encrypt's refusal of empty input.
        if (data.Length <= HeaderSize + TagSize || data.Length > MaxFileBytes ||
            !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException();
        var key = DeriveKey(data, password);
        var plain = new byte[data.Length - HeaderSize - TagSize];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            // A wrong password or altered bytes make the tag check throw a CryptographicException;
            // the catch then wipes the partly written plain buffer before rethrowing.
            aes.Decrypt(data.AsSpan(HeaderSize - NonceSize, NonceSize),
                data.AsSpan(HeaderSize + TagSize), data.AsSpan(HeaderSize, TagSize), plain,
                data.AsSpan(0, HeaderSize));
            return plain;
        }
        catch { CryptographicOperations.ZeroMemory(plain); throw; }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Reads the salt straight after the magic, so Encrypt has to fill the salt before calling
    /// here. Passwords outside 12 to 512 characters throw ArgumentException before any derivation.
    /// </summary>
    private static byte[] DeriveKey(byte[] header, string password)
    {
        if (password.Length is < MinPasswordLength or > MaxPasswordLength)
            throw new ArgumentException(nameof(password));
        return Rfc2898DeriveBytes.Pbkdf2(password.AsSpan(),
            header.AsSpan(Magic.Length, SaltSize), Rounds, HashAlgorithmName.SHA256, KeySize);
    }
}

/*
 * Encrypts and decrypts text with AES-GCM under a 32-byte per-user key, which is loaded from or
 * created in a key file on first use and then cached. Encrypt emits magic, 12-byte nonce, 16-byte
 * tag, then ciphertext; Decrypt parses that layout, and returns input without it as plain UTF-8.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>
/// Sensitive data is encrypted with a random per-user key;
/// legacy plaintext is still readable.
/// </summary>
public static class SecureStore
{
    private static readonly byte[] Magic = "SATRA1"u8.ToArray();
    private static byte[]? _key;

    /// <summary>
    /// Uses local app data on Windows and app data elsewhere, falling back to .config under the
    /// user profile when that folder path is empty.
    /// </summary>
    private static string KeyPath => Path.Combine(
        Environment.GetFolderPath(OperatingSystem.IsWindows()
            ? Environment.SpecialFolder.LocalApplicationData
            : Environment.SpecialFolder.ApplicationData) is { Length: > 0 } d
        ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"), "SatraN", "k");

    private static byte[] Key()
    {
        if (_key != null)
        {
            return _key;
        }
        var p = KeyPath;
        if (File.Exists(p))
        {
            var k = File.ReadAllBytes(p);
            // A key file of any other length is replaced by a new random key.
            if (k.Length == 32)
            {
                return _key = k;
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        var nk = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(p, nk);
        Restrict(p);
        return _key = nk;
    }

    public static void Restrict(string path)
    {
        try
        {
            // Limits the file to owner read and write on non-Windows systems only; failures are
            // ignored.
            if (!OperatingSystem.IsWindows() && File.Exists(path))
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Minimum length is 6 + 12 + 16 = 34 bytes, which is exactly what an encrypted empty string
    /// produces.
    /// </summary>
    public static bool IsEncrypted(byte[] data) =>
        data.Length >= Magic.Length + 12 + 16 && data.AsSpan(0, Magic.Length).SequenceEqual(Magic);

    public static byte[] Encrypt(string text)
    {
        var pt = Encoding.UTF8.GetBytes(text);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var ct = new byte[pt.Length];
        using (var aes = new AesGcm(Key(), 16))
        {
            aes.Encrypt(nonce, pt, ct, tag);
        }
        var outBuf = new System.Collections.Generic.List<byte>();
        outBuf.AddRange(Magic);
        outBuf.AddRange(nonce);
        outBuf.AddRange(tag);
        outBuf.AddRange(ct);
        return outBuf.ToArray();
    }

    public static string Decrypt(byte[] data)
    {
        if (!IsEncrypted(data))
        {
            return Encoding.UTF8.GetString(data); // backward-compat: old plaintext file
        }
        var pos = Magic.Length;
        var nonce = data.AsSpan(pos, 12);
        var tag = data.AsSpan(pos + 12, 16);
        // Ciphertext begins after the nonce and tag, 28 bytes past the magic.
        var ct = data.AsSpan(pos + 28);
        var pt = new byte[ct.Length];
        using (var aes = new AesGcm(Key(), 16))
        {
            // Throws if the tag does not verify, such as with altered data or another key.
            aes.Decrypt(nonce, ct, tag, pt);
        }
        return Encoding.UTF8.GetString(pt);
    }
}

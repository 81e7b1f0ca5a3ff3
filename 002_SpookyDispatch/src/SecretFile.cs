using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SpookyDispatch;

/// <summary>
/// A small file encrypted at rest. The key is derived from this installation's node key with HKDF, so the
/// file only opens on the same account on the same computer, and moving it anywhere else leaves it
/// unreadable.
/// </summary>
static class SecretFile
{
    static string PathOf(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", ".sys_core", name);

    static byte[] Key(string info) => Platform.NodeKey() is { } nk
        ? HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(nk), 32, Array.Empty<byte>(), Encoding.ASCII.GetBytes(info))
        : null;

    public static T Load<T>(string name, string info) where T : class, new()
    {
        byte[] key = null;
        try
        {
            string p = PathOf(name);
            if (!File.Exists(p)) return new T();
            key = Key(info);
            if (key is null) return new T();
            byte[] raw = File.ReadAllBytes(p);
            byte[] nonce = raw[..12], tag = raw[12..28], ct = raw[28..];
            byte[] pt = new byte[ct.Length];
            using (var g = new AesGcm(key, 16)) g.Decrypt(nonce, ct, tag, pt);
            return JsonSerializer.Deserialize<T>(pt) ?? new T();
        }
        catch { return new T(); }
        finally { if (key is not null) CryptographicOperations.ZeroMemory(key); }
    }

    public static bool Save<T>(string name, string info, T value)
    {
        byte[] key = null;
        try
        {
            key = Key(info);
            if (key is null) return false;
            string p = PathOf(name);
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(value);
            byte[] nonce = RandomNumberGenerator.GetBytes(12), tag = new byte[16], ct = new byte[body.Length];
            using (var g = new AesGcm(key, 16)) g.Encrypt(nonce, body, ct, tag);
            byte[] raw = new byte[28 + ct.Length];
            Array.Copy(nonce, 0, raw, 0, 12);
            Array.Copy(tag, 0, raw, 12, 16);
            Array.Copy(ct, 0, raw, 28, ct.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p + ".tmp", raw);
            File.Move(p + ".tmp", p, overwrite: true);
            return true;
        }
        catch { return false; }
        finally { if (key is not null) CryptographicOperations.ZeroMemory(key); }
    }
}

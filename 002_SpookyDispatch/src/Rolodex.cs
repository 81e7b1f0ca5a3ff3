using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SpookyKeys;

namespace SpookyDispatch;

/// <summary>
/// The Rolodex as the desktop app uses it: the one store GarroliaLink keeps (cache.lst), loaded and saved
/// through it, seen as people with their devices.
/// </summary>
static class Rolodex
{
    static readonly object Gate = new();

    /// <summary>Every entry, or none when the store can't be read here.</summary>
    public static List<global::Rolodex.Entry> Load()
    {
        lock (Gate) return global::Rolodex.Load() ? new List<global::Rolodex.Entry>(global::Rolodex.Entries) : new List<global::Rolodex.Entry>();
    }

    /// <summary>Load, change and save in one go; false when the store can't be read or saved.</summary>
    static bool Edit(Action<List<global::Rolodex.Entry>> change)
    {
        lock (Gate)
        {
            if (!global::Rolodex.Load()) return false;
            change(global::Rolodex.Entries);
            try { global::Rolodex.Save(); return true; } catch { return false; }
        }
    }

    static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    public static bool Has(string email) => Load().Exists(e => Same(e.Email, email));

    /// <summary>Someone with at least one device confirmed by a safety code.</summary>
    public static bool IsVerified(string email) => Load().Exists(e => Same(e.Email, email) && e.PublicKey != "");

    /// <summary>Each person once, in the order first met, with their confirmed devices.</summary>
    public static List<(string Name, string Email, bool Verified, List<(string Id, string Name)> Devices)> People()
    {
        var people = new List<(string Name, string Email, bool Verified, List<(string Id, string Name)> Devices)>();
        foreach (var e in Load())
        {
            if (people.Exists(p => Same(p.Email, e.Email))) continue;
            var devices = DevicesOf(e.Email);
            people.Add((e.Name, e.Email, devices.Count > 0, devices));
        }
        return people;
    }

    /// <summary>The confirmed devices on someone's card: their ID and the name shown for it.</summary>
    public static List<(string Id, string Name)> DevicesOf(string email) =>
        Load().FindAll(e => Same(e.Email, email) && e.PublicKey != "")
              .ConvertAll(e => (e.DeviceId, e.DeviceName != "" ? e.DeviceName : e.DeviceType != "" ? e.DeviceType : e.DeviceId));

    /// <summary>Records the device type the other end signed, where none was known yet.</summary>
    public static void FillType(byte[]? key, string type)
    {
        if (key == null || type == "") return;
        string k = Convert.ToBase64String(key);
        if (!Load().Exists(e => e.PublicKey == k && e.DeviceType == "")) return;
        Edit(l => { foreach (var e in l) if (e.PublicKey == k && e.DeviceType == "") e.DeviceType = type; });
    }

    /// <summary>A device confirmed by a safety code, filed under that person.</summary>
    public static bool AddDevice(string name, string email, byte[]? key, string type)
    {
        if (key == null) return false;
        return Edit(l =>
        {
            global::Rolodex.Add(name, email, key);
            string k = Convert.ToBase64String(key);
            foreach (var e in l) if (e.PublicKey == k && e.DeviceType == "") e.DeviceType = type;
        });
    }

    /// <summary>Someone known by name and email only, not verified until a safety code. Null, or why not.</summary>
    public static string? AddPending(string name, string email)
    {
        if (Has(email)) return null;
        return Edit(l => l.Add(new global::Rolodex.Entry { Name = name.Trim(), Email = email.Trim(), Confirmed = DateTime.Now.ToString("yyyy-MM-dd HH:mm") }))
            ? null : "the Rolodex can't be read or saved on this computer";
    }

    /// <summary>How many were added and how many were there already; added is -1 when nothing could be saved.</summary>
    public static (int Added, int Already) AddPendingMany(List<(string name, string email)> people)
    {
        int added = 0, already = 0;
        bool ok = Edit(l =>
        {
            foreach (var (name, email) in people)
            {
                if (l.Exists(e => Same(e.Email, email))) { already++; continue; }
                l.Add(new global::Rolodex.Entry { Name = name.Trim(), Email = email.Trim(), Confirmed = DateTime.Now.ToString("yyyy-MM-dd HH:mm") });
                added++;
            }
        });
        return ok ? (added, already) : (-1, 0);
    }

    static readonly byte[] BackupMagic = Encoding.ASCII.GetBytes("SPKROL");

    /// <summary>
    /// "SPKROL", then the Rolodex sealed to this computer's node key, which the recovery code makes again on
    /// a rebuilt computer. Null when the Rolodex can't be read here.
    /// </summary>
    public static byte[]? MakeBackup(out int people)
    {
        people = 0;
        var nodeKey = Platform.NodeKey();
        if (nodeKey == null) return null;
        List<global::Rolodex.Entry> all;
        lock (Gate) { if (!global::Rolodex.Load()) return null; all = new(global::Rolodex.Entries); }
        people = People().Count;
        var json = JsonSerializer.SerializeToUtf8Bytes(all);
        var box = SpookyStamp.AddSelfTag(SpookyOpener.SealToSelf(json, nodeKey), nodeKey);
        CryptographicOperations.ZeroMemory(json);
        var blob = new byte[BackupMagic.Length + box.Length];
        BackupMagic.CopyTo(blob, 0);
        box.CopyTo(blob, BackupMagic.Length);
        return blob;
    }

    /// <summary>How many people it brought back; -1: made on another computer; -2: the local Rolodex can't be read or saved.</summary>
    public static int RestoreBackup(byte[] blob)
    {
        var nodeKey = Platform.NodeKey();
        List<global::Rolodex.Entry>? saved;
        try
        {
            if (nodeKey == null) return -1;
            var box = new byte[blob.Length - BackupMagic.Length];
            Array.Copy(blob, BackupMagic.Length, box, 0, box.Length);
            var json = SpookyOpener.Open(SpookyStamp.CheckAndStrip(box, nodeKey), nodeKey);
            saved = JsonSerializer.Deserialize<List<global::Rolodex.Entry>>(json);
            CryptographicOperations.ZeroMemory(json);
        }
        catch { return -1; }
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool ok = Edit(l =>
        {
            foreach (var e in saved ?? new())
            {
                if (l.Exists(x => Same(x.Email, e.Email) && x.PublicKey == e.PublicKey)) continue;
                if (e.PublicKey == "" && l.Exists(x => Same(x.Email, e.Email))) continue;
                if (!l.Exists(x => Same(x.Email, e.Email))) added.Add(e.Email.Trim());
                l.RemoveAll(x => Same(x.Email, e.Email) && x.PublicKey == "");
                l.Add(e);
            }
        });
        return ok ? added.Count : -2;
    }
}

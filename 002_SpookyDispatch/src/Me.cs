using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SpookyDispatch;

/// <summary>You: your own name and emails, kept encrypted on this computer like the cards, and your devices.</summary>
static class Me
{
    public class Info
    {
        public string Name { get; set; } = "";
        public List<string> Emails { get; set; } = new();
    }

    public class Device
    {
        public string Name = "", Type = "", Id = "";
        public byte[] Fp = Array.Empty<byte>();   // SHA-256 of the device's public key
    }

    const string File = "me.lst", Purpose = "SPookY-me-wrap-v1";

    public static Info Get() => SecretFile.Load<Info>(File, Purpose);

    public static bool IsMine(string email) => Get().Emails.Exists(e => string.Equals(e, (email ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>This computer first, then every device confirmed under one of your own emails.</summary>
    public static List<Device> Devices(Info me)
    {
        var list = new List<Device>();
        var mine = Platform.MyPublicKey();
        if (mine != null) list.Add(Of(mine, "This computer", DeviceKind.Mine()));
        foreach (var e in Rolodex.Load())
        {
            if (e.PublicKey == "" || !me.Emails.Exists(x => string.Equals(x, e.Email, StringComparison.OrdinalIgnoreCase))) continue;
            var key = Convert.FromBase64String(e.PublicKey);
            if (mine != null && CryptographicOperations.FixedTimeEquals(key, mine)) continue;
            if (list.Exists(d => d.Id == e.DeviceId)) continue;
            string type = e.DeviceType != "" ? e.DeviceType : "Device";
            list.Add(Of(key, e.DeviceName != "" ? e.DeviceName : type, type));
        }
        return list;
    }

    static Device Of(byte[] key, string name, string type)
    {
        var fp = SHA256.HashData(key);
        return new Device { Name = name, Type = type, Fp = fp, Id = MyCard.DeviceIdOf(fp) };
    }

    /// <summary>POST /spooky/me {name, emails}: who you are, for your card.</summary>
    public static (int, string) Set(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var r = doc.RootElement;
        var me = new Info { Name = r.TryGetProperty("name", out var n) ? (n.GetString() ?? "").Trim() : "" };
        if (me.Name.Length > 60) me.Name = me.Name[..60];
        if (r.TryGetProperty("emails", out var es) && es.ValueKind == JsonValueKind.Array)
            foreach (var e in es.EnumerateArray())
            {
                var em = (e.GetString() ?? "").Trim().ToLowerInvariant();
                if (em.Length == 0 || me.Emails.Contains(em)) continue;
                if (!Regex.IsMatch(em, @"^[^@\s,]+@[^@\s,]+\.[^@\s,]+$"))
                    return (400, JsonSerializer.Serialize(new { ok = "bad", message = em + " doesn't look like an email address." }));
                me.Emails.Add(em);
            }
        if (!SecretFile.Save(File, Purpose, me))
            return (409, JsonSerializer.Serialize(new { ok = "bad", message = "This computer isn't set up with SPookY yet, so SPookY can't keep that." }));
        return (200, JsonSerializer.Serialize(new { ok = "ok", name = me.Name, emails = me.Emails }));
    }
}

/// <summary>A device's kind, as a card or a signed call names it.</summary>
static class DeviceKind
{
    /// <summary>Letters, digits, spaces and a little punctuation, at most 20 characters; "" when nothing is left.</summary>
    public static string Clean(string? kind)
    {
        var s = Regex.Replace(kind ?? "", @"[^\p{L}\p{N} .'-]", "").Trim();
        return s.Length > 20 ? s[..20].Trim() : s;
    }

    /// <summary>This computer's kind.</summary>
    public static string Mine() =>
        Environment.OSVersion.Platform == PlatformID.Win32NT ? "Windows PC"
        : System.IO.Directory.Exists("/System/Library") ? "Mac" : "Linux PC";
}

/// <summary>QR codes for cards, over the QRCoder package.</summary>
static class Qr
{
    /// <summary>eclLow: 1 for the lowest error correction (the most room), else medium.</summary>
    public static QRCoder.QRCodeData Make(byte[] data, int eclLow)
    {
        using var g = new QRCoder.QRCodeGenerator();
        return g.CreateQrCode(data, eclLow == 1 ? QRCoder.QRCodeGenerator.ECCLevel.L : QRCoder.QRCodeGenerator.ECCLevel.M);
    }

    public static string Svg(QRCoder.QRCodeData code, int scale) => new QRCoder.SvgQRCode(code).GetGraphic(scale);
}

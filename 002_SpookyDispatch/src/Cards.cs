using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SpookyDispatch;

/// <summary>
/// SPookY cards. A card lists a person's name and the email they use with you, plus the *fingerprint* of
/// each of their devices (the hash of the key a device signs with, not the key itself). Cards are kept
/// in an encrypted file on this computer, one per email, and a device's key can be checked against the
/// card of the email it claims.
/// </summary>
static class Cards
{
    static readonly object Gate = new();

    public class Dev
    {
        public string Type { get; set; } = "";
        public string Name { get; set; } = "";
        public string Fp { get; set; } = "";     // SHA-256 hex of the public key (uppercase)
    }

    public class Card
    {
        public string Name { get; set; } = "";
        public string Added { get; set; } = "";
        public List<Dev> Devices { get; set; } = new();
    }

    static Dictionary<string, Card> All() => SecretFile.Load<Dictionary<string, Card>>("cards.lst", "SPookY-cards-wrap-v1");

    public static Card Of(string email)
    {
        lock (Gate) return All().TryGetValue((email ?? "").Trim().ToLowerInvariant(), out Card c) ? c : null;
    }

    public static void Forget(string email)
    {
        lock (Gate)
        {
            var all = All();
            if (all.Remove((email ?? "").Trim().ToLowerInvariant()))
                SecretFile.Save("cards.lst", "SPookY-cards-wrap-v1", all);
        }
    }

    /// <summary>
    /// Does a device's key belong to the email's card? true: recognized. false: not on the card, vouch
    /// more tightly. null: there is no card for this person.
    /// </summary>
    public static bool? Matches(Card c, string publicKeyB64)
    {
        if (c is null || c.Devices.Count == 0 || string.IsNullOrEmpty(publicKeyB64)) return null;
        string fp;
        try { fp = Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(publicKeyB64))); }
        catch { return null; }
        return c.Devices.Exists(d => d.Fp == fp);
    }

    // Cards travel as unpadded base64url, the form that goes into a link's #card= fragment.
    static string FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return s + new string('=', (4 - s.Length % 4) % 4);
    }

    /// <summary>Read a card someone sent you: merge it into your Rolodex and remember the card.</summary>
    public static (int Status, string Body) Add(string body)
    {
        string Bad(string i) => JsonSerializer.Serialize(new { error = "bad", detail = i });
        using var doc = JsonDocument.Parse(body);
        string raw = doc.RootElement.TryGetProperty("card", out var c) ? (c.GetString() ?? "").Trim() : "";
        string[] lines;
        try
        {
            if (raw.Length > 4000) throw new FormatException();
            lines = Encoding.UTF8.GetString(Convert.FromBase64String(FromB64Url(raw))).Split('\n');
        }
        catch { return (400, Bad("That isn't a SPookY card.")); }
        if (lines.Length < 4 || lines[0] != "SPOOKY2")
            return (400, Bad(lines.Length > 0 && lines[0] == "SPOOKY1"
                ? "That card is from before SPookY cards had an email on them. Ask them for their card again."
                : "That isn't a SPookY card."));
        string name = lines[1].Trim(), email = "";
        foreach (var tok in lines[2].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (Regex.IsMatch(tok, @"^[^@\s,]+@[^@\s,]+\.[^@\s,]+$")) { email = tok; break; }
        if (name == "" || email == "") return (400, Bad("That card has no name or email on it."));
        if (name.Length > 60) name = name[..60];
        var card = new Card { Name = name, Added = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
        for (int i = 3; i < lines.Length && card.Devices.Count < 12; i++)
        {
            var p = lines[i].Split('\t');
            if (p.Length != 3) continue;
            byte[] fpBytes;
            try { fpBytes = Convert.FromBase64String(FromB64Url(p[2].Trim())); } catch { continue; }
            if (fpBytes.Length != 32) continue;
            card.Devices.Add(new Dev { Type = DeviceKind.Clean(p[0]) is "" ? "Device" : DeviceKind.Clean(p[0]),
                                        Name = p[1].Trim().Length > 40 ? p[1].Trim()[..40] : p[1].Trim(),
                                        Fp = Convert.ToHexString(fpBytes) });
        }
        if (card.Devices.Count == 0) return (400, Bad("That card has no devices on it."));
        if (Me.IsMine(email)) return (409, Bad("That's your own SPookY card."));

        bool existed = Rolodex.Has(email);
        if (!existed && Rolodex.AddPending(name, email) is { } err) return (500, Bad("SPookY couldn't add them: " + err));

        lock (Gate)
        {
            var all = All();
            all[email.ToLowerInvariant()] = card;
            if (!SecretFile.Save("cards.lst", "SPookY-cards-wrap-v1", all)) return (500, Bad("SPookY couldn't save their card on this computer."));
        }

        return (200, JsonSerializer.Serialize(new
        {
            status = "ok", name, email, existed,
            message = existed
                ? $"{name} was already in your Rolodex. Their card is saved, so SPookY can check their devices against it."
                : $"{name} is in your Rolodex, not verified yet. The first time you call or send files, you both compare a safety code, and SPookY checks their device against the card you just added."
        }));
    }
}

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SpookyDispatch;

/// <summary>The Rolodex page's routes: the people with their devices, and the edits on them.</summary>
static class RolodexPage
{
    static string Json(object o) => JsonSerializer.Serialize(o);
    static (int, string) Bad(string m, int status = 400) => (status, Json(new { ok = "bad", message = m }));
    static string Str(JsonElement r, string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";

    static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>GET /spooky/rolodex: everyone, you first as "me", and the backup's block.</summary>
    public static (int, string) People(object? backup)
    {
        var me = Me.Get();
        var people = Rolodex.People().ConvertAll(p => (object)new
        {
            name = p.Name, email = p.Email, verified = p.Verified, card = Cards.Of(p.Email) != null,
            devices = p.Devices.ConvertAll(d => (object)new { id = d.Id, name = d.Name }),
        });
        return (200, Json(new { ok = "ok", me = new { name = me.Name, emails = me.Emails }, people, backup }));
    }

    /// <summary>POST /spooky/rolodex/add {name, email}.</summary>
    public static (int, string) AddPerson(string body)
    {
        using var doc = JsonDocument.Parse(body);
        string name = Str(doc.RootElement, "name"), email = Str(doc.RootElement, "email").ToLowerInvariant();
        if (!Regex.IsMatch(email, @"^[^@\s,]+@[^@\s,]+\.[^@\s,]+$")) return Bad("That doesn't look like an email address.");
        if (Me.IsMine(email)) return Bad("That's your own email.");
        if (Rolodex.Has(email)) return Bad(email + " is already in your Rolodex.", 409);
        if (name.Length > 60) name = name[..60];
        if (Rolodex.AddPending(name == "" ? email : name, email) is { } err) return Bad("SPookY couldn't add them: " + err, 409);
        return (200, Json(new { ok = "ok", message = (name == "" ? email : name) + " is in your Rolodex, not verified yet." }));
    }

    /// <summary>Applies a change to everyone's entries; 404 when nothing matched.</summary>
    static (int, string) Change(Func<global::Rolodex.Entry, bool> which, Action<global::Rolodex.Entry>? set, string done, string none)
    {
        if (!global::Rolodex.Load()) return Bad("Your Rolodex can't be read on this computer.", 409);
        var hits = global::Rolodex.Entries.FindAll(e => which(e));
        if (hits.Count == 0) return Bad(none, 404);
        if (set == null) global::Rolodex.Entries.RemoveAll(e => which(e)); else hits.ForEach(set);
        try { global::Rolodex.Save(); } catch (Exception ex) { return Bad("Your Rolodex couldn't be saved: " + ex.Message, 500); }
        return (200, Json(new { ok = "ok", message = done }));
    }

    /// <summary>POST /spooky/rolodex/rename {email, name}.</summary>
    public static (int, string) RenamePerson(string body)
    {
        using var doc = JsonDocument.Parse(body);
        string email = Str(doc.RootElement, "email"), name = Str(doc.RootElement, "name");
        if (name == "" || name.Length > 60) return Bad("A name has 1 to 60 characters.");
        return Change(e => Same(e.Email, email), e => e.Name = name, "Renamed to " + name + ".", email + " isn't in your Rolodex.");
    }

    /// <summary>POST /spooky/rolodex/device {email, id, name}: what one of their devices is called.</summary>
    public static (int, string) NameDevice(string body)
    {
        using var doc = JsonDocument.Parse(body);
        string email = Str(doc.RootElement, "email"), id = Str(doc.RootElement, "id").ToUpperInvariant(), name = Str(doc.RootElement, "name");
        if (name.Length > 40) return Bad("A device name has at most 40 characters.");
        return Change(e => Same(e.Email, email) && e.DeviceId == id, e => e.DeviceName = name,
            name == "" ? "Device " + id + " has no name now." : "Device " + id + " is called " + name + ".", "That device isn't on " + email + "'s card.");
    }

    /// <summary>POST /spooky/rolodex/device/remove {email, id}: they stay; the device goes (they confirm a code again next time).</summary>
    public static (int, string) RemoveDevice(string body)
    {
        using var doc = JsonDocument.Parse(body);
        string email = Str(doc.RootElement, "email"), id = Str(doc.RootElement, "id").ToUpperInvariant();
        var name = Rolodex.Load().Find(e => Same(e.Email, email))?.Name ?? email;
        var r = Change(e => Same(e.Email, email) && e.DeviceId == id, null, "Device " + id + " is off their card.", "That device isn't on " + email + "'s card.");
        // Someone whose last device went stays in the Rolodex, as not verified.
        if (r.Item1 == 200 && !Rolodex.Has(email)) Rolodex.AddPending(name, email);
        return r;
    }

    /// <summary>POST /spooky/rolodex/remove {email}: the person, every device of theirs and their card.</summary>
    public static (int, string) RemovePerson(string body)
    {
        using var doc = JsonDocument.Parse(body);
        string email = Str(doc.RootElement, "email");
        var r = Change(e => Same(e.Email, email), null, email + " is out of your Rolodex.", email + " isn't in your Rolodex.");
        if (r.Item1 == 200) Cards.Forget(email);
        return r;
    }
}

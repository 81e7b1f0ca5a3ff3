using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SpookyDispatch;

/// <summary>
/// Your own card: your name and email and the devices under them, as a QR code and the link behind it.
/// The code is short on purpose, seven devices is the point where it stops fitting, and the app says that
/// rather than turning into a sheet of dense pixels nobody can scan.
/// </summary>
static class MyCard
{
    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static (int Status, string Body) Get()
    {
        if (Platform.MyPublicKey() is null)
            return (409, JsonSerializer.Serialize(new { error = "bad", detail = "This computer isn't set up with SPookY yet." }));
        var me = Me.Get();
        if (me.Emails.Count == 0)
            return (409, JsonSerializer.Serialize(new { error = "bad", detail = "First tell SPookY your name and email, in the Me box at the top of your Rolodex." }));
        string name = me.Name != "" ? me.Name : Environment.UserName;
        var devices = Me.Devices(me);

        var emails = me.Emails.ConvertAll(x => Clean(x, 80)).FindAll(x => x != "" && !x.Contains(' '));
        var sb = new StringBuilder("SPOOKY2\n" + Clean(name, 60) + "\n" + string.Join(' ', emails));
        foreach (var d in devices)
            sb.Append('\n').Append(Clean(d.Type, 20)).Append('\t').Append(Clean(d.Name == "This computer" ? d.Type : d.Name, 40)).Append('\t').Append(B64Url(d.Fp));
        // The web app reads the card from the link's fragment.
        string link = SpookyPackage.Server + "/#card=" + B64Url(Encoding.UTF8.GetBytes(sb.ToString()));
        string svg;
        try { svg = Qr.Svg(Qr.Make(Encoding.ASCII.GetBytes(link), eclLow: 1), scale: 8); }
        catch { return (400, JsonSerializer.Serialize(new { error = "bad", detail = "Too many devices for one card (the QR code holds about 7)." })); }
        return (200, JsonSerializer.Serialize(new
        {
            status = "ok", name, emails, link,
            devices = devices.ConvertAll(d => (object)new { name = d.Name, type = d.Type, id = d.Id }),
            qr = svg
        }));
    }

    /// <summary>A device's id as three groups of four hex digits.</summary>
    public static string DeviceIdOf(byte[] fp)
    {
        string hex = Convert.ToHexString(fp, 0, 6);
        return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}";
    }

    static string Clean(string s, int max)
    {
        s = (s ?? "").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ').Trim();
        return s.Length > max ? s[..max] : s;
    }
}

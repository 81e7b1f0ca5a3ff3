// STAND-IN for the SPookY server and its mailbox (SpookyPackage.Server, which SPOOKY_SERVER sets), which
// cannot be had on this machine. Every endpoint the programs call, state kept in memory, each answer
// computed from the requests. It emails nothing: what would be emailed (a split package's code) is
// written to its log. It issues no server stamps: it holds no key matching SpookyStamp.SPOOKY_PUB.
// Start: dotnet SpookyServer.dll --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var gate = new object();
var offers = new Dictionary<string, Offer>();
var tickets = new Dictionary<string, Ticket>();
var rings = new Dictionary<string, Ring>();
var splits = new Dictionary<string, Split>();
var notes = new List<string>();                 // invitations and notifications, recorded only
var offerLife = TimeSpan.FromSeconds(app.Configuration.GetValue("OfferSeconds", 600));   // --OfferSeconds N

JsonElement Body(HttpContext c) => JsonDocument.Parse(new StreamReader(c.Request.Body).ReadToEndAsync().Result).RootElement.Clone();
string S(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
IResult Msg(int status, string message) => Results.Json(new { message }, statusCode: status);
Offer? Live(string id) => offers.TryGetValue(id, out var o) && DateTime.UtcNow - o.Made < offerLife ? o : null;

// ---- offers and answers: the two halves of a link's setup text ----
app.MapPost("/api/link/offer", (HttpContext c) =>
{
    var sdp = S(Body(c), "sdp");
    if (sdp == "") return Msg(400, "no sdp");
    var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    lock (gate) offers[id] = new Offer(sdp, DateTime.UtcNow);
    return Results.Json(new { id });
});
app.MapGet("/api/link/offer/{id}", (string id) =>
{
    lock (gate)
    {
        if (!offers.ContainsKey(id)) return Msg(404, "no such offer");
        return Live(id) is { } o ? Results.Json(new { sdp = o.Sdp }) : Msg(410, "that offer has expired");
    }
});
app.MapPost("/api/link/answer/{id}", (string id, HttpContext c) =>
{
    var sdp = S(Body(c), "sdp");
    lock (gate)
    {
        if (!offers.ContainsKey(id)) return Msg(404, "no such offer");
        if (Live(id) is not { } o) return Msg(410, "that offer has expired");
        if (o.Answer != null) return Msg(409, "that offer was already answered");
        o.Answer = sdp;
    }
    return Results.Json(new { status = "ok" });
});
app.MapGet("/api/link/answer/{id}", (string id) =>
{
    lock (gate)
    {
        if (!offers.ContainsKey(id)) return Msg(404, "no such offer");
        if (Live(id) is not { } o) return Msg(410, "that offer has expired");
        // Not answered yet: a success that is not 200, so the sender keeps polling.
        return o.Answer == null ? Results.Json(new { status = "waiting" }, statusCode: 202) : Results.Json(new { sdp = o.Answer });
    }
});

// ---- tickets: a receive link's handle on the offer behind it ----
app.MapPost("/api/link/ticket", (HttpContext c) =>
{
    var b = Body(c);
    var ticket = S(b, "ticket");
    if (ticket == "" || S(b, "id") == "") return Msg(400, "ticket and id are needed");
    bool verify = b.TryGetProperty("verify", out var v) && v.ValueKind == JsonValueKind.True;
    lock (gate) tickets[ticket] = new Ticket(S(b, "id"), verify);
    return Results.Json(new { status = "ok" });
});
app.MapGet("/api/link/ticket/{ticket}", (string ticket) =>
{
    lock (gate)
    {
        if (!tickets.TryGetValue(ticket, out var t)) return Msg(404, "no such ticket");
        if (t.State == "done") return Msg(409, "that file was already received");
        if (t.State == "stopped" || Live(t.Id) == null) return Msg(410, "that send has ended");
        return Results.Json(new { id = t.Id, verify = t.Verify });
    }
});
IResult TicketSays(HttpContext c, Action<Ticket> change)
{
    var b = Body(c);
    lock (gate)
    {
        if (!tickets.TryGetValue(S(b, "ticket"), out var t)) return Msg(404, "no such ticket");
        change(t);
        if (b.TryGetProperty("text", out _)) t.Progress = S(b, "text");
    }
    return Results.Json(new { status = "ok" });
}
app.MapPost("/api/link/ticket/progress", (HttpContext c) => TicketSays(c, _ => { }));
app.MapPost("/api/link/ticket/done", (HttpContext c) => TicketSays(c, t => t.State = "done"));
app.MapPost("/api/link/ticket/stopped", (HttpContext c) => TicketSays(c, t => t.State = "stopped"));
app.MapPost("/api/link/invite", (HttpContext c) =>
{
    var b = Body(c);
    lock (gate)
    {
        if (!tickets.ContainsKey(S(b, "ticket"))) return Msg(404, "no such ticket");
        notes.Add("invite " + S(b, "to") + " to " + S(b, "ticket"));
    }
    app.Logger.LogInformation("invitation for {To} recorded (not emailed)", S(b, "to"));
    return Results.Json(new { status = "ok" });
});
app.MapPost("/api/link/notify", (HttpContext c) =>
{
    var b = Body(c);
    lock (gate) notes.Add("notify " + S(b, "toDevice") + " from " + S(b, "fromDevice") + " of " + S(b, "id"));
    return Results.Json(new { status = "ok" });
});

// ---- rings: devices asked to take an offer ----
app.MapPost("/api/link/ring", (HttpContext c) =>
{
    var b = Body(c);
    var id = S(b, "id");
    var devices = b.TryGetProperty("devices", out var d) && d.ValueKind == JsonValueKind.Array
        ? d.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x != "").ToList() : new List<string>();
    lock (gate)
    {
        if (Live(id) == null) return Msg(404, "no such offer");
        if (devices.Count == 0) return Msg(400, "no devices to ring");
        rings[id] = new Ring(devices);
    }
    return Results.Json(new { status = "ringing" });
});
app.MapGet("/api/call/live/{id}", (string id) =>
{
    lock (gate)
    {
        if (!rings.TryGetValue(id, out var r)) return Msg(404, "no such call");
        return Results.Json(new { status = r.Declined ? "declined" : Live(id) == null ? "ended" : "ringing" });
    }
});
// A rung device said No thanks.
app.MapPost("/api/call/decline", (HttpContext c) =>
{
    lock (gate)
    {
        if (!rings.TryGetValue(S(Body(c), "id"), out var r)) return Msg(404, "no such call");
        r.Declined = true;
    }
    return Results.Json(new { status = "declined" });
});
// A peek pass: the device ID of its key, an expiry, and that key's signature over both.
app.MapPost("/api/call/peek", (HttpContext c) =>
{
    var b = Body(c);
    try
    {
        var key = Convert.FromBase64String(S(b, "phone"));
        long until = b.GetProperty("until").GetInt64();
        if (until < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return Msg(403, "that pass has expired");
        var hex = Convert.ToHexString(SHA256.HashData(key), 0, 6);
        var pid = hex[..4] + "-" + hex[4..8] + "-" + hex[8..12];
        using var ec = ECDsa.Create();
        ec.ImportSubjectPublicKeyInfo(key, out _);
        var msg = Encoding.ASCII.GetBytes("SPookY-peek-v1\n" + pid + "\n" + until);
        if (!ec.VerifyData(msg, Convert.FromBase64String(S(b, "sig")), HashAlgorithmName.SHA256))
            return Msg(403, "that pass's signature doesn't check out");
        lock (gate)
        {
            // The ring's id too, so the rung device can take the offer behind it. An answered offer rings no more.
            var ring = rings.FirstOrDefault(r => !r.Value.Declined && Live(r.Key) is { Answer: null } && r.Value.Devices.Contains(pid));
            return Results.Json(new { ringing = ring.Key != null, id = ring.Key });
        }
    }
    catch (Exception) { return Msg(400, "that isn't a peek pass"); }
});

// ---- split packages: half B, released against a code sent to the recipient ----
app.MapPost("/api/split/register", (HttpContext c) =>
{
    var b = Body(c);
    if (!int.TryParse(S(b, "ttl"), out var ttl)) ttl = 7 * 24 * 60;
    lock (gate) splits[S(b, "id")] = new Split(S(b, "half_b"), S(b, "recipient"), DateTime.UtcNow.AddMinutes(ttl));
    // Recorded, but no stamp is issued here.
    return Msg(202, "registered, but this server issues no stamps");
});
app.MapPost("/api/split/code", (HttpContext c) =>
{
    var id = S(Body(c), "id");
    string code;
    lock (gate)
    {
        if (!splits.TryGetValue(id, out var s) || s.Until < DateTime.UtcNow) return Msg(404, "this transfer isn't known or has ended");
        if (s.CodeAt is { } at && DateTime.UtcNow - at < TimeSpan.FromSeconds(30)) return Msg(429, "a code was just sent; wait a moment before asking again");
        s.Code = code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        s.CodeAt = DateTime.UtcNow;
        var to = s.Recipient.IndexOf('@') <= 0 ? "***" : s.Recipient[..1] + "***" + s.Recipient[s.Recipient.IndexOf('@')..];
        app.Logger.LogInformation("code for {Id} to {Recipient}: {Code} (not emailed)", id, s.Recipient, code);
        return Results.Json(new { to });
    }
});
app.MapPost("/api/split/claim", (HttpContext c) =>
{
    var b = Body(c);
    lock (gate)
    {
        if (!splits.TryGetValue(S(b, "id"), out var s) || s.Code == null) return Msg(404, "no code was sent for this transfer");
        if (DateTime.UtcNow - s.CodeAt > TimeSpan.FromMinutes(10)) return Msg(410, "that code has expired; leave it blank for a new one");
        if (S(b, "code") != s.Code) return Msg(403, "wrong code");
        s.Code = null;
        return Results.Json(new { half_b = s.HalfB });
    }
});

app.Run();

record Offer(string Sdp, DateTime Made) { public string? Answer; }
record Ticket(string Id, bool Verify) { public string State = "open"; public string Progress = ""; }
record Ring(List<string> Devices) { public bool Declined; }
record Split(string HalfB, string Recipient, DateTime Until) { public string? Code; public DateTime? CodeAt; }

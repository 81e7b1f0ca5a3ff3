using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SpookyTests;

namespace SpookyServer.Tests;

/// <summary>The server stand-in, called over HTTP the way the programs call it.</summary>
public class ServerTests : IClassFixture<StubServer>
{
    readonly StubServer _s;
    readonly HttpClient _http = new();
    public ServerTests(StubServer s) => _s = s;

    async Task<(HttpStatusCode Status, JsonElement Json)> Post(string path, object body)
    {
        using var r = await _http.PostAsJsonAsync(_s.Url + path, body);
        return (r.StatusCode, JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.Clone());
    }

    async Task<(HttpStatusCode Status, JsonElement Json)> Get(string path)
    {
        using var r = await _http.GetAsync(_s.Url + path);
        return (r.StatusCode, JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.Clone());
    }

    async Task<string> NewOffer(string sdp = "v=0\r\na=x-spooky-key:abc")
    {
        var (status, json) = await Post("/api/link/offer", new { sdp });
        Assert.Equal(HttpStatusCode.OK, status);
        return json.GetProperty("id").GetString()!;
    }

    [Fact]
    public async Task OfferAndAnswerRoundTrip()
    {
        var sdp = "v=0\r\no=- 1 2 IN IP4 127.0.0.1\r\na=x-spooky-sig:xyz==\r\n";
        var id = await NewOffer(sdp);
        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.Equal(sdp, (await Get("/api/link/offer/" + id)).Json.GetProperty("sdp").GetString());

        // Before the answer: a success that isn't 200, so the sender keeps polling.
        var (waiting, _) = await Get("/api/link/answer/" + id);
        Assert.True((int)waiting is >= 200 and < 300 and not 200);

        Assert.Equal(HttpStatusCode.OK, (await Post("/api/link/answer/" + id, new { sdp = "answer" })).Status);
        var (status, json) = await Get("/api/link/answer/" + id);
        Assert.Equal((HttpStatusCode.OK, "answer"), (status, json.GetProperty("sdp").GetString()));

        Assert.Equal(HttpStatusCode.NotFound, (await Get("/api/link/offer/" + new string('0', 32))).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Get("/api/link/answer/" + new string('0', 32))).Status);
    }

    [Fact]
    public async Task TicketIsReadThenGoneOnceDone()
    {
        var id = await NewOffer();
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        Assert.Equal(HttpStatusCode.NotFound, (await Get("/api/link/ticket/" + ticket)).Status);
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/link/ticket", new { ticket, id, verify = true })).Status);

        var (status, json) = await Get("/api/link/ticket/" + ticket);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(id, json.GetProperty("id").GetString());
        Assert.True(json.GetProperty("verify").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/link/ticket/progress", new { ticket, text = "Receiving 40%" })).Status);
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/link/invite", new { ticket, to = "ann@example.com" })).Status);

        Assert.Equal(HttpStatusCode.OK, (await Post("/api/link/ticket/done", new { ticket })).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await Get("/api/link/ticket/" + ticket)).Status);

        // A stopped send's ticket is gone too.
        await Post("/api/link/ticket", new { ticket, id, verify = false });
        await Post("/api/link/ticket/stopped", new { ticket });
        Assert.Equal(HttpStatusCode.Gone, (await Get("/api/link/ticket/" + ticket)).Status);
    }

    static object Pass(ECDsa key, long until, bool forge = false)
    {
        var pub = key.ExportSubjectPublicKeyInfo();
        var hex = Convert.ToHexString(SHA256.HashData(pub), 0, 6);
        var pid = hex[..4] + "-" + hex[4..8] + "-" + hex[8..12];
        var sig = key.SignData(Encoding.ASCII.GetBytes("SPookY-peek-v1\n" + pid + "\n" + (forge ? until + 1 : until)), HashAlgorithmName.SHA256);
        return new { name = "ann", phone = Convert.ToBase64String(pub), until, sig = Convert.ToBase64String(sig) };
    }

    static string IdOf(ECDsa key)
    {
        var hex = Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()), 0, 6);
        return hex[..4] + "-" + hex[4..8] + "-" + hex[8..12];
    }

    [Fact]
    public async Task RingMakesAPeekPassSayRingingUntilDeclined()
    {
        using var phone = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var until = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
        Assert.False((await Post("/api/call/peek", Pass(phone, until))).Json.GetProperty("ringing").GetBoolean());

        var id = await NewOffer();
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/link/ring", new { id, devices = new[] { IdOf(phone) } })).Status);
        Assert.Equal("ringing", (await Get("/api/call/live/" + id)).Json.GetProperty("status").GetString());
        Assert.True((await Post("/api/call/peek", Pass(phone, until))).Json.GetProperty("ringing").GetBoolean());

        // A pass whose signature or expiry doesn't hold is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("/api/call/peek", Pass(phone, until, forge: true))).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("/api/call/peek", Pass(phone, 1000))).Status);

        Assert.Equal(HttpStatusCode.OK, (await Post("/api/call/decline", new { id })).Status);
        Assert.Equal("declined", (await Get("/api/call/live/" + id)).Json.GetProperty("status").GetString());
        Assert.False((await Post("/api/call/peek", Pass(phone, until))).Json.GetProperty("ringing").GetBoolean());
    }

    [Fact]
    public async Task SplitCodeClaimedWithAWrongThenTheRightCode()
    {
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var halfB = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var dict = (Dictionary<string, string> d) => d;
        var (reg, regJson) = await Post("/api/split/register", dict(new() { { "id", id }, { "half_b", halfB }, { "recipient", "bob@example.com" }, { "pkg_hash", "00" }, { "ttl", "60" } }));
        Assert.NotEqual(HttpStatusCode.OK, reg);
        Assert.False(regJson.TryGetProperty("stamp", out _));

        var (status, json) = await Post("/api/split/code", new { id });
        Assert.Equal((HttpStatusCode.OK, "b***@example.com"), (status, json.GetProperty("to").GetString()));
        Assert.StartsWith("a code was just sent", (await Post("/api/split/code", new { id })).Json.GetProperty("message").GetString());

        Thread.Sleep(300);
        var code = Regex.Match(_s.Log, "code for " + id + @" to bob@example.com: (\d{6})").Groups[1].Value;
        var wrong = code == "000000" ? "111111" : "000000";
        Assert.StartsWith("wrong code", (await Post("/api/split/claim", new { id, code = wrong })).Json.GetProperty("message").GetString());
        (status, json) = await Post("/api/split/claim", new { id, code });
        Assert.Equal((HttpStatusCode.OK, halfB), (status, json.GetProperty("half_b").GetString()));
    }
}

using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using SpookyTests;

namespace GarroliaLink.Tests;

/// <summary>send and receive between two pretend computers (two HOMEs) through the server stand-in.</summary>
public class TransferTests : IClassFixture<StubServer>
{
    readonly StubServer _s;
    public TransferTests(StubServer s) => _s = s;

    static string Inbox(string home) => Path.Combine(home, "SPookY Inbox");

    /// <summary>A sealed file of the sender's own, made by its `lock`.</summary>
    static string Locked(string home, string name, string text)
    {
        var f = Path.Combine(home, name);
        File.WriteAllText(f, text);
        Link.Run(home, "", "lock", f);
        File.Delete(f);
        return f + ".SPookY";
    }

    [Fact]
    public void SendAndReceiveWithATicket()
    {
        var a = Link.HomeWithKey(); var b = Link.HomeWithKey();
        var box = Locked(a, "doc.txt", "hello from A");
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        using var send = new Term(a, _s.Url, "send", box, "--ticket", ticket);
        var link = send.Expect(@"LINK ID:\s+([0-9a-f]{32})");
        using var recv = new Term(b, _s.Url, "receive", link);

        Assert.Equal(send.ConfirmNew("Bob", "bob@example.com"), recv.ConfirmNew("Ann", "ann@example.com"));
        Assert.Equal(0, recv.Exit());
        Assert.Equal(0, send.Exit());
        Assert.Contains("Sender's copy shredded", send.Output);
        Assert.False(File.Exists(box));

        // It arrived sealed to the receiver, who opens it with its own key only.
        var arrived = Assert.Single(Directory.GetFiles(Inbox(b)));
        Link.Be(b);
        var opened = SealBox.Open(SealBox.StripSelfTag(File.ReadAllBytes(arrived), DeviceKey.FindNodeKey()!), DeviceKey.FindNodeKey()!);
        Assert.EndsWith("hello from A", System.Text.Encoding.UTF8.GetString(opened));
        Link.Be(a);
        Assert.Null(SealBox.StripSelfTag(File.ReadAllBytes(arrived), DeviceKey.FindNodeKey()!));
        // The server heard it arrived: the ticket is used.
        Assert.Equal(HttpStatusCode.Conflict, new HttpClient().GetAsync(_s.Url + "/api/link/ticket/" + ticket).Result.StatusCode);

        // Next time each knows the other: no question asked.
        var box2 = Locked(a, "two.mp3", "again");
        using var send2 = new Term(a, _s.Url, "send", box2, "bob@example.com");
        using var recv2 = new Term(b, _s.Url, "receive", send2.Expect(@"LINK ID:\s+([0-9a-f]{32})"));
        Assert.Equal(0, recv2.Exit());
        Assert.Equal(0, send2.Exit());
        Assert.Contains("Verified automatically", send2.Output);
        Assert.Equal(2, Directory.GetFiles(Inbox(b)).Length);

        // A song arrives in the streamable form, which opens to its own bytes.
        Link.Be(b);
        var song = File.ReadAllBytes(Assert.Single(Directory.GetFiles(Inbox(b), "two*")));
        Assert.Equal("again", System.Text.Encoding.UTF8.GetString(SealBox.Open(SealBox.StripSelfTag(song, DeviceKey.FindNodeKey()!), DeviceKey.FindNodeKey()!)));
    }

    [Fact]
    public void AnOutboxFileArrivesAsItsSeveralFiles()
    {
        var a = Link.HomeWithKey(); var b = Link.HomeWithKey();
        var one = Path.Combine(a, "one.txt"); File.WriteAllText(one, "first");
        var two = Path.Combine(a, "two.bin"); File.WriteAllBytes(two, RandomNumberGenerator.GetBytes(700_000));
        var outPath = Link.Run(a, "", "outbox", Path.Combine(a, "Outbox"), one, two).Out.Trim();

        using var send = new Term(a, _s.Url, "send", outPath, "--quiet", "--verify");
        using var recv = new Term(b, _s.Url, "receive", send.Expect(@"LINK ID:\s+([0-9a-f]{32})"));
        // --quiet with nobody to confirm a new device stops the send, and says so to the other side.
        Assert.Equal(3, send.Exit());
        Assert.Contains("BACKGROUND SEND STOPPED", send.Output);
        Assert.True(File.Exists(outPath));

        using var send2 = new Term(a, _s.Url, "send", outPath);
        using var recv2 = new Term(b, _s.Url, "receive", send2.Expect(@"LINK ID:\s+([0-9a-f]{32})"));
        send2.ConfirmNew("Bob", "bob@example.com"); recv2.ConfirmNew("Ann", "ann@example.com");
        Assert.Equal(0, recv2.Exit());
        Assert.Equal(0, send2.Exit());
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(recv2.Output, "Saved to /").Count);
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(recv2.Output, "Incoming: ").Count);
        Assert.Equal(2, Directory.GetFiles(Inbox(b)).Length);
        Assert.Empty(Directory.GetFiles(Path.Combine(a, "Outbox")));
    }

    [Fact]
    public void RungDevicesThatDeclineEndTheSendWithExit4()
    {
        var a = Link.HomeWithKey();
        var box = Locked(a, "doc.txt", "x");
        using var send = new Term(a, _s.Url, "send", box, "--devices", "1A2B-3C4D-5E6F");
        var link = send.Expect(@"LINK ID:\s+([0-9a-f]{32})");
        send.Expect("Ringing 1A2B-3C4D-5E6F");
        var http = new HttpClient();
        Assert.Equal("ringing", http.GetFromJsonAsync<Dictionary<string, string>>(_s.Url + "/api/call/live/" + link).Result!["status"]);
        http.PostAsJsonAsync(_s.Url + "/api/call/decline", new { id = link }).Result.EnsureSuccessStatusCode();
        Assert.Equal(4, send.Exit(30));
        Assert.Contains("They clicked No thanks", send.Output);
        Assert.True(File.Exists(box));
    }

    [Fact]
    public void ASendTheReceiverDoesNotConfirmEndsWithExit3()
    {
        var a = Link.HomeWithKey(); var b = Link.HomeWithKey();
        var box = Locked(a, "doc.txt", "x");
        using var send = new Term(a, _s.Url, "send", box);
        // --ask without the garrolia helper beside GarroliaLink: its question counts as declined.
        using var recv = new Term(b, _s.Url, "receive", send.Expect(@"LINK ID:\s+([0-9a-f]{32})"), "--ask");
        send.ConfirmNew("Bob", "bob@example.com");
        Assert.Equal(3, send.Exit());
        Assert.Contains("did not confirm the safety code", send.Output);
        Assert.Equal(3, recv.Exit());
        Assert.True(File.Exists(box));
        Assert.False(Directory.Exists(Inbox(b)) && Directory.GetFiles(Inbox(b)).Length > 0);
    }

    [Fact]
    public void NobodyAnsweringEndsWithExit2()
    {
        using var quick = StubServer.With("--OfferSeconds", "3");
        var a = Link.HomeWithKey();
        using var send = new Term(a, quick.Url, "send", Locked(a, "doc.txt", "x"));
        Assert.Equal(2, send.Exit(30));
        Assert.Contains("No answer arrived", send.Output);
    }
}

using System.Text.Json;
using SpookyDispatch;
using static Garrolia.Tests.Computer;
using Book = SpookyDispatch.Rolodex;

namespace Garrolia.Tests;

/// <summary>Sending: the queue the agent works through, filled by deliver, send and the send page's routes.</summary>
public class SendTests : IClassFixture<Computer>
{
    readonly Computer _c;
    public SendTests(Computer c) => _c = c;

    [Fact]
    public void DeliverQueuesASealedFileForItsTime()
    {
        var box = NewFile("report.SPookY", "sealed already");
        var s = new Screen().Click("OK");
        Assert.Equal(0, s.Main("deliver", box, "gus@example.com", "2h"));
        Assert.Contains("Ready to deliver:", s.Said);
        Assert.Contains("for 2 hours", s.Said);
        var item = SendQueue.Load().Find(i => i.FilePath == box)!;
        Assert.Equal("gus@example.com", item.Email);
        Assert.Matches("^[0-9a-f]{32}$", item.Ticket);
        Assert.Equal("with no end date, until you cancel it", SendQueue.WhenText(new SendQueue.Item()));

        var bad = new Screen().Click("OK");
        Assert.Equal(1, bad.Main("deliver", box, "gus@example.com", "soon"));
        Assert.Contains("How long should the offer stay open?", bad.Said);
        Assert.Equal(1, new Screen().Click("OK").Main("deliver", NewFile("plain.txt", "x"), "gus@example.com", "7d"));
    }

    [Fact]
    public void SendFilesAsksWhoThenRetypesANewAddressAndQueues()
    {
        var f = NewFile("photo.txt", "a picture");
        // Send with an empty To keeps the window open.
        var s = new Screen()
            .Click("Send")
            .Click("Send", form => Screen.Named<ComboBox>(form, "to").Text = "hal@example.com")
            .Click("OK", form => Screen.Named<TextBox>(form, "answer").Text = "HAL@example.com")
            .Click("OK");
        Assert.Equal(0, s.Main("send", f));
        Assert.Contains("On its way to hal@example.com", s.Said);
        var item = SendQueue.Load().Find(i => i.Email == "hal@example.com")!;
        Assert.True(File.Exists(item.FilePath));
        Assert.Equal(Path.Combine(Home, "SPookY Outbox"), Path.GetDirectoryName(item.FilePath));

        // Opening it from the Outbox describes it without decrypting it.
        var o = new Screen().Click("OK");
        Assert.Equal(0, o.Main(item.FilePath));
        Assert.Contains("waiting in your SPookY Outbox to go to hal@example.com", o.Said);
    }

    [Fact]
    public void ThePagePicksSendsAndListsWhatIsWaiting()
    {
        Assert.Null(Book.AddPending("Ivy", "ivy@example.com"));
        var a = NewFile("a.txt", "first");
        var b = NewFile("b.txt", "second");
        var s = new Screen().Pick(a).Pick(b);
        var (_, first) = s.Route("GET", "/spooky/pick");
        var id = first.GetProperty("items")[0].GetProperty("id").GetString()!;
        var (_, second) = s.Route("GET", "/spooky/pick");
        var id2 = second.GetProperty("items")[0].GetProperty("id").GetString()!;
        Assert.Equal(2, s.Route("GET", "/spooky/picked").Json.GetProperty("items").GetArrayLength());
        Assert.Equal(200, s.Route("POST", "/spooky/unpick", new { id = id2 }).Status);
        Assert.Equal(1, s.Route("GET", "/spooky/picked").Json.GetProperty("items").GetArrayLength());

        Assert.Equal(400, s.Route("POST", "/spooky/send", new { ids = new[] { id }, email = "nobody@example.com" }).Status);
        var (status, sent) = s.Route("POST", "/spooky/send", new { ids = new[] { id }, email = "ivy@example.com", ttl = 3600 });
        Assert.Equal(("ok", 200), (sent.GetProperty("ok").GetString(), status));
        Assert.Empty(s.Route("GET", "/spooky/picked").Json.GetProperty("items").EnumerateArray());

        var waiting = s.Route("GET", "/spooky/waiting").Json.GetProperty("waiting").EnumerateArray().First(w => w.GetProperty("email").GetString() == "ivy@example.com");
        Assert.Equal("a.txt.SPookY", waiting.GetProperty("what").GetString());
        Assert.Equal("for 1 hour", waiting.GetProperty("when").GetString());
        Assert.Equal(404, s.Route("POST", "/spooky/cancel", new { ticket = "0" }).Status);
    }
}

using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using SpookyDispatch;
using static Garrolia.Tests.Computer;

namespace Garrolia.Tests;

/// <summary>The agent delivering the send queue with GarroliaLink, to another pretend computer, through the server and data-channel stand-ins.</summary>
public class DeliveryTests : IClassFixture<Computer>
{
    readonly Computer _c;
    public DeliveryTests(Computer c) => _c = c;

    /// <summary>The agent's waiting list, which knows what its deliveries are doing.</summary>
    JsonElement Waiting(string ticket) =>
        _c.Agent("GET", "/spooky/waiting").Item2.GetProperty("waiting").EnumerateArray().FirstOrDefault(w => w.GetProperty("ticket").GetString() == ticket);


    string Locked(string name)
    {
        var f = Path.Combine(Home, name);
        File.WriteAllText(f, "for " + name);
        Assert.Contains("Locked:", _c.Link("", "lock", f));
        File.Delete(f);
        return f + ".SPookY";
    }

    [Fact]
    public void AQueuedDeliveryRunsGarroliaLinkToTheEnd()
    {
        var box = Locked("gift.txt");
        Assert.Equal(0, new Screen().Click("OK").Main("deliver", box, "mo@example.com", "2h"));
        var ticket = SendQueue.Load().Find(i => i.FilePath == box)!.Ticket;

        // The agent takes it up: the server learns the ticket, and the waiting list shows it under way.
        using var http = new HttpClient();
        string id = "";
        for (int i = 0; i < 60 && id == ""; i++)
        {
            var r = http.GetAsync(_c.Server + "/api/link/ticket/" + ticket).Result;
            if (r.IsSuccessStatusCode) id = JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.GetProperty("id").GetString()!;
            else Thread.Sleep(500);
        }
        Assert.NotEqual("", id);
        Assert.NotEqual("", Waiting(ticket).GetProperty("status").GetString());
        Assert.True(SendQueue.Load().Find(i => i.FilePath == box)!.Invited);

        // Mo's computer receives it; the sender confirms the code in Garrolia's dialog.
        var home3 = _c.Another("mo");
        using var enter = PressEnter();
        using var recv = _c.LinkIn(home3, "Y\nSender\nsender@example.com\nsender@example.com\n", "receive", id);
        var said = recv.StandardOutput.ReadToEnd();
        recv.WaitForExit();
        Assert.Equal(0, recv.ExitCode);
        Assert.Single(Directory.GetFiles(Path.Combine(home3, "SPookY Inbox")));

        // Delivered: off the queue, and the server heard it arrived.
        for (int i = 0; i < 40 && SendQueue.Load().Exists(x => x.FilePath == box); i++) Thread.Sleep(500);
        Assert.DoesNotContain(SendQueue.Load(), x => x.FilePath == box);
        Assert.Equal(System.Net.HttpStatusCode.Conflict, http.GetAsync(_c.Server + "/api/link/ticket/" + ticket).Result.StatusCode);
        // The device GarroliaLink confirmed and saved shows in Garrolia's Rolodex page.
        var people = new Screen().Route("GET", "/spooky/rolodex").Json.GetProperty("people").EnumerateArray();
        Assert.Contains(people, p => p.GetProperty("email").GetString() == "mo@example.com" && p.GetProperty("verified").GetBoolean());
    }

    [Fact]
    public void ASendThatRingsThisDeviceArrivesWhenAcceptedAndEndsWhenDeclined()
    {
        // The device the agent peeks for: the one its peek pass names.
        string device;
        using (var pass = JsonDocument.Parse(AccountRings.PassFileText()!))
            device = DeviceKey.IdOf(Convert.FromBase64String(pass.RootElement.GetProperty("phone").GetString()!));
        // The sender: another pretend computer, ringing that device with files of its own.
        var home = _c.Another("rae");

        // Accept on the card: GarroliaLink receives it here, its question in Garrolia's safety-code window.
        var cards = Windows("SPookY: files for you");
        var codes = Windows("^SPookY safety code");
        using (var send = _c.LinkIn(home, "Y\nRae\nrae@example.com\nrae@example.com\n", "send", _c.LockedIn(home, "rung.txt"), "--devices", device))
        {
            Answer("SPookY: files for you", cards, "");
            Answer("^SPookY safety code", codes, "Ann\tann@example.com");
            Assert.True(send.WaitForExit(90000));
            Assert.Equal(0, send.ExitCode);
        }
        Assert.Single(Directory.GetFiles(Path.Combine(Home, "SPookY Inbox"), "rung*"));

        // No thanks: the sender hears it and ends with exit 4.
        cards = Windows("SPookY: files for you");
        using (var send = _c.LinkIn(home, "", "send", _c.LockedIn(home, "unwanted.txt"), "--devices", device))
        {
            Answer("SPookY: files for you", cards, "", "Tab Return");
            Assert.True(send.WaitForExit(90000));
            Assert.Equal(4, send.ExitCode);
        }
    }

    [Fact]
    public void CancelStopsADeliveryAndShredsItsFile()
    {
        var box = Locked("late.txt");
        Assert.Equal(0, new Screen().Click("OK").Main("deliver", box, "ned@example.com", "open"));
        var ticket = SendQueue.Load().Find(i => i.FilePath == box)!.Ticket;
        for (int i = 0; i < 60 && (Waiting(ticket).ValueKind != JsonValueKind.Object || Waiting(ticket).GetProperty("status").GetString() == ""); i++) Thread.Sleep(500);
        Assert.Equal(200, _c.Agent("POST", "/spooky/cancel", new { ticket }).Item1);
        Assert.DoesNotContain(SendQueue.Load(), x => x.FilePath == box);
        Assert.False(File.Exists(box));
    }
}

using System.Diagnostics;
using System.Net;
using System.Text;
using SpookyDispatch;
using SpookyKeys;
using static Garrolia.Tests.Computer;

namespace Garrolia.Tests;

/// <summary>The agent as it runs (its own process, from the layout), and the safety-code dialog GarroliaLink asks through.</summary>
public class AgentTests : IClassFixture<Computer>
{
    readonly Computer _c;
    public AgentTests(Computer c) => _c = c;

    [Fact]
    public void TheAgentAnswersTheLocalWebApiAndASecondOneEnds()
    {
        using var http = new HttpClient();
        string Get(string path, out HttpStatusCode code)
        {
            var r = http.GetAsync("http://127.0.0.1:" + _c.Port + path).Result;
            code = r.StatusCode;
            return r.Content.ReadAsStringAsync().Result;
        }
        Assert.Contains("\"status\":\"ok\"", Get("/spooky/call/hello", out var c1));
        Assert.Contains("\"pin\":", Get("/spooky/pin/status", out _));
        Assert.Contains("\"word\":", Get("/spooky/security", out _));
        Get("/spooky/nothing-here", out var c4);
        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.NotFound), (c1, c4));
        var pre = new HttpRequestMessage(HttpMethod.Options, "http://127.0.0.1:" + _c.Port + "/spooky/send");
        pre.Headers.Add("Origin", "https://caltaro.com");
        Assert.Equal("https://caltaro.com", http.SendAsync(pre).Result.Headers.GetValues("Access-Control-Allow-Origin").Single());

        using var second = _c.Start("mono", Path.Combine(Layout, "Garrolia.exe"), "agent");
        Assert.True(second.WaitForExit(30000));
        Assert.Equal(0, second.ExitCode);
    }

    [Fact]
    public void TheApiActsOnlyForTheSendPagesOrigin()
    {
        Assert.Null(SpookyDispatch.Rolodex.AddPending("Una", "una@example.com"));
        using var http = new HttpClient();
        HttpStatusCode Remove(string origin)
        {
            var r = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + _c.Port + "/spooky/rolodex/remove") { Content = new StringContent("{\"email\":\"una@example.com\"}", Encoding.UTF8, "text/plain") };
            r.Headers.Add("Origin", origin);
            return http.SendAsync(r).Result.StatusCode;
        }
        Assert.Equal(HttpStatusCode.Forbidden, Remove("https://evil.example"));
        Assert.Contains(SpookyDispatch.Rolodex.People(), p => p.Email == "una@example.com");
        Assert.Equal(HttpStatusCode.OK, Remove("https://caltaro.com"));
        Assert.DoesNotContain(SpookyDispatch.Rolodex.People(), p => p.Email == "una@example.com");
    }

    [Fact]
    public void NoInTheSafetyCodeDialogEndsBothSidesWhileNoAgentRuns()
    {
        // A receiver whose Garrolia isn't running: its safety-code dialog starts the agent, which outlives it.
        var ann = _c.Another("ann");
        var bo = _c.Another("bo");
        using var send = _c.LinkIn(ann, "Y\nBo\nbo@example.com\nbo@example.com\n", "send", _c.LockedIn(ann, "note.txt"));
        string line;
        while (!(line = send.StandardOutput.ReadLine()!).Contains("LINK ID:")) { }
        var before = Windows("^SPookY safety code");
        using var recv = _c.StartIn(bo, FreePort(), Path.Combine(Layout, "GarroliaLink", "GarroliaLink.exe"), "receive", line.Split(':')[1].Trim(), "--ask");
        try
        {
            Answer("^SPookY safety code", before, "", "Escape");
            Assert.True(recv.WaitForExit(30000) && send.WaitForExit(30000));
            Assert.Equal((3, 3), (recv.ExitCode, send.ExitCode));
        }
        finally { Running(cmd => cmd.Contains("Garrolia.exe\0agent"), bo)?.Kill(); }
    }

    [Fact]
    public void TheSetupWindowAloneSetsUpGarroliaLinkAsTheSameDevice()
    {
        // This computer before its first setup: no keys at all.
        var keys = Path.Combine(Home, ".config", ".sys_core");
        Directory.Move(keys, keys + ".away");
        try
        {
            using (var run = _c.Start("mono", Path.Combine(Layout, "Garrolia.exe"), NewFile("first.txt", "x")))
            {
                ClickOn("^I have my SPookY recovery code");
                Answer("^Welcome back$", Array.Empty<string>(), RecoveryCode.New(), "Tab");
                ClickOn("^Continue$");
                ClickOn("^Finish$");
                using (PressEnter()) Assert.True(run.WaitForExit(60000));
            }
            var id = _c.Link("", "id").Trim();
            Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", id);
            Assert.Equal(200, _c.Agent("POST", "/spooky/me", new { name = "Me", emails = new[] { "me@example.com" } }).Item1);
            var (status, card) = _c.Agent("GET", "/spooky/mycard");
            Assert.Equal((200, id), (status, card.GetProperty("devices")[0].GetProperty("id").GetString()));
        }
        finally
        {
            if (Directory.Exists(keys)) Directory.Delete(keys, true);
            Directory.Move(keys + ".away", keys);
        }
    }

    static string Confirm(Screen s, params string[] args)
    {
        var was = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { s.Main(new[] { "confirm" }.Concat(args).ToArray()); }
        finally { Console.SetOut(was); }
        return sw.ToString();
    }

    [Fact]
    public void ConfirmPrintsWhoWasConfirmedAndNothingWhenDeclined()
    {
        var yes = new Screen().Click("The codes match", f =>
        {
            Screen.Named<TextBox>(f, "name").Text = "Jo";
            Screen.Named<TextBox>(f, "email").Text = "jo@example.com";
        });
        Assert.StartsWith("OK\tJo\tjo@example.com", Confirm(yes, "new", "receive", "1234-5678-9012", "ABCD-EF01-2345", "", "", ""));
        Assert.Contains("1234-5678-9012", yes.Said);

        var no = new Screen().Click("No");
        Assert.Equal("", Confirm(no, "verify", "send", "1111-2222-3333", "ABCD-EF01-2345", "Jo", "jo@example.com", ""));
        var show = new Screen().Click("OK");
        Assert.Equal("", Confirm(show, "show", "send", "1111-2222-3333", "ABCD-EF01-2345", "", "", ""));
        Assert.Contains("1111-2222-3333", show.Said);
    }

    [Fact]
    public void TheFirstRunWithoutAKeyOpensTheSetupWindow()
    {
        var dk = Path.Combine(Home, ".config", ".sys_core", "cache.dk");
        File.Move(dk, dk + ".away");
        try
        {
            var f = Path.Combine(Home, "first.txt");
            File.WriteAllText(f, "x");
            // A new key's recovery code is printed before the window is closed.
            using var printer = new Printer();
            var s = new Screen().Click("I'm new to SPookY on this computer\nI don't have a recovery code for it yet").Click("Print it").Click("OK")
                .On("Set up SPookY on this computer", w => w.Close()).Click("Yes");
            Assert.Equal(0, s.Main(f));
            Assert.Contains("Set up SPookY on this computer", s.Said);
            Assert.StartsWith("Paper ", printer.Printed);
        }
        finally { File.Move(dk + ".away", dk); }
    }
}

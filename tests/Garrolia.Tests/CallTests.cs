using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using SpookyDispatch;
using static Garrolia.Tests.Computer;

namespace Garrolia.Tests;

/// <summary>Calls, texts and rings: the windows, and No thanks reaching whoever rang.</summary>
public class CallTests : IClassFixture<Computer>
{
    readonly Computer _c;
    public CallTests(Computer c) => _c = c;

    JsonElement Server(string method, string path, object? body = null)
    {
        using var http = new HttpClient();
        var r = method == "GET" ? http.GetAsync(_c.Server + path).Result
            : http.PostAsync(_c.Server + path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).Result;
        return JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.Clone();
    }

    [Fact]
    public void ARingShowsTheRingingWindowAndNoThanksDeclines()
    {
        var id = Server("POST", "/api/link/offer", new { sdp = "v=0" }).GetProperty("id").GetString()!;
        Server("POST", "/api/link/ring", new { id, devices = new[] { "1A2B-3C4D-5E6F" } });
        var s = new Screen().Click("No thanks");
        Assert.Equal(0, s.Main("ring", id));
        Assert.Equal("declined", Server("GET", "/api/call/live/" + id).GetProperty("status").GetString());

        // Accepting a text ring opens the text page, named in the window.
        var t = new Screen().Click("Accept").Click("Close");
        Assert.Equal(0, t.Main("textring", id));
        Assert.Contains(_c.Server + "/#text=", t.Said);
    }

    [Fact]
    public void CallAndTextWindowsOpenTheirPagesForWhoIsCalled()
    {
        var s = new Screen().Click("Close");
        Assert.Equal(0, s.Main("call", "kim@example.com", "meet"));
        var link = s.Seen.SelectMany(x => x.Split('\n')).First(l => l.StartsWith(_c.Server + "/#call="));
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(link.Substring(link.IndexOf('=') + 1).Replace('-', '+').Replace('_', '/').PadRight((link.Length - link.IndexOf('=') + 2) / 4 * 4, '=')));
        Assert.Contains("\"role\":\"caller\"", json);
        Assert.Contains("\"email\":\"kim@example.com\"", json);
        Assert.Contains("\"devices\":\"meet\"", json);

        // Through the agent, as the page asks: the call window opens as its own program.
        Assert.Equal(200, _c.Agent("POST", "/spooky/text/start", new { email = "kim@example.com" }).Item1);
        var window = Running(cmd => cmd.Contains("Garrolia.exe\0text\0kim@example.com"));
        Assert.NotNull(window);
        window!.Kill();
        Assert.Equal(400, new Screen().Route("POST", "/spooky/call/start", new { email = "not an email" }).Status);
    }
}

/// <summary>The call page's signing and checking between two pretend computers, each with its own agent.</summary>
public class CallSigningTests : IClassFixture<Computer>
{
    readonly Computer _c;
    public CallSigningTests(Computer c) => _c = c;

    static JsonElement Post(int port, string path, object body)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        var r = http.PostAsync("http://127.0.0.1:" + port + path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).Result;
        return JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.Clone();
    }


    [Fact]
    public void TwoComputersSignCheckAndConfirmACall()
    {
        // The other computer: its own home, keys and agent.
        var home2 = _c.Another("callee");
        int port2 = FreePort();
        using var agent2 = _c.StartIn(home2, port2, "mono", Path.Combine(Layout, "Garrolia.exe"), "agent");
        try
        {
            using (var http = new HttpClient())
                for (int i = 0; i < 100; i++) { try { http.GetAsync("http://127.0.0.1:" + port2 + "/spooky/call/hello").Wait(); break; } catch { Thread.Sleep(200); } }

            const string fpA = "a=fingerprint:sha-256 AA:BB:CC:DD", fpB = "a=fingerprint:sha-256 11:22:33:44";
            var offer = Post(_c.Port, "/spooky/call/sign", new { role = "offer", sdp = "v=0\r\no=- 1 1 IN IP4 0.0.0.0\r\n" + fpA + "\r\n" });
            Assert.Equal("ok", offer.GetProperty("status").GetString());
            var o = offer.GetProperty("sdp").GetString()!;
            var answer = Post(port2, "/spooky/call/sign", new { role = "answer", sdp = "v=0\r\no=- 2 2 IN IP4 0.0.0.0\r\n" + fpB + "\r\n", offer = o });
            var a = answer.GetProperty("sdp").GetString()!;
            // A forged offer doesn't get an answer signed.
            Assert.Equal("bad", Post(port2, "/spooky/call/sign", new { role = "answer", sdp = "v=0\r\n" + fpB, offer = o.Replace("AA:BB", "AA:BC") }).GetProperty("status").GetString());

            var caller = Post(_c.Port, "/spooky/call/check", new { role = "caller", offer = o, answer = a, email = "lee@example.com" });
            Assert.Equal(("ok", false), (caller.GetProperty("status").GetString(), caller.GetProperty("auto").GetBoolean()));
            var callee = Post(port2, "/spooky/call/check", new { role = "callee", offer = o, answer = a });
            Assert.Equal("ok", callee.GetProperty("status").GetString());
            Assert.Equal("bad", Post(port2, "/spooky/call/check", new { role = "caller", offer = o, answer = a }).GetProperty("status").GetString());

            // The caller confirms the safety code in its dialog; the callee's device joins lee's card.
            using var enter = PressEnter();
            var confirmed = Post(_c.Port, "/spooky/call/confirm", new { role = "caller", offer = o, answer = a, email = "lee@example.com" });
            Assert.Equal(("ok", true), (confirmed.GetProperty("status").GetString(), confirmed.GetProperty("saved").GetBoolean()));
            Assert.Equal(caller.GetProperty("device").GetString(), SpookyDispatch.Rolodex.DevicesOf("lee@example.com")[0].Id);
            // Now the Rolodex vouches for it: no prompt, unless the code is asked to be shown.
            Assert.Equal("auto", Post(_c.Port, "/spooky/call/confirm", new { role = "caller", offer = o, answer = a, email = "lee@example.com" }).GetProperty("auto").GetString());
            Assert.Equal("ok", Post(_c.Port, "/spooky/call/show", new { role = "caller", offer = o, answer = a, email = "lee@example.com" }).GetProperty("status").GetString());
        }
        finally { try { agent2.Kill(); } catch { } }
    }
}

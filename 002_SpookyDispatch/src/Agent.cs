using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using SpookyKeys;

namespace SpookyDispatch;

/// <summary>
/// The part that runs by itself: the tray icon, the local web API the send page talks to, the send queue
/// delivered with GarroliaLink, and the rings for this device.
/// </summary>
static class Agent
{
    /// <summary>The local web API's port: GARROLIA_AGENT_PORT, else this.</summary>
    public const int DefaultPort = 47315;
    const string PageOrigin = "https://caltaro.com";

    static NotifyIcon? _tray;
    static SynchronizationContext? _ui;
    static readonly object Gate = new();
    static readonly Dictionary<string, (Process Proc, string Now)> _running = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, DateTime> _lastTry = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> _rung = new();
    static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

    public static int Port => int.TryParse(Environment.GetEnvironmentVariable("GARROLIA_AGENT_PORT"), out var p) ? p : DefaultPort;

    /// <summary>The app icon, embedded in the program.</summary>
    public static Icon LoadIcon()
    {
        try
        {
            using var s = typeof(Agent).Assembly.GetManifestResourceStream("Garrolia.app.ico");
            if (s != null) return new Icon(s);
        }
        catch { }
        return SystemIcons.Application;
    }

    /// <summary>First run: the setup window, for the file that couldn't be opened without a key.</summary>
    public static void EnsureUserKey(string? forFile)
    {
        if (Program.FindNodeKey() == null) SetupWindow.Run(forFile);
    }

    /// <summary>What a delivery of this outbox file is doing right now, for the waiting list.</summary>
    public static string NowFor(string path)
    {
        lock (Gate) return _running.TryGetValue(path, out var r) ? r.Now : "";
    }

    /// <summary>Stops a running delivery of it, takes it off the queue, and shreds the outbox file with its pieces.</summary>
    public static void CancelSendFromWeb(string path)
    {
        lock (Gate) if (_running.TryGetValue(path, out var r)) { try { r.Proc.Kill(); } catch { } _running.Remove(path); }
        SendQueue.Edit(l => l.RemoveAll(x => string.Equals(x.FilePath, path, StringComparison.OrdinalIgnoreCase)));
        if (Program.FindNodeKey() is { } key) SpookyOutbox.Shred(path, key);
    }

    public static int Run(bool hello)
    {
        // One agent per session: a second one ends at once.
        using var single = new Mutex(true, @"Local\GarroliaAgent", out bool first);
        if (!first) return 0;
        Application.EnableVisualStyles();
        var ctx = new ApplicationContext();
        var holder = new Form { ShowInTaskbar = false, Opacity = 0, Size = new Size(1, 1), StartPosition = FormStartPosition.Manual, Location = new Point(-2000, -2000) };
        holder.Show(); holder.Hide();
        _ui = SynchronizationContext.Current;

        var menu = new ContextMenuStrip();
        var status = new ToolStripMenuItem("SPookY is running") { Tag = "status", Enabled = false };
        menu.Items.Add(status);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Send files…", null, (s, e) => Relaunch("send"));
        menu.Items.Add("Rolodex", null, (s, e) => Relaunch("rolodex"));
        menu.Items.Add("PIN", null, (s, e) => Relaunch("pin"));
        menu.Items.Add("Drive check", null, (s, e) => Relaunch("drivecheck"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (s, e) => ctx.ExitThread());
        Theme.Menu(menu);
        _tray = new NotifyIcon { Icon = LoadIcon(), Text = "SPookY", Visible = true, ContextMenuStrip = menu };

        HttpListener? web = null;
        try { web = Listen(); }
        catch (Exception ex) { status.Text = "The send page can't reach SPookY: " + ex.Message; }

        // Left from an earlier run: drives, recent links and Notepad tabs. Written for Windows; here they find nothing.
        var recovered = Program.SweepLeftoverDrives();
        Program.ScrubRecentLinks();
        Program.ScrubNotepadTabs();
        if (recovered.Count > 0) Say("Recovered what was left open on a SPookY drive:\n" + string.Join("\n", recovered));
        if (hello) Say("SPookY is running. It delivers what you send and tells you when it arrives.");

        AccountRings.Mark(false);
        if (Program.FindNodeKey() != null) AccountRings.WritePass();
        var tick = new System.Windows.Forms.Timer { Interval = 2000 };
        tick.Tick += (s, e) =>
        {
            AccountRings.Tick();
            // A key made after the agent started (the first-run setup) gets its peek pass here. Find, not
            // FindNodeKey: this runs every tick, and a key the chip won't open mustn't hold the tray for seconds.
            if (AccountRings.PassFileText() == null && ChipKey.Find() != null) AccountRings.WritePass();
            WorkQueue();
            CheckRings();
        };
        tick.Start();

        Application.Run(ctx);

        tick.Stop();
        try { web?.Stop(); } catch { }
        lock (Gate) foreach (var r in _running.Values) try { r.Proc.Kill(); } catch { }
        _tray.Visible = false;
        AccountRings.Mark(false);
        AccountRings.Gone();
        return 0;
    }

    static void Relaunch(string command)
    {
        try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!, command) { UseShellExecute = false }); } catch { }
    }

    /// <summary>A note from the tray.</summary>
    static void Say(string text)
    {
        void show() { try { _tray?.ShowBalloonTip(8000, "SPookY", text, ToolTipIcon.Info); } catch { } }
        if (_ui != null) _ui.Post(_ => show(), null); else show();
        Console.WriteLine("SPookY: " + text.Replace('\n', ' '));
    }

    // ---------------- the local web API ----------------

    static HttpListener Listen()
    {
        var l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        l.Start();
        new Thread(() =>
        {
            while (l.IsListening)
            {
                HttpListenerContext c;
                try { c = l.GetContext(); } catch { break; }
                // Each request on its own thread: one can hold a file dialog open for minutes.
                var t = new Thread(() => Serve(c)) { IsBackground = true };
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
            }
        }) { IsBackground = true, Name = "GarroliaWeb" }.Start();
        return l;
    }

    static void Serve(HttpListenerContext c)
    {
        var res = c.Response;
        try
        {
            res.AddHeader("Access-Control-Allow-Origin", PageOrigin);
            res.AddHeader("Access-Control-Allow-Methods", "GET, POST");
            res.AddHeader("Access-Control-Allow-Headers", "Content-Type");
            // Only the send page acts through this API: a request from any other web page is refused.
            var origin = c.Request.Headers["Origin"];
            if (origin != null && origin != PageOrigin) { res.StatusCode = 403; return; }
            if (c.Request.HttpMethod == "OPTIONS") { res.StatusCode = 204; return; }
            string body;
            using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            var answer = WebSend.Handle(c.Request.HttpMethod, c.Request.Url!.PathAndQuery, body)
                         ?? (404, JsonSerializer.Serialize(new { ok = "bad", message = "SPookY has no such page." }));
            var bytes = Encoding.UTF8.GetBytes(answer.Item2);
            res.StatusCode = answer.Item1;
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
        }
        catch { try { res.StatusCode = 500; } catch { } }
        finally { try { res.Close(); } catch { } }
    }

    // ---------------- the send queue ----------------

    static void WorkQueue()
    {
        List<SendQueue.Item> items;
        try { items = SendQueue.Load(); } catch { return; }
        foreach (var it in items)
        {
            lock (Gate) if (_running.ContainsKey(it.FilePath)) continue;
            if (DateTime.TryParse(it.Until, null, System.Globalization.DateTimeStyles.RoundtripKind, out var until) && until.ToUniversalTime() < DateTime.UtcNow)
            {
                End(it, "The offer of " + Program.WaitingName(it.FilePath) + " to " + it.Email + " ran out before they took it. It wasn't sent.");
                continue;
            }
            lock (Gate) if (_lastTry.TryGetValue(it.FilePath, out var last) && DateTime.UtcNow - last < RetryAfter) continue;
            if (!File.Exists(it.FilePath)) { End(it, null); continue; }
            Deliver(it);
        }
    }

    static void End(SendQueue.Item it, string? why)
    {
        SendQueue.Edit(l => l.RemoveAll(x => x.FilePath == it.FilePath));
        lock (Gate) _lastTry.Remove(it.FilePath);
        if (why != null) Say(why);
    }

    internal static string LinkExe()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "GarroliaLink", "GarroliaLink.exe");
        return File.Exists(exe) ? exe : "GarroliaLink.exe";
    }

    /// <summary>Runs GarroliaLink send for one item; its @progress lines feed NowFor.</summary>
    static void Deliver(SendQueue.Item it)
    {
        var psi = new ProcessStartInfo(LinkExe()) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "send", it.FilePath, it.Email, "--ticket", it.Ticket }) psi.ArgumentList.Add(a);
        bool invite = !it.Invited && it.Devices == "";
        if (invite) psi.ArgumentList.Add("--invite");
        if (it.Verify) psi.ArgumentList.Add("--verify");
        if (it.Devices != "") { psi.ArgumentList.Add("--devices"); psi.ArgumentList.Add(it.Devices); }
        psi.ArgumentList.Add("--ask");
        Process p;
        try { p = new Process { StartInfo = psi, EnableRaisingEvents = true }; p.Start(); }
        catch (Exception ex) { lock (Gate) _lastTry[it.FilePath] = DateTime.UtcNow; Say("SPookY couldn't start GarroliaLink: " + ex.Message); return; }
        if (invite) SendQueue.Edit(l => { foreach (var x in l) if (x.FilePath == it.FilePath) x.Invited = true; });
        lock (Gate) { _running[it.FilePath] = (p, "Waiting for " + it.Email + "'s computer"); _lastTry[it.FilePath] = DateTime.UtcNow; }
        p.OutputDataReceived += (s, e) =>
        {
            var m = Regex.Match(e.Data ?? "", @"^@progress (\d+) (\d+) (\d+) (\d+) (.*)$");
            if (!m.Success) return;
            long sent = long.Parse(m.Groups[3].Value), total = long.Parse(m.Groups[4].Value);
            var now = "Sending " + m.Groups[1].Value + " of " + m.Groups[2].Value + ": " + m.Groups[5].Value + " (" + (total > 0 ? sent * 100 / total : 100) + "%)";
            lock (Gate) if (_running.ContainsKey(it.FilePath)) _running[it.FilePath] = (p, now);
        };
        p.ErrorDataReceived += (s, e) => { };
        p.Exited += (s, e) =>
        {
            int code; try { code = p.ExitCode; } catch { code = 1; }
            bool cancelled;
            lock (Gate) { cancelled = !_running.ContainsKey(it.FilePath); _running.Remove(it.FilePath); }
            if (cancelled) return;
            string what = Program.WaitingName(it.FilePath);
            if (code == 0) End(it, what + " arrived at " + it.Email + ".");
            else if (code == 3) End(it, what + " wasn't sent to " + it.Email + ": the safety code wasn't confirmed.");
            else if (code == 4) End(it, it.Email + " clicked No thanks, so " + what + " wasn't sent.");
            // 2 (nobody answered) and anything else: tried again later, until the offer runs out.
        };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
    }

    // ---------------- rings for this device ----------------

    static DateTime _lastRingCheck = DateTime.MinValue;

    /// <summary>
    /// Asks the server, with this account's own peek pass, whether a send is ringing this device; a card
    /// comes up for each new one.
    /// </summary>
    static void CheckRings()
    {
        if (DateTime.UtcNow - _lastRingCheck < TimeSpan.FromSeconds(4)) return;
        _lastRingCheck = DateTime.UtcNow;
        var pass = AccountRings.PassFileText();
        if (pass == null) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                var resp = http.PostAsync(SpookyPackage.Server + "/api/call/peek", new System.Net.Http.StringContent(pass, Encoding.UTF8, "application/json")).Result;
                using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result);
                bool ringing = doc.RootElement.TryGetProperty("ringing", out var r) && r.ValueKind == JsonValueKind.True;
                AccountRings.Mark(ringing);
                var id = doc.RootElement.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
                if (!ringing || !Regex.IsMatch(id, "^[0-9a-f]{32}$")) return;
                lock (Gate) if (!_rung.Add(id)) return;
                _ui?.Post(__ => RingCard(id), null);
            }
            catch { }
        });
    }

    /// <summary>
    /// A card: someone wants to send files to this device. Accept fetches them as a receive link does
    /// (GarroliaLink receive, its prompts back here); No thanks tells the sender.
    /// </summary>
    static void RingCard(string id)
    {
        var card = CallWindow.Ringing("SPookY: files for you",
            "Someone in your Rolodex wants to send files to this computer.\n\nAccept, and they come straight here, sealed to this computer.");
        card.FormClosed += (s, e) =>
        {
            if (card.DialogResult == DialogResult.Yes)
            {
                var psi = new ProcessStartInfo(LinkExe()) { UseShellExecute = false, CreateNoWindow = true };
                foreach (var a in new[] { "receive", id, "--ask" }) psi.ArgumentList.Add(a);
                try { Process.Start(psi); } catch (Exception ex) { Say("SPookY couldn't start GarroliaLink: " + ex.Message); }
            }
            else CallWindow.Decline(id);
        };
        card.Show();
    }
}

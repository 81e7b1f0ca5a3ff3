using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace SpookyDispatch;

/// <summary>
/// SPookY calls for other Windows accounts on the same computer.
///
/// All Windows accounts on the machine share one folder. SPookY drops a
/// file there while a call is ringing for its account, and the SPookY of
/// any OTHER account that is on screen notices it and shows a card
/// offering to switch accounts. For accounts whose SPookY isn't running,
/// the server is asked instead, using a pass that account left behind.
/// </summary>
internal static class AccountRings
{
    /// <summary>
    /// A ring file, or a server answer in _peeked, counts only if it is younger than 12 seconds. A
    /// ringing SPookY must keep rewriting its file, and one that crashed mid-call stops showing
    /// after 12 seconds.
    /// </summary>
    private static readonly TimeSpan Fresh = TimeSpan.FromSeconds(12);
    private static DateTime _lastAlive = DateTime.MinValue;
    private static DateTime _lastPeek = DateTime.MinValue;
    // name -> when the server last said a call is ringing for that account
    private static readonly Dictionary<string, DateTime> _peeked = new();
    private static readonly HttpClient PeekHttp = new() { Timeout = TimeSpan.FromSeconds(8) };

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSDisconnectSession(IntPtr server, int sessionId, bool wait);

    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SPookY", "Rings");

    /// Files are named by the account's SID, so each account's files can
    /// be told apart from the others'.
    private static string? _sid;
    private static string Sid => _sid ??= WindowsIdentity.GetCurrent().User?.Value ?? "";
    private static string MyFile => Path.Combine(Dir, Sid + ".ring");

    private static Form? _card;
    private static Label _text = null!;
    private static string _shownFor = "";
    private static string _notNow = "";
    /// <summary>
    /// Starts with an empty name field, so the first tick does not log "no call waiting".
    /// </summary>
    private static string _lastSeen = "||";

    private static bool? _lastMark;

    /// Called by SPookY itself, which is the only thing that knows whether
    /// a call is ringing for this account.
    public static void Mark(bool on)
    {
        try
        {
            if (Sid == "") { Log("no account id, so no note"); return; }
            if (on)
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(MyFile, Environment.UserName);
            }
            else if (File.Exists(MyFile))
            {
                File.Delete(MyFile);
            }

            // Logs only on a change, and logs "off" only after an "on". Repeated off calls, or the
            // first call when there is no previous mark, write nothing.
            if (_lastMark != on && (on || _lastMark == true)) Log(on ? "note written: a call is ringing here" : "note removed");
            _lastMark = on;
        }
        catch (Exception ex)
        {
            Log("couldn't " + (on ? "write" : "remove") + " the note: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Proof, on disk, of what this path actually did.</summary>
    public static void Log(string what)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Characters outside word characters, dot and hyphen become "_", so the user name is
            // safe in a file name.
            var name = "log-" + System.Text.RegularExpressions.Regex.Replace(Environment.UserName, @"[^\w.-]", "_") + ".txt";
            var log = Path.Combine(Dir, name);
            // Past 60,000 bytes the log is deleted and started afresh, not trimmed.
            if (File.Exists(log) && new FileInfo(log).Length > 60_000) File.Delete(log);
            var here = Process.GetCurrentProcess().SessionId; // which Windows session this copy of SPookY is actually in
            File.AppendAllText(log,
                DateTime.Now.ToString("MM-dd HH:mm:ss") + "  [session " + here + (OnScreen() ? ", on screen" : ", not on screen") + "]  " + what + Environment.NewLine);
        }
        catch { }
    }

    private static bool Recent(string file) => DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < Fresh;

    // Identity that holds while this account is signed OUT, so another
    // account's SPookY can still ask the server if a call is ringing for it.
    private static string PassFile => Path.Combine(Dir, Sid + ".pass");
    private static string AliveFile => Path.Combine(Dir, Sid + ".alive");

    /// Called when this account's SPookY exits on purpose, so other
    /// accounts know it is no longer running.
    public static void Gone() { try { if (Sid != "" && File.Exists(AliveFile)) File.Delete(AliveFile); } catch { } }

    /// <summary>
    /// A pass signed for this account, saying "I am this name, and this
    /// machine with this public key is mine." Another account's SPookY
    /// sends it to the server to ask whether a call is ringing here.
    /// </summary>
    public static void WritePass()
    {
        try
        {
            if (Sid == "") return;
            // Keep a pass that is still good for more than a week and was made for this account.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A damaged pass is not kept: a new one is made below.
            if (File.Exists(PassFile))
                try
                {
                    using var old = JsonDocument.Parse(File.ReadAllText(PassFile));
                    // The pass is kept only while it has more than 7 days left. Passes last 30
                    // days, so one made on day 0 is remade from about day 23 on.
                    if (old.RootElement.TryGetProperty("until", out var u) && u.GetInt64() > now + 7 * 24 * 3600
                        && old.RootElement.TryGetProperty("name", out var n) && n.GetString() == Environment.UserName) return;
                }
                catch (Exception ex) { Log("the peek pass couldn't be read, so a new one is made: " + ex.Message); }
            var key = Platform.MyPublicKey(); if (key == null) return;
            // The first 6 bytes of the key's SHA-256 give 12 hex digits, grouped 4-4-4 below, for
            // example "0A1B-2C3D-4E5F".
            var hex = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(key), 0, 6);
            var pid = hex[..4] + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4);
            // 30 days is 2,592,000 seconds.
            var until = now + 30L * 24 * 3600;
            // Binds the checks, so a pass meant for one computer or one purpose can't be used as another
            var msg = Encoding.ASCII.GetBytes("SPookY-peek-v1\n" + pid + "\n" + until);
            if (!Platform.SignForCall(msg, out var reply, out var p, out var err)) { Log("couldn't make the peek pass: " + err); return; }
            Directory.CreateDirectory(Dir);
            File.WriteAllText(PassFile, JsonSerializer.Serialize(new
            {
                name = Environment.UserName,
                phone = Convert.ToBase64String(p),
                until,
                sig = Convert.ToBase64String(reply),
            }));
            Log("peek pass made (good for 30 days), so a call can show here even while this account is signed out");
        }
        catch (Exception ex) { Log("couldn't make the peek pass: " + ex.Message); }
    }

    /// This account's own pass, as sent to the server; null before WritePass made one.
    internal static string? PassFileText() { try { return File.Exists(PassFile) ? File.ReadAllText(PassFile) : null; } catch { return null; } }

    /// Asks the server whether a call is ringing for any other account on
    /// this computer whose SPookY isn't running, using the pass that
    /// account left behind.
    private static void PeekForSignedOut()
    {
        // At most one round every 5 seconds, and never two at once; the finally below clears the
        // busy flag.
        if (_peekBusy || DateTime.UtcNow - _lastPeek < TimeSpan.FromSeconds(5)) return;
        _lastPeek = DateTime.UtcNow;
        _peekBusy = true;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                if (!Directory.Exists(Dir)) return;
                foreach (var pf in Directory.GetFiles(Dir, "*.pass"))
                {
                    var acct = Path.GetFileNameWithoutExtension(pf); // the account's Windows SID, which is what the file is named by
                    if (string.Equals(acct, Sid, StringComparison.OrdinalIgnoreCase)) continue; // that's this account, local calls cover it
                    // Only accounts whose SPookY isn't running right now; a running
                    // one writes its own ring file.
                    var alive = Path.Combine(Dir, acct + ".alive");
                    // The alive file is refreshed every 30 seconds. Going 90 seconds without a
                    // refresh means about three missed refreshes before the account counts as not
                    // running.
                    if (File.Exists(alive) && DateTime.UtcNow - File.GetLastWriteTimeUtc(alive) < TimeSpan.FromSeconds(90)) continue;
                    try
                    {
                        var json = File.ReadAllText(pf);
                        // The name is used both as the card text and as the key in _peeked. It
                        // keeps only letters, digits, space and . _ ' -, and is cut to 40
                        // characters.
                        string name; using (var d = JsonDocument.Parse(json)) name = System.Text.RegularExpressions.Regex.Replace(d.RootElement.GetProperty("name").GetString() ?? "", @"[^\p{L}\p{N} ._'-]", "");
                        if (name.Length > 40) name = name[..40];
                        if (name == "") continue;

                        using var resp = await PeekHttp.PostAsync(SpookyPackage.Server + "/api/call/peek", new StringContent(json, Encoding.UTF8, "application/json"));
                        // A failed request leaves the old entry alone, and it ages out after 12
                        // seconds.
                        if (!resp.IsSuccessStatusCode) continue;
                        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                        bool ringing = doc.RootElement.TryGetProperty("ringing", out var r) && r.ValueKind == JsonValueKind.True;
                        lock (_peeked)
                        {
                            bool had = _peeked.ContainsKey(name);
                            // "Ringing" refreshes the time and "not ringing" removes the name.
                            // Entries are only asked about while this account is on screen, and
                            // expire through Fresh once asking stops.
                            if (ringing) _peeked[name] = DateTime.UtcNow; else _peeked.Remove(name);
                            if (ringing && !had) Log("a call is ringing for " + name + ", who is signed out (asked with their peek pass)");
                        }
                    }
                    catch { } // one account's pass going wrong never stops the rest being asked
                }
            }
            catch { }
            finally { _peekBusy = false; }
        });
    }
    private static volatile bool _peekBusy;

    /// Names of people a call is ringing for on another Windows account,
    /// whether learned from the server or through a fresh ring file.
    private static List<string> Waiting()
    {
        var waiting = new List<string>();
        // Names can come from both the server and a ring file, so duplicates are skipped.
        lock (_peeked) foreach (var kv in _peeked) if (DateTime.UtcNow - kv.Value < Fresh && !waiting.Contains(kv.Key)) waiting.Add(kv.Key);
        if (!Directory.Exists(Dir)) return waiting;
        foreach (var file in Directory.GetFiles(Dir, "*.ring"))
        {
            try
            {
                if (string.Equals(Path.GetFileNameWithoutExtension(file), Sid, StringComparison.OrdinalIgnoreCase)) continue;
                if (!Recent(file)) continue;
                var name = System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(file).Trim(), @"[^\p{L}\p{N} ._'-]", "");
                if (name.Length > 40) name = name[..40];
                if (name != "" && !waiting.Contains(name)) waiting.Add(name);
            }
            catch { }
        }
        return waiting;
    }

    // True when this Windows session is the one on the console screen.
    private static bool OnScreen()
    {
        // If the check fails, this account is treated as on screen, so a card can still appear.
        try { return WTSGetActiveConsoleSessionId() == Process.GetCurrentProcess().SessionId; }
        catch { return true; }
    }

    private static void SwitchAccount()
    {
        // -1 means the current session and false means don't wait. If the call fails or throws,
        // tsdiscon.exe is tried instead.
        try { if (WTSDisconnectSession(IntPtr.Zero, -1, false)) return; } catch { }
        try
        {
            var psi = new ProcessStartInfo("tsdiscon.exe") { UseShellExecute = false, CreateNoWindow = true };
            Process.Start(psi)?.Dispose();
        }
        catch { }
    }

    public static void Tick()
    {
        string show = "";
        // "I am here". Refreshed every half minute; a file that stops being refreshed
        // is a SPookY that closed or crashed, so other accounts ask the server instead.
        if (DateTime.UtcNow - _lastAlive > TimeSpan.FromSeconds(30))
        {
            // Readers judge liveness by this write time, against the 90-second limit.
            try { Directory.CreateDirectory(Dir); File.WriteAllText(AliveFile, ""); File.SetLastWriteTimeUtc(AliveFile, DateTime.UtcNow); }
            catch { }
            _lastAlive = DateTime.UtcNow;
        }
        try { if (OnScreen()) PeekForSignedOut(); } catch { }
        try
        {
            bool imRinging = File.Exists(MyFile) && Recent(MyFile);
            bool onScreen = OnScreen();
            var waiting = Waiting();
            // One string holds all three inputs, for example "A and B|True|False". A log line is
            // written only when one of them changes.
            var seen = string.Join(" and ", waiting) + "|" + onScreen + "|" + imRinging;
            if (seen != _lastSeen)
            {
                // Logs when someone is waiting, or when someone was waiting before and now nobody
                // is.
                if (waiting.Count > 0 || _lastSeen.Split('|')[0] != "")
                    Log(waiting.Count == 0
                        ? "no call waiting for another account now"
                        : "sees a call waiting for " + string.Join(" and ", waiting)
                          + (onScreen ? "" : " (not showing a card: this account isn't on screen)")
                          + (imRinging ? " (not showing a card: it's ringing here too)" : ""));
                _lastSeen = seen;
            }
            if (onScreen && !imRinging)
                show = string.Join(" and ", waiting);
        }
        catch (Exception ex) { Log("checking for calls waiting failed: " + ex.Message); }
        if (show == "")
        {
            // a new call waiting after a "Not now" for an older one still counts as new
            _notNow = "";
            CloseCard();
            return;
        }
        // After "Not now", the same set of names stays hidden. Any change in the set, such as a
        // second name, shows the card again.
        if (show == _notNow) return;

        var msg = "A SPookY call is ringing for " + show + (show.Contains(" and ") ? ", other Windows accounts" : ", another Windows account") + " on this computer.\n\n"
                + "Click Switch account, then on the sign-in screen pick " + show + " (bottom left) and answer it there. This account stays signed in.";
        // Already on screen: just update the text in place.
        if (_card != null && !_card.IsDisposed)
        {
            // The label text is rewritten only when the names change.
            if (show != _shownFor) { _text.Text = msg; _shownFor = show; }
            return;
        }
        _shownFor = show;
        var card = new Form
        {
            Text = "SPookY call waiting",
            FormBorderStyle = FormBorderStyle.FixedToolWindow,
            TopMost = true,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            ClientSize = new Size(400, 236),
            MaximizeBox = false,
            MinimizeBox = false,
            Font = new Font("Segoe UI", 10)
        };
        Theme.Auto(card);

        var head = new Label
        {
            Text = "SPookY call waiting",
            Dock = DockStyle.Top,
            Height = 32,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Theme.Purple,
            ForeColor = Theme.Gold,
            Font = new Font("Segoe UI", 11, FontStyle.Bold)
        };
        _text = new Label { Text = msg, Left = 12, Top = 40, Width = 376, Height = 136 };
        var switchBtn = new Button { Text = "Switch account", Left = 12, Top = 188, Width = 180, Height = 38 };
        var later = new Button { Text = "Not now", Left = 208, Top = 188, Width = 180, Height = 38 };
        // _notNow is set before closing, so the next tick doesn't reopen the card while the
        // session switches.
        switchBtn.Click += (s, e) => { _notNow = _shownFor; CloseCard(); SwitchAccount(); };
        later.Click += (s, e) => { _notNow = _shownFor; CloseCard(); };
        card.Controls.AddRange(new Control[] { head, _text, switchBtn, later });

        // Bottom-right corner of the screen's working area, the way Windows
        // puts its notifications.
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
        // Set at Load because card.Width is the outer size, frame included, not the 400 of
        // ClientSize.
        card.Load += (s, e) => card.Location = new Point(area.Right - card.Width - 12, area.Bottom - card.Height - 12);
        // Closed by its own close button, the card counts as "Not now" too, so the next tick doesn't bring it back.
        card.FormClosed += (s, e) => { if (_card == card) { _card = null; _notNow = _shownFor; } };

        _card = card;
        card.Show();
        // If bringing the card to the front throws, a sound is played instead.
        try { Program.ForceFront(card, true); }
        catch
        {
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
        }
    }

    private static void CloseCard()
    {
        // Cleared first, so the FormClosed handler sees a different _card and leaves _notNow
        // alone.
        var c = _card; _card = null;
        try { if (c != null && !c.IsDisposed) c.Close(); } catch { }
    }
}

using System.Security.Cryptography;
using System.Security.Principal;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SpookyDispatch;

// The big panel's sending: choosing people, files, queueing them, and the waiting list.
internal static class WebSend
{
    /// <summary>
    /// Registry key under HKCU holding where the last Rolodex backup was written and when.
    /// LastBackup reads it and RememberBackup writes it.
    /// </summary>
    private const string BackupKeyPath = "Software\\Garrolia";

    /// <summary>
    /// Guards _picks and _pickList together. ForgetPick removes an id from both, so hold this lock
    /// whenever either one is read or changed.
    /// </summary>
    private static readonly object _gate = new();
    /// <summary>
    /// Every live pick, keyed by a random 32-hex-char id, with the UTC time it was made. Picks
    /// older than two hours are dropped on the next Pick or Picked.
    /// </summary>
    private static readonly Dictionary<string, (SendEntry Entry, DateTime Made)> _picks = new();
    /// <summary>
    /// Only picks made for sending, in the order they were picked, paired with the object the page
    /// was shown. Picks made for locking live in _picks alone.
    /// </summary>
    private static readonly List<(string Id, object Item)> _pickList = new();

    private static void ForgetPick(string id)
    {
        _picks.Remove(id);
        _pickList.RemoveAll(x => x.Id == id);
    }

    /// <summary>
    /// Returns null for any method and path it doesn't serve, so the caller can try other handlers.
    /// Any exception, including a malformed JSON body or a missing property, becomes a 500 carrying
    /// the exception's message.
    /// </summary>
    public static (int, string)?
        Handle(string method, string target, string body)
    {
        // Routes compare only the part before '?'. Pick's flags are substring tests on the whole
        // target, so "what=folder" counts wherever it appears in the query.
        var path = target.Split('?')[0];
        try
        {
            if (method == "GET" && path == "/spooky/pick")
                return Pick(target.Contains("what=folder"), target.Contains("for=lock"), target.Contains("sub=1"));   // choose the box's contents
            if (method == "GET" && path == "/spooky/picked")
                return Picked();            // come back to what was chosen
            if (method == "POST" && path == "/spooky/unpick")
                return Unpick(body);
            if (method == "GET" && path == "/spooky/rolodex")
                return RolodexPage.People(BackupInfo());
            if (method == "GET" && path == "/spooky/mycard")
                return MyCard.Get();
            if (method == "POST" && path == "/spooky/me")
                return Me.Set(body);
            if (method == "POST" && path == "/spooky/rolodex/addcard")
                return Cards.Add(body);
            if (method == "POST" && path == "/spooky/rolodex/add")
                return RolodexPage.AddPerson(body);
            if (method == "POST" && path == "/spooky/rolodex/rename")
                return RolodexPage.RenamePerson(body);
            if (method == "POST" && path == "/spooky/rolodex/device")
                return RolodexPage.NameDevice(body);
            if (method == "POST" && path == "/spooky/rolodex/device/remove")
                return RolodexPage.RemoveDevice(body);
            if (method == "POST" && path == "/spooky/rolodex/remove")
                return RolodexPage.RemovePerson(body);
            if (method == "POST" && path == "/spooky/rolodex/backup")
                return BackupRolodex(body);
            if (method == "POST" && path == "/spooky/rolodex/import")
                return ImportList();                       // bring people in from a file

            if (method == "POST" && path == "/spooky/send")
                return Send(body);

            if (method == "GET" && path == "/spooky/waiting")
                return Waiting();
            if (method == "POST" && path == "/spooky/cancel")
                return Cancel(body);
            if (method == "POST" && path == "/spooky/lock")
                return LockPicks(body);

            if (method == "POST" && path == "/spooky/unlock")
                return UnlockPicked();
            // Whether this PC's drive is encrypted, and the SPookY PIN.
            if (method == "GET" && path == "/spooky/security")
            {
                var enc = Program.DriveEncryption();
                return (200, Json(new { ok = "ok", word = Program.DriveEncryptionWord(enc), enc }));
            }
            if (method == "GET" && path == "/spooky/pin/status")
                return (200, Json(new { ok = "ok", pin = SpookyKeys.ChipKey.HasPin() }));
            if (method == "POST" && path == "/spooky/pin/setup")
            {
                // HasPin is read after SetUp returns, so the reply shows whether a PIN exists now,
                // even if setup was abandoned.
                PinDialog.SetUp();
                return (200, Json(new
                {
                    ok = "ok",
                    pin = SpookyKeys.ChipKey.HasPin()
                }));
            }
            // Calls.
            if (method == "GET" && path == "/spooky/call/hello")
                return Calls.Hello();
            if (method == "POST" && path == "/spooky/call/start")
                return Calls.Start(body);
            if (method == "POST" && path == "/spooky/text/start")
                return Calls.StartText(body);
            if (method == "POST" && path == "/spooky/call/sign")
                return Calls.Sign(body);
            if (method == "POST" && path == "/spooky/call/check")
                return Calls.Check(body);
            if (method == "POST" && path == "/spooky/call/confirm")
                return Calls.Confirm(body, false);
            if (method == "POST" && path == "/spooky/call/show")
                return Calls.Confirm(body, true);
        }
        catch (Exception ex)
        {
            return (500, Json(new { ok = "error", message = ex.Message }));
        }
        return null;
    }

    private static string Json(object o) => JsonSerializer.Serialize(o);

    private static (int, string) Pick(bool folder, bool forLock = false, bool subfolders = false)
    {
        var paths = new List<string>();
        var th = new Thread(() =>
        {
            // An invisible 1×1 topmost owner gives the dialog a window that is in front and on the
            // taskbar. The dialog is modal to it.
            using var owner = new Form { TopMost = true, ShowInTaskbar = true, Text = "SPookY", Icon = Agent.LoadIcon(), Opacity = 0, StartPosition = FormStartPosition.Manual, Size = new Size(1, 1) };
            owner.Show();
            Program.ForceFront(owner);         // force past the blocked-focus rule: the picker and the page don't share a thread
            Application.DoEvents();
            Program.ForceFront(owner);         // once the window exists, front it for real
            if (folder)
            {
                using var d = new FolderBrowserDialog
                {
                    Description = forLock ? "Pick a folder to lock to this computer" : "Pick a folder to send with SPookY",
                    UseDescriptionForTitle = true
                };
                if (d.ShowDialog(owner) == DialogResult.OK) paths.Add(d.SelectedPath);
            }
            else
            {
                using var f = new OpenFileDialog { Title = forLock ? "Pick files to lock to this computer" : "Pick files to send with SPookY", Multiselect = true, CheckFileExists = true };
                if (f.ShowDialog(owner) == DialogResult.OK) paths.AddRange(f.FileNames);
            }
        });
        // Common file dialogs need an STA thread. Join holds this request until the dialog is
        // closed.
        th.SetApartmentState(ApartmentState.STA); th.Start(); th.Join();
        // A folder among the chosen files is replaced by its files.
        // Only what is shown: a file that's hidden or a system file is left out,
        // so a stray thumbs.db or .ini doesn't travel with the letter or go in the box.
        if (!folder)
        {
            var fromFolders = new List<string>();
            foreach (var p in paths)
            {
                // Paths that aren't folders pass through unchanged. When a folder itself was
                // picked (folder == true), this expansion is skipped and the folder stays one
                // entry.
                if (!Directory.Exists(p)) { fromFolders.Add(p); continue; }
                try
                {
                    // If enumeration fails partway, for example on a denied subfolder, the files
                    // already collected from that folder are kept and the rest are skipped without
                    // a message.
                    foreach (var f in Directory.EnumerateFiles(p, "*", subfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    {
                        var a = File.GetAttributes(f);
                        if ((a & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                        fromFolders.Add(f);
                    }
                }
                catch { }
            }
            paths = fromFolders;
        }
        // Hold them until they're sent, locked, or
        // cancelled (the two-hour cleanup below is the backstop).
        var entries = new List<object>();
        int notSent = 0;
        lock (_gate)
        {
            // Expired picks are purged before new ones are added. The key list is copied because
            // ForgetPick changes the dictionary.
            foreach (var id in new List<string>(_picks.Keys))
                if (DateTime.UtcNow - _picks[id].Made > TimeSpan.FromHours(2)) ForgetPick(id);
            foreach (var p in paths)
            {
                // The same thing picked twice is listed once. Only the send list counts: a pick
                // made for locking isn't in it.
                bool already = false;
                foreach (var (pid, _) in _pickList)
                    if (string.Equals(Path.GetFullPath(_picks[pid].Entry.Path).TrimEnd('\\'), Path.GetFullPath(p).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) { already = true; break; }
                // A duplicate is skipped only when sending. A lock pick always gets a fresh entry
                // and id.
                if (already && !forLock) continue;
                // MakeSendEntry returns null for a path it won't take. It may raise notSent, and
                // that count is returned to the page.
                var entry = Program.MakeSendEntry(p, ref notSent);
                if (entry == null) continue;
                var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                _picks[id] = (entry, DateTime.UtcNow);
                // A file that's a project, or a song or sound for one, has no icon Windows can show -
                // the page draws its own, the same kind the box keeps.
                bool project = false;
                bool media = !entry.IsFolder && Program.IsMediaExt(entry.Path);
                foreach (var it in entry.Items) if (Program.IsProjectFile(it.Path)) project = true;
                var shown = new { id, name = entry.IsFolder ? new DirectoryInfo(entry.Path).Name : entry.Name, bytes = entry.Size, isFolder = entry.IsFolder, items = entry.Items.Count, project, media };
                entries.Add(shown);
                // Lock picks stay out of the list Picked returns, but their ids remain in _picks
                // until used or expired.
                if (!forLock) _pickList.Add((id, shown));
            }
        }
        return (200, Json(new { ok = "ok", items = entries, notSent }));
    }

    // Locking picked things right where they are. The page lets you shred the
    // originals and protect a file with your PIN; those map straight onto
    // Program.LockHere.
    private static (int, string) LockPicks(string body)
    {
        using var doc = JsonDocument.Parse(body);
        bool shred = doc.RootElement.TryGetProperty("shred", out var sh) && sh.ValueKind == JsonValueKind.True;
        bool pin = doc.RootElement.TryGetProperty("pin", out var pn) && pn.ValueKind == JsonValueKind.True;
        string? pinText = null;
        if (pin)
        {
            if (!SpookyKeys.ChipKey.HasPin())
                return (200, Json(new
                {
                    ok = "cancelled",
                    message = "Set up your SPookY PIN first (the link under the PIN box). Nothing was locked."
                }));
            // The three PIN checks come before any pick is consumed, so a cancelled PIN step
            // leaves every pick in place to try again.
            if (!Program.PinLockReady("lock these files with your PIN"))
                return (200, Json(new
                {
                    ok = "cancelled",
                    message = "No PIN given, so nothing was locked. Your files weren't touched."
                }));
            // The PIN's lock has to be in place before anything is locked with it.
            if (Program.LoadPinPublic(Program.FindNodeKey()) == null)
                return (200, Json(new
                {
                    ok = "cancelled",
                    message = "Your PIN's lock isn't ready yet. Type your PIN when SPookY asks. Nothing was locked."
                }));
        }
        var results = new List<object>();
        if (doc.RootElement.TryGetProperty("ids", out var ids) && ids.ValueKind == JsonValueKind.Array)
            foreach (var el in ids.EnumerateArray())
            {
                // A non-string id becomes "". That finds no pick and is reported as stale.
                var id = el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "";
                SendEntry? entry;
                lock (_gate)
                {
                    entry = _picks.TryGetValue(id, out var p) ? p.Entry : null;
                    // The pick is removed before locking, so each id is used at most once. After a
                    // failed lock it must be picked again.
                    ForgetPick(id);
                }
                if (entry == null) { results.Add(new { locked = false, name = "", note = "That pick has gone stale. Pick it again." }); continue; }
                var name = entry.IsFolder ? new DirectoryInfo(entry.Path).Name : entry.Name;
                var dest = Program.LockHere(entry, shred, pin, pinText, out var err);
                results.Add(dest == null
                    ? new { locked = false, name, note = err }
                    : new { locked = true, name, note = Path.GetFileName(dest) + (err != null ? " " + err : "") });
            }
        return (200, Json(new { ok = "ok", results }));
    }

    // Unlocking: pick SPookY files and they open in their own folders.
    // The page shows what opened, what is still waiting, and what to look at.
    private static (int, string) UnlockPicked()
    {
        var boxes = new List<string>();
        (List<string>? opened, List<string>? waiting, List<string>? see, string? error) pick = (null, null, null, "");
        var th = new Thread(() =>
        {
            using (var owner = new Form { TopMost = true, ShowInTaskbar = true, Text = "SPookY", Icon = Agent.LoadIcon(), Opacity = 0, StartPosition = FormStartPosition.Manual, Size = new Size(1, 1) })
            {
                owner.Show();
                Program.ForceFront(owner);
                Application.DoEvents();
                Program.ForceFront(owner);
                using var d = new OpenFileDialog
                {
                    Title = "Pick SPookY files to unlock",
                    Multiselect = true,
                    CheckFileExists = true,
                    Filter = "SPookY files (*.SPookY)|*.SPookY"
                };
                if (d.ShowDialog(owner) == DialogResult.OK)
                    foreach (var f in d.FileNames)
                        if (f.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase)) boxes.Add(f);
            }
            // Unlocking runs on this STA thread after the owner form is gone, and before Join
            // releases the request.
            if (boxes.Count > 0) pick = Program.UnlockBoxes(boxes, true);
        });
        th.SetApartmentState(ApartmentState.STA); th.Start(); th.Join();
        // Reads as cancelled when nothing was picked, or when the error is still "".
        if (boxes.Count == 0 || pick.error == "") return (200, Json(new { ok = "cancelled", message = "Nothing was unlocked." }));
        if (pick.error != null) return (200, Json(new { ok = "error", message = pick.error }));
        return (200, Json(new { ok = "ok", opened = pick.opened, waiting = pick.waiting, see = pick.see }));
    }

    private static (int, string) Picked()
    {
        // The list the picker shows again when its window reopens. Survives closing
        // and reopening it; gone when the program is. Things picked for locking aren't listed.
        var list = new List<object>();
        lock (_gate)
        {
            foreach (var id in new List<string>(_picks.Keys))
                if (DateTime.UtcNow - _picks[id].Made > TimeSpan.FromHours(2)) ForgetPick(id);
            foreach (var (_, item) in _pickList) list.Add(item);
        }
        return (200, Json(new { ok = "ok", items = list }));
    }

    // The X on one item in the picker. The file itself stays right where it is.
    private static (int, string) Unpick(string body)
    {
        using var doc = JsonDocument.Parse(body);
        // An id that isn't a JSON string throws, and Handle answers 500. An unknown id is a no-op.
        var id = doc.RootElement.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
        lock (_gate) ForgetPick(id);
        return (200, Json(new { ok = "ok" }));
    }

    // Where your last backup of the Rolodex is, and when it was made. Stored in
    // the registry: it's not a secret.
    private static (string? Path, DateTime At) LastBackup()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(BackupKeyPath);
            var path = key?.GetValue("RolodexBackup") as string;
            var at = key?.GetValue("RolodexBackupAt") as string;
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(at)) return (null, DateTime.MinValue);
            // The stored text is the round-trip "o" format, so its UTC kind survives parsing.
            // Unparseable text falls to the catch and reads as no backup.
            return (path, DateTime.Parse(at, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime());
        }
        catch { return (null, DateTime.MinValue); }
    }

    // Remember where the backup went and when. Best effort: if the registry
    // won't take it, the file is still there and saved again still works.
    private static void RememberBackup(string path)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(BackupKeyPath);
            key.SetValue("RolodexBackup", path);
            key.SetValue("RolodexBackupAt", DateTime.UtcNow.ToString("o"));
        }
        catch { }
    }

    // The backup's block in the Rolodex page: when it was last saved, whether
    // the Rolodex has changed since, and whether its place can be reached. No backup yet: null.
    private static object? BackupInfo()
    {
        var (last, at) = LastBackup();
        if (last == null) return null;
        var db = DateTime.MinValue;
        try
        {
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", ".sys_core", "cache.lst");
            // The Rolodex page counts a backup as stale when this file was written more than 2 s
            // after it. With a backup at 10:00:00, a write at 10:00:01 isn't stale and one at
            // 10:00:03 is.
            if (File.Exists(p)) db = File.GetLastWriteTimeUtc(p);
        }
        catch { }
        bool tookSomewhere = false;
        try { tookSomewhere = Directory.Exists(Path.GetDirectoryName(last)); } catch { }
        // Two seconds of slack so a backup a moment older than the save doesn't read as stale.
        return new
        {
            when = at.ToLocalTime().ToString("MMM d, yyyy h:mm tt"),
            stale = db > at.AddSeconds(2),
            reachable = tookSomewhere
        };
    }

    // Save the Rolodex to one file. With "update" and a place from an earlier
    // backup, that file is rewritten in place; otherwise you're asked where to keep it.
    private static (int, string) BackupRolodex(string body)
    {
        bool update = false;
        try
        {
            // An empty or unparseable body means update is false, and a save dialog is shown.
            using var d = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            update = d.RootElement.TryGetProperty("update", out var u) && u.ValueKind == JsonValueKind.True;
        }
        catch { }
        var blob = Rolodex.MakeBackup(out int people);
        // Both refusals return 409 before any dialog or file write.
        if (blob == null) return (409, Json(new { ok = "bad", message = "Your Rolodex can't be read on this computer, so there's nothing to back up." }));
        if (people == 0) return (409, Json(new { ok = "bad", message = "Your Rolodex is empty, so there's nothing to back up yet." }));
        var about = people + (people == 1 ? " person" : " people");
        var (last, _) = LastBackup();
        if (update && last != null)
        {
            if (!Directory.Exists(Path.GetDirectoryName(last)))
                return (409, Json(new { ok = "bad", message = "Your backup's place can't be reached right now. If it's on a memory stick, plug it in and try again." }));
            try
            {
                // The new bytes go to a .tmp file first and then replace the backup. A write that
                // fails partway leaves the previous backup whole.
                File.WriteAllBytes(last + ".tmp", blob);
                File.Move(last + ".tmp", last, true);
            }
            catch (Exception ex) { return (500, Json(new { ok = "bad", message = "Couldn't update the backup: " + ex.Message })); }
            // Refreshes the stored time, so BackupInfo stops showing the backup as stale.
            RememberBackup(last);
            return (200, Json(new { ok = "ok", message = "Your backup now matches your Rolodex (" + about + "): anyone you've removed is gone from it, and anyone you've added is in it." }));
        }
        string? saved = null;
        string? err = null;
        var th = new Thread(() =>
        {
            using var owner = new Form { TopMost = true, ShowInTaskbar = true, Text = "SPookY", Icon = Agent.LoadIcon(), Opacity = 0, StartPosition = FormStartPosition.Manual, Size = new Size(1, 1) };
            owner.Show();
            Program.ForceFront(owner);
            Application.DoEvents();
            Program.ForceFront(owner);
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Opens the dialog in the last backup's folder when it can still be reached, otherwise
            // in Documents.
            try { if (last != null && Directory.Exists(Path.GetDirectoryName(last))) dir = Path.GetDirectoryName(last)!; } catch { }
            using var d = new SaveFileDialog
            {
                Title = "Save a backup of your Rolodex",
                FileName = "Rolodex.SPookY",
                Filter = "SPookY file (*.SPookY)|*.SPookY",
                DefaultExt = "SPookY",
                OverwritePrompt = true,
                InitialDirectory = dir
            };
            if (d.ShowDialog(owner) == DialogResult.OK)
            {
                try { File.WriteAllBytes(d.FileName, blob); saved = d.FileName; }
                catch (Exception ex) { err = ex.Message; }
            }
        });
        th.SetApartmentState(ApartmentState.STA); th.Start(); th.Join();
        if (err != null) return (500, Json(new { ok = "bad", message = "Couldn't save the backup there: " + err }));
        // Dialog dismissed: no error and nothing saved, so the stored backup place is left
        // unchanged.
        if (saved == null) return (200, Json(new { ok = "cancelled", message = "" }));
        RememberBackup(saved);
        return (200, Json(new { ok = "ok", message = "Your Rolodex backup is saved (" + about + "). Keep it somewhere safe, like a memory stick. From now on, \"Update my Rolodex backup\" keeps it matching your Rolodex. After you bring a computer back with your recovery code, double-click it and your people come back." }));
    }

    // Bring people in from a list on your computer. The list is CSV, which is what
    // an email program's export gives. Headers and addresses are read from the list, not preset.
    private static (int, string) ImportList()
    {
        string? file = null;
        var th = new Thread(() =>
        {
            using var owner = new Form { TopMost = true, ShowInTaskbar = true, Text = "SPookY", Icon = Agent.LoadIcon(), Opacity = 0, StartPosition = FormStartPosition.Manual, Size = new Size(1, 1) };
            owner.Show();
            Program.ForceFront(owner);
            Application.DoEvents();
            Program.ForceFront(owner);
            using var d = new OpenFileDialog
            {
                Title = "Pick a list of people to add to your Rolodex",
                Filter = "Lists (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (d.ShowDialog(owner) == DialogResult.OK) file = d.FileName;
        });
        th.SetApartmentState(ApartmentState.STA); th.Start(); th.Join();
        if (file == null) return (200, Json(new { ok = "cancelled", message = "" }));
        // 5 × 1024 × 1024 = 5,242,880 bytes.
        if (new FileInfo(file).Length > 5 * 1024 * 1024)
            return (400, Json(new { ok = "bad", message = "That file is too big to be a list of people." }));
        var mailRx = new Regex(@"^[^@\s,;<>""]+@[^@\s,;<>""]+\.[^@\s,;<>""]+$");
        var found = new List<(string name, string email)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int nothing = 0;
        int emailCol = -1;          // the email column's place in a header row
        var nameCols = new List<int>();  // every column that holds part of the name
        bool firstLine = true;
        foreach (var ln in File.ReadAllLines(file))
        {
            if (ln.Trim().Length == 0) continue;
            var cells = SplitCsv(ln);       // CSV-quoted cells, as the export writes
            if (firstLine)
            {
                firstLine = false;
                // A spreadsheet's own header row: read which columns are the email's
                // and the name's, from whatever the spreadsheet called them.
                bool headered = !cells.Exists(x => mailRx.IsMatch(x.Trim().Trim('<', '>')));
                if (headered && cells.Exists(x => x.IndexOf("mail", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    for (int i = 0; i < cells.Count; i++)
                    {
                        var h = cells[i].Trim().ToLowerInvariant();
                        // Only the first matching column is taken. Columns such as "E-mail Type"
                        // or "E-mail Display Name" are passed over.
                        if (emailCol < 0 && h.Contains("mail") && !h.Contains("type") && !h.Contains("display"))
                            emailCol = i;                           // "E-mail Address", "Email address 1"
                        else if (h == "name" || h == "full name" || h == "display name" ||
                                 h == "first name" || h == "given name" ||
                                 h == "last name" || h == "family name")
                            nameCols.Add(i);
                    }
                    // A whole display name, if there was one: the rest are its parts.
                    int whole = nameCols.Find(i =>
                    {
                        var en = cells[i].Trim().ToLowerInvariant();
                        return en == "name" || en == "full name" || en == "display name";
                    });
                    bool usable = nameCols.Count > 0;
                    if (usable)
                    {
                        var en = cells[whole].Trim().ToLowerInvariant();
                        usable = en == "name" || en == "full name" || en == "display name";
                    }
                    // Without a whole-name column, nameCols keeps every part column found, and
                    // their cells are joined with spaces.
                    if (!usable) continue;          // headers only, no one on this line
                    nameCols = new List<int> { whole }; // the whole one covers the rest
                    continue;
                }
            }
            // The email is the first cell that is one; the name is the first other cell.
            // If the spreadsheet named the columns, those are used instead.
            string? em = null;
            var parts = new List<string>();
            if (emailCol >= 0)
            {
                if (emailCol < cells.Count)
                    em = cells[emailCol].Trim().Trim('<', '>');
                foreach (var i in nameCols)
                    if (i < cells.Count && cells[i].Trim().Length > 0)
                        parts.Add(cells[i].Trim());
            }
            else
            {
                foreach (var cell in cells)
                {
                    var c = cell.Trim().Trim('<', '>');
                    if (em == null && mailRx.IsMatch(c)) em = c;
                    else if (c.Length > 0 && parts.Count == 0) parts.Add(c);
                }
            }
            // With a header, a row too short to reach emailCol leaves em null and is counted as
            // having no address.
            if (em == null || !mailRx.IsMatch(em)) { nothing++; continue; }
            // Addresses are lowercased before de-duplication and before they go into the Rolodex.
            em = em.ToLowerInvariant();
            if (!seen.Add(em)) continue;                    // one line per address, whatever the case
            var name = string.Join(" ", parts);
            if (name.Length == 0) name = em;                // no name at all: the address stands in for it
            if (name.Length > 80) name = name.Substring(0, 80);
            found.Add((name, em));
            // Reading stops at 5000 people. Later lines are neither added nor counted in the
            // message.
            if (found.Count >= 5000) break;                 // more in one hand than anyone's Rolodex needs
        }
        if (found.Count == 0)
            return (400, Json(new { ok = "bad", message = "No email addresses were found in that file. Put one person on each line, like: Alex Morgan, alex@example.com" }));
        // A negative added means the Rolodex couldn't be saved and nothing was kept.
        var (added, already) = Rolodex.AddPendingMany(found);
        if (added < 0) return (409, Json(new { ok = "bad", message = "Your Rolodex can't be saved on this computer, so nothing was added." }));
        var sb = new StringBuilder();
        sb.Append(added + (added == 1 ? " person" : " people") + " added to your Rolodex.");
        if (already > 0) sb.Append(" " + already + " already there.");
        if (nothing > 0) sb.Append(" " + nothing + (nothing == 1 ? " line had" : " lines had") + " no email address and " + (nothing == 1 ? "was" : "were") + " skipped.");
        if (added > 0) sb.Append(" They show as not verified until your computers first meet and you both confirm the safety code.");
        return (200, Json(new { ok = "ok", message = sb.ToString() }));
    }

    // One line of a CSV or a tab-separated list, with its quoting undone.
    private static List<string> SplitCsv(string line)
    {
        char sep = line.Contains(',') ? ',' : line.Contains(';') ? ';' : '\t';
        var cells = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                // Inside quotes, a doubled quote yields one literal quote. Any other quote only
                // toggles quoting and isn't kept.
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (c == sep && !quoted) { cells.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        // The last cell is always added. An empty line gives one empty cell, and a trailing
        // separator gives a trailing empty cell.
        cells.Add(cur.ToString());
        return cells;
    }

    private static (int, string) Send(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var el = doc.RootElement;
        var emails = new List<string>();
        // Which of each one's devices the letter goes to. If the card isn't in
        // the body (the in-app composer), that person gets all of theirs.
        var devicesFor = new Dictionary<string, List<string>>();
        if (el.TryGetProperty("to", out var to) && to.ValueKind == JsonValueKind.Array)
        {
            foreach (var o in to.EnumerateArray())
            {
                // Addresses are trimmed and lowercased and device ids uppercased. Each is listed
                // once, and if an address repeats, its later device list replaces the earlier one.
                var em = o.TryGetProperty("email", out var x) ? (x.GetString() ?? "").Trim().ToLowerInvariant() : "";
                if (em.Length == 0) continue;
                var devs = new List<string>();
                if (o.TryGetProperty("devices", out var da) && da.ValueKind == JsonValueKind.Array)
                    foreach (var d in da.EnumerateArray())
                    {
                        var dv = (d.GetString() ?? "").Trim().ToUpperInvariant();
                        if (dv.Length > 0 && !devs.Contains(dv)) devs.Add(dv);
                    }
                if (!emails.Contains(em)) emails.Add(em);
                if (devs.Count > 0) devicesFor[em] = devs;
            }
        }
        else if (el.TryGetProperty("email", out var ee)) emails.Add((ee.GetString() ?? "").Trim().ToLowerInvariant());
        if (emails.Count == 0) return (400, Json(new { ok = "bad", message = "Tick who gets it." }));
        if (emails.Count > 25) return (400, Json(new { ok = "bad", message = "That's more than 25 people at once. Send in smaller groups." }));
        var mode = el.TryGetProperty("mode", out var m) ? m.GetString() : "separate";
        // 604800 = 7 × 24 × 3600. A ttl that isn't a number throws, and Handle answers 500.
        int ttl = el.TryGetProperty("ttl", out var t) ? t.GetInt32() : 604800;
        bool verify = el.TryGetProperty("verify", out var v) && v.ValueKind == JsonValueKind.True;
        // Every recipient is checked before anything is queued, so one bad address or stale device
        // refuses the whole send.
        foreach (var email in emails)
        {
            if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                return (400, Json(new { ok = "bad", message = email + " doesn't look like an email address." }));
            if (!Rolodex.Has(email)) return (400, Json(new { ok = "bad", message = "Add " + email + " to your Rolodex first." }));
            if (devicesFor.TryGetValue(email, out var wanted))
            {
                var onCard = Rolodex.DevicesOf(email);
                foreach (var d in wanted)
                    if (!onCard.Exists(c => c.Id == d)) return (400, Json(new { ok = "bad", message = "Device " + d + " isn't on " + email + "'s card any more. Reload the page and tick again." }));
            }
        }
        List<SendEntry> chosen;
        // Queuing happens under _gate, so the chosen picks can't expire or be unpicked midway.
        // Other pick requests wait until it finishes.
        lock (_gate)
        {
            // A missing "ids" throws here. Ids that are no longer picked are skipped without a
            // message.
            var ids = el.GetProperty("ids");
            chosen = new List<SendEntry>();
            foreach (var id in ids.EnumerateArray())
                if (_picks.TryGetValue(id.GetString() ?? "", out var p)) chosen.Add(p.Entry);
            if (chosen.Count == 0) return (400, Json(new { ok = "bad", message = "Nothing to send: add some files first." }));
            // The exact paths (each file on its own, wherever it was chosen from) and
            // the template's path pairs (a folder's files, relative inside it).
            var paths = new List<string>();
            var fileMaps = new List<(string Src, string Rel)>();
            var projPairs = new List<(string Src, string Rel)>();
            // A folder's items keep their folder-relative paths. Singly chosen files are collected
            // apart, so workspace mode can regroup them.
            foreach (var e in chosen)
            {
                foreach (var it in e.Items) paths.Add(it.Path);
                if (e.IsFolder) fileMaps.AddRange(e.Items);
                else projPairs.AddRange(e.Items);
            }
            // A workspace: the single files that aren't media go in a folder named for
            // them together; media files chosen alongside them stay at the top.
            if (mode == "workspace")
            {
                // For example, picking a.txt, b.wav and c.doc on their own, with b.wav counted as
                // media, sends "<name>/a.txt", "<name>/c.doc" and b.wav at the top.
                var rejected = projPairs.FindAll(it => !Program.IsMediaExt(it.Src));
                if (rejected.Count > 0)
                {
                    var names = new List<string>();
                    foreach (var r in rejected) names.Add(r.Rel);
                    // Trailing dots and spaces are trimmed because Windows folder names can't end
                    // in them. A name left empty falls back to "Workspace".
                    var wsName = SpookyPackage.SafeName(Program.WorkspaceName(names)).TrimEnd('.', ' ');
                    if (wsName.Length == 0) wsName = "Workspace";
                    foreach (var r in rejected) fileMaps.Add((r.Src, wsName + "/" + r.Rel));
                }
                fileMaps.AddRange(projPairs.FindAll(it => Program.IsMediaExt(it.Src)));
            }
            else fileMaps.AddRange(projPairs);
            long bytes = 0; foreach (var f in paths) bytes += new FileInfo(f).Length;
            // Set once, before any person is queued.
            Program.SetVerify(verify);
            // Several people sent in one go share one group id.
            Program.SetGroup(emails.Count > 1 ? Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) : "");
            var sentTo = new List<string>();
            var notSent = new List<string>();
            string note = "";
            foreach (var email in emails)
            {
                // The devices chosen for this person, by id and by the names on their card.
                string only = "", named = "";
                if (devicesFor.TryGetValue(email, out var wanted))
                {
                    var onCard = Rolodex.DevicesOf(email);
                    only = string.Join(",", wanted);
                    named = string.Join(", ", wanted.ConvertAll(d => onCard.Find(c => c.Id == d).Name));
                }
                var (status, message) = Program.QueueDirect(paths, fileMaps, email, ttl, only, named);
                // Status 0 means queued. The message from the last success is shown on its own
                // only when exactly one person got it.
                if (status == 0) { sentTo.Add(email); note = message; }
                else notSent.Add(email + ": " + message);
            }
            // Once it has gone to anyone, everything picked is off the picker.
            if (sentTo.Count > 0)
            {
                foreach (var id in el.GetProperty("ids").EnumerateArray()) ForgetPick(id.GetString() ?? "");
                // After any success, every pick is dropped, including lock picks and ids not in
                // this send. If nobody got it, all picks stay for a retry.
                foreach (var id in new List<string>(_picks.Keys)) ForgetPick(id);
            }
            var msg =
                (sentTo.Count == 1 && notSent.Count == 0) ? note :
                (sentTo.Count > 0 ? "On its way to " + string.Join(", ", sentTo) + ".\n\n» Keep this computer on and connected until they're delivered." : "")
                + (notSent.Count > 0 ? (sentTo.Count > 0 ? "\n\n" : "") + "Not sent: " + string.Join("; ", notSent) : "");
            // "partly" means some recipients were queued and others failed. Each failure is listed
            // after "Not sent:".
            return (200, Json(new { ok = notSent.Count == 0 ? "ok" : (sentTo.Count > 0 ? "partly" : "bad"), message = msg }));
        }
    }

    private static (int, string) Waiting()
    {
        var list = new List<object>();
        foreach (var it in SendQueue.Load())
            list.Add(new { ticket = it.Ticket, email = it.Email, when = SendQueue.WhenText(it), invited = it.Invited, added = it.Added,
                           what = Program.WaitingName(it.FilePath), devices = it.DeviceNames, status = Agent.NowFor(it.FilePath) });
        return (200, Json(new { ok = "ok", waiting = list }));
    }

    private static (int, string) Cancel(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var ticket = doc.RootElement.GetProperty("ticket").GetString() ?? "";
        // An empty ticket never matches, even against a queue entry whose ticket is empty.
        var it = SendQueue.Load().Find(x => x.Ticket == ticket && ticket.Length > 0);
        if (it == null) return (404, Json(new { ok = "gone", message = "That send isn't waiting any more." }));
        // Let go of its file and take it off the queue.
        Agent.CancelSendFromWeb(it.FilePath);
        return (200, Json(new { ok = "ok" }));
    }

}

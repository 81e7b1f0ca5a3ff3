/*
 * Main dispatches on the first argument: to the tray agent, to the lock, unlock, shred, send and
 * deliver commands, to call, text and receive links, or, for a file path, to the open path.
 * Opening a sealed file checks its stamp with the chip key, asks for the PIN when the PIN bit is
 * set, and opens it. Media then goes to the external player, outbox deliveries are only described,
 * and other content is written onto a RAM drive that a service mounts over a named pipe. When the
 * program using it is done, the content is sealed back over the SPookY file by write-then-move and
 * the drive is unmounted; a note on the drive lets SweepLeftoverDrives or PickDrive seal back what
 * a stopped run left. Named mutexes give per-file opens, drive letters, multi-select gathering and
 * the shared tab-mark list one holder at a time, and static fields such as _pinOpened, _verify and
 * _group carry choices between the steps of a run.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SpookyKeys;

namespace SpookyDispatch;

/// <summary>
/// All commands are static methods of this one class. The static fields carry state between the
/// steps of a single run, and each process run handles exactly one command from Main, so they are
/// never shared between commands.
/// </summary>
static class Program
{
    /// <summary>
    /// ES_CONTINUOUS together with ES_SYSTEM_REQUIRED keeps the machine from sleeping while a file
    /// is open on the RAM drive. Passing ES_CONTINUOUS alone in the finally blocks clears that
    /// request again.
    /// </summary>
    const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x00000001;
    [DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint flags);
    /// <summary>
    /// The raw Win32 message box is only the fallback inside Box, used when the WinForms Msg helper
    /// throws.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);
    /// <summary>
    /// Lower-case extensions, each with its leading dot. IsMediaExt and IsMediaName compare against
    /// them, and a match sends a file to the player instead of a RAM drive. It also gets the file
    /// refused by UnlockBoxes when it came from someone else.
    /// </summary>
    static readonly string[] MEDIA_EXTS = [".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg",
        ".wma", ".opus", ".mp4", ".m4v", ".mov", ".mkv", ".avi", ".wmv", ".webm", ".mpg",
        ".mpeg", ".vob", ".flv", ".ts", ".m2ts", ".mts", ".3gp", ".ogv", ".ogg", ".alac", ".aiff", ".aif"];
    /// <summary>
    /// Set in Main from a hash of the opened path and never released by hand, so the gate stays
    /// held until the process ends and a second open of the same file waits on it.
    /// </summary>
    static Mutex? _openGate;
    /// <summary>
    /// Set only when Main opened a PIN-flagged file with the PIN key. SealFor calls in Main and
    /// OpenWorkspace read it so the reseal again needs the PIN, and WriteDriveNote writes the
    /// NOTE1P header so a later rescue knows it too.
    /// </summary>
    static bool _pinOpened;
    /// <summary>
    /// Bit in byte 7 of a SPKBOX header. SealFor sets it and HasPinFlag tests it; the same byte's
    /// bit 2 (sealed here) and bit 8 (marked received) are read in UnlockBoxes and IsReceivedMedia.
    /// </summary>
    const byte PinFlag = 0x04;
    /// <summary>
    /// ShredCommand and ShredFolders reword this text with string Replace on "this is" and "copied
    /// it". Those exact phrases must stay in it, or the plural and folder wording silently stops
    /// changing.
    /// </summary>
    const string OneDriveShredNote =
        "⚠ OneDrive: this is in your OneDrive folder, so OneDrive has probably already copied it " +
        "to Microsoft's servers. Shredding here can't reach that copy: OneDrive keeps deleted files in " +
        "its own online recycle bin for weeks. Afterwards, empty the Recycle bin on the OneDrive " +
        "website (onedrive.live.com) too.";

    // Bringing a window to the front from a background process
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    /// <summary>
    /// Win32 calls used only by ForceFront to attach to the foreground thread's input and raise a
    /// window.
    /// </summary>
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hWnd, nint pid);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("user32.dll")] static extern bool BringWindowToTop(nint hWnd);

    /// <summary>
    /// Sequential layout matching the Win32 FLASHWINFO struct; cbSize is filled from Marshal.SizeOf
    /// in ForceFront, as the API requires.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct FLASHWINFO { public uint cbSize; public nint hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout; }
    [DllImport("user32.dll")] static extern bool FlashWindowEx(ref FLASHWINFO fi);
    /// <summary>
    /// ASFW_ANY lets any process take the foreground. It is granted just before starting the media
    /// player or GarroliaLink, so the child can bring its window forward.
    /// </summary>
    const int ASFW_ANY = -1;
    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// SW_RESTORE un-minimizes a window before it is raised.
    /// </summary>
    const int SW_RESTORE = 9;
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint hWnd, int nCmdShow);

    // Tell Explorer a file is gone, so a window already showing it fades away too
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern void SHChangeNotify(int eventId, uint flags, string? item1, nint item2);

    /// <summary>
    /// Shows an information message under the SPookY caption. It tries the themed Msg dialog first,
    /// falls back to the plain Win32 box, and swallows any error so a message never ends a command
    /// with an exception.
    /// </summary>
    static void Box(string msg)
    {
        try { Msg.Show(msg, "SPookY", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        catch { try { MessageBoxW(0, msg, "SPookY", 0x50040); } catch { } }
    }

    /// <summary>
    /// Pulls a form to the front from a process that may not own the foreground. The form first
    /// joins the input queue of the thread that is currently in front, is then re-topped, restored,
    /// raised and activated, and finally detaches again. Everything runs inside one try, so a
    /// failure anywhere just leaves the window where it is.
    /// </summary>
    internal static void ForceFront(Form f, bool chime = true)
    {
        try
        {
            // Reading Handle forces the window handle to exist before the Win32 calls below use
            // it.
            var h = f.Handle;

            // A background process may not take the front by itself: join the input of whoever is in front now
            uint theirs = GetWindowThreadProcessId(GetForegroundWindow(), 0), ours = GetCurrentThreadId();
            // The input is joined only when there is a foreground thread and it isn't our own.
            // joined is true only if the attach succeeded, which is why the detach below is
            // guarded by it.
            bool joined = theirs != 0 && theirs != ours && AttachThreadInput(ours, theirs, true);

            // Drop any stale "always on top" flag before setting it again
            f.TopMost = false;
            f.TopMost = true;
            // Restore, raise, set foreground and Activate run while the input is still joined,
            // because that is when Windows lets this thread move the foreground.
            ShowWindow(h, SW_RESTORE);
            BringWindowToTop(h);
            SetForegroundWindow(h);
            f.Activate();
            if (joined) AttachThreadInput(ours, theirs, false);

            // The taskbar button is flashed as well, so the window is noticed even when Windows
            // kept another window in front.
            var fi = new FLASHWINFO { cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(), hwnd = h, dwFlags = 0x0F, uCount = 0, dwTimeout = 0 };
            FlashWindowEx(ref fi);

            // Chimes must not repeat when a window is merely moved forward
            if (chime) System.Media.SystemSounds.Asterisk.Play();
        }
        catch { }
    }

    /// <summary>
    /// Shows the message under a SPookY heading and returns 1, so commands can end with `return
    /// Fail(...)` and report failure as their exit code. Callers word these texts to follow the
    /// heading, often in lower case; LockCommand and UnlockCommand lower-case the first letter
    /// themselves.
    /// </summary>
    static int Fail(string msg) { Box("SPookY\n\n" + msg); return 1; }

    // The chip key is the only thing that opens SPookY, so everything in this program depends on finding it
    internal static string? FindNodeKey() => ChipKey.FindPatiently(10);

    /// <summary>
    /// Returns up to n bytes from the start of the file, cut down to what one Read returned. Any
    /// error gives an empty array, so the callers' length and magic checks treat an unreadable file
    /// as not matching.
    /// </summary>
    static byte[] ReadHead(string path, int n)
    {
        try
        {
            using var f = File.OpenRead(path);
            var b = new byte[n];
            int got = f.Read(b, 0, n);
            if (got < n) Array.Resize(ref b, got);
            return b;
        }
        catch { return []; }
    }

    /// <summary>
    /// Compares the first bytes with the characters of an ASCII marker. It is false when the array
    /// is shorter than the marker, so empty results from ReadHead never match.
    /// </summary>
    static bool IsMagic(byte[] head, string magic)
    {
        if (head.Length < magic.Length) return false;
        for (int i = 0; i < magic.Length; i++) if (head[i] != magic[i]) return false;
        return true;
    }

    // When filenames are hidden, the real name is the first thing inside a box
    static string? TakeInnerName(ref byte[] plain)
    {
        // Layout: the 7 ASCII bytes "SPKNAM1", a big-endian 16-bit name length in bytes 7 and 8,
        // the UTF-8 name, then the content. For the name "a.txt" the length bytes are 0 and 5 and
        // the content starts at 9 + 5 = 14. Without the marker, or when the length runs past the
        // end, plain is left as it was and null comes back.
        if (plain.Length < 9 || Encoding.ASCII.GetString(plain, 0, 7) != "SPKNAM1") return null;
        int len = (plain[7] << 8) | plain[8];
        if (9 + len > plain.Length) return null;
        // GetFileName drops any directory part, so a stored name like "..\x.txt" can only ever
        // name a file, never point into another folder.
        var name = Path.GetFileName(Encoding.UTF8.GetString(plain, 9, len));
        var rest = plain[(9 + len)..];
        // The whole buffer, name included, is zeroed before the caller's reference moves to the
        // content-only copy, so no second plain copy stays in memory.
        Array.Clear(plain, 0, plain.Length);
        plain = rest;
        // An empty stored name gives null, but plain has already been cut down to the content at
        // this point.
        return name.Length > 0 ? name : null;
    }

    /// <summary>
    /// Builds the layout that TakeInnerName reads back: marker, two-byte big-endian name length,
    /// UTF-8 name, content. Main, RescueFromNote and LockHere use it to keep the real file name
    /// inside the sealed body.
    /// </summary>
    static byte[] PutInnerName(string name, byte[] content)
    {
        var nb = Encoding.UTF8.GetBytes(name);
        var outb = new byte[9 + nb.Length + content.Length];
        Encoding.ASCII.GetBytes("SPKNAM1").CopyTo(outb, 0);
        outb[7] = (byte)(nb.Length >> 8); outb[8] = (byte)nb.Length;
        nb.CopyTo(outb, 9); content.CopyTo(outb, 9 + nb.Length);
        return outb;
    }

    // Songs and videos sent to you may play, but never leave SPookY: no unlock, no extraction, no player.
    internal static bool IsMediaExt(string name) =>
        MEDIA_EXTS.Contains(Path.GetExtension(name).ToLowerInvariant());

    /// <summary>
    /// A body counts as media in pieces only when it is segmented and PieceLock reports "media" for
    /// its first piece. If the chip key can't be reached, any segmented body is treated as media,
    /// so it goes to the player instead of being unlocked.
    /// </summary>
    static bool IsMediaInPieces(string boxPath)
    {
        if (!BoxBodyIsSegmented(boxPath)) return false;
        var n = FindNodeKey();
        return n == null || PieceLock.KindOf(PieceLock.FirstPiece(boxPath, n)).Kind == "media";
    }

    /// <summary>
    /// Finds the body without reading it. Bytes 73 and 74 hold the big-endian length of the
    /// sealer's signature, and the body starts right after it at 75 + length, where a segmented
    /// body begins with "SPKSEG". With a 64-byte signature the marker must sit at bytes 139..144.
    /// Reading 587 bytes covers signatures up to 506 bytes (75 + 506 + 6 = 587); a longer one reads
    /// as not segmented.
    /// </summary>
    static bool BoxBodyIsSegmented(string boxPath)
    {
        try
        {
            // Walk the sections to the body without reading it: header, sealer signature, body marker
            var head = ReadHead(boxPath, 587);
            if (head == null || head.Length < 75) return false;
            int sigLen = (head[73] << 8) | head[74];
            int p = 75 + sigLen;
            return head.Length >= p + 6 && IsMagic(head[p..(p + 6)], "SPKSEG");
        }
        catch { return false; }
    }

    /// <summary>
    /// Judges by the name under the .spooky ending: "song.mp3.SPookY" becomes "song.mp3", whose
    /// ".mp3" is in MEDIA_EXTS, so it is media. "notes.SPookY" becomes "notes", which has no
    /// extension, so it is not.
    /// </summary>
    static bool IsMediaName(string boxPath)
    {
        string n = Path.GetFileName(boxPath);
        if (n.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase))
            n = n[..^".spooky".Length];
        var ext = Path.GetExtension(n).ToLowerInvariant();
        return MEDIA_EXTS.Contains(ext);
    }

    /// <summary>
    /// Starts the external player on the sealed file itself; no plain copy is made here. The player
    /// is looked for beside this executable first, then under LocalApplicationData. For a PIN file
    /// the PIN is asked for unless Main already has the PIN key, and a cancelled PIN dialog returns
    /// 0 without playing.
    /// </summary>
    static int PlayMedia(string boxPath, string? pinKey = null)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "Kolinahr.exe");
        var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Kolinahr", "Kolinahr.exe");
        var kExe = File.Exists(exe) ? exe : fallback;
        if (!File.Exists(kExe)) return Fail("the media player (Kolinahr) isn't installed. Run the Helper installer again.");
        if (pinKey == null && IsPinFile(boxPath))
        {
            var k = FindNodeKey();
            if (k == null) return Fail("SPookY couldn't reach your key just now. Try again in a moment.");
            pinKey = PinDialog.AskNode("play " + Path.GetFileNameWithoutExtension(boxPath), k);
            if (pinKey == null) return 0;
        }
        AllowSetForegroundWindow(ASFW_ANY);   // let the player take the front
        Process? p;
        try
        {
            // The box path is quoted so spaces survive. With a PIN key, "--pin-stdin" is added and
            // stdin is redirected, so the key travels through the pipe, never on the command line.
            p = Process.Start(new ProcessStartInfo(kExe, "\"" + boxPath + "\"" + (pinKey != null ? " --pin-stdin" : ""))
                { UseShellExecute = false, RedirectStandardInput = pinKey != null });
            // Closing stdin right after the single line tells the player there is no more input.
            if (pinKey != null) { p!.StandardInput.WriteLine(pinKey); p.StandardInput.Close(); }
        }
        catch (Exception ex) { return Fail("could not start the media player: " + ex.Message); }
        // The launched player is raised without waiting for it to finish, so this process ends
        // soon after.
        BringToFront(p);
        return 0;
    }

    // Undo focus-steal prevention for the player we just launched. Polls briefly because the
    // player takes a moment to build its window
    static void BringToFront(Process? p)
    {
        // Polls at most 50 times, 100 ms apart, about 5 seconds in all, and stops early if the
        // player exits or shows a main window. Refresh is needed because Process caches
        // MainWindowHandle after the first read.
        if (p == null) return;
        try
        {
            for (int i = 0; i < 50 && !p.HasExited; i++)
            {
                p.Refresh();
                var h = p.MainWindowHandle;
                if (h != 0) { ShowWindow(h, SW_RESTORE); SetForegroundWindow(h); return; }
                Thread.Sleep(100);
            }
        }
        catch { }
    }

    // Ask the GarroliaVol SYSTEM service to create or destroy the RAM drive
    static string? SendToService(string cmd)
    {
        // One line out, one line back over the GarroliaVol pipe. Callers send "MOUNT <letter>
        // <size in MB> <label>" and "UNMOUNT <letter>". Connect waits up to 5 seconds; any
        // failure, including a timeout or a closed pipe, comes back as null, which callers report
        // as the service not being reachable.
        try
        {
            using var pipe = new NamedPipeClientStream(".", "GarroliaVol", PipeDirection.InOut);
            pipe.Connect(5000);
            var w = new StreamWriter(pipe) { AutoFlush = true };
            var r = new StreamReader(pipe);
            w.WriteLine(cmd);
            return r.ReadLine();
        }
        catch { return null; }
    }

    // ---------------- send a file to someone ----------------

    static string? _rcvName;    // name of the file being received; shown in the progress
    /// <summary>
    /// Set from the send dialog in Send or through SetVerify. Enqueue copies it into each queued
    /// item, and QueueDirect picks its closing text by it.
    /// </summary>
    static bool _verify;        // read the connection's safety code to this person before sending
    /// <summary>
    /// Set only through SetGroup; Enqueue stores it on the item, using "" when it is null.
    /// </summary>
    static string? _group;

    /// <summary>
    /// Turns Explorer's "Send to" selection into outbox deliveries. Each argument becomes a
    /// SendEntry, and duplicates, existing SPookY files and workspace clutter are dropped. A dialog
    /// asks for the address and the time limit, and the entries are flattened into index-paired
    /// file and in-package name lists. KiCad projects are grouped into a folder, the address is
    /// checked, and the work goes to SendDirect.
    /// </summary>
    static int Send(string[] args)
    {
        var entries = new List<SendEntry>();
        int locked = 0;
        foreach (var raw in args)
        {
            string p;
            // Trailing slashes are trimmed before GetFullPath, so "C:\proj\" and "C:\proj" give
            // the same path and the duplicate check below catches them. A path that GetFullPath
            // rejects is simply skipped.
            try { p = Path.GetFullPath(raw.TrimEnd('\\', '/')); } catch { continue; }
            if (entries.Exists(en => string.Equals(en.Path, p, StringComparison.OrdinalIgnoreCase))) continue;
            // A file that is already a SPookY file is counted in locked rather than sent, since it
            // opens only on this computer. The count chooses the message shown when nothing else
            // is left.
            if (File.Exists(p) && SendDialog.IsLocked(p)) { locked++; continue; }   // already a SPookY file: the other person couldn't open it
            if (File.Exists(p))
            {
                var one = new SendEntry { Path = p, Name = Path.GetFileName(p), Size = new FileInfo(p).Length };
                one.Items.Add((p, one.Name));
                entries.Add(one);
            }
            else if (Directory.Exists(p))
            {
                // The folder's own name becomes the top of every in-package path, so the receiver
                // gets the folder back as one unit.
                var fname = new DirectoryInfo(p).Name;
                var fe = new SendEntry { Path = p, Name = fname + "  (folder)", IsFolder = true };
                foreach (var f in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
                {
                    // Relative paths use forward slashes. C:\proj\sub\a.txt under C:\proj gives
                    // "sub/a.txt", stored as "proj/sub/a.txt", and that '/' is what later code
                    // uses to tell workspace members from loose files.
                    var rel = Path.GetRelativePath(p, f).Replace('\\', '/');
                    if (SkipInWorkspace(rel)) continue;   // locks, autosaves and backups
                    if (SendDialog.IsLocked(f)) { locked++; continue; }            // SPookY files inside the folder are skipped, not sent along
                    fe.Items.Add((f, fname + "/" + rel));
                    fe.Size += new FileInfo(f).Length;
                }
                // One empty folder stops the whole send, even when other entries in the selection
                // were fine.
                if (fe.Items.Count == 0) return Fail("the folder \"" + fname + "\" is empty.");
                fe.Name = fname + "  (folder, " + (fe.Items.Count == 1 ? "1 file" : fe.Items.Count + " files") + ")";
                entries.Add(fe);
            }
        }

        // Nothing sendable, but some items were SPookY files: the message explains why rather than
        // just saying the selection was empty.
        if (entries.Count == 0 && locked > 0)
            return Fail((locked == 1 ? "that file is" : "those files are") +
                        " already locked by SPookY, to this computer, so the other person couldn't open " +
                        (locked == 1 ? "it" : "them") + ". Send the original instead.");
        if (entries.Count == 0)
            return Fail("pick one or more files or a folder, then right-click > Send to > SPookY.");

        // A false return means the dialog was cancelled, which is not an error, so the exit code
        // is 0.
        if (!SendDialog.Ask(entries, locked, out var email, out int ttl, out var group, out bool verify)) return 0;
        var files = new List<string>();
        var items = new List<(string Path, string InPackage)>();
        string? folderLabel = null;
        // Loose files sent with each other become one workspace named after the folder they came from
        void GroupLoose()
        {
            if (folderLabel != null || files.Count < 2) return;
            foreach (var (_, rel) in items) if (rel.Contains('/')) return;   // already structured (a project)
            string name = new DirectoryInfo(Path.GetDirectoryName(files[0])!).Name;
            name = SpookyPackage.SafeName(name).TrimEnd('.', ' ');
            if (name.Length == 0 || name.EndsWith(":")) name = "Files";
            for (int i = 0; i < items.Count; i++) items[i] = (items[i].Path, name + "/" + items[i].InPackage);
        }

        // files and items are filled together, so files[i] and items[i] always describe the same
        // file; the KiCad pass below rewrites only the InPackage half of items.
        foreach (var en in entries)
        {
            foreach (var it in en.Items) { files.Add(it.Path); items.Add(it); }
            if (en.IsFolder)   // a project folder is one workspace: kept together at its root
            {
                var fname = new DirectoryInfo(en.Path).Name;
                folderLabel = folderLabel == null ? fname : folderLabel + " + more";
            }
        }
        if (files.Count == 0) return 0;

        // A project gets opened as one. If there's a KiCad project among them, everything non-media
        // that sits with it moves together under a folder named for the project. Media stays loose.
        bool proInPack = false;
        // With C:\pcb\board.kicad_pro, C:\pcb\board.kicad_sch and C:\pcb\demo.mp4 sent as loose
        // files, the two board files become "board/board.kicad_pro" and "board/board.kicad_sch",
        // while the video stays "demo.mp4". Items that already contain '/' came from a folder and
        // are left alone, so a second project file in the same folder finds nothing left to move.
        foreach (var f in files) if (f.EndsWith(".kicad_pro", StringComparison.OrdinalIgnoreCase)) proInPack = true;
        if (proInPack)
            foreach (var proPath in files.FindAll(f => f.EndsWith(".kicad_pro", StringComparison.OrdinalIgnoreCase)))
            {
                var folder = Path.GetDirectoryName(proPath)!;
                // SafeName and the trimmed trailing dots and spaces keep the folder name usable on
                // Windows; if nothing is left, "Project" is used.
                var proName = SpookyPackage.SafeName(Path.GetFileNameWithoutExtension(proPath)).TrimEnd('.', ' ');
                if (proName.Length == 0) proName = "Project";
                for (int i = 0; i < items.Count; i++)
                    if (!items[i].InPackage.Contains('/') && !IsMediaExt(items[i].Path) &&
                        string.Equals(Path.GetDirectoryName(items[i].Path), folder, StringComparison.OrdinalIgnoreCase))
                        items[i] = (items[i].Path, proName + "/" + items[i].InPackage);
            }

        long total = 0; foreach (var f in files) total += new FileInfo(f).Length;

        // Stored before QueueDirect runs, because QueueDirect and Enqueue read the static field
        // rather than taking it as an argument.
        _verify = verify;
        bool hold = false;
        email = email.Trim().ToLowerInvariant();
        if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            return Fail("that doesn't look like an email address: " + email);
        // A new address must be typed twice. The two are compared after trimming and without
        // regard to case, and cancelling the second prompt returns 0 with nothing sent.
        if (!Rolodex.Has(email))
        {
            // First time: ask to type it again, so a typo doesn't send it into the void
            var again = InputDialog.Ask("Send with SPookY",
                "That address isn't in your Rolodex yet.\n\nTo catch typos, type it once more:", "", true);
            if (again == null) return 0;
            if (!string.Equals(again.Trim(), email, StringComparison.OrdinalIgnoreCase))
                return Fail("the two addresses didn't match, so nothing was sent.\n\nFirst:   " + email + "\nSecond: " + again.Trim());
        }

        // Sending goes on in SendDirect with the flattened files, their in-package names, the
        // address and the time limit from the dialog.
        if (!hold) return SendDirect(files, items, email, ttl);

        GroupLoose();
        byte[]? secret = null;
        try
        {
            var framed = SpookyPackage.Frame(items);
            var id = RandomNumberGenerator.GetBytes(16);
            var ivHalfA = RandomNumberGenerator.GetBytes(32);   // half A never leaves this computer
            secret = RandomNumberGenerator.GetBytes(32);
            var half = SpookyPackage.ContentKey(ivHalfA, secret);
            var body = SpookyOpener.Seal(framed, half);
            Array.Clear(framed); Array.Clear(half);

            byte[] idAndSuffix = new byte[56 + body.Length];
            Array.Copy(SpookyPackage.MAGIC, 0, idAndSuffix, 0, 6);
            idAndSuffix[6] = 1; idAndSuffix[7] = 0;
            Array.Copy(id, 0, idAndSuffix, 8, 16);
            Array.Copy(ivHalfA, 0, idAndSuffix, 24, 32);
            Array.Copy(body, 0, idAndSuffix, 56, body.Length);
            var hash = SHA256.HashData(idAndSuffix);

            var reg = SpookyPackage.Post("/api/split/register", new()
            {
                {"id", Convert.ToHexString(id).ToLowerInvariant()},
                {"half_b", Convert.ToBase64String(secret)},
                {"recipient", email},
                {"pkg_hash", Convert.ToHexString(hash).ToLowerInvariant()},
                {"ttl", ttl.ToString()},
            }, out int status, out var netErr);
            Array.Clear(secret);
            if (netErr != null) return Fail("couldn't reach SPookY to register this transfer:\n\n" + netErr);
            if (status != 200) return Fail("SPookY refused the transfer: " + SpookyPackage.Message(reg));

            var stampJson = reg.GetProperty("stamp").GetString()!;
            var stamp = Convert.FromBase64String(stampJson);
            if (!SpookyStamp.VerifyPackageStamp(stamp, hash))
                return Fail("SPookY's reply didn't carry a valid stamp -- nothing was sent.");

            var tag = Convert.ToHexString(id)[..4].ToUpperInvariant();
            var outPath = SpookyPackage.UniquePath(Path.Combine(Path.GetDirectoryName(files[0])!, "SPookY-" + tag + ".SPookY"));
            using (var fs = new FileStream(outPath, FileMode.CreateNew))
            {
                fs.Write(idAndSuffix);
                fs.Write(stamp);
                fs.Write(Encoding.ASCII.GetBytes("SPKSTM"));
            }

            var item = Enqueue(outPath, email, ttl, "", "");
            bool verifiedBefore = Rolodex.IsVerified(email);
            Box($"On its way to {WhoFor(email)}.\n\n" +
                (verifiedBefore
                    ? "SPookY delivers it as soon as their computer answers"
                    : "It's the first time your computers meet, so SPookY emails them an invitation; when they click Receive, you'll both compare a safety code") +
                $" ({SendQueue.WhenText(item)}). Opening it will need the emailed code, as you asked.\n\n" +
                "» Keep this computer on and connected until then.\n\n" +
                "You can close this window.");
            return 0;
        }
        catch (Exception ex)
        {
            if (secret != null) Array.Clear(secret);
            return Fail("couldn't build the package: " + ex.Message);
        }
    }

    // A file that is already sealed goes into the send queue as it is
    static int Deliver(string[] args)
    {
        if (args.Length < 4)
            return Fail("usage: Garrolia.exe deliver \"file.SPookY\" email 7d   (m = minutes, h = hours, d = days, or open)");
        var file = Path.GetFullPath(args[1]);
        var email = args[2].Trim();
        // The match is made before the "open" test but is only used when the duration isn't
        // "open".
        var m = Regex.Match(args[3].Trim().ToLowerInvariant(), @"^(\d{1,4})([mhd])$");
        if (!File.Exists(file)) return Fail("File not found:\n" + file);
        if (!file.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase)) return Fail("Only sealed .SPookY files can be sent.\nRight-click the file > Send to > SPookY first.");
        string until = "";
        if (args[3].Trim().ToLowerInvariant() != "open")
        {
            if (!m.Success) return Fail("How long should the offer stay open? Use a number and m, h or d (30m, 2h, 7d), or open.");
            int n = int.Parse(m.Groups[1].Value);
            var span = m.Groups[2].Value == "m" ? TimeSpan.FromMinutes(n) :
                       m.Groups[2].Value == "h" ? TimeSpan.FromHours(n) : TimeSpan.FromDays(n);
            until = DateTime.UtcNow.Add(span).ToString("o");
        }
        // The ticket is 16 random bytes written as 32 lower-case hex digits, the same shape that
        // receive links and the ring commands accept.
        var item = new SendQueue.Item { FilePath = file, Email = email, Until = until, Added = DateTime.UtcNow.ToString("o"),
            Ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() };
        // The same file queued again replaces its earlier entry
        SendQueue.Edit(l => { l.RemoveAll(x => x.FilePath == file); l.Add(item); });
        // Makes sure the tray agent process runs now that the queue has changed.
        EnsureAgent();
        Box($"Ready to deliver:\n\n{Path.GetFileName(file)}\nto {email}\n{SendQueue.WhenText(item)}\n\n" +
            "You can close this. SPookY delivers it in the background as soon as their computer answers, " +
            "and tells you when it's done.");
        return 0;
    }

    /// <summary>
    /// Thin wrapper for the Explorer path: QueueDirect's text goes to an information box on success
    /// or to Fail otherwise, and QueueDirect's status, not Fail's 1, becomes the exit code.
    /// </summary>
    static int SendDirect(List<string> files, List<(string Path, string InPackage)> items, string email, int ttl)
    {
        var (status, text) = QueueDirect(files, items, email, ttl, "", "");
        if (status == 0) Box(text); else Fail(text);
        return status;
    }

    // Seal the files into the outbox and queue them for delivery
    internal static (int status, string text) QueueDirect(List<string> files, List<(string Path, string InPackage)> items,
                                                          string email, int ttl, string devices = "", string deviceNames = "")
    {
        // Seals the chosen files into one outbox file, sealed to this computer, and queues it.
        // Every top folder named in the in-package paths becomes one workspace stream, and every
        // loose item becomes a stream of its own, opened only when SpookyOutbox.Write reads it.
        // Any exception comes back as status 1 with a short text instead of being thrown, because
        // the web path calls this too.
        var nodeKey = FindNodeKey();
        if (nodeKey == null)
            return (1, "this computer isn't set up with SPookY yet. SPookY's setup window will open: finish it, then try again.");
        byte[]? secret = null, half = null;
        try
        {
            // Despite its name, this list holds the top folder names, in order of first
            // appearance. Items "proj/a.c", "proj/b.h" and "x.txt" give ["proj"]: one workspace
            // stream "proj.SPookY", followed by a plain stream for x.txt.
            var loose = new List<string>();   // the top folders: each becomes one workspace
            foreach (var it in items)
                if (it.InPackage.Contains('/'))
                {
                    var head = it.InPackage.Split('/')[0];
                    if (!loose.Contains(head)) loose.Add(head);
                }
            var streams = new List<(string Name, Func<Stream> Open, long Length)>();
            foreach (var head in loose)
            {
                // The "/" after the head keeps the folder "proj" from also taking items under
                // "project/".
                var mine = items.FindAll(it => it.InPackage.StartsWith(head + "/"));
                var rel = new List<string>();
                foreach (var it in mine) rel.Add(it.InPackage);
                var (a, b) = SpookyOutbox.Workspace(WS_MAGIC, mine);
                // Each workspace stream is named by WorkspaceName, so the project file's name
                // comes first, then the top folder, and SafeName makes it a valid file name.
                streams.Add(((SpookyPackage.SafeName(WorkspaceName(rel))) + ".SPookY", a, b));
            }
            foreach (var it in items)
                if (!it.InPackage.Contains('/')) { var pth = it.Path; streams.Add((Path.GetFileName(it.InPackage), () => File.OpenRead(pth), new FileInfo(pth).Length)); }
            if (streams.Count == 0) return (1, "nothing to send");
            // The display name is the one stream's name, with .SPookY added if missing, or
            // "<first> + N more". Streams "proj.SPookY" and "x.txt" give "proj.SPookY + 1 more".
            var dname = streams.Count == 1 ? (streams[0].Name.EndsWith(".SPookY", StringComparison.OrdinalIgnoreCase)
                ? streams[0].Name : streams[0].Name + ".SPookY") : streams[0].Name + " + " + (streams.Count - 1) + " more";

            // The outbox file is named after what it holds and who it's for
            bool single = streams.Count == 1 && loose.Count == 1;
            var dir = OutboxDir();
            Directory.CreateDirectory(dir);
            var stem = dname.EndsWith(".SPookY", StringComparison.OrdinalIgnoreCase) ? dname[..^7] : dname;
            if (!single && Regex.IsMatch(stem, @"\.[A-Za-z0-9_]{1,10}$")) stem = Path.GetFileNameWithoutExtension(stem);
            string outPath;
            // The name is chosen and an empty file is written while the lock is held. That way the
            // name exists on disk before another QueueDirect call in this process can choose one.
            lock (_outboxNames)
            {
                outPath = SpookyPackage.UniquePath(Path.Combine(dir, SpookyPackage.SafeName(stem + " (to " + email + ")") + ".SPookY"));
                File.WriteAllBytes(outPath, []);
            }
            SpookyOutbox.Sweep(dir);
            // If writing fails, the reserved file is deleted and the exception is rethrown into
            // the outer catch, which turns it into status 1.
            try { SpookyOutbox.Write(outPath, dname, streams, nodeKey); }
            catch { try { File.Delete(outPath); } catch { } throw; }

            // With device ids, the delivery goes to computers already paired with that person and
            // no email is sent. The person's Rolodex name is used in the text when the address
            // matches, without regard to case.
            if (devices != "")
            {
                var q = Enqueue(outPath, email, ttl, devices, deviceNames);
                var who = email;
                foreach (var (pname, pemail, _, _) in Rolodex.People())
                    if (string.Equals(pemail, email, StringComparison.OrdinalIgnoreCase)) { who = pname; break; }
                // No email: the other computers were already paired, so a card on them is the request
                return (0, "On its way to " + who + "'s " + deviceNames + ".\n\n" +
                    "No email: a card comes up on " + (deviceNames.Contains(',') ? "those devices" : "that device") +
                    " saying you want to send them files. When they click Accept, the files go straight there, sealed to that " +
                    "computer, and open with a double-click. If it's off or asleep, SPookY keeps trying " + SendQueue.WhenText(q) + ".\n\n" +
                    (_verify ? "You asked to verify with a safety code: when they accept, both screens show a code. Call them and compare it before it's sent.\n\n" : "") +
                    "» Keep this computer on and connected until then.");
            }
            // Without devices, the delivery is queued for an emailed Receive link. The closing
            // text covers three cases: the verify choice, a first meeting that shows a safety code
            // anyway, or nothing more for a person already verified.
            var item = Enqueue(outPath, email, ttl, "", "");
            bool verifiedBefore = Rolodex.IsVerified(email);
            return (0, "On its way to " + email + ".\n\n" +
                "SPookY emails them a Receive link. The file goes to the computer where they click it, sealed to that " +
                "computer, and opens with a double-click. Their Receive link works " + SendQueue.WhenText(item) + ".\n\n" +
                (_verify
                    ? "You asked to verify with a safety code: when they click Receive, both screens show a code. Call them and compare it before it's sent.\n\n"
                    : verifiedBefore
                        ? ""
                        : "It's the first time your computers meet, so you'll both see a safety code: compare it with them by phone or in person.\n\n") +
                "» Keep this computer on and connected until then.");
        }
        catch (Exception ex)
        {
            // Any failure from reading, sealing or queuing ends here as status 1 with its message.
            return (1, "couldn't get it ready: " + ex.Message);
        }
        finally
        {
            if (secret != null) Array.Clear(secret);
            if (half != null) Array.Clear(half);
        }
    }

    // --------------- lock / unlock anything, in place ---------------

    // Lock up a file or a whole folder, beside it. A folder becomes a workspace named after the folder
    internal static string? LockHere(SendEntry en, bool shred, out string? note)
        => LockHere(en, shred, pin: false, checkKey: null, out note);

    // Seal with the chip key when there's no PIN, or with your own PIN's public key when there is: then only
    // your PIN can open it. That's the whole point, so it fails rather than lock with the chip key.
    internal static string? LockHere(SendEntry en, bool shred, bool pin, string? checkKey, out string? note)
    {
        // Seals one entry beside itself and, only after it has been proven sound, shreds the plain
        // files. A folder becomes one workspace, framed and marked with WS_MAGIC. A plain file
        // gets its name embedded with PutInnerName, and media stays raw and is sealed in pieces.
        // The copy on disk must match the sealed bytes and, when possible, must open again to the
        // same SHA-256. Any failure deletes the new file and returns null with a note, before
        // anything plain is touched.
        note = null;
        var sealKey = FindNodeKey();
        if (sealKey == null) { note = "This computer isn't set up with SPookY yet."; return null; }
        // This is the key the read-back check opens with: the chip key without a PIN, or checkKey
        // with one. When checkKey is null, the read-back is skipped.
        string? nodeKey = pin ? checkKey : sealKey;   // what we can check the same bytes open under
        byte[]? content = null, sealedBox = null;
        string? outPath = null;
        try
        {
            string dir, baseName;
            bool music = false;
            if (en.IsFolder)
            {
                var rels = new List<string>();
                foreach (var it in en.Items) rels.Add(it.InPackage);
                // dir is the folder itself, so the workspace file lands inside the folder, as the
                // lock dialog says.
                dir = en.Path.TrimEnd('\\');
                baseName = WorkspaceName(rels);
                content = WsMark(SpookyPackage.Frame(en.Items));
            }
            else
            {
                dir = Path.GetDirectoryName(en.Path)!;
                var fname = Path.GetFileName(en.Path);
                baseName = Path.GetFileNameWithoutExtension(fname);
                // GetFileNameWithoutExtension(".env") is empty, so the whole name is kept and the
                // result is ".env.SPookY".
                if (baseName.Length == 0) baseName = fname;   // dotfiles: ".env" -> ".env"
                var raw = File.ReadAllBytes(en.Path);
                music = IsMediaExt(fname);
                // Media keeps no inner name; UnlockBoxes later rebuilds its extension by sniffing
                // the bytes. For other files PutInnerName has copied raw, so raw is zeroed at
                // once, and content is zeroed in the finally.
                if (music) content = raw; else { content = PutInnerName(fname, raw); CryptographicOperations.ZeroMemory(raw); }
            }
            sealedBox = SealFor(content, sealKey, pin, pieces: music);
            outPath = SpookyPackage.UniquePath(Path.Combine(dir, SpookyPackage.SafeName(baseName) + ".SPookY"));
            try { File.WriteAllBytes(outPath, sealedBox); }
            catch (UnauthorizedAccessException) when (en.IsFolder)
            {
                outPath = SpookyPackage.UniquePath(Path.Combine(en.Path, SpookyPackage.SafeName(baseName) + ".SPookY"));
                File.WriteAllBytes(outPath, sealedBox);
            }
            // The file is read back and compared byte for byte with what was meant to be written,
            // before anything plain is given up.
            var onDisk = File.ReadAllBytes(outPath);
            if (!CryptographicOperations.FixedTimeEquals(onDisk, sealedBox)) throw new Exception("the locked copy didn't save correctly");
            if (!music && nodeKey != null)   // read it back before anything original is thrown away
            {
                // Strips the stamp with the chip key, opens the body with the check key, and
                // compares SHA-256 hashes of the result and the content. The opened copy is zeroed
                // right after.
                var back = SpookyOpener.Open(SpookyStamp.CheckAndStrip(onDisk, sealKey!), nodeKey);
                var same = CryptographicOperations.FixedTimeEquals(SHA256.HashData(back), SHA256.HashData(content));
                CryptographicOperations.ZeroMemory(back);
                if (!same) throw new Exception("the locked copy didn't check out");
            }
        }
        catch (Exception ex)
        {
            // The half-made SPookY file is removed, so a failure leaves only the untouched plain
            // files.
            if (outPath != null) { try { File.Delete(outPath); } catch { } }
            note = "Couldn't lock it: " + ex.Message + ". The original wasn't touched.";
            return null;
        }
        finally { if (content != null) CryptographicOperations.ZeroMemory(content); }

        if (shred)
        {
            int bad = 0;
            // bad counts the files that couldn't be shredded; a file in use makes ShredOriginal
            // return false.
            foreach (var it in en.Items) if (!ShredOriginal(it.Path)) bad++;
            if (en.IsFolder)   // tidy the emptied folders too, deepest first
            {
                try
                {
                    // Longer paths sort first, so C:\p\a\b is tried before C:\p\a. A parent can
                    // then be removed once its only child has gone. Only folders that are empty at
                    // that moment are deleted.
                    var dirs = new List<string>(Directory.EnumerateDirectories(en.Path, "*", SearchOption.AllDirectories));
                    dirs.Sort((a, b) => b.Length.CompareTo(a.Length));
                    foreach (var sub in dirs)
                        try { if (Directory.GetFileSystemEntries(sub).Length == 0) Directory.Delete(sub); } catch { }
                    // Counts files still in the folder other than the new SPookY file, for example
                    // temporary files that SkipInWorkspace kept out of the workspace.
                    int left = 0;
                    foreach (var f in Directory.EnumerateFiles(en.Path, "*", SearchOption.AllDirectories))
                        if (!string.Equals(f, outPath, StringComparison.OrdinalIgnoreCase)) left++;
                    if (bad == 0 && left > 0) note = "(Files SPookY doesn't lock, like temporary files, were left in the folder.)";
                }
                catch { }
            }
            // Shredding failures take priority over the leftover-files note and replace it.
            if (bad > 0) note = "(" + bad + (bad == 1 ? " original couldn't" : " originals couldn't") + " be shredded: close any program using it, then delete it yourself.)";
        }
        return outPath;
    }

    // Overwrite a plain file with random bytes, then delete it
    internal static bool ShredOriginal(string path)
    {
        // Refuses missing files and .spooky files, which ShredFile handles. It clears attributes
        // such as read-only, then overwrites the full length with random 64 KiB blocks, the last
        // block cut to fit: 100,000 bytes is written as 65,536 then 34,464. Flush(true) pushes the
        // writes to the disk before the delete. Any exception gives false; a zero-length file is
        // just deleted.
        try
        {
            if (!File.Exists(path) || path.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase)) return false;
            File.SetAttributes(path, FileAttributes.Normal);
            long len = new FileInfo(path).Length;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[65536];
                for (long done = 0; done < len; done += buf.Length)
                {
                    RandomNumberGenerator.Fill(buf);
                    fs.Write(buf, 0, (int)Math.Min(buf.Length, len - done));
                }
                fs.Flush(true);
            }
            File.Delete(path);
            TellExplorerGone(path, false);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Tells the shell the item is gone and then refreshes its parent folder, so open Explorer
    /// windows stop showing it. Errors are ignored because this is only cosmetic.
    /// </summary>
    internal static void TellExplorerGone(string path, bool folder)
    {
        try
        {
            // SHCNE_RMDIR or SHCNE_DELETE, SHCNF_PATHW | SHCNF_FLUSH
            SHChangeNotify(folder ? 0x10 : 0x04, 5, path, 0);
            var parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parent)) SHChangeNotify(0x1000, 5, parent, 0);   // SHCNE_UPDATEDIR
        }
        catch { }
    }

    /// <summary>
    /// Explorer's Lock command. It gathers every selected path through GatherPaths, so one process
    /// handles the whole selection. Each path becomes a SendEntry, a dialog asks about shredding
    /// and the PIN, and LockHere runs once per entry. One summary box reports what was locked, any
    /// notes, and what failed.
    /// </summary>
    static int LockCommand(string[] args)
    {
        // Folders use the directory's own name, because a folder entry's Name carries the
        // "(folder, N files)" suffix.
        string NameOf(SendEntry fi) => fi.IsFolder ? new DirectoryInfo(fi.Path).Name : fi.Name;
        Application.EnableVisualStyles();
        if (args.Length < 2) return 0;
        var mine = GatherPaths(args[1], "Lock");
        if (mine == null) return 0;
        // The key is checked before the dialog opens, so the user isn't asked anything that can't
        // be carried out.
        if (FindNodeKey() == null)
            return Fail("SPookY couldn't reach your key just now (or this computer isn't set up yet). Try again in a moment.");
        var entries = new List<SendEntry>();
        int locked = 0;
        foreach (var p in mine)
        {
            var en = MakeSendEntry(p, ref locked);
            if (en != null) entries.Add(en);
        }
        // Nothing lockable: the message depends on whether everything was already a SPookY file or
        // nothing usable was found.
        if (entries.Count == 0)
            return Fail(locked > 0
                ? (locked == 1 ? "that's already a SPookY file, locked to this computer." : "those are already SPookY files, locked to this computer.")
                : "there's nothing there SPookY can lock.");
        bool one = entries.Count == 1;
        string what = one ? NameOf(entries[0]) : entries.Count + " items";
        bool go = false, shred = true, withPin = false;
        using (var f = new Form())
        {
            Theme.Auto(f);
            f.Text = "SPookY";
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.TopMost = true;
            f.ShowInTaskbar = true;
            f.StartPosition = FormStartPosition.CenterScreen;
            // Extra height is 22 px per listed item, up to six, plus one more line for "…and N
            // more". Eight entries give 22 × 6 + 22 = 154, so the form is 520 × 494.
            int extra = one ? 0 : 22 * Math.Min(entries.Count, 6) + (entries.Count > 6 ? 22 : 0);
            f.ClientSize = new Size(520, 340 + extra);
            f.Font = new Font("Segoe UI", 10f);
            f.Icon = Agent.LoadIcon();
            var head = new Label { Text = "Lock to this computer", BackColor = Theme.Purple, ForeColor = Theme.Gold,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold), Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleCenter };
            string list = "";
            if (!one)
            {
                for (int i = 0; i < Math.Min(entries.Count, 6); i++)
                    list += "\n  •  " + NameOf(entries[i]) + (entries[i].IsFolder ? " (folder, one workspace)" : "");
                if (entries.Count > 6) list += "\n  …and " + (entries.Count - 6) + " more";
            }
            var first = entries[0];
            var msg = new Label { Left = 14, Top = 52, Width = 492, Height = 80 + extra,
                Text = one
                    ? "Lock " + what + (first.IsFolder ? " (" + first.Items.Count + (first.Items.Count == 1 ? " file" : " files") + ", as one workspace)" : "") +
                      "?\n\nYou'll get a SPookY file " + (first.IsFolder ? "inside the folder" : "beside it") +
                      " that opens only on this computer. Double-click it to open; save as normal and your changes lock back in."
                    : "Lock these " + entries.Count + " items?" + list + "\n\nEach gets a SPookY file beside it that opens only on this computer." };
            int y = 136 + extra;
            Label? cloud = null;
            // The OneDrive warning is added only if some entry lies under a OneDrive root. Its
            // height is measured with word wrap at 492 px, and y and the form height grow by it so
            // the controls below move down.
            if (entries.Exists(x => InOneDrive(x.Path)))
            {
                cloud = new Label { Left = 14, Top = y, Width = 492, ForeColor = Color.FromArgb(255, 90, 90),
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    Text = "⚠ OneDrive: " + (one ? "this is" : "some of these are") +
                        " in your OneDrive folder, so OneDrive has probably already copied the plain " + (one ? "original" : "originals") +
                        " to Microsoft's servers. The SPookY file is fine there, but shredding here can't reach that online copy. " +
                        "Afterwards, empty the Recycle bin on the OneDrive website (onedrive.live.com) too." };
                cloud.Height = TextRenderer.MeasureText(cloud.Text, cloud.Font, new Size(492, 0), TextFormatFlags.WordBreak).Height + 6;
                y += cloud.Height + 8;
                f.ClientSize = new Size(f.ClientSize.Width, f.ClientSize.Height + cloud.Height + 8);
            }
            var box = new CheckBox { Left = 14, Top = y, Width = 492, Height = 30, Checked = true,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Text = one && !first.IsFolder ? "Shred the original after locking (recommended)" : "Shred the originals after locking (recommended)" };
            var warn = new Label { Left = 14, Top = y + 34, Width = 492, Height = 64, Visible = false,
                ForeColor = Color.FromArgb(255, 90, 90), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                Text = "⚠ The plain " + (one ? "original" : "originals") + " will stay on this computer, unlocked. Anyone who gets into this Windows account can open " +
                    (one ? "it" : "them") + ". Only untick this if you really need an unlocked copy." };
            // The red warning shows only while shredding is unticked.
            box.CheckedChanged += (s, e) => warn.Visible = !box.Checked;
            var pinBox = new CheckBox { Left = 14, Top = y + 104, Width = 492, Height = 26,
                Text = one ? "Ask for my SPookY PIN to open it" : "Ask for my SPookY PIN to open them" };
            var ok = new Button { Text = "Lock it", Left = 270, Top = y + 154, Width = 120, Height = 36 };
            if (!one) ok.Text = "Lock them";
            var cancel = new Button { Text = "Cancel", Left = 396, Top = y + 154, Width = 110, Height = 36, DialogResult = DialogResult.Cancel };
            // The choices are read only when OK is clicked. Closing the form any other way leaves
            // go false, and the command ends with 0.
            ok.Click += (s, e) => { go = true; shred = box.Checked; withPin = pinBox.Checked; f.Close(); };
            f.Controls.AddRange([head, msg, box, warn, pinBox, ok, cancel]);
            if (cloud != null) f.Controls.Add(cloud);
            f.AcceptButton = ok;
            f.CancelButton = cancel;
            // The form is raised without the chime.
            f.Shown += (s, e) => ForceFront(f, false);
            f.ShowDialog();
        }
        if (!go) return 0;
        // checkKey stays null, so a PIN lock seals to the PIN's public key but LockHere skips its
        // open-again check.
        string? checkKey = null;
        // Before any PIN lock, makes sure the PIN's public half is stored and verified; a
        // cancelled prompt ends the command quietly.
        if (withPin && !PinLockReady("lock " + what + " with your PIN")) return 0;
        var done = new List<string>();
        var notes = new List<string>();
        var failed = new List<string>();
        foreach (var en in entries)
        {
            var outPath = LockHere(en, shred, withPin, checkKey, out var note);
            if (outPath == null) failed.Add(NameOf(en) + ": " + note);
            else
            {
                done.Add(Path.GetFileName(outPath));
                // The same note from several entries is listed only once.
                if (note != null && !notes.Contains(note)) notes.Add(note);
            }
        }
        // When nothing was locked, the first failure becomes the message, with its first letter
        // lowered to follow Fail's heading.
        if (done.Count == 0) return Fail(char.ToLower(failed[0][0]) + failed[0][1..]);
        Box("Locked to this computer: " + string.Join(", ", done) + "\n\n" +
            (shred
                ? (done.Count == 1 ? "The original is shredded. " : "The originals are shredded. ")
                : (done.Count == 1 ? "The original is still there, unlocked: delete it yourself when you're ready. "
                                   : "The originals are still there, unlocked: delete them yourself when you're ready. ")) +
            "Double-click a SPookY file to open it. It opens only on this computer" + (withPin ? ", and only with your PIN." : ".") +
            (notes.Count > 0 ? "\n\n" + string.Join("\n", notes) : "") +
            (failed.Count > 0 ? "\n\nNot locked:\n" + string.Join("\n", failed) : ""));
        return 0;
    }

    /// <summary>
    /// Explorer's Unlock command: gathers the selection, keeps existing .spooky files without
    /// duplicates, and lets UnlockBoxes do the work.
    /// </summary>
    static int UnlockCommand(string[] args)
    {
        Application.EnableVisualStyles();
        if (args.Length < 2) return 0;
        var mine = GatherPaths(args[1], "Unlock");
        if (mine == null) return 0;
        var boxes = new List<string>();
        foreach (var raw in mine)
        {
            string full;
            try { full = Path.GetFullPath(raw); } catch { continue; }
            if (File.Exists(full) && full.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase) &&
                !boxes.Exists(x => string.Equals(x, full, StringComparison.OrdinalIgnoreCase)))
                boxes.Add(full);
        }
        if (boxes.Count == 0) return 0;
        var (done, failed, refused, error) = UnlockBoxes(boxes);
        // An empty error text means the user said no or cancelled the PIN, so the exit is a quiet
        // 0; any other text is shown.
        if (error != null) return error.Length != 0 ? Fail(error) : 0;
        // When the only results were refusals, UnlockBoxes has already shown its warning, so
        // nothing more is shown.
        if (done.Count == 0 && failed.Count == 0 && refused.Count > 0) return 0;
        // Refused names are then listed with the failures in the summary.
        failed.AddRange(refused.ConvertAll(n => n + ": sent to you, so it stays locked."));
        if (done.Count == 0)
            return Fail(failed.Count > 0 ? char.ToLower(failed[0][0]) + failed[0][1..] : "nothing was unlocked.");
        Box("Unlocked: " + string.Join(", ", done) + "\n\nThe plain " + (done.Count == 1 ? "copy is" : "copies are") +
            " beside the SPookY " + (done.Count == 1 ? "file" : "files") + ", which " + (done.Count == 1 ? "is" : "are") +
            " kept. Shred " + (done.Count == 1 ? "it" : "them") + " when you're done (right-click > Shred with SPookY)." +
            (failed.Count > 0 ? "\n\nNot unlocked:\n" + string.Join("\n", failed) : ""));
        return 0;
    }

    // Save a plain copy beside each SPookY file. Songs and videos sent to you are refused.
    internal static (List<string> Unlocked, List<string> Failed, List<string> Refused, string? Error) UnlockBoxes(List<string> boxes, bool fromWeb = false)
    {
        // Writes a plain copy beside each box and returns the names unlocked, failed and refused,
        // or an error. When an error is returned, the three lists are null: "" means cancelled,
        // any other text is shown. Received media is filtered out first with a warning, the user
        // confirms, and PinDialog.AskNode supplies the PIN key, with null meaning cancel. Each box
        // is then opened by chip key or PIN key.
        var key = FindNodeKey();
        if (key == null)
            return (null!, null!, null!, "SPookY couldn't reach your key just now (or this computer isn't set up yet). Try again in a moment.");
        var refused = new List<string>();
        boxes = boxes.FindAll(b =>
        {
            if (IsReceivedMedia(b)) { refused.Add(Path.GetFileName(b)); return false; }
            return true;
        });
        // From the web, a warning about refused files is shown only if other files can still go
        // ahead.
        if (refused.Count > 0 && (!fromWeb || boxes.Count != 0))
            Msg.Show("⚠ " + (refused.Count == 1 ? refused[0] + " was sent to you, so it stays locked."
                    : "These were sent to you, so they stay locked: " + string.Join(", ", refused) + ".") +
                " Songs and videos sent to you play only in SPookY's player. They can't be unlocked." +
                (boxes.Count > 0 ? " The other " + (boxes.Count == 1 ? "file" : boxes.Count + " files") + " can go ahead." : ""),
                "SPookY", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        if (boxes.Count == 0) return (new List<string>(), new List<string>(), refused, null);
        bool one = boxes.Count == 1;
        string list = "";
        if (!one)
        {
            for (int i = 0; i < Math.Min(boxes.Count, 8); i++) list += "\n  •  " + Path.GetFileName(boxes[i]);
            if (boxes.Count > 8) list += "\n  …and " + (boxes.Count - 8) + " more";
        }
        if (Msg.Show((one ? "Unlock " + Path.GetFileName(boxes[0]) + "?" : "Unlock these " + boxes.Count + " SPookY files?" + list) +
                "\n\nA plain, unlocked copy is saved beside " + (one ? "it" : "each one") + ", and the SPookY " +
                (one ? "file is" : "files are") + " kept. Anyone who gets into this Windows account can open the copy, " +
                "so shred it (right-click > Shred with SPookY) when you're done with it.",
                "SPookY", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return (null!, null!, null!, "");
        var pinKey = PinDialog.AskNode(one ? "unlock " + Path.GetFileNameWithoutExtension(boxes[0]) : "unlock these files", key);
        if (pinKey == null) return (null!, null!, null!, "");

        var unlocked = new List<string>();
        var failed = new List<string>();
        foreach (var box in boxes)
        {
            var name = Path.GetFileName(box);
            byte[] raw;
            byte[]? plain = null;
            try { raw = File.ReadAllBytes(box); }
            catch (Exception ex) { failed.Add(name + ": couldn't read it (" + ex.Message + ")"); continue; }
            // Sealed here by this computer, not received
            bool madeHere = !(raw.Length > 8 && (raw[7] & 8) != 0 || InInbox(box)) &&
                            raw.Length > 8 && (raw[7] & 2) != 0 && raw.AsSpan().EndsWith("SPKSLF"u8);
            // Segmented media that wasn't sealed here is refused before any decryption.
            if (!madeHere && IsMediaInPieces(box))
            {
                failed.Add(name + ": songs and videos sent to you stay locked. They play in SPookY's player only.");
                continue;
            }
            try
            {
                string openKey = key;
                byte[]? body = null;
                // The stamp is checked with the chip key first. A throw leaves body null, so it
                // reads as not sealed to this computer.
                try { body = SpookyStamp.CheckAndStrip(raw, key); } catch { }
                // PIN-flagged boxes open with the PIN key. If the chip-key stamp check failed, the
                // stamp is tried again with the PIN key.
                if (HasPinFlag(raw))
                {
                    openKey = pinKey;
                    if (body == null)
                    {
                        try { body = SpookyStamp.CheckAndStrip(raw, pinKey); } catch { }
                    }
                }
                if (body == null) { failed.Add(name + ": it isn't locked to this computer."); continue; }
                plain = SpookyOpener.Open(body, openKey);
            }
            catch { failed.Add(name + ": it isn't locked to this computer."); continue; }
            var dir = Path.GetDirectoryName(box)!;
            var stem = Path.GetFileNameWithoutExtension(box);
            try
            {
                // Workspaces unpack into a new folder "<stem> (unlocked)". If that exists,
                // "(unlocked 2)", "(unlocked 3)" and so on are tried until one is free.
                if (IsWsMarked(plain))
                {
                    var framed = plain[WS_MAGIC.Length..];
                    var files = SpookyPackage.UnframePaths(framed);
                    Array.Clear(framed);
                    var folder = Path.Combine(dir, SpookyPackage.SafeName(stem) + " (unlocked)");
                    for (int n = 2; Directory.Exists(folder) || File.Exists(folder); n++)
                        folder = Path.Combine(dir, SpookyPackage.SafeName(stem) + " (unlocked " + n + ")");
                    var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
                    foreach (var (rel, data) in files)
                    {
                        // Nothing goes outside the new folder, whatever the stored name says
                        var full = Path.GetFullPath(Path.Combine(folder, rel.Replace('/', Path.DirectorySeparatorChar)));
                        // root ends in the separator so that a sibling like "x (unlocked)2" can't pass the
                        // prefix test. Entries that land outside are dropped but still cleared.
                        if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                            File.WriteAllBytes(full, data);
                        }
                        Array.Clear(data);
                    }
                    unlocked.Add(Path.GetFileName(folder) + " (folder)");
                }
                else
                {
                    // The stored inner name is used when there is one. Otherwise the stem gets an
                    // extension sniffed from the bytes: "clip.SPookY" holding an MP4 becomes
                    // "clip.mp4", and unknown content stays "clip".
                    var realName = TakeInnerName(ref plain) ?? stem + MediaExtOf(plain);
                    // Once the real name is known, received media found by its extension is
                    // refused too, and its plain bytes are cleared first.
                    if (!madeHere && IsMediaExt(realName))
                    {
                        Array.Clear(plain);
                        failed.Add(name + ": songs and videos sent to you stay locked. They play in SPookY's player only.");
                        continue;
                    }
                    var outPath = SpookyPackage.UniquePath(Path.Combine(dir, SpookyPackage.SafeName(realName)));
                    File.WriteAllBytes(outPath, plain);
                    unlocked.Add(Path.GetFileName(outPath));
                }
            }
            catch (Exception ex) { failed.Add(name + ": couldn't save the plain copy (" + ex.Message + ")"); }
            finally { if (plain != null) Array.Clear(plain); }
        }
        return (unlocked, failed, refused, null);
    }

    // Explorer starts one process per selected file: the first one collects the others' paths through a pipe,
    // the others hand their path over and quit (null)
    static List<string>? GatherPaths(string mine, string what)
    {
        // Explorer starts one process per selected file. The first to create the session-local
        // mutex for this command becomes the collector; each other process sends its own path over
        // the pipe and gets null, meaning it should quit. A follower that can't connect within 3
        // seconds gets its own one-path list and goes on alone. The pipe name carries the user's
        // SID, falling back to the user name, so different users don't mix.
        var paths = new List<string> { mine };
        string pipeName = "Garrolia" + what + "Gather-" + (WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName);
        using var gate = new Mutex(true, @"Local\Garrolia" + what + "Gather", out bool first);
        if (!first)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
                client.Connect(3000);
                using var w = new StreamWriter(client, new UTF8Encoding(false));
                w.WriteLine(mine);
                w.Flush();
                return null;
            }
            catch { return paths; }
        }
        try
        {
            // The collector waits while paths keep arriving: 1.2 seconds at first, then 0.8
            // seconds after each path, never past 5 seconds in all. With followers arriving at 200
            // ms and 500 ms, the window closes at about 1.3 seconds.
            var quiet = DateTime.UtcNow.AddMilliseconds(1200);
            var limit = DateTime.UtcNow.AddSeconds(5);
            while (DateTime.UtcNow < quiet && DateTime.UtcNow < limit)
            {
                // The pipe allows one client at a time and is rebuilt on each pass, so the next
                // follower can connect after the last one's line was read.
                using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                var wait = server.WaitForConnectionAsync();
                var left = quiet - DateTime.UtcNow;
                // When no client connects before the quiet time ends, the loop stops; the pending
                // connection wait is dropped together with the server.
                if (left <= TimeSpan.Zero || !wait.Wait(left)) break;
                using var r = new StreamReader(server, Encoding.UTF8);
                var p = (r.ReadLine() ?? "").Trim();
                // Paths are trimmed, and empty or duplicate ones, compared without regard to case,
                // are ignored.
                if (p.Length > 0 && !paths.Exists(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase))) paths.Add(p);
                quiet = DateTime.UtcNow.AddMilliseconds(800);
            }
        }
        catch { }
        finally { try { gate.ReleaseMutex(); } catch { } }
        return paths;
    }

    // Check that this computer's chip can hold a key that needs a PIN: wrong and missing PIN refused, right PIN accepted
    static int PinTest()
    {
        // The PIN is passed as UTF-16 text with a closing null character, the form the
        // SmartCardPin key property takes.
        static byte[] Pin(string p) => Encoding.Unicode.GetBytes(p + "\0");
        Application.EnableVisualStyles();
        var report = new StringBuilder("SPookY PIN test\n\n");
        byte[]? wrapped = null;
        byte[] secret;
        // The key lives in the TPM-backed platform provider under a fixed test name, so Clean can
        // always find it and delete it.
        var tpm = new CngProvider("Microsoft Platform Crypto Provider");
        void Clean()
        {
            try
            {
                if (CngKey.Exists("GarroliaPinTest", tpm))
                    using (var k = CngKey.Open("GarroliaPinTest", tpm)) k.Delete();
            }
            catch { }
        }
        // Opens the key silently, so no PIN window can pop up, sets the PIN if given, and decrypts
        // the wrapped secret. Any exception reads as "refused". A decrypt that works but yields
        // other bytes is reported separately.
        string Try(string? pin)
        {
            try
            {
                using var k = CngKey.Open("GarroliaPinTest", tpm, CngKeyOpenOptions.Silent);
                if (pin != null) k.SetProperty(new CngProperty("SmartCardPin", Pin(pin), CngPropertyOptions.None));
                using var rsa = new RSACng(k);
                return CryptographicOperations.FixedTimeEquals(rsa.Decrypt(wrapped!, RSAEncryptionPadding.OaepSHA256), secret)
                    ? "opened" : "opened, but WRONG secret";
            }
            catch (Exception ex) { return "refused (" + ex.Message.Trim() + ")"; }
        }
        // Any test key left by an earlier run is removed first, since creating a key under an
        // existing name would fail.
        Clean();
        secret = RandomNumberGenerator.GetBytes(32);
        try
        {
            // A 2048-bit decryption-only RSA key with PIN 123456 that can't be exported; the test
            // secret is then wrapped with OAEP-SHA256.
            var cp = new CngKeyCreationParameters { Provider = tpm, KeyUsage = CngKeyUsages.Decryption, ExportPolicy = CngExportPolicies.None };
            cp.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
            cp.Parameters.Add(new CngProperty("SmartCardPin", Pin("123456"), CngPropertyOptions.None));
            using (CngKey.Create(CngAlgorithm.Rsa, "GarroliaPinTest", cp)) { }
            report.Append("1. Make a chip key that needs a PIN:  OK\n");
            using (var k = CngKey.Open("GarroliaPinTest", tpm, CngKeyOpenOptions.Silent))
            using (var rsa = new RSACng(k))
                wrapped = rsa.Encrypt(secret, RSAEncryptionPadding.OaepSHA256);
            report.Append("2. Lock a secret with it:  OK\n");
        }
        catch (Exception ex)
        {
            report.Append("Stopped: " + ex.GetType().Name + ": " + ex.Message + "\n");
            Clean();
            Box(report.ToString());
            return 1;
        }
        var wrong = Try("000000");
        var none = Try(null);
        var right = Try("123456");
        // The verdict: the wrong and missing PINs must both be refused, and the right PIN must
        // give exactly "opened".
        report.Append("3. Wrong PIN:  " + wrong + (wrong.StartsWith("refused") ? "   <- good" : "   <- PROBLEM") + "\n");
        report.Append("4. No PIN:  " + none + (none.StartsWith("refused") ? "   <- good" : "   <- PROBLEM") + "\n");
        report.Append("5. Right PIN:  " + right + (right == "opened" ? "   <- good" : "   <- PROBLEM") + "\n");
        Clean();
        report.Append("\nTest key deleted. " + (wrong.StartsWith("refused") && none.StartsWith("refused") && right == "opened"
            ? "This computer's chip can do SPookY PINs." : "Copy this window (Ctrl+C) to Claude."));
        Box(report.ToString());
        return 0;
    }

    /// <summary>
    /// Seals content for this computer. With pin, it is sealed to the stored PIN public key and the
    /// PIN bit is set in header byte 7; otherwise it is sealed to this computer's chip key. Both
    /// get the self-tag made with the chip key, which is why stamp checks try the chip key first.
    /// It throws if the PIN public half is missing or fails its tag.
    /// </summary>
    internal static byte[] SealFor(byte[] content, string nodeKey, bool pin, bool pieces = false)
    {
        byte[] sealedBox;
        if (pin)
        {
            var pub = LoadPinPublic(nodeKey) ?? throw new Exception("your PIN's lock isn't on this computer yet (open any PIN file once, or set up your PIN)");
            sealedBox = SpookyOpener.SealToPublic(content, pub, pieces);
            sealedBox[7] = (byte)(sealedBox[7] | PinFlag);
        }
        else sealedBox = SpookyOpener.SealToSelf(content, nodeKey, pieces);
        return SpookyStamp.AddSelfTag(sealedBox, nodeKey);
    }

    // The PIN key's public half, kept with a tag made from the chip key so it can't be swapped
    static string PinPubFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", ".sys_core", "cache.pp");

    /// <summary>
    /// The tag key comes from the chip key text through HKDF-SHA256, with an empty salt and a fixed
    /// label, and is zeroed after use. The tag is HMAC-SHA256 over the public key. A public half
    /// swapped in without the chip key fails LoadPinPublic's comparison.
    /// </summary>
    static byte[] PinPubTag(string nodeKey, byte[] pub)
    {
        var k = HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(nodeKey), 32, [], Encoding.ASCII.GetBytes("SPookY-pinpub-v1"));
        using var h = new HMACSHA256(k);
        var tag = h.ComputeHash(pub);
        CryptographicOperations.ZeroMemory(k);
        return tag;
    }

    /// <summary>
    /// File layout: the 32-byte tag, then the public key bytes. Writing to .new and then moving
    /// over the old file means a reader sees the old file or the new one, never half of one.
    /// Failures are silent; LoadPinPublic then returns null later.
    /// </summary>
    internal static void SavePinPublic(string pinNode, string nodeKey)
    {
        try
        {
            var pub = SpookyOpener.PublicOf(pinNode);
            var tag = PinPubTag(nodeKey, pub);
            var b = new byte[32 + pub.Length];
            tag.CopyTo(b, 0);
            pub.CopyTo(b, 32);
            Directory.CreateDirectory(Path.GetDirectoryName(PinPubFile)!);
            File.WriteAllBytes(PinPubFile + ".new", b);
            File.Move(PinPubFile + ".new", PinPubFile, true);
        }
        catch { }
    }

    /// <summary>
    /// Returns the stored PIN public key only when a chip key is given, a PIN is set, and the file
    /// exists and holds more than the 32-byte tag (at least 40 bytes). The tag must also match in
    /// fixed time. Anything else, including read errors, gives null.
    /// </summary>
    internal static byte[]? LoadPinPublic(string? nodeKey)
    {
        try
        {
            if (nodeKey == null || !ChipKey.HasPin() || !File.Exists(PinPubFile)) return null;
            var b = File.ReadAllBytes(PinPubFile);
            if (b.Length < 40) return null;
            var pub = b[32..];
            return CryptographicOperations.FixedTimeEquals(b[..32], PinPubTag(nodeKey, pub)) ? pub : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// True when the PIN public half is already stored. Otherwise the user is asked for the PIN
    /// once, and it is true only if the half loads afterwards.
    /// </summary>
    internal static bool PinLockReady(string why)
    {
        var key = FindNodeKey();
        if (key == null) return false;
        if (LoadPinPublic(key) != null) return true;
        return PinDialog.AskNode(why, key) != null && LoadPinPublic(key) != null;
    }

    /// <summary>
    /// Requires the SPKBOX marker and at least 8 bytes before the PIN bit in byte 7 is read.
    /// </summary>
    static bool HasPinFlag(byte[]? b) => b != null && b.Length >= 8 && IsMagic(b, "SPKBOX") && (b[7] & PinFlag) != 0;

    // BitLocker state of the Windows drive, asked on an STA thread with a time limit (-1: no answer)
    internal static int DriveEncryption()
    {
        // Shell COM objects need a single-threaded apartment, so the query runs on its own STA
        // thread. If it hasn't answered in 5 seconds, -1 is returned. The thread is a background
        // thread, so a hung query can't keep the process alive.
        int result = -1;
        var t = new Thread(() => result = DriveEncryptionNow()) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        if (!t.Join(5000)) return -1;
        return result;
    }

    /// <summary>
    /// Late-bound Shell.Application calls: NameSpace on the Windows drive's root, its Self item,
    /// then the System.Volume.BitLockerProtection property. A missing property gives 0, and any
    /// failure gives -1. The shell object is released fully in the finally.
    /// </summary>
    static int DriveEncryptionNow()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType == null) return -1;
            var shell = Activator.CreateInstance(shellType)!;
            try
            {
                var ns = shellType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, [root]);
                if (ns == null) return -1;
                var self = ns.GetType().InvokeMember("Self", BindingFlags.GetProperty, null, ns, null)!;
                var v = self.GetType().InvokeMember("ExtendedProperty", BindingFlags.InvokeMethod, null, self, ["System.Volume.BitLockerProtection"]);
                return v == null ? 0 : Convert.ToInt32(v);
            }
            finally { try { Marshal.FinalReleaseComObject(shell); } catch { } }
        }
        catch { return -1; }
    }

    /// <summary>
    /// Short words for the numbers that DriveEncryption returns, using the same groups as
    /// DriveCheck's long texts.
    /// </summary>
    internal static string DriveEncryptionWord(int v) => v switch
    {
        1 or 5 or 6 => "on",
        2 => "off",
        3 => "encrypting",
        4 => "decrypting",
        0 => "none",
        -1 => "unknown",
        _ => "other",
    };

    /// <summary>
    /// Diagnostic command: shows the drive encryption state in words, together with the raw number.
    /// </summary>
    static int DriveCheck()
    {
        Application.EnableVisualStyles();
        int v = DriveEncryption();
        string state = v switch
        {
            1 or 5 or 6 => "ON. This computer's drive is encrypted and protected (BitLocker).",
            2 => "OFF. This computer's drive isn't encrypted. Turn it on in Control Panel > BitLocker Drive Encryption.",
            3 => "Encrypting right now. Leave the computer on and let it finish.",
            4 => "Being decrypted right now (encryption is being turned off).",
            0 => "Not available. This edition of Windows (usually Windows Home) doesn't include drive encryption on this computer.",
            -1 => "No answer. Windows didn't answer SPookY's question.",
            _ => "Encrypted but maybe not protected yet. A new Windows often encrypts the drive, then waits for you to finish turning BitLocker on.",
        };
        Box("SPookY drive check\n\nDrive encryption on this computer: " + state + "\n\n(Windows' answer: " + v + ")\n\n" +
            "For Windows' own full report, open Command Prompt as administrator and type:\n\nmanage-bde -status C:");
        return 0;
    }

    // Overwrite a SPookY file with random bytes, then delete it
    internal static bool ShredFile(string path)
    {
        // The twin of ShredOriginal for .spooky files only, with the same random 64 KiB overwrite,
        // flush and delete. Shred callers choose between the two by the file's ending.
        try
        {
            if (!File.Exists(path) || !path.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase)) return false;
            File.SetAttributes(path, FileAttributes.Normal);
            long len = new FileInfo(path).Length;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[65536];
                for (long done = 0; done < len; done += buf.Length)
                {
                    RandomNumberGenerator.Fill(buf);
                    fs.Write(buf, 0, (int)Math.Min(buf.Length, len - done));
                }
                fs.Flush(true);
            }
            File.Delete(path);
            TellExplorerGone(path, false);
            return true;
        }
        catch { return false; }
    }

    // The extension of a song or video, from its first bytes ("" when it isn't one)
    static string MediaExtOf(byte[]? b)
    {
        // Checks for an ASCII marker at an offset. It is only called after the null and length
        // test below.
        bool At(int at, string s)
        {
            if (b!.Length < at + s.Length) return false;
            for (int i = 0; i < s.Length; i++) if (b[at + i] != (byte)s[i]) return false;
            return true;
        }
        // Sniffs the container from its leading bytes and needs at least 12. MP3 is an ID3 tag, or
        // an MPEG frame sync byte 0xFF whose next byte has its top three bits set and nonzero
        // layer bits. RIFF and FORM headers are told apart by the form type at byte 8.
        if (b == null || b.Length < 12) return "";
        if (At(0, "ID3") || (b[0] == 0xFF && (b[1] & 0xE0) == 0xE0 && (b[1] & 0x06) != 0)) return ".mp3";
        if (At(0, "fLaC")) return ".flac";
        if (At(0, "OggS")) return ".ogg";
        if (At(0, "RIFF") && At(8, "WAVE")) return ".wav";
        if (At(0, "RIFF") && At(8, "AVI ")) return ".avi";
        if (At(0, "FORM") && (At(8, "AIFF") || At(8, "AIFC"))) return ".aiff";
        // Matroska's EBML header. "webm" within the first 64 bytes marks the WebM doc type; any
        // other is reported as .mkv.
        if (b[0] == 0x1A && b[1] == 0x45 && b[2] == 0xDF && b[3] == 0xA3)
            return Encoding.ASCII.GetString(b, 0, Math.Min(b.Length, 64)).Contains("webm") ? ".webm" : ".mkv";
        if (b[0] == 0x30 && b[1] == 0x26 && b[2] == 0xB2 && b[3] == 0x75) return ".wmv";
        // An ISO media "ftyp" box at byte 4 with its brand at byte 8. Unknown brands default to
        // .mp4.
        if (At(4, "ftyp"))
        {
            if (At(8, "M4A ") || At(8, "M4B ")) return ".m4a";
            if (At(8, "qt  ")) return ".mov";
            if (At(8, "3gp")) return ".3gp";
            return ".mp4";
        }
        if (b[0] == 0x00 && b[1] == 0x00 && b[2] == 0x01 && b[3] == 0xBA) return ".mpg";
        // A transport stream is recognised when its sync byte 0x47 also starts the next 188-byte
        // packet.
        if (b[0] == 0x47 && b.Length > 188 && b[188] == 0x47) return ".ts";
        return "";
    }

    // A file locked with your PIN needs your PIN to open it.
    internal static bool IsPinFile(string path) => path.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase) && HasPinFlag(ReadHead(path, 8));

    // Before shredding a PIN file, ask for the PIN
    static bool PinOkToShred(List<string> paths)
    {
        // Asks for the PIN once for all PIN-flagged files in the list. With no PIN files it
        // returns true without asking, and a cancelled PIN returns false, so nothing is shredded.
        var pin = paths.FindAll(IsPinFile);
        if (pin.Count == 0) return true;
        var key = FindNodeKey();
        if (key == null) { Fail("SPookY couldn't reach your key just now, so nothing was shredded. Try again in a moment."); return false; }
        return PinDialog.AskNode(pin.Count == 1 ? "shred " + Path.GetFileNameWithoutExtension(pin[0])
            : "shred " + pin.Count + " PIN files", key) != null;
    }

    /// <summary>
    /// Explorer's Shred command. Folders in the selection hand everything, loose files included, to
    /// ShredFolders. Otherwise the user confirms once, the PIN is asked for if any PIN files are
    /// among them, and each file is overwritten and removed. .spooky files go through ShredFile and
    /// all other files through ShredOriginal.
    /// </summary>
    static int ShredCommand(string[] args)
    {
        Application.EnableVisualStyles();
        if (args.Length < 2) return 0;
        var mine = GatherPaths(args[1], "Shred");
        if (mine == null) return 0;
        var boxes = new List<string>();
        var folders = new List<string>();
        foreach (var raw in mine)
        {
            string full;
            try { full = Path.GetFullPath(raw); } catch { continue; }
            if (Directory.Exists(full))
            {
                if (!folders.Exists(x => string.Equals(x, full, StringComparison.OrdinalIgnoreCase))) folders.Add(full.TrimEnd('\\'));
            }
            else if (File.Exists(full) && !boxes.Exists(x => string.Equals(x, full, StringComparison.OrdinalIgnoreCase))) boxes.Add(full);
        }
        if (folders.Count > 0) return ShredFolders(folders, boxes);
        if (boxes.Count == 0) return 0;
        bool one = boxes.Count == 1;
        // Counts the plain files; only they bring the note about SSD spare space, because sealed
        // files were never plain on disk.
        int plain = boxes.FindAll(x => !x.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase)).Count;
        // True if any selected file sits directly in the SPookY Outbox, which adds the note about
        // cancelled sends.
        bool fromOut = boxes.Exists(InOutbox);
        string list = "";
        if (!one)
        {
            for (int i = 0; i < Math.Min(boxes.Count, 8); i++) list += "\n  •  " + Path.GetFileName(boxes[i]);
            if (boxes.Count > 8) list += "\n  …and " + (boxes.Count - 8) + " more";
        }
        if (Msg.Show((one ? "Shred " + Path.GetFileName(boxes[0]) + "?" : "Shred these " + boxes.Count + " files?" + list) + "\n\n" +
                (one ? "It's" : "They're") + " overwritten and removed for good. " +
                (one ? "It" : "They") + " can't be brought back, not even from the Recycle Bin." +
                (plain > 0 ? "\n\nGood to know: SSD drives (most newer computers have one) sometimes keep an old copy of a " +
                "file in hidden spare space that Windows can't write over. Locking a file with SPookY before it's ever saved plain is the safest habit." : "") +
                (boxes.Exists(InOneDrive) ? "\n\n" + OneDriveShredNote.Replace("this is", one ? "this is" : "some of these are").Replace("copied it", one ? "copied it" : "copied them") : "") +
                (fromOut ? "\n\n" + (one ? "It's" : "Some are") + " waiting in your SPookY Outbox, so " + (one ? "that send is" : "those sends are") + " cancelled too." : ""),
                "SPookY", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return 0;
        if (!PinOkToShred(boxes)) return 0;
        var failed = new List<string>();
        foreach (var b in boxes)
            if (!(b.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase) ? ShredFile(b) : ShredOriginal(b))) failed.Add(Path.GetFileName(b));
        if (failed.Count > 0)
            return Fail((failed.Count == 1 ? "couldn't shred " + failed[0] + ": it may be open in another program."
                : "couldn't shred " + failed.Count + " of them (" + string.Join(", ", failed) + "): they may be open in another program.") + " Close it and try again.");
        return 0;
    }

    // Folders: all files at every depth, then the emptied folders. Whole drives, links and Windows' own folders are refused.
    static int ShredFolders(List<string> folders, List<string> files)
    {
        // Shreds everything under the given folders, then the emptied folders. A whole drive, a
        // link, or an exact match with a profile or system folder (home, Windows, Program Files,
        // Desktop, Documents, Downloads, the SPookY Inbox and Outbox and so on) refuses the whole
        // request. Subfolders of those are allowed. Enumeration skips links and entries it can't
        // read, so links inside are never followed.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\');
        var designated = new List<string>
        {
            home, Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            Path.Combine(home, "Downloads"), OutboxDir(), InboxDir()
        };
        foreach (var dir in folders)
        {
            // ShredCommand stored folders without their trailing backslash, so "D:\" arrives as
            // "D:". GetPathRoot("D:") is also "D:", so a whole drive is caught.
            bool root = Path.GetPathRoot(dir)?.TrimEnd('\\').Equals(dir, StringComparison.OrdinalIgnoreCase) == true;   // C:\, D:\: whole drive
            // GetFolderPath returns "" for folders this system lacks, so empty entries are
            // skipped, not compared.
            bool special = designated.Exists(d => d != "" && string.Equals(d.TrimEnd('\\'), dir, StringComparison.OrdinalIgnoreCase));
            bool link = false; try { link = new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint); } catch { }
            if (root || special || link)
                return Fail(Path.GetFileName(dir) +
                    " is " + (root ? "a whole drive" : link ? "a link to another place" : "one of Windows' own folders") +
                    ", and SPookY never shreds that in one go. Open it and shred the files inside instead.");
        }
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var all = new List<string>(files);
        int subfolders = 0; long total = 0;
        foreach (var dir in folders)
        {
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir, "*", opts)) all.Add(f);
                foreach (var _ in Directory.EnumerateDirectories(dir, "*", opts)) subfolders++;
            }
            catch { }
        }
        foreach (var f in all) try { total += new FileInfo(f).Length; } catch { }
        // Binary units with one decimal: 1,500,000 bytes is 1500000 / 1048576 ≈ 1.43, shown as
        // "1.4 MB"; sizes from 1 GiB up get two decimals.
        string size = total < 1048576 ? (total / 1024.0).ToString("0.#") + " KB"
                    : total < 1073741824 ? (total / 1048576.0).ToString("0.#") + " MB"
                    : (total / 1073741824.0).ToString("0.##") + " GB";
        string what = folders.Count == 1 ? "“" + Path.GetFileName(folders[0]) + "”" : folders.Count + " folders";

        bool go = false;
        using (var ofd = new Form())
        {
            Theme.Auto(ofd);
            ofd.Text = "SPookY";
            ofd.FormBorderStyle = FormBorderStyle.FixedDialog;
            ofd.MaximizeBox = false;
            ofd.MinimizeBox = false;
            ofd.TopMost = true;
            ofd.ShowInTaskbar = true;
            ofd.StartPosition = FormStartPosition.CenterScreen;
            ofd.Font = new Font("Segoe UI", 10f);
            ofd.Icon = Agent.LoadIcon();
            var head = new Label { Text = "Shred the whole folder?", BackColor = Color.FromArgb(150, 20, 20),
                ForeColor = Color.White, Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleCenter };
            var msg = new Label { Left = 14, Top = 52, Width = 512, Height = 10,
                Text = "This shreds EVERYTHING in " + what + ": " + all.Count + (all.Count == 1 ? " file" : " files") +
                    (subfolders > 0 ? " in " + subfolders + (subfolders == 1 ? " subfolder" : " subfolders") : "") +
                    " (" + size + "), and then the folder" + (folders.Count == 1 ? "" : "s") + " too.\n\n" +
                    "Every file is overwritten and removed. Nothing goes to the Recycle Bin, and nothing can be brought back.\n\n" +
                    "Good to know: SSD drives (most newer computers have one) sometimes keep an old copy of a file in hidden spare space that Windows can't write over. Locking a file with SPookY before it's ever saved plain is the safest habit." +
                    (folders.Exists(InOneDrive) || files.Exists(InOneDrive) ? "\n\n" + OneDriveShredNote.Replace("copied it", "copied what's in it") : "") };
            // The message label is measured with word wrap at its 512 px width, and the checkbox
            // and buttons are placed below it.
            msg.Height = TextRenderer.MeasureText(msg.Text, ofd.Font, new Size(512, 0), TextFormatFlags.WordBreak).Height + 8;
            int y = msg.Top + msg.Height + 10;
            ofd.ClientSize = new Size(540, y + 110);
            var sure = new CheckBox { Left = 14, Top = y, Width = 512, Height = 44,
                ForeColor = Color.FromArgb(255, 90, 90), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                Text = "I understand: everything in " + (folders.Count == 1 ? "this folder" : "these folders") + " will be gone for good." };
            var yes = new Button { Text = "Shred it all", Left = 270, Top = y + 60, Width = 130, Height = 36, Enabled = false };
            var no  = new Button { Text = "Cancel", Left = 406, Top = y + 60, Width = 120, Height = 36, DialogResult = DialogResult.Cancel };
            sure.CheckedChanged += (s, e) => yes.Enabled = sure.Checked;
            // go is taken from the checkbox again, so only a ticked box leads on.
            yes.Click += (s, e) => { go = sure.Checked; ofd.Close(); };
            ofd.Controls.AddRange([head, msg, sure, yes, no]);
            // Cancel is both the accept and cancel button, and it has the focus, so Enter or
            // Escape backs out; only a ticked box and a click go on.
            ofd.AcceptButton = no; ofd.CancelButton = no;
            ofd.Shown += (s, e) => { ForceFront(ofd, false); no.Focus(); };   // Cancel has the focus, so Enter cancels
            ofd.ShowDialog();
        }
        if (!go) return 0;
        // The PIN check covers every file found, at every depth, before anything is overwritten.
        if (!PinOkToShred(all)) return 0;
        var failed = new List<string>();
        foreach (var f in all)
            if (!(f.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase) ? ShredFile(f) : ShredOriginal(f)))
                failed.Add(Path.GetFileName(f));
        foreach (var dir in folders)   // remove the emptied folders, deepest first, then the folder itself
        {
            try
            {
                // Longer paths sort first, so inner folders go before their parents, and the
                // chosen folder itself comes last. Only folders that are empty at that moment are
                // removed, and Explorer is told about each one.
                var leftover = new List<string>(Directory.EnumerateDirectories(dir, "*", opts));
                leftover.Sort((a, b) => b.Length.CompareTo(a.Length));
                leftover.Add(dir);
                foreach (var d in leftover)
                    try { if (Directory.GetFileSystemEntries(d).Length == 0) { Directory.Delete(d); TellExplorerGone(d, true); } } catch { }
            }
            catch { }
        }
        // Lists at most five failed names, with "…" when there were more.
        if (failed.Count > 0)
            return Fail("couldn't shred " + failed.Count + (failed.Count == 1 ? " file" : " files") +
                " (" + string.Join(", ", failed.GetRange(0, Math.Min(5, failed.Count))) + (failed.Count > 5 ? ", …" : "") +
                "): open in another program, or not allowed. Everything else is shredded, and those were left where they were.");
        return 0;
    }

    /// <summary>
    /// Fixed folder under the user profile; InOutbox tests for it and ShredFolders refuses to shred
    /// it whole.
    /// </summary>
    internal static string OutboxDir() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SPookY Outbox");

    /// <summary>
    /// Fixed folder under the user profile; InInbox treats anything beneath it as received, and
    /// ShredFolders refuses to shred it whole.
    /// </summary>
    internal static string InboxDir() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SPookY Inbox");

    // Where OneDrive keeps its folders: from the environment and from OneDrive's own accounts in the registry
    static List<string> OneDriveRoots()
    {
        // Rebuilt on every call from the OneDrive environment variables and from each account's
        // UserFolder under the per-user OneDrive registry key. Only folders that exist are kept,
        // without a trailing backslash and without duplicates.
        var roots = new List<string>();
        void Add(string? p)
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            p = p.TrimEnd('\\');
            if (Directory.Exists(p) && !roots.Exists(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase))) roots.Add(p);
        }
        foreach (var v in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            Add(Environment.GetEnvironmentVariable(v));
        try
        {
            using var accounts = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts");
            if (accounts != null)
                foreach (var name in accounts.GetSubKeyNames())
                    using (var acc = accounts.OpenSubKey(name))
                        Add(acc?.GetValue("UserFolder") as string);
        }
        catch { }
        return roots;
    }

    /// <summary>
    /// A path counts when it equals a root or lies below it. The backslash added before the prefix
    /// test keeps "C:\Users\a\OneDrive2" from matching the root "C:\Users\a\OneDrive".
    /// </summary>
    static bool InOneDrive(string path)
    {
        string full;
        try { full = Path.GetFullPath(path).TrimEnd('\\'); } catch { return false; }
        foreach (var root in OneDriveRoots())
            if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase) || full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    // A song or video that came from someone else: marked received, in the Inbox, or not sealed by this computer
    internal static bool IsReceivedMedia(string path)
    {
        // Media counts as received when header bit 8 is set, when it sits under the Inbox, or when
        // it isn't madeHere. madeHere needs header bit 2 and "SPKSLF" as the last 6 bytes. Only
        // SPKBOX files judged media by pieces or by name are considered. Files under 14 bytes and
        // any error count as not received, so they aren't refused.
        try
        {
            var head = ReadHead(path, 8);
            if (head == null || head.Length < 8 || !IsMagic(head, "SPKBOX")) return false;
            if (!IsMediaInPieces(path) && !IsMediaName(path)) return false;
            var tail = new byte[6];
            using (var fs = File.OpenRead(path))
            {
                if (fs.Length < 14) return false;
                fs.Seek(-6, SeekOrigin.End);
                fs.ReadExactly(tail, 0, 6);
            }
            bool madeHere = (head[7] & 2) != 0 && Encoding.ASCII.GetString(tail) == "SPKSLF";
            return (head[7] & 8) != 0 || InInbox(path) || !madeHere;
        }
        catch { return false; }
    }

    static bool InInbox(string path)
    {
        try
        {
            // The trailing backslash keeps a sibling such as "SPookY Inbox2" out; files at any
            // depth under the Inbox match.
            var inbox = Path.GetFullPath(InboxDir()).TrimEnd('\\') + "\\";
            return Path.GetFullPath(path).StartsWith(inbox, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    static bool InOutbox(string path)
    {
        try
        {
            // Unlike InInbox, only files directly in the Outbox count; subfolders do not.
            return string.Equals(Path.GetFullPath(Path.GetDirectoryName(path)!).TrimEnd('\\'),
                                 Path.GetFullPath(OutboxDir()).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // A workspace is named after its KiCad project, else its top folder, else its first file
    internal static string WorkspaceName(List<string> names)
    {
        // The first project file wins, named without folders or extension. Otherwise the name
        // comes from the first entry: ["proj/sub/board.kicad_pro", ...] gives "board",
        // ["proj/a.c"] gives "proj", and ["notes.txt"] gives "notes". The list must not be empty.
        foreach (var n in names)
            if (n.EndsWith(".kicad_pro", StringComparison.OrdinalIgnoreCase))
            {
                var parts = n.Split('/');
                return Path.GetFileNameWithoutExtension(parts[^1]);
            }
        var first = names[0];
        if (!first.Contains('/')) return Path.GetFileNameWithoutExtension(first);
        return first.Split('/')[0];
    }

    // garrolia:receive/<ticket>: fetch a file someone sent, reporting progress to the web page
    static int ReceiveLink(string url)
    {
        // Opens a garrolia:receive link. A session mutex named after the ticket lets one process
        // per link run, so a second click just exits. Progress and the result go to the web page
        // through PostProgress. If the page can't be reached, the result is shown in a box
        // instead; code 2 means the ticket is gone and ends quietly.
        Application.EnableVisualStyles();
        // Takes garrolia:receive/ and 32 hex digits, with or without "//", in any case, ignoring a
        // trailing slash.
        var m = Regex.Match(url.Trim().TrimEnd('/'), @"^garrolia:(?://)?receive/([0-9a-fA-F]{32})$", RegexOptions.IgnoreCase);
        if (!m.Success) return Fail("that isn't a SPookY receive link.");
        if (FindNodeKey() == null)
            return Fail("this computer isn't set up with SPookY yet. SPookY's setup window will open: finish it, then try again.");
        string ticket = m.Groups[1].Value.ToLowerInvariant();
        using var gate = new Mutex(true, @"Local\GarroliaReceive_" + ticket, out bool first);
        if (!first) return 0;   // this link is already being received
        var (code, text) = DoReceive(ticket, t => PostProgress(ticket, t, false));
        if (code == 2) return 0;
        if (code == 0)
        {
            if (!PostProgress(ticket, "Done: " + text, true)) Box(text!);
            return 0;
        }
        // The failure text is posted with its first letter upper-cased; Fail shows it as written
        // only when posting fails.
        if (!PostProgress(ticket, "Problem: " + char.ToUpper(text![0]) + text[1..], true)) return Fail(text);
        return 1;
    }

    static bool PostProgress(string ticket, string text, bool final)
    {
        // Non-final updates are sent at most once a second, and a skipped update still counts as
        // sent. Final updates always go out. Each call uses its own HttpClient with an 8-second
        // timeout and returns whether the server answered with success.
        if (!final && (DateTime.UtcNow - _lastPost).TotalMilliseconds < 1000) return true;
        _lastPost = DateTime.UtcNow;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var body = new StringContent(JsonSerializer.Serialize(new { ticket, text }), Encoding.UTF8, "application/json");
            return http.PostAsync(SpookyPackage.Server + "/api/link/ticket/progress", body).GetAwaiter().GetResult().IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Wait for the sender's computer, then let GarroliaLink fetch the file. Code 2: the ticket is gone or used.
    static (int Code, string? Text) DoReceive(string ticket, Action<string> status)
    {
        // Asks the server for the ticket up to 12 times, 5 seconds apart, about a minute in all.
        // 404, 409 or 410 end at once with code 2. A 200 gives the sender's id and whether safety
        // codes must be compared. The id must be 32 lower-case hex digits before it is passed to
        // GarroliaLink.
        string? id = null;
        bool verify = false;
        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
        {
            for (int i = 0; i < 12 && id == null; i++)
            {
                try
                {
                    var resp = http.GetAsync(SpookyPackage.Server + "/api/link/ticket/" + ticket).GetAwaiter().GetResult();
                    var json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    int code = (int)resp.StatusCode;
                    if (code == 410 || code == 404 || code == 409) return (2, null);
                    if (code == 200)
                    {
                        using var doc = JsonDocument.Parse(json);
                        id = doc.RootElement.GetProperty("id").GetString();
                        verify = doc.RootElement.TryGetProperty("verify", out var v) && v.ValueKind == JsonValueKind.True;
                    }
                }
                catch { }
                if (id == null)
                {
                    status("Waiting for the sender's computer to come online…");
                    Thread.Sleep(5000);
                }
            }
        }
        if (id == null || !Regex.IsMatch(id, "^[0-9a-f]{32}$"))
            return (1, "the sender's computer isn't connected right now. Try the link again later: it keeps working until the sender's offer runs out.");
        var exe = Path.Combine(AppContext.BaseDirectory, "GarroliaLink", "GarroliaLink.exe");
        // If GarroliaLink isn't in its folder beside this executable, the bare name is tried so
        // the system can find it.
        if (!File.Exists(exe)) exe = "GarroliaLink.exe";
        AllowSetForegroundWindow(ASFW_ANY);
        status("Connecting to the sender's computer…");
        // Output is read line by line to track progress. Standard error is read too and discarded,
        // so the child can't stall on a full pipe.
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add("receive");
        psi.ArgumentList.Add(id);
        psi.ArgumentList.Add("--ask");
        if (verify) psi.ArgumentList.Add("--verify");
        var saved = new List<string>();
        var tail = new List<string>();
        int exit;
        try
        {
            using var p = new Process { StartInfo = psi };
            p.OutputDataReceived += (s, e) =>
            {
                var line = e.Data?.Trim() ?? "";
                if (line.Length == 0) return;
                // "Saved to " and "Incoming:" are both 9 characters, so [9..] leaves the path or
                // name. Saved-to lines about the Rolodex are not files and are skipped.
                if (line.StartsWith("Saved to ") && !line.StartsWith("Saved to your Rolodex"))
                    lock (saved) saved.Add(line[9..].Trim());
                if (line.Contains("DATA CHANNEL OPEN"))
                    status(verify ? "Connected. Compare the safety code with the sender. Nothing comes until you both confirm it."
                                  : "Connected. Checking who's on the other end…");
                if (line.StartsWith("Incoming:"))
                {
                    _rcvName = line[9..].Trim();
                    status("Receiving " + _rcvName + "…");
                }
                // A percentage like "(42%)" anywhere in a line becomes progress, but only after an
                // Incoming line has named the file.
                var pct = Regex.Match(line, @"\((\d{1,3})%\)");
                if (pct.Success && _rcvName != null) status("Receiving " + _rcvName + "… " + pct.Groups[1].Value + "%");
                // The last six lines are kept to explain a failure once the process has ended.
                lock (tail)
                {
                    tail.Add(line);
                    if (tail.Count > 6) tail.RemoveAt(0);
                }
            };
            p.ErrorDataReceived += (s, e) => { };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.WaitForExit();
            exit = p.ExitCode;
        }
        catch (Exception ex) { return (1, "couldn't start the receive: " + ex.Message); }
        // Success needs exit code 0 and at least one saved file; exit 0 with nothing saved falls
        // through to the failure texts.
        if (exit == 0 && saved.Count == 1) return (0, "Your file is in your SPookY Inbox, sealed to this computer.");
        if (exit == 0 && saved.Count > 1) return (0, "Your " + saved.Count + " files are in your SPookY Inbox, each sealed to this computer.");
        string last;
        lock (tail) last = string.Join("\n", tail);
        // Exit code 3, or "confirm" in the last lines, is reported as safety codes that weren't
        // confirmed; anything else counts as a dropped connection.
        if (exit == 3 || last.IndexOf("confirm", StringComparison.OrdinalIgnoreCase) >= 0)
            return (1, "the file didn't arrive. The safety codes weren't confirmed on both ends, so nothing was sent.");
        return (1, "the file didn't arrive (the connection dropped). Nothing was kept. Try the link again later.");
    }

    /// <summary>
    /// Lets other windows set the verify choice that Enqueue and QueueDirect read.
    /// </summary>
    internal static void SetVerify(bool v) => _verify = v;

    /// <summary>
    /// Lets other windows set the group that Enqueue stores.
    /// </summary>
    internal static void SetGroup(string? g) => _group = g;

    /// <summary>
    /// Lower-case extensions with their dots; IsProjectFile matches the lower-cased extension
    /// exactly.
    /// </summary>
    static readonly string[] PROJECT_EXTS = { ".kicad_pro", ".pro", ".prjpcb", ".prjsch", ".sldasm", ".f3z", ".prproj", ".drp", ".aep", ".veg", ".kdenlive", ".mlt", ".blend", ".sln", ".csproj" };
    internal static bool IsProjectFile(string path) => Array.IndexOf(PROJECT_EXTS, Path.GetExtension(path).ToLowerInvariant()) >= 0;

    // Keeps two outbox files from being given the same name at once
    static readonly object _outboxNames = new();

    // What an outbox file holds, by its own name
    internal static string WaitingName(string outPath)
    {
        // Finds what an outbox file holds by opening it with the chip key. "SPKOUT1" bodies carry
        // a two-byte big-endian name length at bytes 7 and 8 and the name from byte 9. "SPKMAN1"
        // bodies carry a JSON manifest from byte 7. Any failure, or an empty manifest name, gives
        // the file name; the plain bytes are cleared either way.
        try
        {
            var key = FindNodeKey();
            if (key == null || !File.Exists(outPath)) return Path.GetFileName(outPath);
            var plain = SpookyOpener.Open(SpookyStamp.CheckAndStrip(File.ReadAllBytes(outPath), key), key);
            try
            {
                if (plain.Length > 9 && Encoding.ASCII.GetString(plain, 0, 7) == "SPKOUT1")
                    return Encoding.UTF8.GetString(plain, 9, (plain[7] << 8) | plain[8]);
                if (plain.Length > 7 && Encoding.ASCII.GetString(plain, 0, 7) == "SPKMAN1")
                {
                    var m = JsonSerializer.Deserialize<SpookyOutbox.Manifest>(plain.AsSpan(7));
                    if (m != null && m.Name != "") return m.Name;
                }
            }
            finally { Array.Clear(plain); }
        }
        catch { }
        return Path.GetFileName(outPath);
    }

    /// <summary>
    /// The same rules as Send's argument loop, as one call. The difference: an empty or missing
    /// path gives null, not an error, duplicates are left to the caller, and skipped SPookY files
    /// only raise locked.
    /// </summary>
    internal static SendEntry? MakeSendEntry(string a, ref int locked)
    {
        string p;
        try { p = Path.GetFullPath(a.TrimEnd('\\', '/')); } catch { return null; }
        if (File.Exists(p))
        {
            if (SendDialog.IsLocked(p)) { locked++; return null; }
            var one = new SendEntry { Path = p, Name = Path.GetFileName(p), Size = new FileInfo(p).Length };
            one.Items.Add((p, one.Name));
            return one;
        }
        if (!Directory.Exists(p)) return null;
        var fname = new DirectoryInfo(p).Name;
        var fe = new SendEntry { Path = p, IsFolder = true };
        foreach (var f in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(p, f).Replace('\\', '/');
            if (SkipInWorkspace(rel)) continue;
            if (SendDialog.IsLocked(f)) { locked++; continue; }
            fe.Items.Add((f, fname + "/" + rel));
            fe.Size += new FileInfo(f).Length;
        }
        if (fe.Items.Count == 0) return null;
        fe.Name = fname + "  (folder, " + (fe.Items.Count == 1 ? "1 file" : fe.Items.Count + " files") + ")";
        return fe;
    }

    static SendQueue.Item Enqueue(string file, string email, int ttlSeconds, string devices = "", string deviceNames = "")
    {
        // A ttl of zero or less means no limit (Until ""). Otherwise Until is now plus ttl seconds
        // as UTC round-trip text: 3600 gives a time one hour ahead.
        string until = ttlSeconds <= 0 ? "" : DateTime.UtcNow.AddSeconds(ttlSeconds).ToString("o");
        var item = new SendQueue.Item { FilePath = file, Email = email, Until = until, Added = DateTime.UtcNow.ToString("o"),
                                        Ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() };
        // The static verify and group choices are copied into the item now, so later changes don't
        // affect this entry.
        item.Verify = _verify;
        item.Group = _group ?? "";
        item.Devices = devices;
        item.DeviceNames = deviceNames;
        // The same file queued again replaces its earlier entry
        SendQueue.Edit(l => { l.RemoveAll(x => x.FilePath == file); l.Add(item); });
        EnsureAgent();
        return item;
    }

    // Wait up to an hour for the key to exist; give up after 15 seconds when no agent is running to make it
    static bool WaitForSetup()
    {
        var began = DateTime.UtcNow;
        while (DateTime.UtcNow - began < TimeSpan.FromHours(1))
        {
            if (FindNodeKey() != null) return true;
            bool agentUp = Mutex.TryOpenExisting(@"Local\GarroliaAgent", out var probe);
            probe?.Dispose();
            if (!agentUp && DateTime.UtcNow - began > TimeSpan.FromSeconds(15)) return false;
            Thread.Sleep(500);
        }
        return false;
    }

    // If the tray agent isn't running, start it
    static void EnsureAgent()
    {
        // The agent holds a named session mutex. If that can't be opened, this same executable is
        // started with "agent"; if it can, the probe handle is just closed.
        if (!Mutex.TryOpenExisting(@"Local\GarroliaAgent", out var held))
            try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "agent") { UseShellExecute = false }); }
            catch { }
        else held.Dispose();
    }

    static string WhoFor(string email)
    {
        foreach (var e in Rolodex.Load())
            if (string.Equals(e.Email, email, StringComparison.OrdinalIgnoreCase))
                return e.Name + " (" + e.Email + ")";
        return email;
    }

    // A package needs both halves of its key: half A is inside it, half B comes from SPookY for the emailed code.
    // Once opened, its contents are sealed to this computer.
    static int Receive(string pkgPath)
    {
        // Opens a SPookY package. The file must end in "SPKSTM" and be longer than 231 bytes. The
        // 137 bytes before the marker are the server's stamp over the SHA-256 of everything before
        // it, which is the package. Example: a 1,000-byte file gives a package of bytes 0..856, a
        // stamp of 857..993 and the marker at 994..999. The package holds the id at byte 8 (16
        // bytes), half A at byte 24 (32 bytes) and the sealed body from byte 56.
        Application.EnableVisualStyles();
        var data = File.ReadAllBytes(pkgPath);
        // Check the stamp before reading anything off the front of it
        var magic = Encoding.ASCII.GetBytes("SPKSTM");
        bool stamped = data.Length > 231;
        for (int i = 0; stamped && i < 6; i++) if (data[data.Length - 6 + i] != magic[i]) stamped = false;
        if (!stamped) return Fail("this file wasn't issued through SPookY.");
        var rest = data.Length - 143;         // 137 signature + 6 marker
        var pkg = new byte[rest];
        Array.Copy(data, 0, pkg, 0, rest);
        var trail = new byte[137];
        Array.Copy(data, rest, trail, 0, trail.Length);
        // The whole-file buffer is dropped once it has been split into package and stamp.
        data = [];
        if (!SpookyStamp.VerifyPackageStamp(trail, SHA256.HashData(pkg))) return Fail("this file wasn't issued through SPookY.");
        // half A
        var nodeKey = FindNodeKey();
        if (nodeKey == null) return Fail("this computer isn't set up with SPookY yet. SPookY's setup window will open: finish it, then try again.");
        var id = new byte[16];
        Array.Copy(pkg, 8, id, 0, 16);
        var idHex = Convert.ToHexString(id).ToLowerInvariant();
        var half = new byte[32];
        Array.Copy(pkg, 24, half, 0, 32);

        // half B: only from SPookY, and only while you hold your code
        var code = SpookyPackage.Post("/api/split/code", new() { {"id", idHex} }, out int status, out var err);
        if (err != null) return Fail("couldn't reach SPookY:\n\n" + err);
        string emailHint = "your email";
        var codePrefix = "";
        if (status == 200) emailHint = code.GetProperty("to").GetString()!;
        else if (SpookyPackage.Message(code).StartsWith("a code was just sent")) codePrefix = "A code was sent a moment ago -- use that one.\n\n";
        else return Fail(SpookyPackage.Message(code) + ".");

        byte[]? halfB = null;
        var prefix = codePrefix;
        // Loops until half B arrives. A blank entry asks for a new code. Wrong or expired codes
        // and network errors show their reason and ask again. Any other refusal ends the command,
        // and cancelling ends it with 0.
        while (halfB == null)
        {
            var typed = InputDialog.Ask("Open with SPookY",
                prefix + "SPookY emailed a 6-digit code to " + emailHint + ".\n\nType it here.  (Leave it blank and click OK to get a new code.)", "", false);
            if (typed == null) return 0;
            typed = typed.Trim();
            if (typed.Length == 0)
            {
                code = SpookyPackage.Post("/api/split/code", new() { {"id", idHex} }, out status, out err);
                prefix = err != null ? "Couldn't reach SPookY: " + err + "\n\n"
                    : status == 200 ? "New code sent.\n\n" : SpookyPackage.Message(code) + "\n\n";
                continue;
            }
            var claim = SpookyPackage.Post("/api/split/claim", new() { {"id", idHex}, {"code", typed} }, out status, out err);
            if (err != null) { prefix = "Couldn't reach SPookY: " + err + "\n\n"; continue; }
            if (status == 200) { halfB = Convert.FromBase64String(claim.GetProperty("half_b").GetString()!); break; }
            var why = SpookyPackage.Message(claim);
            if (why.StartsWith("wrong code") || why.StartsWith("that code has expired"))
                prefix = char.ToUpper(why[0]) + why[1..] + ".\n\n";
            else return Fail(why + ".");
        }

        var paths = new List<string>();
        try
        {
            // The two halves make the content key; half B and then the key are cleared as soon as
            // they have been used.
            var content = SpookyPackage.ContentKey(half, halfB!);
            Array.Clear(halfB!);
            var fileSuffix = new byte[pkg.Length - 56];
            Array.Copy(pkg, 56, fileSuffix, 0, fileSuffix.Length);
            var framed = SpookyOpener.Unseal(fileSuffix, content);
            Array.Clear(content);
            // Several items or a folder become one workspace; one item drops straight in under its own name beside the package.
            var dir = Path.GetDirectoryName(pkgPath)!;
            var all = SpookyPackage.UnframePaths(framed);
            // Several items, or one item with a folder path, become one workspace sealed to this
            // computer. It is named after its first top folder or first file, and a project file
            // anywhere overrides that name. A single item is written as "<name>.SPookY". Either
            // way the result goes beside the package.
            if (all.Count > 1 || all[0].Key.Contains('/'))
            {
                // Named after its KiCad project if it has one, else its top folder or first file
                string wsName = all[0].Key.Contains('/') ? all[0].Key.Split('/')[0] : Path.GetFileNameWithoutExtension(all[0].Key);
                foreach (var (p, _) in all) if (p.EndsWith(".kicad_pro", StringComparison.OrdinalIgnoreCase)) { var parts = p.Split('/'); wsName = Path.GetFileNameWithoutExtension(parts[^1]); break; }
                // The unframed copies are cleared here, since WsMark seals the whole framed buffer
                // and clears that itself.
                foreach (var (_, d) in all) Array.Clear(d);
                var wsFramed = WsMark(framed);
                var wsBlob = SpookyStamp.AddSelfTag(SpookyOpener.SealToSelf(wsFramed, nodeKey), nodeKey);
                Array.Clear(wsFramed);
                var wsPath = SpookyPackage.UniquePath(Path.Combine(dir, SpookyPackage.SafeName(wsName) + ".SPookY"));
                File.WriteAllBytes(wsPath, wsBlob);
                paths.Add(wsPath);
            }
            else
                foreach (var (name, body) in SpookyPackage.Unframe(framed))
                {
                    // The stamp is what keeps this blob from being moved to another computer to open there
                    var sealedBox = SpookyStamp.AddSelfTag(SpookyOpener.SealToSelf(body, nodeKey), nodeKey);
                    Array.Clear(body);
                    var target = SpookyPackage.UniquePath(Path.Combine(dir, name + ".SPookY"));
                    File.WriteAllBytes(target, sealedBox);
                    paths.Add(target);
                }
            Array.Clear(framed);
        }
        catch (Exception ex) { return Fail("the code was accepted, but the package couldn't be unlocked: " + ex.Message); }

        // The package is deleted only after everything it held is sealed to this computer. A
        // single result is then opened at once through Main, the same path a double-click takes.
        try { File.Delete(pkgPath); } catch { }
        if (paths.Count == 1) return Main([paths[0]]);   // now opens on this computer
        Box("Unlocked and locked to THIS computer:\n\n" +
            string.Join("\n", paths.ConvertAll(x => Path.GetFileName(x))) +
            "\n\nDouble-click any of them to open it.");
        return 0;
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Arguments are matched in order, and the first match wins. Fixed command words come
        // first, then garrolia: links, then "send". Anything else is treated as a file path to
        // open.
        if (args.Length < 1) return Fail("usage: SpookyDispatch.exe \"file.ext.SPookY\"");

        // The tray agent
        if (args[0] == "agent") return Agent.Run(Array.IndexOf(args, "--hello") >= 0);

        // Every command except the agent itself makes sure the tray agent is running.
        EnsureAgent();

        if (args[0] == "deliver") return Deliver(args);

        if (args[0] == "confirm") return ConfirmDialog.Run(args);
        if (args[0] == "shred") return ShredCommand(args);
        if (args[0] == "lock") return LockCommand(args);
        if (args[0] == "unlock") return UnlockCommand(args);

        if (args[0] == "pintest") return PinTest();
        if (args[0] == "drivecheck") return DriveCheck();
        if (args[0] == "pin") { Application.EnableVisualStyles(); PinDialog.SetUp(); return 0; }

        // Rolodex window
        if (args[0] == "rolodex") { Application.EnableVisualStyles(); RolodexWindow.Show(); return 0; }

        // Calls and texts: placing one, or answering one that rings
        if (args[0] == "call" && args.Length > 1)
            return CallWindow.Run("caller", args[1].Trim(), args.Length > 2 ? args[2] : "", false);

        // Ring commands take only 32 lower-case hex digits; anything else falls through to the
        // later checks.
        if (args[0] == "ring" && args.Length > 1 && Regex.IsMatch(args[1], @"^[0-9a-f]{32}$"))
            return CallWindow.Run("callee", args[1], "", true);

        if (args[0] == "text" && args.Length > 1)
            return TextWindow.Run("caller", args[1].Trim(), args.Length > 2 ? args[2] : "", false);

        if (args[0] == "textring" && args.Length > 1 && Regex.IsMatch(args[1], @"^[0-9a-f]{32}$"))
            return TextWindow.Run("callee", args[1], "", true);

        // The text, call and start forms are matched before the catch-all below, which hands any
        // other garrolia: link to ReceiveLink.
        var textLink = Regex.Match(args[0].Trim().TrimEnd('/'), @"^garrolia:(?://)?text/([0-9a-fA-F]{32})$", RegexOptions.IgnoreCase);
        if (textLink.Success) return TextWindow.Run("callee", textLink.Groups[1].Value.ToLowerInvariant(), "", false);

        var callLink = Regex.Match(args[0].Trim().TrimEnd('/'), @"^garrolia:(?://)?call/([0-9a-fA-F]{32})$", RegexOptions.IgnoreCase);
        if (callLink.Success) return CallWindow.Run("callee", callLink.Groups[1].Value.ToLowerInvariant(), "", false);

        // A start link only launches the program, which the EnsureAgent call above has already
        // done, so there is nothing more to do.
        if (Regex.IsMatch(args[0].Trim(), @"^garrolia:(//)?start/?$", RegexOptions.IgnoreCase)) return 0;

        if (args[0].StartsWith("garrolia:", StringComparison.OrdinalIgnoreCase)) return ReceiveLink(args[0]);

        // The send page; with files, Explorer's "Send to"
        if (args[0] == "send" && args.Length > 1) return Send(args[1..]);
        // "send" without files opens the send web page in the default browser and exits.
        if (args[0] == "send") { try { Process.Start(new ProcessStartInfo("https://caltaro.com/") { UseShellExecute = true }); } catch { } return 0; }

        string path = Path.GetFullPath(args[0]);
        if (!File.Exists(path)) return Fail("file not found: " + path);
        // With no key yet, setup is offered; if there is still no key afterwards, the user
        // cancelled and the run ends quietly.
        if (FindNodeKey() == null) { Application.EnableVisualStyles(); Agent.EnsureUserKey(path); if (FindNodeKey() == null) return 0; }   // Cancelled: nothing to do

        // Opening the same file twice at once would make two RAM disks race to seal it back: one at a time per file
        _openGate = new Mutex(false, @"Local\GarroliaOpen-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant()))).Substring(0, 24));
        // A mutex abandoned by a run that died counts as taken. The name uses the first 24 hex
        // digits of the SHA-256 of the lower-cased full path, so a file maps to one gate whatever
        // case it was opened with. Still held after 90 seconds, the file is left to the open that holds it.
        try { if (!_openGate.WaitOne(TimeSpan.FromSeconds(90))) return Fail("this file is already open. Close it there first, then open it again."); }
        catch (AbandonedMutexException) { }

        // Files waiting in the Outbox are never opened here. The queue is searched for the file,
        // and the box names its recipient, or says it is no longer waiting.
        if (InOutbox(path))
        {
            string? dest = null;
            try { foreach (var i in SendQueue.Load()) if (string.Equals(i.FilePath, path, StringComparison.OrdinalIgnoreCase)) { dest = i.Email; break; } }
            catch { }
            Box(dest != null
                ? "This is waiting in your SPookY Outbox to go to " + dest + ". It opens on their computer once " +
                  "they've received it.\n\nTo stop it, cancel it on the send page at CaltaRo.com, or delete it " +
                  "from your SPookY Outbox."
                : "This is in your SPookY Outbox, but it isn't waiting to go to anyone anymore. You can delete it.");
            return 0;
        }

        // A Rolodex backup
        if (IsMagic(ReadHead(path, 6), "SPKROL")) { var n = Rolodex.RestoreBackup(File.ReadAllBytes(path)); if (n == -1) { ChipKey.ShowWhyPage("another-device"); return 1; } if (n == -2) return Fail("your Rolodex on this computer can't be read or saved right now, so nothing was changed."); Box(n == 0 ? "Everyone in this Rolodex backup is already in your Rolodex. Nothing needed adding." : "Your Rolodex is back: " + n + (n == 1 ? " person" : " people") + " added.\n\nTheir computers are remembered too. If this is a new or rebuilt computer, they'll see a safety code once the next time you send them something."); return 0; }

        // A SPookY package, whatever it is called
        if (SpookyPackage.IsPackage(ReadHead(path, 6))) return Receive(path);

        // Media, single file or segmented, plays in Kolinahr and nowhere else: no extraction, no temp copy.
        if (IsMagic(ReadHead(path, 6), "SPKSEG")) return PlayMedia(path);
        // Media is sent to the player when its name shows it; otherwise segmented bodies are
        // checked for media in the next test.
        if (IsMagic(ReadHead(path, 6), "SPKBOX") && IsMediaName(path)) return PlayMedia(path);
        if (IsMagic(ReadHead(path, 6), "SPKBOX") && IsMediaInPieces(path)) return PlayMedia(path);

        var node = FindNodeKey();
        if (node == null) return Fail("this computer isn't set up with SPookY yet. SPookY's setup window will open: finish it, then try again.");

        // A file locked with a PIN opens with the key behind that PIN
        var boxBytes = File.ReadAllBytes(path);
        var nodeKey = node;
        byte[] stripped;
        // For PIN files the chip key is tried on the stamp first. Then the PIN is asked for, and a
        // cancel ends with 0. The stamp is tried with the PIN key only if the chip key failed, and
        // neither working shows the "another device" page.
        if (HasPinFlag(boxBytes))
        {
            byte[]? s = null;
            try { s = SpookyStamp.CheckAndStrip(boxBytes, node); } catch { }
            var pinKey = PinDialog.AskNode("open " + Path.GetFileNameWithoutExtension(path), node);
            if (pinKey == null) return 0;
            nodeKey = pinKey;
            // From here on, the reseal and the drive note both require the PIN again.
            _pinOpened = true;
            if (s == null)
            {
                try { s = SpookyStamp.CheckAndStrip(boxBytes, pinKey); } catch { }
            }
            if (s == null) { ChipKey.ShowWhyPage("another-device"); return 1; }
            stripped = s;
        }
        else
        {
            try { stripped = SpookyStamp.CheckAndStrip(boxBytes, node); }
            catch { ChipKey.ShowWhyPage("another-device"); return 1; }
        }

        byte[] body;
        try
        {
            // The body opens with the PIN key for PIN files, otherwise with the chip key; failure
            // is shown as the file belonging to another device.
            body = SpookyOpener.Open(stripped, nodeKey);
        }
        catch
        {
            ChipKey.ShowWhyPage("another-device");
            return 1;
        }

        var name = Path.GetFileName(path);
        // Without an inner name, the file on the drive gets the box's name minus ".spooky":
        // "budget.xlsx.SPookY" becomes "budget.xlsx".
        if (name.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase)) name = name[..^".spooky".Length];
        // The inner name, when present, replaces it. A media inner name plays in the player, which
        // gets the PIN key when one was used.
        var inner = TakeInnerName(ref body);
        if (inner != null)
        {
            name = inner;
            // A song or video plays and goes; it never becomes a file on the computer to copy, forward, or print.
            if (IsMediaExt(inner)) { Array.Clear(body); return PlayMedia(path, _pinOpened ? nodeKey : null); }
        }
        // A body starting "SPKHLD1" is not opened; its bytes are cleared and the box explains that
        // it can't be opened.
        bool hold = body.Length > 7 && Encoding.ASCII.GetString(body, 0, 7) == "SPKHLD1";
        if (hold)
        {
            Array.Clear(body);
            Box("This file was sent with \"Hold until I release it\", which SPookY no longer has, so it can't be opened.\n\n" +
                "Ask the sender to send it again. You can shred this one (right-click it, Shred).");
            return 0;
        }

        // Outbox bodies, a manifest or "SPKOUT1", are only listed, never written out. The SPKOUT1
        // name length is big-endian in bytes 7 and 8, with the name from byte 9.
        bool manifest = body.Length > 7 && Encoding.ASCII.GetString(body, 0, 7) == "SPKMAN1";
        // An outbox delivery: show what it holds instead of opening it
        if (manifest || (body.Length > 9 && Encoding.ASCII.GetString(body, 0, 7) == "SPKOUT1"))
        {
            string listed;
            if (manifest)
            {
                var m = JsonSerializer.Deserialize<SpookyOutbox.Manifest>(body.AsSpan(7));
                listed = m == null ? "" : string.Join("\n", m.Entries.ConvertAll(e => e.Name));
            }
            else
            {
                var nl = (body[7] << 8) | body[8];
                listed = Encoding.UTF8.GetString(body, 9, nl);
            }
            Array.Clear(body);
            Box("This is a SPookY delivery waiting to go out:\n\n" + listed +
                "\n\nIt's sealed to this computer until it's delivered. SPookY sends it in the background when the other " +
                "computer answers. Once it arrives, this copy is shredded.");
            return 0;
        }

        // Workspaces drop their WS_MAGIC prefix and open as a folder on a RAM drive.
        if (IsWsMarked(body))
        {
            var framed = body[WS_MAGIC.Length..];
            Array.Clear(body);
            return OpenWorkspace(path, framed, node);
        }

        // A ".spkws" name marks a framed workspace body without the prefix; it opens the same way.
        if (name.EndsWith(".spkws", StringComparison.OrdinalIgnoreCase))
            return OpenWorkspace(path, body, node);

        // A single file goes onto the RAM disk and opens there; when it closes, it's sealed back
        var driveLetter = PickDrive(out var held);
        if (driveLetter == null) { Array.Clear(body); return Fail("no free drive letter for the RAM disk."); }
        // The drive size in MB is 4 × the body's whole MiB plus 512, kept between 2048 and 8192. A
        // 100 MiB body gives 400 + 512 = 912, raised to 2048; a 2 GiB body gives 8704, cut to
        // 8192.
        long want = Math.Min(8192, Math.Max(2048, (long)body.Length * 4 / (1024 * 1024) + 512));
        var resp = SendToService($"MOUNT {driveLetter[0]} {want} {DriveLabel}");
        if (resp == null) { Array.Clear(body); return Fail("the Garrolia Volume Service is not reachable. Is it installed and running?"); }
        if (!resp.StartsWith("OK")) { Array.Clear(body); return Fail("could not mount the RAM drive: " + resp); }
        string file = Path.Combine(driveLetter + @"\", name);
        bool keep = false;
        try
        {
            // The ~tmp folder holds the note, and its presence is also how IsOurLeftoverMark
            // recognises the drive later.
            try { Directory.CreateDirectory(Path.Combine(driveLetter + @"\", "~tmp")); } catch { }
            File.WriteAllBytes(file, body);
            // The note stores the box path, the name on the drive, the inner name and the SHA-256
            // of the content as written. From these a later run can reseal changes, or see there
            // were none.
            WriteDriveNote(driveLetter + @"\", "file", path, name, inner ?? "",
                           [Convert.ToHexString(SHA256.HashData(body))]);
            Array.Clear(body);

            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
            // This process's TEMP and TMP move to the drive root. StartOnDrive then gives the
            // launched program the drive's hidden ~temp and restores these values afterwards.
            Environment.SetEnvironmentVariable("TEMP", driveLetter + @"\");
            Environment.SetEnvironmentVariable("TMP", driveLetter + @"\");
            bool launched = true;
            var launchedAt = DateTime.Now;
            try { StartOnDrive(new ProcessStartInfo(file) { UseShellExecute = true, WorkingDirectory = driveLetter + @"\" }, driveLetter); }
            catch { launched = false; }
            // Whether or not a program opened it, the file is sealed back below while it still
            // exists on the drive.
            if (!launched) Box("No program on this computer opens this kind of file (" + Path.GetExtension(name) + ").");
            else if (IsKiCadFile(name)) WaitForKiCad(driveLetter + @"\", launchedAt);
            else WaitForClose(file);
            if (File.Exists(file))
            {
                try
                {
                    var edited = File.ReadAllBytes(file);
                    // The inner name goes back in front of the content, so the next open restores
                    // the same name.
                    if (inner != null) { var w = PutInnerName(inner, edited); Array.Clear(edited); edited = w; }
                    var sealedBox = SealFor(edited, node, _pinOpened);
                    Array.Clear(edited);
                    // The new seal goes to path.new and then replaces the box in one move, so a
                    // failure leaves the old box whole.
                    File.WriteAllBytes(path + ".new", sealedBox);
                    File.Move(path + ".new", path, true);
                }
                catch (Exception ex) { keep = true; Box("Could not re-seal your changes (is the app still open?):\n\n" + ex.Message + "\n\nThey stay on " + driveLetter + " until SPookY saves them back when it next starts."); }
            }
        }
        finally
        {
            // Always runs: the drive is unmounted, unless a failed reseal keeps it with its note for
            // SweepLeftoverDrives, and its letter is freed.
            SetThreadExecutionState(ES_CONTINUOUS);
            // The unmount is skipped when keep is set. The letter's mutex is released in both
            // cases.
            if (!keep) SendToService($"UNMOUNT {driveLetter[0]}");
            ReleaseDrive(held);
        }
        return 0;
    }

    /// <summary>
    /// Puts WS_MAGIC in front of framed workspace data. The input buffer is cleared, so callers
    /// must not use it afterwards.
    /// </summary>
    static byte[] WsMark(byte[] framed)
    {
        var b = new byte[WS_MAGIC.Length + framed.Length];
        Array.Copy(WS_MAGIC, b, WS_MAGIC.Length);
        Array.Copy(framed, 0, b, WS_MAGIC.Length, framed.Length);
        Array.Clear(framed);
        return b;
    }

    /// <summary>
    /// True when the bytes start with WS_MAGIC; anything shorter is false.
    /// </summary>
    static bool IsWsMarked(byte[] p)
    {
        if (p.Length < WS_MAGIC.Length) return false;
        for (int i = 0; i < WS_MAGIC.Length; i++) if (p[i] != WS_MAGIC[i]) return false;
        return true;
    }

    // Start a program with its TEMP in a hidden folder on the RAM drive, then put our own TEMP back
    static void StartOnDrive(ProcessStartInfo psi, string drive)
    {
        // The child inherits the environment at start, so TEMP and TMP point at a hidden ~temp
        // folder on the drive only for the duration of Process.Start. If that folder can't be
        // made, the child gets the current values unchanged. Exceptions from Start still pass to
        // the caller, after the old values are back.
        var temp = Path.Combine(drive + @"\", "~temp");
        var oldTemp = Environment.GetEnvironmentVariable("TEMP");
        var oldTmp = Environment.GetEnvironmentVariable("TMP");
        bool swapped = false;
        try
        {
            Directory.CreateDirectory(temp);
            try { var di = new DirectoryInfo(temp); di.Attributes |= FileAttributes.Hidden; } catch { }
            Environment.SetEnvironmentVariable("TEMP", temp);
            Environment.SetEnvironmentVariable("TMP", temp);
            swapped = true;
        }
        catch { }
        try { Process.Start(psi); }
        finally
        {
            if (swapped)
            {
                Environment.SetEnvironmentVariable("TEMP", oldTemp);
                Environment.SetEnvironmentVariable("TMP", oldTmp);
            }
        }
    }

    // KiCad's lock files, autosaves and backups, and the usual temporary files don't go into the package
    static bool SkipInWorkspace(string rel)
    {
        // Looks at the last path part and every folder above it. Skipped: "board.kicad_pcb.lck",
        // "~$doc.docx", "_autosave-x.kicad_sch", fp-info-cache, anything under a "-backups"
        // folder, and anything under folders starting with "$" or "~". That last rule keeps the
        // drive's own ~tmp and ~temp folders out of every reseal.
        var parts = rel.Replace('\\', '/').Split('/');
        var top = parts[^1];
        if (top.EndsWith(".lck", StringComparison.OrdinalIgnoreCase)) return true;
        if (top.StartsWith("~") || top.StartsWith("_autosave-", StringComparison.OrdinalIgnoreCase)) return true;
        if (top.Equals("fp-info-cache", StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var d in parts[..^1])
            if (d.EndsWith("-backups", StringComparison.OrdinalIgnoreCase) || d.StartsWith("$") || d.StartsWith("~") ||
                d.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Unframes the workspace, writes each entry onto a new RAM drive, records the drive note, and
    /// opens the shallowest project file if there is one, or else the folder in Explorer. It waits
    /// for the work to end, then seals whatever files are on the drive now back into the box. An
    /// empty drive leaves the box unchanged, and a failed save keeps the drive for rescue.
    /// </summary>
    static int OpenWorkspace(string boxPath, byte[] plain, string nodeKey)
    {
        var items = new List<KeyValuePair<string, byte[]>>();
        try { items = SpookyPackage.UnframePaths(plain); }
        catch (Exception ex) { Array.Clear(plain); return Fail("this workspace is damaged: " + ex.Message); }
        long plainLength = plain.Length;
        Array.Clear(plain);

        var driveLetter = PickDrive(out var held);
        if (driveLetter == null) { foreach (var (k, d) in items) Array.Clear(d); return Fail("no free drive letter for the RAM disk."); }
        // The size in MB is 4 × the plain size in whole MiB plus 1024, kept between 4096 and 8192:
        // 500 MiB gives 2000 + 1024 = 3024, raised to 4096.
        long want = Math.Min(8192, Math.Max(4096, plainLength * 4 / (1024 * 1024) + 1024));
        var resp = SendToService($"MOUNT {driveLetter[0]} {want} {DriveLabel}");
        if (resp == null || !resp.StartsWith("OK"))
        {
            foreach (var (k, d) in items) Array.Clear(d);
            return Fail(resp == null ? "the Garrolia Volume Service is not reachable. Is it installed and running?" : "could not mount the RAM drive: " + resp);
        }
        string drive = driveLetter + @"\";
        bool keep = false;
        try
        {
            // Nothing goes outside the drive, whatever the archive's stored name says
            var root = Path.GetFullPath(drive);
            var prints = new List<string>();
            foreach (var (rel, data) in items)
            {
                var full = Path.GetFullPath(Path.Combine(drive, rel.Replace('/', '\\')));
                // An entry whose full path isn't under the drive root is cleared and skipped.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) { Array.Clear(data); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                File.WriteAllBytes(full, data);
                // Each print is "relative/path|SHA-256 hex". RescueFromNote compares these with
                // the drive's later contents.
                prints.Add(Path.GetRelativePath(drive, full).Replace('\\', '/') + "|" + Convert.ToHexString(SHA256.HashData(data)));
                Array.Clear(data);
            }

            var temp = Path.Combine(drive, "~tmp");
            Directory.CreateDirectory(temp);
            WriteDriveNote(drive, "workspace", boxPath, "", "", prints.ToArray());
            Environment.SetEnvironmentVariable("TEMP", temp);
            Environment.SetEnvironmentVariable("TMP", temp);
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);

            // A project opens itself if there is one; otherwise the folder opens
            string? project = null;
            foreach (var f in Directory.EnumerateFiles(drive, "*.kicad_pro", SearchOption.AllDirectories))
                if (project == null || f.Split('\\').Length < project.Split('\\').Length) project = f;   // the fewest folders deep wins

            var launchedAt = DateTime.Now;
            if (project != null)
            {
                try { StartOnDrive(new ProcessStartInfo(project) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(project)! }, driveLetter); }
                catch { project = null; }
            }
            if (project != null) WaitForKiCad(drive, launchedAt);
            else
            {
                // When the first entry sits in a folder, Explorer opens that folder; otherwise it
                // opens the drive root.
                string folder = items[0].Key.Contains('/') ? Path.Combine(drive, items[0].Key.Split('/')[0]) : drive;  // a group keeps its folder
                try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true }); } catch { }
                // No busy test is given, so the corner panel closes only when the user clicks Lock
                // it now.
                WaitForLockClick(Path.GetFileNameWithoutExtension(boxPath), null);
            }

            // Save whatever is in the folder now: the files may not be the same ones as before
            var toSeal = new List<(string Path, string InPackage)>();
            foreach (var f in Directory.EnumerateFiles(drive, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(drive, f).Replace('\\', '/');
                if (SkipInWorkspace(rel)) continue;
                toSeal.Add((f, rel));
            }
            // Returning here still runs the finally, so the drive is unmounted and its letter
            // freed.
            if (toSeal.Count == 0) { Box("The workspace came back empty, so the sealed file was left exactly as it was."); return 0; }
            try
            {
                var framed = WsMark(SpookyPackage.Frame(toSeal));
                // _pinOpened decides whether the workspace goes back under the PIN.
                var sealedBox = SealFor(framed, nodeKey, _pinOpened);
                Array.Clear(framed);
                File.WriteAllBytes(boxPath + ".new", sealedBox);
                // The new seal replaces the box in one move, so the old box survives a failure.
                File.Move(boxPath + ".new", boxPath, overwrite: true);
            }
            catch (Exception ex) { keep = true; Box("Could not save your changes back into the SPookY file (is a program still using them?):\n\n" + ex.Message + "\n\nThey stay on " + driveLetter + " until SPookY saves them back when it next starts."); }
        }
        finally
        {
            // Clears the request that kept the system awake.
            SetThreadExecutionState(ES_CONTINUOUS);
            // A failed save keeps the drive with its note, for SweepLeftoverDrives.
            if (!keep) SendToService($"UNMOUNT {driveLetter[0]}");
            ReleaseDrive(held);
        }
        return 0;
    }

    // Session scoped: two users on one computer (fast user switching, RDP) don't take each other's drives.
    internal static string DriveLabel => "GARROLIA-S" + Process.GetCurrentProcess().SessionId;

    // A drive left by an earlier run: our label, or our ~tmp folder on it
    static bool IsOurLeftoverMark(string root)
    {
        // A drive is recognised by this session's volume label or, failing that, by a ~tmp folder
        // on it.
        try { if (string.Equals(new DriveInfo(root).VolumeLabel, DriveLabel, StringComparison.OrdinalIgnoreCase)) return true; } catch { }
        try { return Directory.Exists(Path.Combine(root, "~tmp")); } catch { return false; }
    }

    // The note on the drive says where its contents came from, so a drive left open after a crash can be sealed back:
    // kind, source SPookY file, name on the drive, inner name, then a hash of each file as it was put there.
    static void WriteDriveNote(string root, string kind, string boxPath, string onDrive, string realName, string[] prints)
    {
        // The note lines are: a header, NOTE1P for PIN opens and NOTE1 otherwise, then kind, box
        // path, name on the drive, inner name, and then one print per file. A single file's print
        // is its bare hash; a workspace's prints are "rel|hash". Errors are ignored, so a missing
        // note only means no rescue later.
        try
        {
            var tmp = Path.Combine(root, "~tmp");
            Directory.CreateDirectory(tmp);
            var l = new List<string> { _pinOpened ? "GARROLIA-NOTE1P" : "GARROLIA-NOTE1", kind, boxPath, onDrive, realName };
            l.AddRange(prints);
            File.WriteAllLines(Path.Combine(tmp, "note"), l);
        }
        catch { }

        // Remember the paths, so traces of them in recent lists and Notepad tabs can be found later
        var paths = new List<string>();
        if (kind == "file") paths.Add(Path.Combine(root, onDrive));
        else foreach (var pr in prints) { int i = pr.LastIndexOf('|'); if (i > 0) paths.Add(Path.Combine(root, pr[..i].Replace('/', '\\'))); }
        RememberForNotepad(paths);
    }

    // ---- Windows 11 Notepad's saved tabs

    static string NotepadTabDir() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", "Microsoft.WindowsNotepad_8wekyb3d8bbwe", "LocalState", "TabState");

    /// <summary>
    /// One line per path mark, stored under the user profile beside the PIN public-key file.
    /// </summary>
    static string TabMarkFile() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", ".sys_core", "cache.tsm");

    /// <summary>
    /// A separate HKDF-SHA256 key from the chip key with its own label, so tab marks can't be
    /// compared with PIN tags; null when there is no key.
    /// </summary>
    static byte[]? TabMarkKey()
    {
        var k = FindNodeKey();
        return k == null ? null : HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(k), 32, [], Encoding.ASCII.GetBytes("SPookY-tabmark-v1"));
    }

    // Only the HMAC of a path is ever on disk
    static string TabMark(byte[] key, string path) => Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(path.ToLowerInvariant())));

    /// <summary>
    /// Adds an HMAC mark for each path on the drive, shared across processes under a session mutex.
    /// The wait is capped at 5 seconds and then goes on regardless. Marks are added without
    /// duplicates, and only the newest 2000 are kept: with 2005 marks, the 5 at the front are
    /// dropped.
    /// </summary>
    static void RememberForNotepad(List<string> paths)
    {
        if (paths.Count == 0) return;
        try
        {
            var key = TabMarkKey();
            if (key == null) return;
            using (var m = new Mutex(false, @"Local\GarroliaTabMarks"))
            {
                try { m.WaitOne(5000); } catch (AbandonedMutexException) { }
                try
                {
                    var f = TabMarkFile();
                    var have = File.Exists(f) ? new List<string>(File.ReadAllLines(f)) : new List<string>();
                    foreach (var path in paths)
                    {
                        var mk = TabMark(key, path);
                        if (!have.Contains(mk)) have.Add(mk);
                    }
                    if (have.Count > 2000) have.RemoveRange(0, have.Count - 2000);   // keep the newest 2000
                    Directory.CreateDirectory(Path.GetDirectoryName(f)!);
                    File.WriteAllLines(f, have);
                }
                finally { try { m.ReleaseMutex(); } catch { } }
            }
            CryptographicOperations.ZeroMemory(key);
        }
        catch { }
    }

    // UTF-16 paths on one of our drive letters (R: to Z:) inside some bytes
    static IEnumerable<string> TabPaths(byte[] b)
    {
        // Checks every byte offset, both alignments, for a UTF-16LE "X:\" where X is R to Z, the
        // letters PickDrive uses. From each hit it yields every prefix of 4 or more characters, up
        // to 300, stopping at a control character or one of "<>|. The bytes of "Z:\a.txt" yield
        // "Z:\a", "Z:\a.", up to "Z:\a.txt", so a mark can match even when more printable text
        // follows the path.
        for (int i = 0; i + 6 <= b.Length; i++)
        {
            char d = (char)(b[i] | b[i + 1] << 8);
            if (!((d >= 'R' && d <= 'Z') || (d >= 'r' && d <= 'z'))) continue;
            if (b[i + 2] != ':' || b[i + 3] != 0 || b[i + 4] != '\\' || b[i + 5] != 0) continue;
            var sb = new StringBuilder();
            for (int j = i; j + 1 < b.Length && sb.Length < 300; j += 2)
            {
                char c = (char)(b[j] | b[j + 1] << 8);
                if (c < 0x20 || c == '"' || c == '<' || c == '>' || c == '|') break;
                sb.Append(c);
                if (sb.Length >= 4) yield return sb.ToString();
            }
        }
    }

    // ANSI paths on one of our drive letters, as shortcuts store them
    static IEnumerable<string> AnsiPaths(byte[] b)
    {
        // The single-byte form of TabPaths: the same R to Z drive test, printable ASCII only, and
        // every prefix of 4 or more characters yielded.
        for (int i = 0; i + 3 <= b.Length; i++)
        {
            byte d = b[i];
            if ((d < 'R' || d > 'Z') && (d < 'r' || d > 'z')) continue;
            if (b[i + 1] != ':' || b[i + 2] != '\\') continue;
            var sb = new StringBuilder();
            for (int j = i; j < b.Length && sb.Length < 300; j++)
            {
                byte c = b[j];
                if (c < 0x20 || c >= 0x7F || c == '"' || c == '<' || c == '>' || c == '|') break;
                sb.Append((char)c);
                if (sb.Length >= 4) yield return sb.ToString();
            }
        }
    }

    // ".spooky" ending a string inside the bytes, ASCII or UTF-16, any case
    static bool HasSpookyTarget(byte[] b)
    {
        // Looks for ".spooky", in any case, as ASCII followed by a null byte or the end of the
        // data. It also looks for it as UTF-16LE, where every other byte is zero, followed by a
        // two-byte null or the end.
        var want = Encoding.ASCII.GetBytes(".spooky");
        for (int i = 0; i + want.Length <= b.Length; i++)
        {
            bool ok = true;
            for (int j = 0; j < want.Length && ok; j++) ok = char.ToLowerInvariant((char)b[i + j]) == want[j];
            if (ok && (i + want.Length == b.Length || b[i + want.Length] == 0)) return true;
            if (i + 2 * want.Length <= b.Length)
            {
                ok = true;
                for (int j = 0; j < want.Length && ok; j++)
                    ok = b[i + 2 * j + 1] == 0 && char.ToLowerInvariant((char)b[i + 2 * j]) == want[j];
                if (ok && (i + 2 * want.Length + 1 >= b.Length || (b[i + 2 * want.Length] == 0 && b[i + 2 * want.Length + 1] == 0))) return true;
            }
        }
        return false;
    }

    // Remove the recent-items shortcuts that point at SPookY files or at files that were open on a SPookY drive
    internal static void ScrubRecentLinks()
    {
        // Wipes Recent shortcuts tied to SPookY files, in two passes. First: names like
        // "x.spooky.lnk" or "x.spooky (2).lnk", or a target string ending in .spooky. Second: any
        // R to Z path inside a shortcut whose HMAC is in the mark list. Shortcuts over 64 KiB are
        // skipped.
        try
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
            if (!Directory.Exists(folder)) return;
            foreach (var f in Directory.GetFiles(folder, "*.lnk"))
            {
                bool hit = Regex.IsMatch(Path.GetFileName(f), @"\.spooky( \(\d+\))?\.lnk$", RegexOptions.IgnoreCase);
                if (!hit)
                {
                    byte[] b; try { b = File.ReadAllBytes(f); } catch { continue; }
                    if (b.Length > 65536) continue;            // a shortcut is a few hundred bytes; not worth reading more
                    hit = HasSpookyTarget(b);
                }
                if (hit) WipeFile(f);
            }
            if (!File.Exists(TabMarkFile())) return;
            var key = TabMarkKey(); if (key == null) return;
            HashSet<string> tabState;
            using (var m = new Mutex(false, @"Local\GarroliaTabMarks"))
            {
                try { m.WaitOne(5000); } catch (AbandonedMutexException) { }
                try { tabState = new HashSet<string>(File.ReadAllLines(TabMarkFile())); }
                finally { try { m.ReleaseMutex(); } catch { } }
            }
            if (tabState.Count == 0) return;
            foreach (var f in Directory.GetFiles(folder, "*.lnk"))
            {
                byte[] b; try { b = File.ReadAllBytes(f); } catch { continue; }
                if (b.Length > 65536) continue;
                bool hit = false;
                foreach (var p in AnsiPaths(b))
                    if (tabState.Contains(TabMark(key, p))) { hit = true; break; }
                if (!hit) foreach (var p in TabPaths(b)) if (tabState.Contains(TabMark(key, p))) { hit = true; break; }
                if (hit) WipeFile(f);
            }
            CryptographicOperations.ZeroMemory(key);
        }
        catch { }
    }

    // Overwrite a small file with zeros, then delete it
    static void WipeFile(string f)
    {
        // Overwrites the full length with zeros, flushes, then deletes. If that fails, a plain
        // delete is still tried.
        try
        {
            if (!File.Exists(f)) return;
            long len = new FileInfo(f).Length;
            using (var o = new FileStream(f, FileMode.Open, FileAccess.Write, FileShare.None))
            { o.Write(new byte[len], 0, (int)Math.Min(len, 0x7FFFFFFF)); o.Flush(true); }
            File.Delete(f);
        }
        catch { try { File.Delete(f); } catch { } }
    }

    // Wipe Notepad's saved tabs that hold text from a file that was open on a SPookY drive; only while Notepad is closed
    internal static void ScrubNotepadTabs()
    {
        // Runs only while no Notepad is running in this session, so open tabs aren't pulled away.
        // Each GUID-named tab file is scanned for R to Z paths. If any path's HMAC is in the mark
        // list, the file and its ".0.bin" and ".1.bin" companions are wiped. The scanned bytes are
        // zeroed after each file.
        try
        {
            var dir = NotepadTabDir();
            if (!Directory.Exists(dir) || !File.Exists(TabMarkFile())) return;
            int sid = Process.GetCurrentProcess().SessionId;
            foreach (var np in Process.GetProcessesByName("Notepad"))
                using (np) { try { if (np.SessionId == sid) return; } catch { } }
            var key = TabMarkKey();
            if (key == null) return;
            HashSet<string> marks;
            using (var m = new Mutex(false, @"Local\GarroliaTabMarks"))
            {
                try { m.WaitOne(5000); } catch (AbandonedMutexException) { }
                try { marks = new HashSet<string>(File.ReadAllLines(TabMarkFile())); }
                finally { try { m.ReleaseMutex(); } catch { } }
            }
            if (marks.Count == 0) return;
            foreach (var f in Directory.GetFiles(dir, "*.bin"))
            {
                var m = Regex.Match(Path.GetFileName(f), @"^([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\.bin$");
                if (!m.Success) continue;
                byte[] b; try { b = File.ReadAllBytes(f); } catch { continue; }
                bool hit = false;
                foreach (var p in TabPaths(b))
                    if (marks.Contains(TabMark(key, p))) { hit = true; break; }
                CryptographicOperations.ZeroMemory(b);
                if (hit)
                {
                    var guid = m.Groups[1].Value;
                    WipeFile(f);
                    WipeFile(Path.Combine(dir, guid + ".0.bin"));
                    WipeFile(Path.Combine(dir, guid + ".1.bin"));
                }
            }
            CryptographicOperations.ZeroMemory(key);
        }
        catch { }
    }

    // Seal back what an earlier run left on a drive, by its note. KeepDrive: it needs the PIN, so the drive stays for now.
    static string? RescueFromNote(string root)
    {
        // Seals back what a stopped run left on a drive, using its note. The note needs at least
        // six lines and a known header. A file whose hash still matches the note was unchanged and
        // is not rewritten. Changes are sealed again with the same PIN setting by write-then-move.
        // Returns a message, null when there is nothing to do, or KeepDrive when the PIN's public
        // half isn't available, so the drive must stay.
        string[] note;
        try { note = File.ReadAllLines(Path.Combine(root, "~tmp", "note")); } catch { return null; }
        if (note.Length < 6 || note[0] != "GARROLIA-NOTE1" && note[0] != "GARROLIA-NOTE1P") return null;
        bool pin = note[0] == "GARROLIA-NOTE1P";
        string kind = note[1], boxPath = note[2], onDrive = note[3], realName = note[4];
        string label = realName != "" ? Path.GetFileNameWithoutExtension(realName) : Path.GetFileNameWithoutExtension(boxPath);
        var key = FindNodeKey();
        if (key == null) return null;
        try
        {
            if (kind == "file")
            {
                var file = Path.Combine(root, onDrive);
                if (!File.Exists(file)) return null;
                var data = File.ReadAllBytes(file);
                if (Convert.ToHexString(SHA256.HashData(data)) == note[5])
                {
                    Array.Clear(data);
                    return label + " was left open when SPookY stopped. It's locked again; nothing had changed.";
                }
                if (pin && LoadPinPublic(key) == null) { Array.Clear(data); return KeepDrive; }
                if (realName != "") { var w = PutInnerName(realName, data); Array.Clear(data); data = w; }
                var sealedBox = SealFor(data, key, pin);
                Array.Clear(data);
                File.WriteAllBytes(boxPath + ".new", sealedBox);
                File.Move(boxPath + ".new", boxPath, true);
                return "SPookY saved your changes to " + label + " and locked it again (it had been left open when SPookY stopped).";
            }
            if (kind == "workspace")
            {
                // The prints from line six on are compared, as a set, with the "rel|hash" of every
                // file now on the drive; the same set, or an empty drive, means nothing changed.
                var before = new HashSet<string>(note[5..], StringComparer.Ordinal);
                var toSeal = new List<(string Path, string InPackage)>();
                var now = new HashSet<string>(StringComparer.Ordinal);
                foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(root, f).Replace('\\', '/');
                    if (SkipInWorkspace(rel)) continue;
                    toSeal.Add((f, rel));
                    now.Add(rel + "|" + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))));
                }
                if (toSeal.Count == 0 || now.SetEquals(before))
                    return label + " was left open when SPookY stopped. It's locked again; nothing had changed.";
                if (pin && LoadPinPublic(key) == null) return KeepDrive;
                var framed = WsMark(SpookyPackage.Frame(toSeal));
                var sealedBox = SealFor(framed, key, pin);
                Array.Clear(framed);
                File.WriteAllBytes(boxPath + ".new", sealedBox);
                File.Move(boxPath + ".new", boxPath, true);
                return "SPookY saved your changes to " + label + " and locked it again (it had been left open when SPookY stopped).";
            }
        }
        catch
        {
            // The message comes back as usual, and SweepLeftoverDrives then unmounts the drive.
            return "SPookY found " + label + " left open when SPookY stopped and locked it, but couldn't save its changes back.";
        }
        return null;
    }

    // Recover what was left open on our drives when an earlier run stopped, then remove the drives
    internal static List<string> SweepLeftoverDrives()
    {
        // Walks Z down to R and handles only drives whose label matches this session's exactly. A
        // letter whose mutex another open holds is left alone, and an abandoned mutex counts as
        // free. KeepDrive leaves the drive mounted; otherwise the drive is unmounted and any
        // message collected.
        var recovered = new List<string>();
        foreach (char letter in "ZYXWVUTSR")
        {
            string root = letter + @":\";
            if (!Directory.Exists(root)) continue;
            // Never touch a drive SPookY didn't create.
            bool ours;
            try { ours = string.Equals(new DriveInfo(root).VolumeLabel, DriveLabel, StringComparison.OrdinalIgnoreCase); } catch { continue; }
            if (!ours) continue;
            using var inUse = new Mutex(false, @"Local\GarroliaDrive_" + letter);
            bool mine;
            try { mine = inUse.WaitOne(0); }
            catch (AbandonedMutexException) { mine = true; }
            if (!mine) continue;   // still in use by a running open
            try
            {
                var k = RescueFromNote(root);
                // The continue runs the finally too, so the letter's mutex is released even for a
                // kept drive.
                if (ReferenceEquals(k, KeepDrive)) continue;
                SendToService($"UNMOUNT {letter}");
                if (k != null) recovered.Add(k);
            }
            finally { inUse.ReleaseMutex(); }
        }
        return recovered;
    }

    /// <summary>
    /// A distinct string instance that is only compared by ReferenceEquals, so no rescue message
    /// can ever be taken for it.
    /// </summary>
    static readonly string KeepDrive = new string('k', 1);
    /// <summary>
    /// Time of the last progress post; PostProgress uses it to space out updates.
    /// </summary>
    static DateTime _lastPost = DateTime.MinValue;
    /// <summary>
    /// Marks a workspace body, as written by WsMark and tested by IsWsMarked.
    /// </summary>
    static readonly byte[] WS_MAGIC = Encoding.ASCII.GetBytes("SPKWS1");

    // A free drive letter, Z first. Its mutex stays held while the drive is in use; a leftover drive of ours is removed first.
    static string? PickDrive(out Mutex? held)
    {
        // Tries Z down to R, taking each letter's session mutex without waiting, and an abandoned
        // mutex counts as taken over. A letter that is already mounted is used only if it was our
        // leftover: it is rescued and unmounted, then given up to 20 × 250 ms = 5 seconds to
        // vanish. Kept or still-present drives move on to the next letter. The winning letter
        // returns as "Z:" with its mutex held in held; null means no letter was free.
        held = null;
        foreach (var c in "ZYXWVUTSR")
        {
            var root = c + @":\";
            var ours = new Mutex(false, @"Local\GarroliaDrive_" + c);
            bool mine;
            try { mine = ours.WaitOne(0); }
            catch (AbandonedMutexException) { mine = true; }
            if (!mine) { ours.Dispose(); continue; }   // another open is using this letter

            if (Directory.Exists(root))
            {
                if (IsOurLeftoverMark(root))
                {
                    // Rescued first, as the sweep does; a drive kept for its PIN stays mounted.
                    if (ReferenceEquals(RescueFromNote(root), KeepDrive)) { ours.ReleaseMutex(); ours.Dispose(); continue; }
                    SendToService($"UNMOUNT {c}");
                    for (int i = 0; i < 20 && Directory.Exists(root); i++) Thread.Sleep(250);
                }
                if (Directory.Exists(root)) { ours.ReleaseMutex(); ours.Dispose(); continue; }
            }

            held = ours;   // stays held while the drive is in use
            return c + ":";
        }
        return null;
    }

    /// <summary>
    /// Releases and disposes the letter's mutex; a mutex that isn't owned is only disposed.
    /// </summary>
    static void ReleaseDrive(Mutex? m)
    {
        if (m == null) return;
        try { m.ReleaseMutex(); } catch { }
        m.Dispose();
    }

    /// <summary>
    /// Matches the lower-cased name against a fixed list of KiCad file endings.
    /// </summary>
    static bool IsKiCadFile(string name)
    {
        // KiCad files are recognized by extension
        string n = name.ToLowerInvariant();
        foreach (var ext in new[] { ".kicad_sch", ".kicad_pcb", ".kicad_pro", ".kicad_sym", ".kicad_mod", ".kicad_wks", ".kicad_dru" })
            if (n.EndsWith(ext)) return true;
        return false;
    }

    // Wait until KiCad is done with the project: no KiCad window started for it, and no project lock held
    static void WaitForKiCad(string root, DateTime launchedAt)
    {
        // Waits up to 60 seconds, polling every half second, for a KiCad process that belongs to
        // this launch. If none appears, it falls back to the Lock it now panel. Once one has
        // appeared, it returns after five seconds in a row with nothing busy.
        string[] names = { "kicad", "eeschema", "pcbnew", "gerbview", "pl_editor", "bitmap2component", "pcb_calculator" };
        DateTime? windowlessSince = null;
        bool AnyKiCad()
        {
            bool any = false;
            foreach (var n in names)
                foreach (var p in Process.GetProcessesByName(n))
                    using (p) { try { if (p.MainWindowHandle != 0) any = true; } catch { } }
            return any;
        }
        bool Busy()
        {
            bool ours = false, windowed = false;
            foreach (var n in names)
                foreach (var p in Process.GetProcessesByName(n))
                    using (p)
                    {
                        try
                        {
                            // Processes started more than 2 seconds before the launch belong to an
                            // earlier session and are ignored. With a launch at 12:00:10, a
                            // process from 12:00:07 is skipped and one from 12:00:09 counts.
                            if (p.StartTime < launchedAt.AddSeconds(-2)) continue;
                            ours = true;
                            if (p.MainWindowHandle != 0) windowed = true;
                        }
                        catch { }
                    }
            // Our KiCad process without a window counts as busy for up to 30 seconds; the timer
            // restarts whenever a window is seen.
            if (windowed) { windowlessSince = null; return true; }
            if (ours)
            {
                // Still starting (or between windows): give it 30 seconds without a window
                windowlessSince ??= DateTime.Now;
                if (DateTime.Now - windowlessSince.Value < TimeSpan.FromSeconds(30)) return true;
            }
            else windowlessSince = null;
            // A project lock on the drive while any KiCad is running
            try
            {
                // A .lck file anywhere on the drive outside ~temp counts as busy, but only while
                // some KiCad window is open.
                foreach (var lck in Directory.EnumerateFiles(root, "*.lck", SearchOption.AllDirectories))
                    if (lck.IndexOf(@"\~temp\", StringComparison.OrdinalIgnoreCase) < 0 && AnyKiCad()) return true;
            }
            catch { }
            return false;
        }
        var deadline = DateTime.Now.AddSeconds(60);
        bool started = false;
        while (DateTime.Now < deadline)
        {
            if (Busy()) { started = true; break; }
            Thread.Sleep(500);
        }
        if (!started) { WaitForLockClick("your KiCad project", null); return; }

        int idle = 0;
        while (idle < 5) { Thread.Sleep(1000); idle = Busy() ? 0 : idle + 1; }
    }

    // Wait until the program that opened a file is done with it
    static void WaitForClose(string path)
    {
        // The file counts as in use when it can't be opened exclusively, when Restart Manager
        // reports a holder, or when a visible window title contains the name. The title test
        // applies only to names of 3 or more characters, so short names don't match unrelated
        // titles.
        var stem = Path.GetFileNameWithoutExtension(path);
        bool InUse() => IsLocked(path) || RmInUse(path) || (stem.Length >= 3 && WindowShowing(stem));
        bool PickerOpen()
        {
            // Windows' "How do you want to open this file?" picker
            try { return Process.GetProcessesByName("OpenWith").Length > 0; }
            catch { return false; }
        }
        var deadline = DateTime.UtcNow.AddSeconds(30);
        bool opened = false, picker = false;
        while (DateTime.UtcNow < deadline)
        {
            if (InUse()) { opened = true; break; }
            // Each time the Open With picker is seen, the deadline moves to 15 seconds from now.
            // If the file was never opened after the picker, this returns and the file is
            // resealed.
            if (PickerOpen()) { picker = true; deadline = DateTime.UtcNow.AddSeconds(15); }   // wait for the user's choice there
            Thread.Sleep(500);
        }
        if (!opened && picker) return;
        // Never seen in use: the corner panel shows with the same test, so it can close by itself
        // once the file has been in use and then freed.
        if (!opened) { WaitForLockClick(Path.GetFileName(path), InUse); return; }

        int idle = 0;
        // Finishes after five checks in a row, one second apart, with the file not in use.
        while (idle < 5) { Thread.Sleep(1000); idle = InUse() ? 0 : idle + 1; }
    }

    // A small panel in the corner: closes on "Lock it now", or by itself ~5 seconds after the file is no longer in use
    static void WaitForLockClick(string what, Func<bool>? busy)
    {
        // Shows a borderless panel above the taskbar in the bottom-right corner, with its own
        // message loop, until it closes. A one-second timer re-tops it every second tick. With a
        // busy test, it closes five seconds after the file was last seen in use, but only once it
        // has been seen in use at all; without one, only the button closes it.
        using (var f = new Form())
        {
            f.FormBorderStyle = FormBorderStyle.None;
            f.StartPosition = FormStartPosition.Manual;
            f.ShowInTaskbar = false;
            f.TopMost = true;
            f.BackColor = Theme.Bg;
            f.Size = new Size(372, 150);
            f.Paint += (_, e) => { using var pen = new Pen(Theme.Orange, 3); e.Graphics.DrawRectangle(pen, 1, 1, f.Width - 3, f.Height - 3); };
            var scr = Screen.PrimaryScreen!.WorkingArea;
            f.Location = new Point(scr.Right - f.Width - 16, scr.Bottom - f.Height - 16);
            var head = new Label { Text = "SPookY", Left = 14, Top = 8, Width = 340, Height = 26,
                ForeColor = Theme.Gold, Font = new Font("Segoe UI", 11.5f, FontStyle.Bold) };
            var msg = new Label { Text = what + " is open. When you're finished with it, click Lock it now.",
                Left = 14, Top = 36, Width = 344, Height = 46, ForeColor = Theme.Text, Font = new Font("Segoe UI", 10.5f), UseMnemonic = false };
            var go = new Button { Text = "Lock it now", Left = 222, Top = 98, Width = 134, Height = 34,
                BackColor = Theme.Purple, ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
            go.FlatAppearance.BorderColor = Theme.Orange;
            go.Click += (_, _) => f.Close();
            f.Controls.Add(head); f.Controls.Add(msg); f.Controls.Add(go);
            var t = new System.Windows.Forms.Timer { Interval = 1000 };
            bool seen = false;           // the file has been seen in use
            int clear = 0;               // seconds since it was last in use
            int tick = 0;
            t.Tick += (_, _) => {
                if (++tick % 2 == 0) { f.TopMost = false; f.TopMost = true; }   // stay on top of windows opened later
                if (busy == null) return;
                if (busy()) { seen = true; clear = 0; }
                else if (seen && ++clear >= 5) f.Close();
            };
            f.Shown += (_, _) => { t.Start(); System.Media.SystemSounds.Asterisk.Play(); };
            Application.Run(f);
            t.Dispose();
        }
    }

    // Restart Manager: which processes have a file open
    [StructLayout(LayoutKind.Sequential)]
    struct RM_UNIQUE_PROCESS { public int dwProcessId; public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime; }

    /// <summary>
    /// Matches the Restart Manager process record, with its fixed 256- and 64-character text
    /// fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);
    [DllImport("rstrtmgr.dll")]
    static extern int RmEndSession(uint pSessionHandle);
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames, uint nApplications,
                                          RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);
    [DllImport("rstrtmgr.dll")]
    static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
                                [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, ref uint lpdwRebootReasons);

    // Held open by some program other than us and Explorer
    static bool RmInUse(string path)
    {
        // Asks Restart Manager which processes hold the file. The first RmGetList call passes no
        // buffer and must return 234 (more data) with a count above zero; anything else means no
        // holder or an error, and gives false. The filled list skips this process, Explorer, and
        // processes that have already exited. Any other holder gives true, and the session is
        // always ended.
        try
        {
            const int ERROR_MORE_DATA = 234;
            if (RmStartSession(out var s, 0, new StringBuilder(64)) != 0) return false;
            try
            {
                if (RmRegisterResources(s, 1, new[] { path }, 0, null, 0, null) != 0) return false;
                uint need = 0, k = 0, reasons = 0;
                if (RmGetList(s, out need, ref k, null, ref reasons) != ERROR_MORE_DATA || need == 0) return false;
                var info = new RM_PROCESS_INFO[need]; k = need;
                if (RmGetList(s, out need, ref k, info, ref reasons) != 0) return false;
                int self = Environment.ProcessId;
                for (int i = 0; i < (int)k; i++)
                {
                    int pid = info[i].Process.dwProcessId;
                    if (pid == self || info[i].ApplicationType == 3) continue;   // 3 = RmExplorer
                    try { if (Process.GetProcessById(pid).ProcessName.Equals("explorer", StringComparison.OrdinalIgnoreCase)) continue; }
                    catch { continue; }
                    return true;
                }
                return false;
            }
            finally { RmEndSession(s); }
        }
        catch { return false; }
    }

    /// <summary>
    /// Callback shape for EnumWindows: return true to continue, false to stop.
    /// </summary>
    delegate bool EnumWindowsProc(nint hWnd, nint lParam);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc cb, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint hWnd, StringBuilder text, int max);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint hWnd);

    // A visible window whose title mentions the name
    static bool WindowShowing(string name)
    {
        // Stops the enumeration at the first visible window whose title, read up to 512
        // characters, contains the name without regard to case.
        bool found = false;
        EnumWindows((h, l) =>
        {
            if (!IsWindowVisible(h)) return true;
            var sb = new StringBuilder(512); GetWindowText(h, sb, 512);
            if (sb.ToString().IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) { found = true; return false; }
            return true;
        }, 0);
        return found;
    }

    // Another program holds the file open
    static bool IsLocked(string path)
    {
        // Tries to open the file read-write with no sharing. An IOException, such as a sharing
        // violation, means another program holds it. Any other error, such as denied access,
        // counts as not locked.
        try { using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } return false; }
        catch (IOException) { return true; }
        catch { return false; }
    }
}

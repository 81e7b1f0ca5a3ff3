using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SpookyDispatch;

/// <summary>Signalling done and the data channel open: send the file, then receive one (or report what arrived).</summary>
static class Transfer
{
    /// <summary>
    /// Up to 64 KiB per message. Sending pauses while more than 4 MiB is queued, about 64 full
    /// messages.
    /// </summary>
    const int ChunkSize = 65_536, MaxBuffered = 4 * 1024 * 1024;

    /// <summary>Set by the receiving side once its encryption is open and it's ready to take the file.</summary>
    public static volatile bool PeerReady;
    public static Outbox.Delivery Pending;
    /// <summary>The other side confirmed it understands pieces. False means it predates them.</summary>
    public static volatile bool PeerPieces;
    /// <summary>The other side answers LIST with the files it already has.</summary>
    public static volatile bool PeerResume;
    static HashSet<string> _peerHave;
    static long _lastReport;
    public static readonly ManualResetEventSlim Finished = new(), PeerAnswered = new();
    public static string Result = "";

    /// <summary>A message to the other device: the safety code, or yes to go ahead.</summary>
    public static void SendControl(int dc, string text) => SendText(dc, text);

    /// <summary>Back to the start, for sending another thing.</summary>
    public static void Reset()
    {
        // The same static state serves sending and receiving, so both are cleared. Files listed in
        // Saved stay on disk; only the list is emptied.
        Finished.Reset(); PeerAnswered.Reset();
        PeerReady = false; Result = ""; Pending = null;
        Confirmed = false; _sentHash = "";
        _out?.Dispose(); _out = null; _hash?.Dispose(); _hash = null; _mem = null;
        _name = _expectHash = _outPath = ""; _sealOnArrival = false; _lastShown = _got = _expected = 0;
        Saved.Clear();
        DropPieceFile(); PeerPieces = false; PeerResume = false;
        FileAck.Reset(); HaveReply.Reset();
        _peerHave = null;
    }

    /// <summary>Wait for the current transfer to finish, but never forever: if nothing has moved for idleLimit, give up. Returns false if it had to give up.</summary>
    public static bool WaitWhileBusy(TimeSpan idleLimit)
    {
        // Restart the idle clock, so time before this call doesn't count.
        LastActivity = Environment.TickCount64;
        while (!Finished.Wait(TimeSpan.FromSeconds(2)))
        {
            if (Cb.Lost)
            {
                // A lost connection deletes any unfinished piece scrap. A Result already set by a
                // more specific message is kept.
                DropPieceFile();
                if (Result == "")
                    Result = "  The connection to the other device was lost." + (Saved.Count > 0 ? " " + Saved.Count + " file(s) had arrived and were kept." : "");
                return false;
            }
            // Only incoming text or binary moves LastActivity. It's a long written from callback
            // threads, hence Interlocked. Example: idleLimit 60 s returns false at most about 62 s
            // after the last message.
            if (Environment.TickCount64 - Interlocked.Read(ref LastActivity) > (long)idleLimit.TotalMilliseconds)
                return false;
        }
        return true;
    }

    static volatile string _sendNow = "";

    /// <summary>What is being sent or received right now, for showing progress.</summary>
    public static string Now => _pieceTemp != "" ? $"Receiving {_pieceN} of {_pieceOf}: {_pieceName} ({(_expected > 0 ? _got * 100 / _expected : 100)}%)" : _sendNow;

    /// <summary>Send one file (or the delivery held in memory), wait for the receiver's fingerprint, and shred the sender's copy once it's confirmed.</summary>
    public static void SendFile(int dc, string path)
    {
        if (Pending?.Manifest != null)
        {
            if (PeerPieces) { SendPieces(dc, path); return; }  // the other side knows how to take each file alone

            // An old build. It wants one file, and its sha256 has to cover every byte. Bundle
            // the files into one so those still work.
            var why = Pending.AssembleForOldReceiver(DeviceKey.FindNodeKey() ?? "");
            if (why != null) { Console.WriteLine("  " + why); Result = "  " + why; SendText(dc, "NO"); Thread.Sleep(500); return; }
        }
        bool fromMemory = Pending != null;
        string name = fromMemory ? Pending!.Name : new FileInfo(path).Name;
        long size = fromMemory ? Pending!.Content.Length : new FileInfo(path).Length;
        Func<Stream> open = fromMemory ? () => new MemoryStream(Pending!.Content, writable: false) : () => File.OpenRead(path);
        Console.WriteLine($"Sending: {name} ({Size(size)})");

        Console.Write("  Fingerprinting the file (SHA-256)... ");
        string hash;
        // The fingerprint needs a full pass before sending, since the FILE line carries it. open()
        // gives a fresh stream each time, so the second pass starts at byte 0.
        using (var pre = open()) hash = Convert.ToHexString(SHA256.HashData(pre)).ToLower();
        Console.WriteLine("done.");
        _sentHash = hash;

        // seal follows fromMemory. A sealed delivery is held whole in the receiver's memory (1.5
        // GB limit). A plain one must start with SPKPKG or SPKBOX or the receiver refuses it.
        SendText(dc, "FILE " + JsonSerializer.Serialize(new { name, size, sha256 = hash, seal = fromMemory }));

        var buf = new byte[ChunkSize];
        long sent = 0, lastReport = 0;
        var sw = Stopwatch.StartNew();
        using (var fs = open())
        {
            int n;
            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
            {
                while (Rtc.rtcGetBufferedAmount(dc) > MaxBuffered && !Cb.Lost) Thread.Sleep(2);
                if (Cb.Lost) { Result = "  The connection to the other device was lost part way through. Your copy was kept."; Console.WriteLine(); Console.WriteLine(Result); return; }
                int r = Rtc.rtcSendMessage(dc, buf, n);
                if (r < 0) { Console.WriteLine($"\nSend failed, error {r}"); return; }
                sent += n;
                // 1 << 20 = 1,048,576. A 3.5 MiB file reports at 1, 2 and 3 MiB and at the last
                // byte.
                if (sent - lastReport >= 1 << 20 || sent == size) { Progress("Sent", sent, size, sw); lastReport = sent; }
            }
        }
        SendText(dc, "END");
        Console.WriteLine();
        Console.WriteLine("  All pieces sent. Waiting for the receiver to check the fingerprint...");

        if (Finished.Wait(TimeSpan.FromMinutes(5)))
        {
            Console.WriteLine(Result);
            // A 1 ms floor avoids dividing by zero on a tiny file.
            double secs = Math.Max(sw.Elapsed.TotalSeconds, 1e-3);
            Console.WriteLine($"  Total: {Size(size)} in {secs:F1} s  ({size / 1048576.0 / secs:F2} MB/s)");
            // Only a confirmed copy is the end of the only copy. On any other ending the sender's file stays put.
            if (Confirmed)
            {
                Environment.ExitCode = 0;
                // Delivery bytes are wiped only once confirmed; on any other ending they stay for
                // another try.
                if (Pending != null) CryptographicOperations.ZeroMemory(Pending.Content);
                Console.WriteLine(Shred(path) ? "  Sender's copy shredded: the only copy is now the recipient's." : "  WARNING: couldn't remove the sender's copy. Delete it by hand: " + path);
            }
        }
        else Console.WriteLine("  No confirmation from the receiver. Your copy was kept.");
    }

    /// <summary>One file at a time, each read from its locked copy in the outbox: the receiver keeps each file as it arrives rather than one bundle.</summary>
    static void SendPieces(int dc, string path)
    {
        var m = Pending!.Manifest!;
        string key = DeviceKey.FindNodeKey() ?? "";
        var sw = Stopwatch.StartNew();
        long total = 0; foreach (var e in m.Entries) total += e.Size;
        long sent = 0, lastReport = 0;
        var buf = new byte[ChunkSize];
        // A copy, so skipping resumed files leaves m.Entries whole. It is still counted in the
        // final message.
        var todo = new List<SpookyOutbox.Entry>(m.Entries);
        // Ask first: files the other side already has from an earlier try are skipped.
        if (PeerResume)
        {
            // Clear the previous answer first, so a HAVE from an earlier LIST isn't taken as this
            // one.
            HaveReply.Reset(); _peerHave = null;
            SendText(dc, "LIST " + JsonSerializer.Serialize(m.Entries.ConvertAll(e => e.Sha256)));
            // No answer in 30 s, or no set, means nothing is skipped.
            if (HaveReply.Wait(TimeSpan.FromSeconds(30)) && _peerHave != null)
            {
                // RemoveAll returns how many were removed; that count is what's reported.
                int before = todo.RemoveAll(e => _peerHave.Contains(e.Sha256));
                if (before > 0)
                {
                    Console.WriteLine($"  Already there from before: {before} file(s). Sending the other {todo.Count}.");
                    // The bar counts only what is still to go
                    total = 0; foreach (var e in todo) total += e.Size; sent = 0; lastReport = 0;
                }
            }
            // Otherwise send them all
        }
        // With every file already there, nothing is sent. The loop is skipped and the outbox copy
        // is shredded below without waiting for any reply.
        if (todo.Count == 0) SendText(dc, "DONE");   // nothing left to take; it reports what was already there
        for (int i = 0; i < todo.Count; i++)
        {
            var e = todo[i];
            Console.WriteLine();
            Console.WriteLine($"Sending {i + 1} of {todo.Count}: {e.Name} ({Size(e.Size)})");
            _sentHash = e.Sha256; Confirmed = false; FileAck.Reset();   // last confirmation proves nothing about this file
            if (Cb.Lost)
            {
                Result = "  The connection to the other device was lost. They keep what had arrived; the rest goes next time.";
                Console.WriteLine(Result); return;
            }
            // n and of tell the receiver whether more files follow. It finishes only when n equals
            // of.
            SendText(dc, "FILE " + JsonSerializer.Serialize(new { name = e.Name, size = e.Size, sha256 = e.Sha256, seal = true, pieces = true, n = i + 1, of = todo.Count }));
            // Read a piece at a time, so only a piece is ever in memory. Each piece is hashed as it
            // goes: if the whole doesn't match what was locked, the other side gets NO instead of END.
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            using (var locked = new PieceLock.Reader(SpookyOutbox.EntryPath(path, e), key, checkTag: true))
            {
                while (locked.Next() is { } bytes)
                {
                    hash.AppendData(bytes);
                    // A decrypted piece can exceed ChunkSize, so it is cut into messages. Example:
                    // 150,000 bytes go as 65,536 + 65,536 + 18,928.
                    for (int o = 0; o < bytes.Length; o += ChunkSize)
                    {
                        int n = Math.Min(ChunkSize, bytes.Length - o);
                        Array.Copy(bytes, o, buf, 0, n);
                        while (Rtc.rtcGetBufferedAmount(dc) > MaxBuffered && !Cb.Lost) Thread.Sleep(2);
                        if (Cb.Lost)
                        {
                            Result = "  The connection to the other device was lost part way through " + e.Name + ". They keep the files that had arrived; the rest goes next time.";
                            Console.WriteLine(); Console.WriteLine(Result);
                            return;
                        }
                        int r = Rtc.rtcSendMessage(dc, buf, n);
                        if (r < 0) { Result = $"  Send failed, error {r}. Your copy was kept."; Console.WriteLine(Result); return; }
                        sent += n;
                        if (sent - lastReport >= 1 << 20 || sent == total)
                        {
                            Progress("Sent", sent, total, sw); lastReport = sent;
                            _sendNow = $"Sending {i + 1} of {todo.Count}: {e.Name} ({(total > 0 ? sent * 100 / total : 100)}% of all)";
                            // Redirected output also gets a machine line "@progress n of sent
                            // total name", at most once a second. _lastReport is static, so the
                            // limit carries across calls.
                            if (Console.IsOutputRedirected && Environment.TickCount64 - _lastReport > 1000)
                            {
                                _lastReport = Environment.TickCount64; Console.WriteLine();
                                Console.WriteLine($"@progress {i + 1} {todo.Count} {sent} {total} {e.Name}");
                            }
                        }
                    }
                    // The plaintext piece is wiped once it has been hashed and copied out. buf
                    // still holds the last chunk until the end.
                    CryptographicOperations.ZeroMemory(bytes);
                }
                // The recomputed hash must equal the manifest's. On a mismatch the receiver
                // already has every byte but gets NO instead of END, and its NO handler deletes
                // the scrap.
                if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != e.Sha256)
                {
                    Result = "  REFUSED: the outgoing copy of " + e.Name + " doesn't match what was locked. Nothing more was sent.";
                    Console.WriteLine(); Console.WriteLine(Result);
                    SendText(dc, "NO"); Thread.Sleep(500);
                    return;
                }
            }
            SendText(dc, "END");
            // Waits for this file's answer before the next FILE. Confirmed can only be true here
            // if the OK echoed e.Sha256, since _sentHash was set above. A BAD sets FileAck without
            // it and stops the loop.
            if (!FileAck.Wait(TimeSpan.FromMinutes(5)) || !Confirmed || Cb.Lost)
            {
                if (Cb.Lost && !Confirmed) Result = "  The connection to the other device was lost. They keep the files that had arrived; the rest goes next time.";
                Console.WriteLine(); Console.WriteLine(Result != "" ? Result : "  No confirmation from the receiver. Your copy was kept.");
                return;
            }
        }
        // Wipes the last chunk copied from a piece.
        CryptographicOperations.ZeroMemory(buf);
        Console.WriteLine();
        double secs = Math.Max(sw.Elapsed.TotalSeconds, 1e-3);
        // This count includes files skipped as already there; the total below is only what was
        // sent this time.
        Result = $"  Receiver confirms all {m.Entries.Count} file(s): fingerprints MATCH, everything arrived intact.";
        Console.WriteLine(Result);
        Console.WriteLine($"  Total: {Size(total)} in {secs:F1} s  ({total / 1048576.0 / secs:F2} MB/s)");
        Confirmed = true;
        Environment.ExitCode = 0;
        Console.WriteLine(SpookyOutbox.Shred(path, key) ? "  Sender's copy shredded: the only copy is now the recipient's." : "  WARNING: couldn't remove the sender's copy. Delete it by hand: " + path);
    }

    /// <summary>Overwrite the sender's copy before deleting it: with pinned recipients this is the end of the only copy.</summary>
    static bool Shred(string path)
    {
        try
        {
            // Overwritten in 64 KiB random blocks, the last one trimmed. Example: 100,000 bytes
            // take 65,536 + 34,464. Flush(true) pushes them to disk before the delete. Any
            // exception returns false.
            long len = new FileInfo(path).Length;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                var junk = new byte[ChunkSize];
                for (long at = 0; at < len; at += junk.Length)
                {
                    RandomNumberGenerator.Fill(junk);
                    fs.Write(junk, 0, (int)Math.Min(junk.Length, len - at));
                }
                fs.Flush(true);
            }
            File.Delete(path);
            return true;
        }
        catch { return false; }
    }

    public static readonly List<string> Saved = new();
    public static readonly ManualResetEventSlim FileAck = new();      // one file's fate, between pieces

    /// <summary>An already sealed file keeps its bytes. Anything else gets its own name put inside, and is saved under its stem plus .SPookY.</summary>
    static (string name, byte[] data) Named(string name, byte[] data)
    {
        if (data.Length >= 6 && Encoding.ASCII.GetString(data, 0, 6) == "SPKWS1")
            return (name.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase) ? name : name + ".SPookY", data);
        string baseName = name.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase) ? name[..^".spooky".Length] : name;
        // A dot-name has an empty stem, so the whole name is used. Example: ".bashrc" becomes
        // ".bashrc.SPookY".
        var stem = Path.GetFileNameWithoutExtension(baseName); if (stem.Length == 0) stem = baseName;
        var nameBytes = Encoding.UTF8.GetBytes(baseName);
        // Layout: "SPKNAM1", 2-byte big-endian name length, UTF-8 name, data. Example: "a.txt"
        // puts 14 bytes in front of the data.
        var buf = new byte[9 + nameBytes.Length + data.Length];
        Encoding.ASCII.GetBytes("SPKNAM1").CopyTo(buf, 0);
        buf[7] = (byte)(nameBytes.Length >> 8); buf[8] = (byte)nameBytes.Length;
        nameBytes.CopyTo(buf, 9); data.CopyTo(buf, 9 + nameBytes.Length);
        return (stem + ".SPookY", buf);
    }

    static string _sentHash = "";

    // Audio and video: sealed in the streamable form
    static readonly string[] MediaExts = { ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".wma", ".opus",
        ".mp4", ".m4v", ".mov", ".mkv", ".avi", ".wmv", ".webm", ".mpg", ".mpeg", ".vob", ".flv", ".ts", ".m2ts", ".mts", ".3gp", ".ogv",
        ".aiff", ".aif" };

    static string DownloadPath(string name)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SPookY Inbox");
        Directory.CreateDirectory(dir);
        // Collisions are checked against the name this file is saved under, which for a sealed file is xxxx.SPookY, not what it was called at the sender
        var path = Path.Combine(dir, name);
        if (File.Exists(path))
        {
            var stem = name; string ext = "";
            if (stem.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase)) { ext = stem[^7..]; stem = stem[..^7]; }
            var extra = Path.GetExtension(stem); stem = Path.GetFileNameWithoutExtension(stem);
            // Numbering keeps the inner extension and the suffix's own casing. Example:
            // "report.pdf.SPookY" taken gives "report (2).pdf.SPookY".
            for (int i = 2; File.Exists(path); i++) path = Path.Combine(dir, stem + " (" + i + ")" + extra + ext);
        }
        return path;
    }

    // Fingerprints of the files already received here, so a resumed delivery can skip them.
    public static class ReceivedLog
    {
        // Kept on disk, encrypted with a key of this device's; it holds only fingerprints and the paths of files written here.
        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", ".sys_core", "cache.rcv");
        const string Purpose = "SPookY-received-v1";
        static readonly object Gate = new();

        static Dictionary<string, string> Load()
        {
            var key = DeviceKey.LocalKey(Purpose);
            try
            {
                if (key == null || !File.Exists(FilePath)) return new();
                var raw = File.ReadAllBytes(FilePath);
                // Layout: 12-byte nonce, 16-byte tag, ciphertext. A file under 28 bytes gives a
                // negative size, throws, and reads as empty.
                var plain = new byte[raw.Length - 12 - 16];
                using (var gcm = new AesGcm(key, 16))
                    gcm.Decrypt(raw[..12], raw[28..], raw[12..28], plain);
                return JsonSerializer.Deserialize<Dictionary<string, string>>(plain) ?? new();
            }
            catch { return new(); }   // corrupt, wrong device, or tampered: treated as empty, so everything is sent again
            finally { if (key != null) CryptographicOperations.ZeroMemory(key); }
        }

        public static bool Has(string sha)
        {
            // Only a 64-character fingerprint is looked up; anything else counts as not had.
            if (sha.Length != 64) return false;
            // An entry counts only while its file still exists, so a deleted file is sent again.
            // Every call decrypts the whole log.
            lock (Gate) return Load().TryGetValue(sha.ToLowerInvariant(), out var path) && File.Exists(path);
        }

        public static void Add(string sha, string path)
        {
            lock (Gate)
            {
                var key = DeviceKey.LocalKey(Purpose);
                // No device key means nothing is recorded; a resume then just resends.
                if (key == null) return;
                try
                {
                    var log = Load();
                    // Entries whose files are gone are dropped on each write.
                    foreach (var k in new List<string>(log.Keys)) if (!File.Exists(log[k])) log.Remove(k);
                    log[sha.ToLowerInvariant()] = path;
                    var plain = JsonSerializer.SerializeToUtf8Bytes(log);
                    // A fresh nonce on every write, since the same key is reused.
                    var iv = RandomNumberGenerator.GetBytes(12);
                    var tag = new byte[16]; var ct = new byte[plain.Length];
                    using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(iv, plain, ct, tag);
                    var sealed_ = new byte[28 + ct.Length];
                    iv.CopyTo(sealed_, 0); tag.CopyTo(sealed_, 12); ct.CopyTo(sealed_, 28);
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    // Written beside the log and moved over it, so an interrupted write leaves the
                    // old log whole. Failures are swallowed.
                    File.WriteAllBytes(FilePath + ".tmp", sealed_); File.Move(FilePath + ".tmp", FilePath, overwrite: true);
                }
                catch { }
                finally { CryptographicOperations.ZeroMemory(key); }
            }
        }

        /// <summary>Remember the fingerprints of the locked files already in a folder. Only files that open with this device's own key count.</summary>
        public static int IndexFolder(string dir)
        {
            string key = DeviceKey.FindNodeKey();
            if (key == null || !Directory.Exists(dir)) return 0;
            HashSet<string> already;
            lock (Gate) already = new(Load().Values, StringComparer.OrdinalIgnoreCase);
            int added = 0;
            foreach (var path in Directory.GetFiles(dir, "*.SPookY"))
            {
                // Paths already logged are skipped, compared case-insensitively, as are files not
                // in the piece form.
                if (already.Contains(path) || !PieceLock.IsInPieces(path)) continue;
                try
                {
                    using var r = new PieceLock.Reader(path, key, checkTag: true);
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    byte[] first = r.Next();
                    string kind = PieceLock.KindOf(first).Kind;   // a named document starts with its name: only what follows is hashed
                    // A "doc" starts with 9 bytes plus a 2-byte big-endian name length. Skipping
                    // them leaves the hash over the file's own bytes, the same value EndPieceFile
                    // logs. Example: a 5-byte name skips 14 bytes.
                    if (first != null) { int off = kind == "doc" ? 9 + ((first[7] << 8) | first[8]) : 0; hash.AppendData(first, off, first.Length - off); CryptographicOperations.ZeroMemory(first); }
                    byte[] piece;
                    while ((piece = r.Next()) != null) { hash.AppendData(piece); CryptographicOperations.ZeroMemory(piece); }
                    Add(Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(), path);
                    added++;
                }
                catch { }
            }
            return added;
        }
    }

    /// <summary>A text message from the other side: control words, file announcements, and the answers to them.</summary>
    public static void OnText(int dc, string text)
    {
        Interlocked.Exchange(ref LastActivity, Environment.TickCount64);
        if (text == "CHECKING")
        {
            // The other side is comparing safety codes: show ours too.
            Console.WriteLine("  The other side is checking the safety code: " + Gui.Code);
            if (Gui.On) new Thread(() => { Thread.Sleep(1500); if (!Gui.WillAsk) Gui.ShowCode(); }) { IsBackground = true }.Start();
            return;
        }
        if (text.StartsWith("CAPS "))
        {
            // What the other side understands. A build that sends no CAPS gets one file the old way.
            PeerPieces = text.Contains("pieces1");
            PeerResume = text.Contains("resume1");
            return;
        }
        if (text.StartsWith("LIST "))
        {
            // The sender's fingerprints. Answer with those already received here, so the sender can skip them.
            var have = new List<string>();
            // A malformed LIST still gets a HAVE, possibly empty, so the sender's wait ends early.
            try { foreach (var e in JsonDocument.Parse(text[5..]).RootElement.EnumerateArray()) { var h = e.GetString() ?? ""; if (ReceivedLog.Has(h)) have.Add(h); } } catch { }
            SendText(dc, "HAVE " + JsonSerializer.Serialize(have));
            if (have.Count > 0) Console.WriteLine($"  Already here from before: {have.Count} file(s); the sender skips those.");
            return;
        }
        if (text.StartsWith("HAVE "))
        {
            // A malformed HAVE becomes an empty set: nothing is skipped, and HaveReply is set
            // either way.
            try { _peerHave = new(JsonSerializer.Deserialize<List<string>>(text[5..]) ?? new()); } catch { _peerHave = new(); }
            HaveReply.Set();
            return;
        }
        if (text == "DONE")
        {
            Environment.ExitCode = 0;
            Result = Saved.Count > 0
                ? string.Join("\n", Saved.ConvertAll(w => "  Saved to " + w))
                : "  Everything in this delivery was already here from before.";
            Finished.Set();
            return;
        }
        if (text == "READY") { PeerReady = true; PeerAnswered.Set(); return; }
        if (text == "NO")
        {
            // NO also deletes an unfinished piece scrap; files already saved stay.
            PeerReady = false; PeerAnswered.Set(); DropPieceFile();
            Result = Saved.Count > 0
                ? "  The other side stopped part way. " + Saved.Count + " file(s) had already arrived and were kept."
                : "  The other side cancelled (safety code not confirmed, or wrong recipient). Nothing was transferred.";
            Finished.Set();
            return;
        }

        // One file of several: locked to THIS device as it's written to disk
        if (text.StartsWith("FILE ") && text.Contains("\"pieces\":true")) StartPieceFile(dc, JsonDocument.Parse(text[5..]).RootElement);
        else if (text == "END" && _pieceTemp != "") EndPieceFile(dc);
        else if (text.StartsWith("FILE "))
        {
            var fe = JsonDocument.Parse(text[5..]).RootElement;
            // Only the file name is kept from the wire; an empty name becomes received.bin.
            _name = Path.GetFileName(fe.GetProperty("name").GetString() ?? ""); if (_name == "") _name = "received.bin";
            _expected = fe.GetProperty("size").GetInt64();
            _expectHash = fe.GetProperty("sha256").GetString() ?? "";
            _sealOnArrival = fe.TryGetProperty("seal", out var sl) && sl.ValueKind == JsonValueKind.True;
            if (_sealOnArrival)
            {
                if (!_name.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase)) _name += ".SPookY";
                // The whole file is held in memory to be sealed: refuse what's too big, or when
                // there's no key to seal it with
                if (_expected > MaxSealInMemory || DeviceKey.FindNodeKey() == null)
                {
                    SendText(dc, "BAD cannot-seal");
                    Result = _expected > MaxSealInMemory
                        ? "  REFUSED: too big to seal in memory (1.5 GB limit for now). Nothing was kept."
                        : "  REFUSED: this computer has no SPookY device key to seal it with. Nothing was kept.";
                    Finished.Set(); return;
                }
            }
            _outPath = DownloadPath(_name);
            // The buffer is preset to the announced size. The 1.5 GB limit keeps that under
            // int.MaxValue (2,147,483,647); Math.Max guards a negative size.
            if (_sealOnArrival) { _mem = new MemoryStream((int)Math.Max(0, _expected)); _out = null; }
            else _out = File.Create(_outPath);
            _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            _got = 0; _lastShown = 0; _sw.Restart();
            Console.WriteLine($"Incoming: {_name} ({Size(_expected)})");
        }
        else if (text == "END")
        {
            if ((_out == null && _mem == null) || _hash == null) return;
            _out?.Dispose(); _out = null;
            string got = Convert.ToHexString(_hash.GetHashAndReset()).ToLower();
            Console.WriteLine();
            if (got == _expectHash && _got == _expected && _mem != null)
            {
                // Seal on arrival: the plaintext only ever sits in memory. A bundle (SPKBND1) is split
                // back into its files first, and each is sealed on its own.
                byte[] all = _mem.ToArray();
                // ToArray made a copy, so the stream's own buffer is wiped separately.
                CryptographicOperations.ZeroMemory(_mem.GetBuffer());
                _mem = null;
                string? failed = null;
                var files = SplitBundle(all);
                var sealed_ = new List<string>();
                try
                {
                    // Not a bundle: one file under the announced name.
                    files ??= new() { (_name, all) };
                    foreach (var entry in files)
                    {
                        var (name, data) = Named(entry.name, entry.data);
                        var path = DownloadPath(name);
                        var rawName = entry.name.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase) ? entry.name[..^7] : entry.name;
                        // Audio and video go in the streamable form, as their own bytes; an already sealed file doesn't
                        bool media = Array.IndexOf(MediaExts, Path.GetExtension(rawName).ToLowerInvariant()) >= 0
                            && (entry.data.Length < 6 || Encoding.ASCII.GetString(entry.data, 0, 6) != "SPKWS1");
                        File.WriteAllBytes(path, media ? SealBox.SealToSelfTaggedStreamable(entry.data, true) : SealBox.SealToSelfTagged(data, true));
                        // Named returns the same array for an SPKWS1 file. Only a newly built
                        // buffer is wiped here; the entries are wiped below.
                        if (data != entry.data) CryptographicOperations.ZeroMemory(data);
                        sealed_.Add(path);
                    }
                }
                catch (Exception e) { failed = e.Message; foreach (var p in sealed_) try { File.Delete(p); } catch { } }
                if (files != null) foreach (var (_, d) in files) CryptographicOperations.ZeroMemory(d);
                CryptographicOperations.ZeroMemory(all);
                if (failed == null)
                {
                    Saved.AddRange(sealed_);
                    SendText(dc, "OK " + got);
                    Environment.ExitCode = 0;
                    Result = string.Join("\n", sealed_.ConvertAll(w => "  Saved to " + w)) + (sealed_.Count > 1
                        ? "\n  Fingerprint MATCHES, and each file was sealed to THIS computer on arrival.\n  Double-click any of them to open: no code needed."
                        : "\n  Fingerprint MATCHES, and it was sealed to THIS computer on arrival.\n  Double-click it to open: no code needed.");
                }
                else { SendText(dc, "BAD cannot-seal"); Result = "  Arrived intact, but sealing it failed (" + failed + "). Nothing was kept; the sender keeps their copy."; }
            }
            else if (got == _expectHash && _got == _expected)
            {
                SendText(dc, "OK " + got);
                Environment.ExitCode = 0;
                Saved.Add(_outPath);
                Result = "  Saved to " + _outPath + "\n  Fingerprint MATCHES: the file arrived intact.";
            }
            else
            {
                // A damaged arrival: wipe what was held in memory
                if (_mem != null) { CryptographicOperations.ZeroMemory(_mem.GetBuffer()); _mem = null; }
                SendText(dc, "BAD " + got);
                Result = $"  WARNING: fingerprint does NOT match. Got {Size(_got)} of {Size(_expected)}. The file is damaged.";
            }
            Finished.Set(); return;
        }

        // Receiver got the whole file and reports its own fingerprint: verify it actually equals
        // what was sent, so "confirmed" is proof rather than a single-side claim.
        else if (text.StartsWith("OK "))
        {
            // Exact string comparison. Both sides produce lowercase hex, so any other echoed value
            // leaves Confirmed false.
            Confirmed = text[3..].Trim() == _sentHash;
            Result = Confirmed
                ? "  Receiver confirms: fingerprint MATCHES, the file arrived intact."
                : "  Receiver said OK, but its fingerprint doesn't match ours. Your copy was kept.";
            FileAck.Set();    // one piece's fate, if pieces are in flight
            Finished.Set();
        }
        else if (text == "BAD cannot-seal")
        {
            Result = "  The receiver couldn't seal the file to its computer, so it kept nothing. Your copy was kept.";
            FileAck.Set();
            Finished.Set();
        }
        else if (text == "BAD not-sealed")
        {
            Result = "  Receiver REFUSED the file: it isn't a sealed SPookY file.";
            FileAck.Set();
            Finished.Set();
        }
        else if (text.StartsWith("BAD ")) { Result = "  Receiver reports: fingerprint does NOT match. The file was damaged in transit."; FileAck.Set(); Finished.Set(); }
    }

    public static long LastActivity = Environment.TickCount64;

    // Scraps of receives that never finished: dot-named .part files older than an hour are
    // deleted, each time a new file starts arriving.
    static void SweepScraps(string inbox)
    {
        try
        {
            foreach (var f in Directory.GetFiles(inbox, ".*.part"))
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > TimeSpan.FromHours(1)) File.Delete(f);
        }
        catch { }
    }

    // ---- One file at a time ----------------------------------------------
    // Receiving side of what SendPieces sends: each file is locked to this device as it's
    // written, so no plaintext reaches the disk.
    const long MaxSealInMemory = 1_500_000_000;   // pre-pieces path only: whole file in RAM, bigger files are refused
    static readonly Stopwatch _sw = new();
    static string _pieceTemp = "", _pieceName = "";
    static void StartPieceFile(int dc, JsonElement h)
    {
        DropPieceFile();
        _pieceName = Path.GetFileName(h.GetProperty("name").GetString() ?? ""); if (_pieceName == "") _pieceName = "received.bin";
        _expected = h.GetProperty("size").GetInt64();
        _expectHash = h.GetProperty("sha256").GetString() ?? "";
        _pieceN = h.TryGetProperty("n", out var npEl) ? npEl.GetInt32() : 1;
        _pieceOf = h.TryGetProperty("of", out var ofEl) ? ofEl.GetInt32() : 1;
        _pieceMore = _pieceN < _pieceOf;
        // A negative announced size is refused too.
        if (DeviceKey.FindNodeKey() == null || _expected < 0) { SendText(dc, "BAD cannot-seal"); Result = "  REFUSED: this device has no SPookY key to lock it with. Nothing was kept."; Finished.Set(); return; }
        var inbox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SPookY Inbox");
        Directory.CreateDirectory(inbox);
        SweepScraps(inbox);
        // A dot-named scrap in the inbox itself, so the finished file is just renamed into place.
        _pieceTemp = Path.Combine(inbox, "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant() + ".part");
        _hash?.Dispose(); _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        _got = 0; _lastShown = 0; _sw.Restart();
        Console.WriteLine(); Console.WriteLine($"Incoming: {_pieceName} ({Size(_expected)}, {_pieceN} of {_pieceOf})");
    }

    // What goes in front of a file's own bytes: its name, unless it's already a sealed file
    // or audio or video.
    static byte[] PiecePrefix(byte[] first)
    {
        string name = _pieceName.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase) ? _pieceName[..^7] : _pieceName;
        if (first.Length >= 6 && Encoding.ASCII.GetString(first, 0, 6) == "SPKWS1") return Array.Empty<byte>();
        if (Array.IndexOf(MediaExts, Path.GetExtension(name).ToLowerInvariant()) >= 0) return Array.Empty<byte>();
        var nameBytes = Encoding.UTF8.GetBytes(name);
        var prefix = new byte[9 + nameBytes.Length];
        Encoding.ASCII.GetBytes("SPKNAM1").CopyTo(prefix, 0);
        prefix[7] = (byte)(nameBytes.Length >> 8); prefix[8] = (byte)nameBytes.Length;
        nameBytes.CopyTo(prefix, 9);
        return prefix;
    }

    static FileStream? _pieceFs;
    static PieceLock.Writer? _pieceW;
    static bool _pieceMore;
    static int _pieceN = 1, _pieceOf = 1;
    static void OpenPieceWriter(byte[] first)
    {
        var prefix = PiecePrefix(first);
        _pieceFs = new FileStream(_pieceTemp, FileMode.Create, FileAccess.Write, FileShare.None);
        // The writer is given the total length it will lock: prefix plus announced size. Example:
        // "a.txt" of 1,000 bytes gives 9 + 5 + 1,000 = 1,014.
        _pieceW = new PieceLock.Writer(_pieceFs, DeviceKey.FindNodeKey()!, prefix.Length + _expected, received: true);
        if (prefix.Length > 0) _pieceW.Write(prefix);
    }
    static void PieceBinary(int dc, byte[] data)
    {
        try
        {
            // Checked before anything is written, so an overrun, even in the first chunk, keeps
            // nothing.
            if (_got + data.Length > _expected) throw new Exception("more than was announced");
            // The writer is opened on the first data, not at FILE, because the name prefix depends
            // on whether those first bytes start with SPKWS1.
            if (_pieceW == null) OpenPieceWriter(data);
            _pieceW!.Write(data, 0, data.Length);
            _hash!.AppendData(data); _got += data.Length;
            if (_got - _lastShown >= 1 << 20 || _got == _expected) { Progress("Received", _got, _expected, _sw); _lastShown = _got; }
        }
        catch (Exception e)
        {
            DropPieceFile();
            SendText(dc, "BAD cannot-seal");
            Result = "  Couldn't lock " + _pieceName + " as it arrived (" + e.Message + "). Nothing more was kept."; Finished.Set();
        }
    }
    // Set when the other side answers which files it already has.
    public static readonly ManualResetEventSlim HaveReply = new();
    static void EndPieceFile(int dc)
    {
        string got = "";
        try
        {
            // A zero-byte file sends END with no data, so the writer is opened here. The empty
            // first chunk isn't SPKWS1, so the name prefix is still written.
            if (_pieceW == null) OpenPieceWriter(Array.Empty<byte>());
            _pieceW!.Finish(); _pieceW.Dispose(); _pieceW = null;
            _pieceFs!.Dispose(); _pieceFs = null;
            got = Convert.ToHexString(_hash!.GetHashAndReset()).ToLowerInvariant();
            Console.WriteLine();
            if (got != _expectHash || _got != _expected) throw new Exception("fingerprint does NOT match");
            bool spooky = _pieceName.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase);
            var stem0 = spooky ? _pieceName[..^7] : _pieceName;
            var stem = Path.GetFileNameWithoutExtension(stem0);
            // "x.spooky" keeps its name; "report.pdf" is saved as "report.SPookY".
            var path = DownloadPath(spooky ? _pieceName : (stem.Length > 0 ? stem : stem0) + ".SPookY");
            // _pieceTemp is cleared right after the move, so a later DropPieceFile can't delete
            // the file that was just saved.
            File.Move(_pieceTemp, path); _pieceTemp = "";
            Saved.Add(path);
            // The logged fingerprint covers the file's own bytes without the name prefix, so it
            // equals the sender's manifest Sha256 that LIST asks about.
            ReceivedLog.Add(got, path);
            Console.WriteLine("  Saved to " + path);
            SendText(dc, "OK " + got);
            if (!_pieceMore)
            {
                Environment.ExitCode = 0;
                // Each "Saved to" line was printed as its file arrived.
                Result = "  Fingerprints MATCH, and each file was sealed to THIS device as it arrived.";
                Finished.Set();
            }
        }
        catch (Exception e)
        {
            DropPieceFile();
            // got is empty if the failure came before hashing. The bare "BAD " still reads as
            // damaged at the sender.
            SendText(dc, "BAD " + got);
            Result = "  " + _pieceName + ": " + e.Message + ". It wasn't kept." + (Saved.Count > 0 ? " " + Saved.Count + " file(s) before it were." : "");
            Finished.Set();
        }
    }
    static void DropPieceFile()
    {
        try { _pieceW?.Dispose(); } catch { }
        _pieceW = null;
        try { _pieceFs?.Dispose(); } catch { }
        _pieceFs = null;
        if (_pieceTemp != "") try { File.Delete(_pieceTemp); } catch { }
        _pieceTemp = "";
    }

    public static void OnBinary(int dc, byte[] data)
    {
        Interlocked.Exchange(ref LastActivity, Environment.TickCount64);
        if (_pieceTemp != "") { PieceBinary(dc, data); return; }
        if ((_out == null && _mem == null) || _hash == null) return;   // data outside a FILE...END
        // Refuse a sealed-mode file that doesn't start with a .spooky magic: a plain file
        // passed off as sealed is worse than no transfer at all. Delete the half-written output.
        if (_got == 0 && !_sealOnArrival)
        {
            var first = data.Length >= 6 ? Encoding.ASCII.GetString(data, 0, 6) : "";
            if (first != "SPKPKG" && first != "SPKBOX")
            {
                _out?.Dispose(); _out = null; try { File.Delete(_outPath); } catch { }
                SendText(dc, "BAD not-sealed");
                Result = "  REFUSED: the incoming file isn't a sealed SPookY file. Nothing was kept.";
                Finished.Set(); return;
            }
        }
        if (_got + data.Length > _expected)
        {
            // More than the FILE line announced: stop taking it, and keep nothing
            if (_out != null) { _out.Dispose(); _out = null; try { File.Delete(_outPath); } catch { } }
            if (_mem != null) { CryptographicOperations.ZeroMemory(_mem.GetBuffer()); _mem = null; }
            // The partial fingerprint goes back with BAD.
            string partial = Convert.ToHexString(_hash.GetHashAndReset()).ToLower();
            _hash.Dispose(); _hash = null;
            SendText(dc, "BAD " + partial);
            Result = $"  WARNING: more arrived than the {Size(_expected)} announced. The file is damaged. Nothing was kept.";
            Finished.Set(); return;
        }
        if (_mem != null) _mem.Write(data, 0, data.Length); else _out!.Write(data, 0, data.Length);
        _hash.AppendData(data); _got += data.Length;
        if (_got - _lastShown >= 1 << 20 || _got == _expected) { Progress("Received", _got, _expected, _sw); _lastShown = _got; }
    }

    public static volatile bool Confirmed;

    static void SendText(int dc, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text + "\0");
        Rtc.rtcSendMessage(dc, bytes, -1);   // -1 = text
    }

    static FileStream? _out;
    static IncrementalHash? _hash;
    static MemoryStream? _mem;
    static bool _sealOnArrival;
    static string _name = "", _expectHash = "", _outPath = "";
    static long _expected, _got, _lastShown;

    // (name, bytes) split out of a SPKBND1 delivery, or null if it isn't one: an ordinary file sent on its own.
    // This is the real payload of every delivery, so it gets the same input scepticism as anything off the wire.
    static List<(string name, byte[] data)>? SplitBundle(byte[] b)
    {
        // Layout: "SPKBND1", 2-byte count, then per file a 2-byte name length, name, 8-byte length
        // and data, all big-endian. Example: one 3-byte file "a" makes 23 bytes.
        if (b.Length < 9 || Encoding.ASCII.GetString(b, 0, 7) != "SPKBND1") return null;
        var found = new List<(string, byte[])>();
        int files = (b[7] << 8) | b[8], at = 9;
        try
        {
            for (int i = 0; i < files; i++)
            {
                // Reading past the end throws; the catch turns that into null, and the whole is
                // saved as one file.
                int nameLen = (b[at] << 8) | b[at + 1]; at += 2;
                string name = Path.GetFileName(Encoding.UTF8.GetString(b, at, nameLen)); at += nameLen;   // only the file name: no folders from the wire
                long dataLen = 0;
                for (int k = 0; k < 8; k++) dataLen = (dataLen << 8) | b[at + k];
                at += 8;
                // A length past the end of the bundle is refused
                if (dataLen < 0 || dataLen > b.Length - at) throw new InvalidDataException();
                var data = new byte[dataLen];
                Array.Copy(b, at, data, 0, dataLen);
                at += (int)dataLen;
                found.Add((name == "" ? "received.bin" : name, data));
            }
            if (at != b.Length) throw new InvalidDataException();   // trailing bytes aren't part of any file
            return found;
        }
        catch { foreach (var f in found) CryptographicOperations.ZeroMemory(f.Item2); return null; }
    }

    static void Progress(string verb, long done, long total, Stopwatch sw)
    {
        double s = Math.Max(sw.Elapsed.TotalSeconds, 1e-3);
        // Integer percent; a total of zero shows 100.
        int pct = total > 0 ? (int)(done * 100 / total) : 100;
        Console.Write($"\r  {verb} {Size(done)} of {Size(total)}  ({pct}%)  {done / 1048576.0 / s:F2} MB/s     ");
    }

    /// <summary>
    /// Example: 1,000 bytes show "1 KB"; 1,048,576 show "1.0 MB".
    /// </summary>
    public static string Size(long b) => b < 1 << 20 ? $"{b / 1024.0:F0} KB" : $"{b / 1048576.0:F1} MB";
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Windows.Forms;
using NAudio.Wave;

namespace SpookyPlayer
{
    /// <summary>Console-mode streaming-engine tests -- all run from cmd:
    ///   Kolinahr.exe streamtest [song.mp3]   console stream loop + chunk wiping
    ///   Kolinahr.exe spookify   song.mp3     convert ANY audio file into a .SPookY</summary>
    public static class Program
    {
        /// <summary>
        /// Volatile because the console thread sets it and the streaming thread polls it.
        /// </summary>
        private static volatile bool _stop;
        public const string QueuePipe = "KolinahrQueue";          // private (CurrentUser) instance pipe
        private static System.Threading.Mutex _single;

        /// <summary>
        /// AttachConsole(-1) attaches to the parent's console. It fails when there is none, such as
        /// a launch from Explorer.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        private static byte[] DeviceBinding() => DeviceKey.Binding();   // real per-machine node key

        /// <summary>Attach to the parent's console (when launched from cmd) or create one.</summary>
        private static void UseConsole() { if (!AttachConsole(-1)) AllocConsole(); }

        /// <summary>In-process check of "can this file open here" -- tries media
        /// first, then the SPookY sealed-box (this device's node key, unlocked in memory, nothing written).</summary>
        private static bool CanOpenHere(string path)
        {
            // Media is tried first, so ordinary audio and video never reach the sealed-file
            // checks.
            try { PlayerForm.LoadMedia(path); return true; } catch { }
            try
            {
                byte[] blob = File.ReadAllBytes(path);
                if (SealedBox.IsBox(blob))
                {
                    string node = DeviceKey.ReadNodeKey();
                    // A machine with no node key can't open any sealed box.
                    if (node == null) return false;
                    blob = SpookyStamp.CheckAndStrip(blob, node);   // can't open here -> throws -> false
                    byte[] opened = SealedBox.Unwrap(blob, node, out _);        // wrong device -> throws -> false
                    // Only success matters here, so the decrypted bytes are zeroed at once.
                    Array.Clear(opened, 0, opened.Length);
                    return true;
                }
                // A file that is neither media nor a sealed box is tried as a segmented file. Any
                // failure there means it can't open here.
                byte[] pcm = SpookySeg.OpenSegment(blob, 0, DeviceBinding());
                Array.Clear(pcm, 0, pcm.Length);
                return true;
            }
            catch { return false; }
        }

        private static void ShowSecurityAlert(int count)
        {
            var f = new Form { Text = "SPookY Security Alert", StartPosition = FormStartPosition.CenterScreen, Size = new System.Drawing.Size(640, 340), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = System.Drawing.Color.FromArgb(40, 0, 0), TopMost = true };
            var h1 = new Label { Text = "SPookY SECURITY ALERT", ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Comic Sans MS", 22, System.Drawing.FontStyle.Bold), Dock = DockStyle.Top, Height = 90, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            var msg = new Label { Text = (count == 1 ? "This SPookY file is" : "These SPookY files are") + " sealed to a different device.\n\nThey can only be opened on the machine they were sent to.\nNothing was unlocked on this computer.", ForeColor = System.Drawing.Color.FromArgb(255, 200, 200), Font = new System.Drawing.Font("Comic Sans MS", 12), Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            var btn = new Button { Text = "Close", Dock = DockStyle.Bottom, Height = 44, ForeColor = System.Drawing.Color.White, BackColor = System.Drawing.Color.FromArgb(110, 0, 0), FlatStyle = FlatStyle.Flat, Font = new System.Drawing.Font("Comic Sans MS", 11, System.Drawing.FontStyle.Bold) };
            btn.Click += delegate { f.Close(); };
            f.Controls.Add(msg); f.Controls.Add(h1); f.Controls.Add(btn);
            Application.Run(f);
        }

        /// <summary>Hand files to an already-running player over its pipe. Also sends the device PIN key
        /// (when a PIN was entered) so the running instance can open .SPookYs in PIN mode.</summary>
        private static bool ForwardToRunning(string[] files)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", QueuePipe, PipeDirection.Out, PipeOptions.CurrentUserOnly))
                {
                    // If nothing is listening within 2 seconds this throws and the method returns
                    // false, so the caller opens its own window instead.
                    pipe.Connect(2000);
                    // Disposing the writer flushes it and closes the pipe, which ends the stream
                    // for the reader.
                    using (var w = new StreamWriter(pipe))
                    {
                        // The PIN key goes first and starts with a \x01 control character, which a
                        // Windows path can never contain, so the receiving instance can tell it
                        // apart from the file lines.
                        if (DeviceKey.PinKey != null) w.WriteLine("\x01PINKEY " + DeviceKey.PinKey);
                        // Paths are sent in full because the running instance resolves them
                        // against its own working directory. Arguments that are not existing files
                        // are dropped here.
                        foreach (string f in files) if (File.Exists(f)) w.WriteLine(Path.GetFullPath(f));
                    }
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// WinForms and the OpenFileDialog in PickSong need an STA thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // --pin-stdin: the launcher feeds the device PIN over stdin (never argv) for PIN-locked files.
            // Strip the flag before normal arg handling.
            int pinIdx = Array.FindIndex(args, a => a.Equals("--pin-stdin", StringComparison.OrdinalIgnoreCase));
            if (pinIdx >= 0)
            {
                // Only one line is read. An empty line or a read error leaves PinKey unchanged.
                try { string k = Console.In.ReadLine(); if (!string.IsNullOrEmpty(k)) DeviceKey.PinKey = k.Trim(); } catch { }
                // The flag is removed so it can't be mistaken for a command or a payload path.
                var rest = new List<string>(args); rest.RemoveAt(pinIdx); args = rest.ToArray();
            }
            // Manual VLC plugin-cache rebuild, for the case where playback has gone silent.
            // Run by hand, it forces LibVLC to regenerate its plugin cache.
            // Command: Kolinahr.exe vlccache
            if (args.Length >= 1 && args[0].Equals("vlccache", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    LibVLCSharp.Shared.Core.Initialize(null);
                    // Creating and disposing LibVLC once with this option is enough to rebuild the
                    // cache.
                    using (new LibVLCSharp.Shared.LibVLC("--reset-plugins-cache", "--quiet")) { }
                }
                catch { }
                return;
            }
            // With NO arguments the player must open cleanly (double-click / Start menu / shortcut),
            // so console mode is only entered for the explicit diagnostic commands.
            if (args.Length >= 1 && (args[0].Equals("streamtest", StringComparison.OrdinalIgnoreCase) || args[0].Equals("spookify", StringComparison.OrdinalIgnoreCase))) UseConsole();
            if (args.Length >= 1 && args[0].Equals("streamtest", StringComparison.OrdinalIgnoreCase))
            {
                string songPath = args.Length >= 2 ? args[1] : PickSong();
                if (songPath != null) StreamTest(songPath);
                return;
            }
            if (args.Length >= 2 && args[0].Equals("spookify", StringComparison.OrdinalIgnoreCase)) { SpookifyFile(args[1]); return; }

            // Launch queue: the first existing argument is the payload, every further argument
            // is queued for the player to take in.
            string payload = (args.Length >= 1 && File.Exists(args[0])) ? args[0] : null;
            // Extra arguments are queued from index 1 with no existence check.
            for (int i = 1; i < args.Length; i++) PlayerForm.ExtraFiles.Add(args[i]);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (payload != null) OpeningCard.Show(Path.GetFileNameWithoutExtension(payload));

            // A SPookY file sealed to ANOTHER machine is not a mystery and not corruption: the shield
            // stopped this device doing what it was told. Say that plainly instead of the generic
            // page (which would read as "broken installer" to whoever got the gift).
            if (args.Length >= 1)
            {
                // spy counts every existing argument, not only sealed ones. The loop stops at the
                // first file that opens here. The another-device page shows only when at least one
                // file exists and none of them opens. If no argument exists, the normal launch
                // goes ahead.
                int spy = 0; bool anyHere = false;
                foreach (string a in args)
                {
                    if (!File.Exists(a)) continue;
                    spy++;
                    if (CanOpenHere(a)) { anyHere = true; break; }
                }
                if (spy > 0 && !anyHere)
                {
                    OpeningCard.Close();
                    SpookyKeys.ChipKey.ShowWhyPage("another-device");
                    return;
                }
            }

            // Media-only argument sets skip the SPookY form entirely. A bundle of videos (or a single
            // video) passed straight to the exe opens them directly in the same video window the player
            // uses, and it ignores the single-instance mutex so a second video is simply another window.
            // Any set with at least one other file takes the full form.
            var vids = new List<string>();
            bool anyOther = false;
            foreach (string a in args)
            {
                if (!File.Exists(a)) continue;
                if (PlayerForm.IsVideoFile(a)) vids.Add(a); else anyOther = true;
            }
            if (vids.Count > 0 && !anyOther)
            {
                var opened = new List<Form>();
                foreach (string v in vids)
                {
                    try { var vw = PlayerForm.OpenVideo(v); if (vw != null) opened.Add(vw); }
                    catch (Exception ex)
                    {
                        OpeningCard.Close();
                        MessageBox.Show("Can't play this video: " + ex.Message, "SPookY");
                    }
                }
                OpeningCard.Close();
                // With no window open, Application.Run would never return.
                if (opened.Count == 0) return;                 // nothing playable -- don't leave a hung process
                var ctx = new ApplicationContext();
                int left = opened.Count;
                foreach (Form f in opened)
                    f.FormClosed += delegate { if (--left == 0) ctx.ExitThread(); };
                Application.Run(ctx);
                return;
            }

            // The mutex lives in a static field so it stays held for the whole process. Local\
            // scopes it to the current session. The video-only path has already returned, so video
            // windows never take it.
            _single = new System.Threading.Mutex(true, @"Local\KolinahrPlayer", out bool firstInstance);
            // Arguments are forwarded only when there are some. A bare second launch still opens
            // its own window, and so does a failed hand-off.
            if (!firstInstance && args.Length >= 1 && ForwardToRunning(args)) { OpeningCard.Close(); return; } // handed off: exit, no flash

            // Normal launch: open the player CLEANLY -- no demo file, no scan, no splash screen.
            // (streamtest / spookify console flows are handled above.)
            var frm = new PlayerForm(payload);
            // The branded card stays up until the window actually has a frame, so media never
            // appears to cold-open from a black screen.
            frm.Shown += delegate { OpeningCard.Close(); };
            Application.Run(frm);
        }

        /** Turn any raw audio file into a .SPookY sitting next to it. */
        private static void SpookifyFile(string path)
        {
            try
            {
                byte[] raw = File.ReadAllBytes(path);
                // Refuses input that already starts with either SPookY header ("SPOOKY" or
                // "SPKSEG"), so a file is never sealed twice. The buffer is cleared on this path
                // too.
                if (raw.Length >= 6 && ((raw[0] == 'S' && raw[1] == 'P' && raw[2] == 'O' && raw[3] == 'O' && raw[4] == 'K' && raw[5] == 'Y') || (raw[0] == 'S' && raw[1] == 'P' && raw[2] == 'K' && raw[3] == 'S' && raw[4] == 'E' && raw[5] == 'G'))) { Console.WriteLine("That's ALREADY a SPookY file. 'spookify' needs a RAW media file (an .mp3), not an encrypted one."); Array.Clear(raw, 0, raw.Length); return; }
                // 49152 bytes is 48 KiB, the same segment size StreamTest uses.
                byte[] blob = SpookySeg.SealSegmented(raw, 49152, DeviceBinding());
                Array.Clear(raw, 0, raw.Length);
                // The output goes next to the source with only the extension changed.
                // WriteAllBytes replaces any existing file of that name.
                string outPath = Path.ChangeExtension(path, ".SPookY");
                File.WriteAllBytes(outPath, blob);
                Console.WriteLine("Spookified -> " + outPath);
            }
            catch (Exception ex) { Console.WriteLine("Spookify failed: " + ex.Message); }
        }

        private static string PickSong()
        {
            using (var dlg = new OpenFileDialog { Title = "Pick a song to stream-test", Filter = "Audio files|*.mp3|All files|*.*" })
                return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
        }

        private static void StreamTest(string songPath)
        {
            Console.WriteLine();
            Console.WriteLine("  SPookY Streaming Engine -- console test");
            byte[] binding = DeviceBinding();
            int segSize = 49152;
            byte[] raw = File.ReadAllBytes(songPath);
            byte[] blob = SpookySeg.SealSegmented(raw, segSize, binding);
            Array.Clear(raw, 0, raw.Length);
            Console.WriteLine("  Sealed into " + SpookySeg.Count(blob) + " chunks. Press Esc or Q to stop.");

            NativeMem.RaiseLockQuota();
            NativeMem.SetThreadExecutionState(NativeMem.EXEC.CONTINUOUS | NativeMem.EXEC.SYSTEM_REQUIRED);
            var seg = new SpookySegmentStream(blob, binding);
            seg.OnDecrypt = delegate(int i, bool locked) { Console.WriteLine("    decrypt seg " + i + (locked ? "  [RAM-locked]" : "  [lock n/a]")); };
            seg.OnWipe = delegate(int i) { Console.WriteLine("            wipe seg " + i); };

            _stop = false;
            WaveOut output = null;
            BufferedWaveProvider buffered = null;
            IMp3FrameDecompressor decomp = null;
            var t = new System.Threading.Thread(delegate ()
            {
                var buf = new byte[65536];
                try
                {
                    // After the last frame, the thread waits for the queued audio to play out. The
                    // main loop ends as soon as this thread dies.
                    Mp3Frame frame;
                    while (!_stop && (frame = Mp3Frame.LoadFromStream(seg)) != null)
                    {
                        // The decoder and output are built lazily from the first frame, because
                        // the format is only known then. A stream with no frames leaves them null,
                        // which is why teardown uses ?. calls.
                        if (decomp == null)
                        {
                            // Only Mono maps to one channel; stereo, joint and dual channel all
                            // map to two.
                            var fmt = new Mp3WaveFormat(frame.SampleRate, frame.ChannelMode == ChannelMode.Mono ? 1 : 2, frame.FrameLength, frame.BitRate);
                            decomp = new AcmMp3FrameDecompressor(fmt);
                            buffered = new BufferedWaveProvider(decomp.OutputFormat) { DiscardOnBufferOverflow = true };
                            output = new WaveOut();
                            output.Init(buffered);
                            output.Play();
                        }
                        // One MP3 frame decodes to at most 1152 samples x 2 channels x 2 bytes =
                        // 4608 bytes, well inside the 64 KiB buffer.
                        int n = decomp.DecompressFrame(frame, buf, 0);
                        // After each frame, decoding pauses while more than 2 seconds is queued.
                        // Chunks are then opened only a little ahead of playback, and Esc is still
                        // checked while waiting.
                        buffered.AddSamples(buf, 0, n);
                        while (!_stop && buffered.BufferedDuration > TimeSpan.FromSeconds(2)) System.Threading.Thread.Sleep(20);
                    }
                    while (!_stop && buffered != null && buffered.BufferedBytes > 0) System.Threading.Thread.Sleep(50);
                }
                catch (Exception ex) { Console.WriteLine("  stream error: " + ex.Message); }
            });
            // This is a background thread, so if the 800 ms join below times out it won't keep the
            // process alive.
            t.IsBackground = true;
            t.Start();
            while (t.IsAlive)
            {
                if (Console.KeyAvailable)
                {
                    ConsoleKey k = Console.ReadKey(true).Key;
                    if (k == ConsoleKey.Escape || k == ConsoleKey.Q) { _stop = true; break; }
                }
                System.Threading.Thread.Sleep(80);
            }
            _stop = true;
            t.Join(800);
            try { output?.Stop(); output?.Dispose(); } catch { }
            try { decomp?.Dispose(); } catch { }
            seg.WipeAll();
            // Passing CONTINUOUS alone clears the SYSTEM_REQUIRED set above, so the machine may
            // sleep again.
            NativeMem.SetThreadExecutionState(NativeMem.EXEC.CONTINUOUS);
            Console.WriteLine("  Stopped. Every chunk wiped, unlocked, released.");
        }
    }
}

/*
 * A WinForms player for segmented .SPookY media. It builds a playlist from library folders, a
 * start-up file, ExtraFiles, and paths that other instances send over a per-user named pipe. Songs
 * stream through StreamPlayer and videos open in a VideoWindow. Sealed boxes are checked with this
 * machine's node key and turned into a streamable container plus a binding, and only the first
 * segment is decrypted to decide video or audio. _playlist and the ListBox rows stay
 * index-aligned, and a 250 ms timer drives the position display and calls NextIndex when a track
 * finishes. Static caches keyed by path and last-write time keep real names and loaded containers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SpookyPlayer
{
    /// <summary>
    /// The main player window. Playback state lives in _player, _currentIndex, _curPath and
    /// _curName, and only the UI thread changes it; the pipe thread hands its work over through
    /// BeginInvoke.
    /// </summary>
    public class PlayerForm : Form
    {
        private const int SEG_KB = 48;

        /// <summary>
        /// The colour palette shared by the owner-drawn list, the buttons and the shuffle/repeat
        /// highlight.
        /// </summary>
        private static readonly Color BG = Color.FromArgb(16, 11, 24);
        private static readonly Color PANEL = Color.FromArgb(30, 21, 44);
        private static readonly Color ACCENT = Color.FromArgb(157, 78, 221);
        private static readonly Color PURPLE = Color.FromArgb(91, 44, 154);
        private static readonly Color PURPLE_ON = Color.FromArgb(122, 70, 196);
        private static readonly Color GOLD = Color.FromArgb(255, 214, 102);
        private static readonly Color TEXT = Color.FromArgb(255, 255, 255);
        private static readonly Color DIM = Color.FromArgb(236, 231, 246);
        /// <summary>
        /// Read once by the constructor, so it must be filled before the form is built. Entries
        /// that exist and are segmented are appended after the start-up file, skipping any full
        /// path already listed.
        /// </summary>
        public static List<string> ExtraFiles = new List<string>();

        /// <summary>
        /// Used by PlayCurrent as the binding for a plain segmented container. For a sealed box it
        /// is replaced by the binding that SealedBox.ToStreamable returns.
        /// </summary>
        private static byte[] DeviceBinding()
        {
            // A .SPookY is bound to this install.
            return DeviceKey.Binding();
        }

        private readonly Label _title = new Label();
        private readonly ListBox _list = new ListBox();
        private readonly Label _nowPlaying = new Label();
        private readonly Label _status = new Label();
        private readonly SpookyBar _position = new SpookyBar();
        private readonly Label _time = new Label();
        private readonly Button _prev = new Button();
        private readonly Button _playPause = new Button();
        private readonly Button _next = new Button();
        private readonly Button _add = new Button();
        private readonly Button _stop = new Button();
        private readonly Button _shuffleBtn = new Button();
        private readonly Button _repeatBtn = new Button();

        // 0 = off, 1 = repeat playlist, 2 = repeat one.  Shuffle plays in random order, still once each.
        private bool _shuffle;
        private int _repeat;
        private readonly Random _rng = new Random();
        /// <summary>
        /// Paths already played in the current shuffle cycle, compared case-insensitively.
        /// PlayIndex adds to it, the shuffle toggle resets it, RemoveFromPlaylist drops entries,
        /// and NextIndex clears it when a cycle is used up.
        /// </summary>
        private readonly HashSet<string> _played = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly SpookyBar _volume = new SpookyBar();
        private readonly System.Windows.Forms.Timer _tick = new System.Windows.Forms.Timer();
        /// <summary>
        /// True from MouseDown to MouseUp on the position bar, so OnTick does not overwrite the
        /// value the user is dragging.
        /// </summary>
        private bool _userSeeking;

        /// <summary>
        /// After a seek, OnTick leaves the bar alone for 700 ms so the thumb does not snap back to
        /// the old elapsed time before the player reports the new one.
        /// </summary>
        private DateTime _suppressBarUntil = DateTime.MinValue;

        /// <summary>
        /// Parallel to _list.Items: index i in one is index i in the other. AddToPlaylist and
        /// RemoveFromPlaylist are the only places here that change both.
        /// </summary>
        private readonly List<PlaylistItem> _playlist = new List<PlaylistItem>();
        /// <summary>
        /// -1 means no track has been chosen, or the playing one was removed.
        /// </summary>
        private int _currentIndex = -1;

        /// <summary>
        /// Null whenever no song is streaming. Playing a video never sets it, so the transport
        /// buttons act as if nothing were playing.
        /// </summary>
        private StreamPlayer _player;
        private string _curPath;
        private string _curName;
        /// <summary>
        /// True while the mouse is held on the volume bar, so MouseMove only follows a drag.
        /// </summary>
        private bool _userVolume;
        /// <summary>
        /// Builds and lays out the controls and wires the events. It loads the library only when no
        /// file is given, queues the start-up and extra files, and finally starts the pipe listener
        /// thread.
        /// </summary>
        public PlayerForm(string initialFile = null)
        {
            Text = "SPookY Player";
            BackColor = BG;

            ClientSize = new Size(520, 620);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            _title.Text = "S P o o k Y   P l a y e r";
            _title.Font = new Font("Comic Sans MS", 16f, FontStyle.Bold);
            _title.ForeColor = ACCENT;
            _title.AutoSize = false;
            _title.TextAlign = ContentAlignment.MiddleCenter;
            _title.Bounds = new Rectangle(0, 10, 520, 34);

            _list.Bounds = new Rectangle(20, 50, 480, 190);
            _list.BackColor = PANEL;
            _list.ForeColor = GOLD;
            _list.Font = new Font("Comic Sans MS", 12f);
            _list.BorderStyle = BorderStyle.FixedSingle;
            // Highlight keeps the purple/yellow once the form is out of focus (the default steel-blue looked wrong).
            _list.DrawMode = DrawMode.OwnerDrawFixed;
            _list.ItemHeight = 28;
            // Owner draw paints every row itself. e.Index is -1 when there is nothing to draw, for
            // example on an empty list.
            _list.DrawItem += (s, e) =>
            {
                if (e.Index < 0) return;
                bool sel = (e.State & DrawItemState.Selected) != 0;
                using (SolidBrush bg = new SolidBrush(sel ? PURPLE : PANEL))
                    e.Graphics.FillRectangle(bg, e.Bounds);
                // NoPrefix keeps an "&" in a track name from being drawn as a mnemonic underline.
                // EndEllipsis cuts long names to the row width inset by 6 px each side.
                TextRenderer.DrawText(e.Graphics, _list.Items[e.Index].ToString(), _list.Font,
                    Rectangle.Inflate(e.Bounds, -6, 0), sel ? Color.White : GOLD,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            };
            // Double-click plays the selected row; a double-click on empty space leaves
            // SelectedIndex at -1 and does nothing.
            _list.DoubleClick += (s, e) => { if (_list.SelectedIndex >= 0) PlayIndex(_list.SelectedIndex); };

            ContextMenuStrip listMenu = new ContextMenuStrip();
            ToolStripMenuItem remove = new ToolStripMenuItem("Remove from playlist");
            remove.Click += (s, e) => { if (_list.SelectedIndex >= 0) RemoveFromPlaylist(_list.SelectedIndex); };
            listMenu.Items.Add(remove);
            // Only offer it when a track is actually under the cursor.
            listMenu.Opening += (s, e) => { e.Cancel = _list.SelectedIndex < 0; };
            // MenuColors supplies the colour table, so the menu matches the dark panel instead of
            // the default renderer look.
            listMenu.Renderer = new ToolStripProfessionalRenderer(new MenuColors());
            listMenu.BackColor = PANEL;
            remove.ForeColor = TEXT;
            remove.Font = new Font("Segoe UI", 11f);
            _list.ContextMenuStrip = listMenu;
            // Right-click acts on the row under the cursor, not on the last left-clicked one.
            _list.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                // IndexFromPoint returns -1 below the last row, and then the selection is left as
                // it was.
                int i = _list.IndexFromPoint(e.Location);
                if (i >= 0) _list.SelectedIndex = i;
            };

            _nowPlaying.Text = "— nothing playing —";
            _nowPlaying.Font = new Font("Comic Sans MS", 13f, FontStyle.Bold);
            _nowPlaying.ForeColor = TEXT;
            _nowPlaying.AutoSize = false;
            _nowPlaying.TextAlign = ContentAlignment.MiddleCenter;
            _nowPlaying.Bounds = new Rectangle(20, 246, 480, 30);

            _status.Text = "Double-click a track to play. Streams RAM-only.";
            _status.Font = new Font("Comic Sans MS", 10.5f);
            _status.ForeColor = DIM;
            _status.AutoSize = false;
            _status.TextAlign = ContentAlignment.MiddleCenter;
            _status.Bounds = new Rectangle(20, 278, 480, 24);

            Label seekLabel = new Label { Text = "POSITION", Font = new Font("Comic Sans MS", 10.5f, FontStyle.Bold),
                ForeColor = TEXT, AutoSize = false, TextAlign = ContentAlignment.BottomLeft, Bounds = new Rectangle(36, 304, 200, 22) };
            Controls.Add(seekLabel);

            // The bar works in thousandths of the track, so Value/1000 is the fraction handed to
            // Seek: 250 seeks to 0.25.
            _position.Minimum = 0;
            _position.Maximum = 1000;
            _position.Value = 0;
            _position.TickStyle = TickStyle.None;
            _position.Bounds = new Rectangle(30, 326, 460, 36);
            // Our own hit-testing throughout: a MouseDown anywhere on the bar SETS the value.
            _position.MouseDown += (s, e) => { _userSeeking = true; SetBarFromMouse(e.X); };
            _position.MouseMove += (s, e) => { if (_userSeeking) SetBarFromMouse(e.X); };
            // The seek is sent only once, on release, rather than on every move during a drag. The
            // 700 ms suppression then starts.
            _position.MouseUp += (s, e) => { SetBarFromMouse(e.X); _player?.Seek(_position.Value / 1000.0); _userSeeking = false; _suppressBarUntil = DateTime.UtcNow.AddMilliseconds(700); };
            // Arrow keys and Home/End change the value without a mouse, so the key release commits
            // the same seek.
            _position.KeyUp += (s, e) => { _player?.Seek(_position.Value / 1000.0); _suppressBarUntil = DateTime.UtcNow.AddMilliseconds(700); };

            _time.Text = "0:00 / 0:00";
            _time.Font = new Font("Comic Sans MS", 11f, FontStyle.Bold);
            _time.ForeColor = TEXT;
            _time.AutoSize = false;
            _time.TextAlign = ContentAlignment.MiddleCenter;
            _time.Bounds = new Rectangle(20, 362, 480, 24);

            StyleButton(_prev, "Prev");
            _prev.Bounds = new Rectangle(36, 394, 104, 44);
            StyleButton(_playPause, "Play");
            _playPause.Bounds = new Rectangle(152, 394, 104, 44);
            StyleButton(_stop, "Stop");
            _stop.Bounds = new Rectangle(268, 394, 104, 44);
            StyleButton(_next, "Next");
            _next.Bounds = new Rectangle(384, 394, 104, 44);
            StyleButton(_add, "Add media");
            _add.Bounds = new Rectangle(36, 476, 150, 42);

            // The captions are left empty because ShowModes writes them, both here and after every
            // click.
            StyleButton(_shuffleBtn, "");
            _shuffleBtn.Bounds = new Rectangle(204, 476, 132, 42);
            StyleButton(_repeatBtn, "");
            _repeatBtn.Bounds = new Rectangle(356, 476, 132, 42);
            Label shuffleLabel = new Label { Text = "SHUFFLE", Font = new Font("Comic Sans MS", 10.5f, FontStyle.Bold),
                ForeColor = TEXT, AutoSize = false, TextAlign = ContentAlignment.BottomCenter, Bounds = new Rectangle(204, 448, 132, 24) };
            Label repeatLabel = new Label { Text = "REPEAT", Font = new Font("Comic Sans MS", 10.5f, FontStyle.Bold),
                ForeColor = TEXT, AutoSize = false, TextAlign = ContentAlignment.BottomCenter, Bounds = new Rectangle(356, 448, 132, 24) };
            Controls.Add(shuffleLabel);
            Controls.Add(repeatLabel);
            // Toggling shuffle starts a fresh play-once cycle in which only the current track
            // counts as played.
            _shuffleBtn.Click += (s, e) => { _shuffle = !_shuffle; _played.Clear(); if (_currentIndex >= 0) _played.Add(_playlist[_currentIndex].Path); ShowModes(); };
            // Each click steps 0 → 2 → 1 → 0, so the captions read Off, One, Playlist, then Off
            // again.
            _repeatBtn.Click += (s, e) => { _repeat = (_repeat == 0) ? 2 : (_repeat == 2) ? 1 : 0; ShowModes(); };
            ShowModes();

            // Volume runs 0–100 and is divided by 100, giving the 0.0–1.0 gain that SetVolume
            // takes.
            _volume.Minimum = 0;
            _volume.Maximum = 100;
            _volume.Value = 100;
            _volume.TickStyle = TickStyle.None;
            _volume.Bounds = new Rectangle(30, 558, 460, 36);
            // Covers keyboard changes; the mouse handlers below apply the volume themselves.
            _volume.Scroll += (s, e) => { _player?.SetVolume(_volume.Value / 100f); };
            // TrackBar.Scroll only fires on WM_HSCROLL messages (arrow keys, Home/End,
            // PageUp/Down), so a mouse click on the bar never raises it.
            // Set the value ourselves on every mouse event.
            _volume.MouseDown += (s, e) => { _userVolume = true; SetVolumeFromMouse(e.X); };
            _volume.MouseMove += (s, e) => { if (_userVolume) SetVolumeFromMouse(e.X); };
            _volume.MouseUp += (s, e) => { SetVolumeFromMouse(e.X); _userVolume = false; };

            // Bring the window to the front when it first appears.
            Shown += (s, e) => { TopMost = true; TopMost = false; Activate(); };

            // volLabel is added in the AddRange call below, unlike the other labels, which are
            // added right away.
            Label volLabel = new Label { Text = "VOLUME", Font = new Font("Comic Sans MS", 10.5f, FontStyle.Bold),
                ForeColor = TEXT, AutoSize = false, TextAlign = ContentAlignment.BottomLeft,
                Bounds = new Rectangle(36, 534, 200, 22) };

            // Four ticks a second refresh the time text and bar and notice when a track has
            // finished.
            _tick.Interval = 250;
            _tick.Tick += OnTick;

            _add.Click += (s, e) => AddMedia();
            // Prev wraps around: with 5 tracks, index 0 goes to (0-1+5)%5 = 4, and with nothing
            // chosen (-1) it goes to (-2+5)%5 = 3.
            _prev.Click += (s, e) => { if (_playlist.Count > 0) PlayIndex((_currentIndex - 1 + _playlist.Count) % _playlist.Count); };
            // NextIndex(true) always returns a track while the list is non-empty, ignoring repeat
            // off and a finished shuffle cycle.
            _next.Click += (s, e) => { int n = NextIndex(true); if (n >= 0) PlayIndex(n); };
            _playPause.Click += (s, e) => TogglePlay();
            // Stop passes resetUi = true, so the labels, the bar and the Play caption all go back
            // to idle.
            _stop.Click += (s, e) => StopInternal(true, "Stopped. Everything wiped from RAM.");

            Controls.AddRange(new Control[] { _title, _list, _nowPlaying, _status, _position, _time,
                _prev, _playPause, _next, _add, _stop, _shuffleBtn, _repeatBtn, _volume, volLabel });

            // With no file to open, the player fills its playlist from the media library.
            if (initialFile == null)
                LoadExistingLibrary();
            // A start-up file that is missing or not segmented is ignored. Because the library was
            // skipped above, the playlist then starts empty.
            if (initialFile != null && File.Exists(initialFile) && SpookySeg.IsSegmented(initialFile))
            {
                // AddFolderOf stores full paths, so the lookup below needs the full path as well
                // to match.
                initialFile = Path.GetFullPath(initialFile);
                AddFolderOf(initialFile);
                int idx = _playlist.FindIndex(delegate (PlaylistItem p) { return string.Equals(p.Path, initialFile, StringComparison.OrdinalIgnoreCase); });
                // The file was not added by the folder scan, for example because IsSong rejected
                // it, so it is appended at the end.
                if (idx < 0)
                {
                    AddToPlaylist(SongName(initialFile), initialFile);
                    idx = _playlist.Count - 1;
                }
                // A local copy is captured for the Shown handler, so playback starts once the
                // window is on screen.
                int playIdx = idx;
                Shown += (s, e) => { PlayIndex(playIdx); };
            }

            foreach (string extra in ExtraFiles)
            {
                if (File.Exists(extra) && SpookySeg.IsSegmented(extra))
                {
                    string full = Path.GetFullPath(extra);
                    if (_playlist.FindIndex(delegate (PlaylistItem p) { return string.Equals(p.Path, full,
                            StringComparison.OrdinalIgnoreCase); }) < 0)
                        AddToPlaylist(SongName(full), full);
                }
            }

            // Stopping without a UI reset on close just ends the stream; there is no point
            // redrawing controls that are going away.
            FormClosing += (s, e) => StopInternal(false, null);

            // Other instances hand their files over through a pipe only the current user can reach.
            Thread listener = new Thread(ListenForFiles) { IsBackground = true, Name = "KolinahrQueue" };
            listener.Start();
        }

        /// <summary>
        /// Gives every button the shared flat look: gold border, purple face, lighter purple on
        /// hover and the panel colour while pressed.
        /// </summary>
        private void StyleButton(Button b, string text)
        {
            b.Text = text;
            b.Font = new Font("Comic Sans MS", 10.5f, FontStyle.Bold);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = GOLD;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = PURPLE_ON;
            b.FlatAppearance.MouseDownBackColor = PANEL;
            b.BackColor = PURPLE;
            b.ForeColor = TEXT;
        }

        // =================== library ===================

        // The library: every segmented .SPookY in the working folder and its parent
        // (top level only), then in the SPookY Media and Music folders with their subfolders.
        private void LoadExistingLibrary()
        {
            // Full paths already taken, so a file reachable through two sources is listed once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Each source pairs a folder with whether to search its subfolders. "." and ".." are
            // relative to the working directory.
            var sources = new List<(string, bool)>
            {
                (".", false),
                ("..", false),
                (Path.Combine(userProfile, "SPookY Media"), true),
                (Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), true),
            };
            foreach (var src in sources)
            {
                // A special folder can resolve to an empty string, and such a source is skipped.
                if (string.IsNullOrEmpty(src.Item1) || !Directory.Exists(src.Item1)) continue;
                string[] files;
                // An unreadable folder anywhere in a recursive search makes GetFiles throw, and
                // that whole source is then skipped.
                try { files = Directory.GetFiles(src.Item1, "*.SPookY", src.Item2 ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly); }
                catch { continue; }
                foreach (string file in files)
                {
                    // The library scan filters only by IsSegmented, not by IsSong.
                    if (!SpookySeg.IsSegmented(file)) continue;
                    string full = Path.GetFullPath(file);
                    if (!seen.Add(full)) continue;              // already added through another source
                    AddToPlaylist(SongName(full), full);
                }
            }
            // Selecting row 0 lets Play start the first track without a double-click.
            if (_playlist.Count > 0)
            {
                _status.Text = _playlist.Count + " track(s) found. Double-click to play.";
                _list.SelectedIndex = 0;
            }
            else _status.Text = "No SPookY media found — use \"Add media\" or open a .spk2 file.";
        }

        /// <summary>
        /// Runs forever on a background thread, serving one client at a time. Each connection is
        /// read to its end: a line with the PINKEY prefix sets DeviceKey.PinKey, and every other
        /// non-empty line is taken as a file path. The batch is then sent to QueueFiles on the UI
        /// thread. Any error waits 500 ms and creates the pipe again.
        /// </summary>
        private void ListenForFiles()
        {
            while (true)
            {
                try
                {
                    // maxNumberOfServerInstances = 1 together with the using block means a new
                    // server instance exists only after the previous client is done.
                    using (NamedPipeServerStream server = new NamedPipeServerStream("KolinahrQueue",
                        PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly))
                    {
                        server.WaitForConnection();
                        List<string> got = new List<string>();
                        using (StreamReader r = new StreamReader(server))
                        {
                            string line;
                            // ReadLine returns null when the client closes its end, which ends the
                            // batch.
                            while ((line = r.ReadLine()) != null)
                            {
                                // The leading control character separates this command line from
                                // file paths, which cannot start with it.
                                if (line.StartsWith("\u0001PINKEY ", StringComparison.Ordinal))
                                    DeviceKey.PinKey = line.Substring("\u0001PINKEY ".Length);
                                else if (line.Length > 0)
                                    got.Add(line);
                            }
                        }
                        // BeginInvoke needs the window handle. A batch that arrives before the
                        // handle exists, or after disposal, is dropped.
                        if (IsHandleCreated && !IsDisposed)
                            BeginInvoke(new Action(delegate { QueueFiles(got); }));
                    }
                }
                catch { Thread.Sleep(500); }
            }
        }

        // Called on the UI thread with the files another instance handed over.
        // Songs go onto the playlist; a VIDEO opens its own window so it never
        // lands in the music player.
        // The first song is only STARTED if nothing else is playing yet.
        private void QueueFiles(List<string> files)
        {
            // firstIdx is the row of the first song in the batch, whether it was just added or
            // already listed. added counts new rows, folder companions included.
            int firstIdx = -1;
            int added = 0;
            foreach (string raw in files)
            {
                // Paths that are missing or not segmented are skipped without a message.
                if (!File.Exists(raw) || !SpookySeg.IsSegmented(raw)) continue;

                // OpenVideo returns null when another process already shows this video; that
                // process is signalled to raise its window instead.
                if (IsVideoFile(raw))
                {
                    try { OpenVideo(raw); }
                    catch (Exception ex) { _status.Text = "Can't play this video: " + ex.Message; }
                    continue;
                }

                string full = Path.GetFullPath(raw);
                int idx = _playlist.FindIndex(delegate (PlaylistItem p)
                    { return string.Equals(p.Path, full, StringComparison.OrdinalIgnoreCase); });
                if (idx < 0)
                {
                    AddToPlaylist(SongName(full), full);
                    idx = _playlist.Count - 1;
                    added++;
                }
                if (firstIdx < 0) firstIdx = idx;
                // The rest of the songs in its folder join the playlist quietly.
                int before = _playlist.Count;
                // Counting by the change in playlist length captures how many folder songs
                // AddFolderOf added.
                AddFolderOf(full);
                added += _playlist.Count - before;
            }

            if (firstIdx < 0) return;                        // no songs, but a video opened

            // Bring the window up so the new songs can be seen.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();

            // _player stays null while only a video window is open, so a song handed over then
            // starts at once.
            if (_player == null) PlayIndex(firstIdx);        // nothing playing yet -> go
            else _status.Text = added == 1 ? "Added 1 song to the playlist."
                                           : "Added " + added + " songs to the playlist.";
        }

        // The file's REAL name, kept sealed inside the .SPookY.
        // Cached per file+timestamp so the box is not reopened every time.
        // Null when the name can't be read - the caller falls back to the on-disk name.
        private static readonly Dictionary<string, (DateTime, string)> _realNames =
            new Dictionary<string, (DateTime, string)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the name sealed in the box, or null. A failed timestamp read returns null
        /// without caching. Otherwise the result, null included, is cached against the last-write
        /// time, so the file is decrypted again only after it changes.
        /// </summary>
        private static string RealNameOf(string path)
        {
            DateTime stamp;
            try { stamp = File.GetLastWriteTimeUtc(path); } catch { return null; }
            if (_realNames.TryGetValue(path, out var hit) && hit.Item1 == stamp) return hit.Item2;

            string name = null;
            byte[] body = null, iv = null;
            try
            {
                // Without a node key the name stays null and that null is cached.
                string node = DeviceKey.ReadNodeKey();
                byte[] file = File.ReadAllBytes(path);
                if (node != null && SealedBox.IsBox(file))
                {
                    // The stamp is checked and stripped with the node key before Unwrap, which
                    // returns the IV and the inner payload.
                    file = SpookyStamp.CheckAndStrip(file, node);
                    iv = SealedBox.Unwrap(file, node, out byte[] innerSeg);
                    // An inner payload starting with "SPKSEG" is segmented media with no name
                    // record. Only any other payload is unsealed and searched for "SPKNAM1".
                    if (innerSeg.Length <= 6 || Encoding.ASCII.GetString(innerSeg, 0, 6) != "SPKSEG")
                    {
                        body = SpookyCrypto.Unseal(innerSeg, iv);
                        if (body.Length > 9 && Encoding.ASCII.GetString(body, 0, 7) == "SPKNAM1")
                        {
                            // The name length is two big-endian bytes after the 7-byte marker. For
                            // example 0x00, 0x0C gives 12, so the name is bytes 9–20 and the body
                            // must hold at least 21 bytes.
                            int nl = (body[7] << 8) | body[8];
                            if (9 + nl <= body.Length)
                                name = Path.GetFileName(Encoding.UTF8.GetString(body, 9, nl));
                        }
                    }
                }
            }
            catch { name = null; }
            finally { if (body != null) Array.Clear(body, 0, body.Length); if (iv != null) Array.Clear(iv, 0, iv.Length); }

            // The decrypted body and IV have already been cleared in the finally block; only the
            // name string is kept.
            _realNames[path] = (stamp, name);
            return name;
        }

        // A .SPookY "song" is a sealed AUDIO file. A bare segmented file is a song;
        // otherwise the name before ".spooky" decides, and failing that the real name
        // sealed inside the file.
        private static bool IsSong(string path)
        {
            // Anything not ending in .spooky, in any letter case, is not a song.
            if (!path.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase)) return false;
            if (!SpookySeg.IsSegmented(path)) return false;
            try
            {
                byte[] m = new byte[6];
                // ReadExactly throws on a file shorter than 6 bytes, and the catch then answers
                // false.
                using (FileStream fs = File.OpenRead(path)) fs.ReadExactly(m, 0, 6);
                // A file that starts directly with the segment marker is not a sealed box and
                // counts as a song with no further checks.
                if (Encoding.ASCII.GetString(m) == "SPKSEG") return true;
            }
            catch { return false; }

            string name = Path.GetFileName(path);
            // "track.mp3.spooky" becomes "track.mp3", whose extension ".mp3" is then checked
            // against AUDIO_EXTS.
            name = name.Substring(0, name.Length - ".spooky".Length);
            string ext = Path.GetExtension(name).ToLowerInvariant();
            if (Array.IndexOf(AUDIO_EXTS, ext) >= 0) return true;

            // A solidified .spooky has a random on-disk name with no extension
            // to read, but its box still names the original file inside.
            string real = RealNameOf(path);
            if (real == null)
            {
                // No name to go by: only a file known not to be a video counts as a song.
                var cheap = PeekIsVideo(path);
                // PeekIsVideo returns null when it cannot tell, and that is treated as not a song.
                return cheap == false;
            }
            // The sealed name decides: "song.flac" is a song and "clip.mp4" is not.
            return Array.IndexOf(AUDIO_EXTS, Path.GetExtension(real).ToLowerInvariant()) >= 0;
        }

        // Extensions counted as audio and as video.
        private static readonly string[] AUDIO_EXTS = new string[]
            { ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".wma", ".opus", ".aiff", ".aif", ".alac" };

        /// <summary>
        /// Read by IsVideoFile from the on-disk name and by LoadMedia from the sealed real name.
        /// </summary>
        private static readonly string[] VIDEO_EXTS = new string[]
            { ".mp4", ".m4v", ".mov", ".mkv", ".avi", ".wmv", ".webm", ".mpg", ".mpeg", ".vob",
              ".flv", ".ts", ".m2ts", ".mts", ".3gp", ".ogv" };

        // "Is this file a video?" answered by reading the box header and the first
        // segment only and decrypting just that segment. Null when it can't be told.
        private static bool? PeekIsVideo(string path)
        {
            // Reads only the box header and the first segment and rebuilds from them a shorter box
            // holding just that segment. Any read, check or decrypt failure gives null rather than
            // an answer.
            try
            {
                string node = DeviceKey.ReadNodeKey();
                if (node == null) return null;
                using (FileStream fs = File.OpenRead(path))
                {
                    BinaryReader r = new BinaryReader(fs);
                    byte[] head = r.ReadBytes(75);
                    if (head.Length < 75 || Encoding.ASCII.GetString(head, 0, 6) != "SPKBOX") return null;
                    // Bytes 73–74 of the header give, big-endian, the length of the block that
                    // follows it.
                    int privLen = (head[73] << 8) | head[74];
                    byte[] priv = r.ReadBytes(privLen);
                    byte[] segHdr = r.ReadBytes(24);
                    if (segHdr.Length < 24 || Encoding.ASCII.GetString(segHdr, 0, 6) != "SPKSEG") return null;
                    // Bytes 20–23 of the segment header give the ciphertext length big-endian, so
                    // 00 01 00 00 means 65536.
                    int ctLen = (segHdr[20] << 24) | (segHdr[21] << 16) | (segHdr[22] << 8) | segHdr[23];
                    // A length with the top bit set comes out negative, and anything over 64 MiB
                    // is refused before the buffer is allocated.
                    if (ctLen <= 0 || ctLen > 64 * 1024 * 1024) return null;
                    byte[] ct = r.ReadBytes(ctLen);

                    // Rebuild the box from the parts read.
                    byte[] signed = new byte[head.Length + priv.Length + segHdr.Length + ct.Length];
                    head.CopyTo(signed, 0); priv.CopyTo(signed, head.Length);
                    segHdr.CopyTo(signed, head.Length + priv.Length); ct.CopyTo(signed, head.Length + priv.Length + segHdr.Length);

                    // Unwrap returns the binding and the inner segmented data. Segment 0 is then
                    // decrypted with that binding.
                    byte[] binding = SealedBox.Unwrap(signed, node, out byte[] seg);
                    byte[] first = SpookySeg.OpenSegment(seg, 0, binding);

                    bool video = VideoWindow.LooksLikeVideo(first);
                    // The plaintext and the binding are cleared once the yes/no answer has been
                    // taken from them.
                    Array.Clear(first, 0, first.Length);
                    Array.Clear(binding, 0, binding.Length);
                    return video;
                }
            }
            catch { return null; }
        }

        // A SPookY file opened once and cached by path and timestamp.
        internal sealed class Loaded
        {
            public DateTime When;           // file timestamp when we loaded it
            public byte[] Container;        // the streamable container
            public byte[] Binding;          // binding for the segment decrypt
            public bool Video;              // true for a video
            /// <summary>
            /// The name shown by the video window.
            /// </summary>
            public string Title;
        }
        /// <summary>
        /// Every read and write goes through lock(_loaded). A cached entry holds the whole
        /// decrypted-ready container in memory.
        /// </summary>
        private static readonly Dictionary<string, Loaded> _loaded =
            new Dictionary<string, Loaded>(StringComparer.OrdinalIgnoreCase);

        // Opens a .SPookY into a streamable container, works out whether it is a
        // video and what to call it, and caches the result.
        internal static Loaded LoadMedia(string path)
        {
            // An entry is reused only while the file's last-write time matches, so a rewritten
            // file is opened again.
            DateTime fileStamp = File.GetLastWriteTimeUtc(path);
            lock (_loaded) { if (_loaded.TryGetValue(path, out var hit) && hit.When == fileStamp) return hit; }

            byte[] container = File.ReadAllBytes(path);
            byte[] binding = DeviceKey.Binding();
            string realName = null;
            // A sealed box has its stamp checked with this machine's key and is unsealed
            // into a streamable container; a tampered or foreign file fails here.
            if (SealedBox.IsBox(container))
            {
                // A sealed box cannot be opened without the node key, and the error text becomes
                // the message the caller shows.
                string nodeKey = DeviceKey.ReadNodeKey() ?? throw new Exception("this machine has no SPookY key");
                // ToStreamable replaces the device binding with the one sealed in the box and also
                // yields the real name, if there is one.
                container = SealedBox.ToStreamable(
                    SpookyStamp.CheckAndStrip(container, nodeKey), out binding, out realName);
            }
            else if (container.Length <= 6 || container[0] != 'S' || container[1] != 'P' || container[2] != 'K')
                throw new Exception("not a SPookY media file");

            // Decrypt the FIRST segment only to look at the content.
            byte[] probe = SpookySeg.OpenSegment(container, 0, binding);
            // By the sealed real name first, then by content.
            bool isVideo = realName != null
                ? Array.IndexOf(VIDEO_EXTS, Path.GetExtension(realName).ToLowerInvariant()) >= 0
                    || VideoWindow.LooksLikeVideo(probe)
                : VideoWindow.LooksLikeVideo(probe);
            // The probe plaintext is cleared as soon as the video test has read it.
            Array.Clear(probe, 0, probe.Length);

            // The sealed real name without its extension wins; otherwise the on-disk name goes
            // through SongName.
            var loaded = new Loaded
            {
                When = fileStamp,
                Container = container,
                Binding = binding,
                Video = isVideo,
                Title = realName != null ? Path.GetFileNameWithoutExtension(realName) : SongName(path)
            };
            // The entry is stored or replaced under the lock; two callers loading the same path at
            // once both do the work, and the last one is kept.
            lock (_loaded) { _loaded[path] = loaded; }
            return loaded;
        }

        // Extension first. Only files with no video extension get the content check.
        internal static bool IsVideoFile(string path)
        {
            // Only .spooky files that exist can be videos.
            if (!path.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase)) return false;
            if (!File.Exists(path)) return false;
            string name = Path.GetFileName(path);
            name = name.Substring(0, name.Length - ".spooky".Length);
            string ext = Path.GetExtension(name).ToLowerInvariant();
            // "movie.mkv.spooky" is a video by name alone, without opening the file.
            if (Array.IndexOf(VIDEO_EXTS, ext) >= 0) return true;
            // Solidified file: the real name is gone from the path, so look inside.
            var cheap = PeekIsVideo(path);
            // A definite answer from the cheap peek is used. Only when that fails does the file
            // get a full load.
            if (cheap.HasValue) return cheap.Value;
            // Any load failure counts as not a video.
            try { return LoadMedia(path).Video; } catch { return false; }
        }

        /// <summary>
        /// Opens a video window unless another process already shows this path, and then returns
        /// null after signalling that process. A load or window error releases the gate and is
        /// rethrown to the caller.
        /// </summary>
        internal static VideoWindow OpenVideo(string path)
        {
            // One OS-level gate PER VIDEO, not per process: a SPookY file double-clicked
            // outside Kolinahr gets its own process. The name is derived only from
            // the path, so every process agrees on it. First one in opens the window;
            // a later one signals the wakeup event to bring that window up instead.
            string key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant()))).Substring(0, 24);
            // The key is the first 24 hex characters of the SHA-256 of the lower-cased full path,
            // so different letter case in the same path maps to the same gate.
            bool firstInstance;
            Mutex mine = new Mutex(true, "Local\\KolinahrVideo-" + key, out firstInstance);
            // Another holder owns the gate. Its show event may not exist yet, and then the signal
            // is simply lost.
            if (!firstInstance)
            {
                mine.Dispose();
                try { using (EventWaitHandle ew = EventWaitHandle.OpenExisting("Local\\KolinahrVideoShow-" + key)) ew.Set(); }
                catch { }
                return null;
            }

            Loaded media;
            VideoWindow vw;
            try
            {
                media = LoadMedia(path);
                vw = new VideoWindow(media.Container, media.Binding, media.Title);
            }
            catch
            {
                // Releasing the gate on failure lets a later attempt at the same file become the
                // owner.
                try { mine.ReleaseMutex(); } catch { }
                mine.Dispose();
                throw;
            }

            // Auto-reset means each Set wakes exactly one WaitOne, so each request raises the
            // window once.
            EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\KolinahrVideoShow-" + key);
            bool closed = false;
            // Waits on the show event and marshals restore and activate onto the window's thread;
            // switching TopMost on and off brings it to the front.
            Thread wake = new Thread(delegate ()
            {
                try
                {
                    // Closing the window sets closed and then the event, which ends this thread.
                    while (show.WaitOne() && !closed)
                        vw.BeginInvoke(new Action(delegate
                        {
                            if (vw.WindowState == FormWindowState.Minimized) vw.WindowState = FormWindowState.Normal;
                            vw.TopMost = true; vw.Activate(); vw.TopMost = false;
                        }));
                }
                catch { }
            }) { IsBackground = true };
            wake.Start();
            // closed is set before the final Set, so the woken loop sees it and exits.
            // ReleaseMutex is wrapped because it throws on a thread that does not own the gate.
            vw.FormClosed += delegate
            {
                closed = true;
                try { show.Set(); show.Dispose(); } catch { }
                try { mine.ReleaseMutex(); } catch { }
                mine.Dispose();
            };
            vw.Show();
            return vw;
        }

        /// <summary>
        /// Strips ".spooky" and then ".mp3": "Night.mp3.SPookY" shows as "Night", while
        /// "clip.wav.spooky" shows as "clip.wav".
        /// </summary>
        private static string SongName(string path)
        {
            string name = Path.GetFileName(path);
            if (name.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - ".spooky".Length);
            if (name.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - ".mp3".Length);
            return name;
        }

        // A file that arrives pulls the songs of its whole folder into the
        // playlist too (one level deep): a folder is never half a media set.
        private void AddFolderOf(string file)
        {
            // A file with no directory part, or whose folder is gone, adds nothing.
            string dir = Path.GetDirectoryName(file);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            string[] files;
            try { files = Directory.GetFiles(dir, "*.SPookY", SearchOption.TopDirectoryOnly); }
            catch { return; }
            // Sorting by name puts the folder's songs into the playlist in name order, whatever
            // order the file system returns them in.
            Array.Sort(files, StringComparer.CurrentCultureIgnoreCase);
            foreach (string f in files)
            {
                string full = Path.GetFullPath(f);
                // Paths already listed are skipped, so running the scan again on the same folder
                // adds nothing twice.
                if (_playlist.FindIndex(delegate (PlaylistItem p)
                    { return string.Equals(p.Path, full, StringComparison.OrdinalIgnoreCase); }) >= 0) continue;
                // IsSong keeps videos and files it cannot classify out of the playlist.
                if (IsSong(full)) AddToPlaylist(SongName(full), full);
            }
        }

        /// <summary>
        /// Reflects _shuffle and _repeat in the captions, and an active mode gets the brighter fill
        /// and a 2 px border.
        /// </summary>
        private void ShowModes()
        {
            _shuffleBtn.Text = _shuffle ? "On" : "Off";
            _repeatBtn.Text = _repeat == 0 ? "Off" : (_repeat == 1 ? "Playlist" : "One");
            _shuffleBtn.BackColor = _shuffle ? PURPLE_ON : PANEL;
            _shuffleBtn.FlatAppearance.BorderSize = _shuffle ? 2 : 1;
            _repeatBtn.BackColor = _repeat != 0 ? PURPLE_ON : PANEL;
            _repeatBtn.FlatAppearance.BorderSize = _repeat != 0 ? 2 : 1;
        }

        // Next track per the repeat/shuffle state.  pressed = Next button (it always moves
        // on, wrapping around even with repeat off).
        private int NextIndex(bool pressed)
        {
            int n = _playlist.Count;
            if (n == 0) return -1;
            // Repeat-one replays the current track on auto-advance; with nothing chosen (-1) it
            // returns 0.
            if (!pressed && _repeat == 2) return Math.Max(0, _currentIndex);   // repeat current song
            // Shuffle needs at least two tracks. A single track falls through to the sequential
            // logic below.
            if (_shuffle && n > 1)
            {
                List<int> unplayed = new List<int>();
                for (int i = 0; i < n; i++)
                    if (i != _currentIndex && !_played.Contains(_playlist[i].Path)) unplayed.Add(i);
                if (unplayed.Count == 0)
                {
                    // When the cycle is used up, auto-advance stops unless repeat-playlist is on.
                    // Otherwise the cycle restarts from every track but the current one; with 3
                    // tracks and current 1, the choice is 0 or 2.
                    if (_repeat != 1 && !pressed) return -1;        // every song played once -> stop
                    _played.Clear();
                    for (int i = 0; i < n; i++) if (i != _currentIndex) unplayed.Add(i);
                }
                return unplayed[_rng.Next(unplayed.Count)];
            }
            // Sequential order: with 3 tracks and current 2, next is 3. That gives -1 on
            // auto-advance without repeat-playlist, and 0 otherwise.
            int next = _currentIndex + 1;
            if (next < n) return next;
            if (_repeat != 1 && !pressed) return -1;
            return 0;
        }

        private void RemoveFromPlaylist(int i)
        {
            // Out-of-range indices are ignored.
            if (i < 0 || i >= _playlist.Count) return;
            string name = _playlist[i].Name;
            bool current = (i == _currentIndex);
            // Dropping the path from _played keeps the shuffle cycle from counting a track that is
            // no longer listed.
            _played.Remove(_playlist[i].Path);
            _playlist.RemoveAt(i);
            // The ListBox row goes at the same index as the playlist entry, keeping the two
            // aligned.
            _list.Items.RemoveAt(i);
            if (current)
            {
                // Removing the playing track stops it.
                StopInternal(true, null);
                _currentIndex = -1;
                _curPath = null;
                _curName = null;
            }
            else if (i < _currentIndex) _currentIndex--;
            _status.Text = "Removed \"" + name + "\" from the playlist (the file itself is untouched).";
            // Selection stays at the same position, or moves to the new last row when the last row
            // was removed.
            if (_list.Items.Count > 0) _list.SelectedIndex = Math.Min(i, _list.Items.Count - 1);
        }

        private void AddToPlaylist(string name, string path)
        {
            // Both lists are appended together so their indices match.
            _playlist.Add(new PlaylistItem(name, path));
            _list.Items.Add(name);
        }

        private void AddMedia()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "Add SPookY media (.SPookY)";
                ofd.Filter = "SPookY media|*.SPookY|All files|*.*";
                ofd.Multiselect = true;
                // A cancelled dialog changes nothing, not even the status line.
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                int added = 0, rejected = 0;
                string? cantPlay = null;
                foreach (string f in ofd.FileNames)
                {
                    // Videos open in their own window and never join the playlist; if several
                    // fail, only the last error text is kept.
                    if (IsVideoFile(f)) { try { OpenVideo(f); } catch (Exception ex) { cantPlay = "  Can't play this video: " + ex.Message; } continue; }
                    if (!IsSong(f)) { rejected++; continue; }   // not a SPookY song
                    // The duplicate check compares the path exactly as the dialog returned it.
                    if (_playlist.FindIndex(delegate (PlaylistItem p) { return string.Equals(p.Path, f, StringComparison.OrdinalIgnoreCase); }) < 0)
                    {
                        AddToPlaylist(SongName(f), f);
                        added++;
                    }
                }
                // An example result: "Added 2 track(s)  (1 not SPookY songs, skipped)."
                _status.Text = "Added " + added + " track(s)" + (rejected > 0 ? "  (" + rejected + " not SPookY songs, skipped)" : "") + "." + cantPlay;
            }
        }

        private void TogglePlay()
        {
            // With nothing streaming, Play starts the current track, else the selected row, else
            // row 0; an empty playlist does nothing.
            if (_player == null)
            {
                if (_currentIndex >= 0) PlayIndex(_currentIndex);
                else if (_playlist.Count > 0) PlayIndex(_list.SelectedIndex >= 0 ? _list.SelectedIndex : 0);
                return;
            }
            // Pause and resume leave the stream and the timer in place; only the caption and
            // status change.
            if (_player.IsPaused)
            {
                _player.Resume();
                _playPause.Text = "Pause";
                _status.Text = "Streaming — RAM-only, VirtualLock'd.";
            }
            else
            {
                _player.Pause();
                _playPause.Text = "Play";
                _status.Text = "Paused.";
            }
        }

        private void PlayIndex(int i)
        {
            // Out-of-range indices leave all state untouched.
            if (i < 0 || i >= _playlist.Count) return;
            _currentIndex = i;
            _curPath = _playlist[i].Path;
            // Recording the path here means a track counts as played for shuffle as soon as it
            // starts.
            _played.Add(_curPath);
            _curName = _playlist[i].Name;
            // Setting the selection only when it differs avoids needless selection changes when
            // the row is already selected.
            if (_list.SelectedIndex != i) { try { _list.SelectedIndex = i; } catch { } }  // mirror external changes
            PlayCurrent();
        }

        private void PlayCurrent()
        {
            if (_curPath == null) return;
            // The previous stream is stopped first, so two players never run at once.
            StopInternal(false, null);
            try
            {
                byte[] container = File.ReadAllBytes(_curPath);
                byte[] binding = DeviceBinding();
                if (SealedBox.IsBox(container))
                {
                    // A stamp or unwrap failure is shown in the status line and nothing starts.
                    try { container = SealedBox.ToStreamable(SpookyStamp.CheckAndStrip(container, DeviceKey.ReadNodeKey()), out binding); }
                    catch (Exception ex) { _status.Text = "Can't play: " + ex.Message + "."; return; }
                }
                else if (container.Length <= 6 || container[0] != 'S' || container[1] != 'P' || container[2] != 'K')
                {
                    _status.Text = "Not a SPookY media file."; return;
                }

                // Song vs video is decided from the first decrypted segment.
                byte[] probe = null;
                // A probe that fails to decrypt leaves probe null, and that null is what
                // LooksLikeVideo receives.
                try { probe = SpookySeg.OpenSegment(container, 0, binding); } catch { }
                bool isVideo = VideoWindow.LooksLikeVideo(probe);
                if (probe != null) Array.Clear(probe, 0, probe.Length);

                // A video goes to its own window. _player stays null and the timer is not started,
                // so OnTick does nothing for it.
                if (isVideo)
                {
                    try
                    {
                        VideoWindow vw = new VideoWindow(container, binding, _curName ?? Path.GetFileNameWithoutExtension(_curPath));
                        vw.Show();
                        _nowPlaying.Text = "▶  " + (_curName ?? Path.GetFileNameWithoutExtension(_curPath)) + "  (video window)";
                        _status.Text = "Playing the video in its own window. Space pauses, double-click for full screen.";
                    }
                    catch (Exception ex) { _status.Text = "Can't play this video: " + ex.Message; }
                    return;
                }
                _player = new StreamPlayer();
                // The volume is applied before Start, so the first samples already play at the
                // bar's level.
                _player.SetVolume(_volume.Value / 100f);
                _player.Start(container, binding);

                _nowPlaying.Text = "▶  " + (_curName ?? Path.GetFileNameWithoutExtension(_curPath));
                _playPause.Text = "Pause";
                _playPause.Enabled = true;
                _status.Text = "Streaming — RAM-only, VirtualLock'd, ~3s window.";
                // The bar resets to 0 and the timer starts, so the first tick refreshes the time
                // text.
                _position.Value = 0;
                _tick.Start();
            }
            catch (Exception ex)
            {
                _status.Text = "Play failed: " + ex.Message;
            }
        }

        private void SetBarFromMouse(int x)
        {
            // The thumb cannot reach the outer 13 px, so only the trough between them maps to 0–1.
            int margin = 13;                 // the slider's thumb inset on the trough
            int usable = _position.Width - margin * 2;
            if (usable <= 0) return;
            // With a 460 px bar, usable is 434 and x = 230 gives (230-13)/434 = 0.5, so Value
            // becomes 500. Clicks left of 13 px clamp to 0.
            double pct = (double)(x - margin) / usable;
            if (pct < 0) pct = 0;
            if (pct > 1) pct = 1;
            _position.Value = (int)Math.Round(pct * 1000);
        }

        private void SetVolumeFromMouse(int x)
        {
            int margin = 13;
            int usable = _volume.Width - margin * 2;
            if (usable <= 0) return;
            double pct = (double)(x - margin) / usable;
            if (pct < 0) pct = 0;
            if (pct > 1) pct = 1;
            // The same x gives 50 here. The gain is applied at once because mouse changes raise no
            // Scroll event.
            _volume.Value = (int)Math.Round(pct * 100);
            _player?.SetVolume(_volume.Value / 100f);
        }

        private static string Fmt(TimeSpan t)
        {
            // Minutes are total minutes and never wrap into hours: 75 s gives "1:15" and 3725 s
            // gives "62:05".
            return string.Format("{0}:{1:00}", (int)t.TotalMinutes, t.Seconds < 0 ? 0 : t.Seconds);
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (_player == null) return;
            // When a track finishes, OnTick advances per NextIndex, or stops with a message when
            // NextIndex returns -1.
            if (_player.Finished)
            {
                int next = NextIndex(false);
                if (next >= 0) PlayIndex(next);
                else StopInternal(true, "End of playlist.");
                return;
            }
            TimeSpan elapsed = _player.Elapsed;
            TimeSpan totalEst = _player.EstTotal;
            // The total is an estimate from the player, hence the "~".
            _time.Text = Fmt(elapsed) + " / ~" + Fmt(totalEst);
            // The bar is moved only when a total is known, no drag is in progress, and the seek
            // hold-off has passed.
            if (totalEst.TotalSeconds > 0 && !_userSeeking && DateTime.UtcNow > _suppressBarUntil)
            {
                // 30 s of a 120 s estimate gives 250. The clamp keeps the value in range when the
                // estimate runs short.
                int pos = (int)Math.Round(1000.0 * (elapsed.TotalSeconds / totalEst.TotalSeconds));
                _position.Value = Math.Max(0, Math.Min(1000, pos));
            }
        }

        /// <summary>
        /// Stops the timer and the stream. resetUi = false, used when switching tracks and on
        /// close, leaves the labels as they are.
        /// </summary>
        private void StopInternal(bool resetUi, string statusMsg)
        {
            try { _tick.Stop(); } catch { }
            // The reference is cleared so that every null check on _player reads as "nothing
            // streaming".
            if (_player != null) { _player.Stop(); _player = null; }
            if (resetUi)
            {
                _playPause.Text = "Play";
                _position.Value = 0;
                _time.Text = "0:00 / 0:00";
                _nowPlaying.Text = "— nothing playing —";
                if (statusMsg != null) _status.Text = statusMsg;
            }
        }
    }
}

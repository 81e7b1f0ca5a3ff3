/*
 * Plays a decrypted media container in a WinForms window through LibVLC, entirely from memory. The
 * constructor wraps a SpookySegmentStream in SyncStream and StreamMediaInput to build a Media, and
 * playback starts only once the form is shown. A 200 ms timer polls the player to refresh the time
 * label and seek bar, and in fullscreen it hides the controls and cursor after the mouse sits
 * idle. Mouse and key handlers all route into TogglePause, SeekTo, Jump, SetVolume and ToggleFull,
 * which share the _ended, _seeking and _volDrag flags. Closing the form runs CleanUp, which stops
 * and detaches the player before disposing the media and wiping the segment stream.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;

namespace SpookyPlayer;

/// <summary>
/// Second window that plays a decrypted .mp4/.webm/.mkv entirely from memory with the packaged LibVLC.
///
/// The media is opened via a StreamMediaInput whose access callbacks are served by SpookySegmentStream, so the decrypted
/// container image is never written to a file.
///
/// Includes VLC-style controls under the picture: play/pause, a seek bar with elapsed / total time, volume with a slider, fullscreen
/// (double-click, F11, F or alt+enter), and space = play/pause, left/right = +-10 s, up/down = volume.
/// </summary>
public sealed class VideoWindow : Form
{
    /// <summary>
    /// Created by the first window constructed and reused by later ones, so Core.Initialize also
    /// runs only on that first construction.
    /// </summary>
    static LibVLC? _vlc;             // shared across instances; plugins/modules load once per process

    static readonly Color BG = Color.FromArgb(16, 11, 24), PURPLE = Color.FromArgb(91, 44, 154), GOLD = Color.FromArgb(255, 214, 102), ORANGE = Color.FromArgb(255, 159, 67);

    readonly LibVLCSharp.Shared.MediaPlayer _mp;
    readonly VideoView _view;
    readonly Panel _bottom = new() { Dock = DockStyle.Bottom, Height = 56 };
    /// <summary>
    /// Seek bar in thousandths of the duration, so a value of 500 means halfway.
    /// </summary>
    readonly SpookyBar _pos = new() { Minimum = 0, Maximum = 1000 };
    readonly SpookyBar _vol = new() { Minimum = 0, Maximum = 100 };
    readonly Button _playPause = new(), _full = new();
    readonly Label _time = new(), _volLbl = new();
    readonly System.Windows.Forms.Timer _tick = new() { Interval = 200 };
    Media? _media; StreamMediaInput? _input; SpookySegmentStream? _seg;
    /// <summary>
    /// _seeking and _volDrag stop the timer and idle-hide logic from fighting a drag in progress.
    /// _ended is set on end of media so the next play or seek restarts from the beginning.
    /// </summary>
    bool _seeking, _volDrag, _ended;
    DateTime _lastMove = DateTime.UtcNow;
    Point _lastMouse; bool _cursorHidden;
    bool IsFull => FormBorderStyle == FormBorderStyle.None;

    public VideoWindow(byte[] container, byte[] binding, string title)
    {
        Text = title; BackColor = Color.Black; ForeColor = Color.White; Font = new Font("Segoe UI", 10f); StartPosition = FormStartPosition.CenterParent;
        var wa = Screen.PrimaryScreen!.WorkingArea; Size = new Size(Math.Min(1100, wa.Width - 80), Math.Min(720, wa.Height - 80)); MinimumSize = new Size(560, 360);
        KeyPreview = true;

        if (_vlc == null)
        {
            Core.Initialize();
            _vlc = new LibVLC("--no-video-title-show", "--no-stats", "--no-media-library", "--no-snapshot-preview", "--quiet");
        }
        _mp = new LibVLCSharp.Shared.MediaPlayer(_vlc) { EnableMouseInput = false, EnableKeyInput = false };
        _view = new VideoView { Dock = DockStyle.Fill, BackColor = Color.Black, MediaPlayer = _mp };

        // --- bottom control panel ---
        _bottom.BackColor = BG;
        MakeButton(_playPause, "Pause", 86); _playPause.Left = 10; _playPause.Click += (_, __) => TogglePause();
        _time.Left = 104; _time.Top = 18; _time.Width = 120; _time.Height = 22; _time.ForeColor = GOLD; _time.Text = "0:00 / 0:00";
        _pos.Left = 228; _pos.Top = 15; _pos.Height = 26;
        // While the button is held, the thumb only follows the mouse. The real seek happens once,
        // on MouseUp.
        _pos.MouseDown += (s, e) => { _seeking = true; _pos.Value = FromMouse(_pos, e.X); };
        _pos.MouseMove += (s, e) => { if (_seeking) _pos.Value = FromMouse(_pos, e.X); };
        // Dividing by 1000 turns the bar value into the 0..1 fraction that SeekTo expects.
        _pos.MouseUp += (s, e) => { _pos.Value = FromMouse(_pos, e.X); SeekTo(_pos.Value / 1000f); _seeking = false; };
        _volLbl.Text = "Volume"; _volLbl.ForeColor = GOLD; _volLbl.Top = 18; _volLbl.Width = 58; _volLbl.Height = 22;
        _vol.Top = 15; _vol.Height = 26; _vol.Width = 120; _vol.Value = 100;
        _vol.MouseDown += (s, e) => { _volDrag = true; SetVolume(FromMouse(_vol, e.X)); };
        _vol.MouseMove += (s, e) => { if (_volDrag) SetVolume(FromMouse(_vol, e.X)); };
        _vol.MouseUp += (s, e) => { SetVolume(FromMouse(_vol, e.X)); _volDrag = false; };
        MakeButton(_full, "Full screen", 104); _full.Click += (_, __) => ToggleFull();
        _bottom.Controls.AddRange(new Control[] { _playPause, _time, _pos, _volLbl, _vol, _full });
        _bottom.Resize += (_, __) => Layout2();
        Controls.Add(_view); Controls.Add(_bottom);

        KeyDown += (_, e) => {
            if (e.KeyCode == Keys.Space) { TogglePause(); e.Handled = true; }
            else if (e.KeyCode == Keys.Escape && IsFull) ToggleFull();
            else if (e.KeyCode == Keys.F11 || e.KeyCode == Keys.F || (e.KeyCode == Keys.Enter && e.Alt)) ToggleFull();
            else if (e.KeyCode == Keys.Right) Jump(10000);
            else if (e.KeyCode == Keys.Left) Jump(-10000);
            else if (e.KeyCode == Keys.Up) SetVolume(Math.Min(100, _vol.Value + 10));
            else if (e.KeyCode == Keys.Down) SetVolume(Math.Max(0, _vol.Value - 10));
            // Any key, handled or not, counts as activity and resets the idle clock.
            ShowControls();
        };
        _view.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) TogglePause(); };
        _view.DoubleClick += (_, __) => { TogglePause(); ToggleFull(); };

        _seg = new SpookySegmentStream(container, binding);
        var ms = new SyncStream(_seg);
        _input = new StreamMediaInput(ms);
        _media = new Media(_vlc, _input);

        // LibVLC raises this on its own thread, so UI changes go through BeginInvoke. The empty
        // catch covers a form whose handle is already gone.
        _mp.EndReached += (_, __) => { _ended = true; try { BeginInvoke(new Action(() => { _playPause.Text = "Play"; _pos.Value = 1000; ShowControls(); })); } catch { } };
        _tick.Tick += (_, __) => OnTick();

        Shown += (_, __) =>
        {
            Layout2();
            _mp.Volume = _vol.Value;
            // Deferred to Shown so the bar is laid out and the player volume matches the slider
            // before the first frame.
            _mp.Play(_media);
            _tick.Start();
            // Briefly setting TopMost brings the window to the front without leaving it always on
            // top.
            TopMost = true; Activate(); TopMost = false;
        };
        FormClosing += (_, e) => CleanUp();             // wipe the decrypted plaintext when the window closes
    }

    /// <summary>
    /// Lays controls out from the right edge, and the seek bar takes what remains, at least 80 px.
    /// With a width of 1000: _full.Left = 886, _vol.Left = 754, _volLbl.Left = 696, _pos.Width =
    /// 696 - 12 - 228 = 456.
    /// </summary>
    void Layout2()
    {
        int w = _bottom.ClientSize.Width;
        _full.Left = w - _full.Width - 10;
        _vol.Left = _full.Left - _vol.Width - 12;
        _volLbl.Left = _vol.Left - _volLbl.Width;
        _pos.Width = Math.Max(80, _volLbl.Left - 12 - _pos.Left);
    }

    void OnTick()
    {
        try
        {
            long len = _mp.Length, t = _mp.Time;
            if (len > 0) _time.Text = Fmt(t) + " / " + Fmt(len);
            // Position is a 0..1 fraction, scaled and clamped into 0..1000. It is skipped after
            // the end so the bar stays at 1000.
            if (!_seeking && len > 0 && !_ended) _pos.Value = (int)Math.Max(0, Math.Min(1000, _mp.Position * 1000f));
        }
        catch { }
        var cur = Cursor.Position;
        // Mouse movement only reveals the controls while the window has focus or the pointer is
        // inside its bounds.
        bool hover = ContainsFocus || Bounds.Contains(cur);
        if (cur != _lastMouse) { _lastMouse = cur; if (hover) ShowControls(); }
        // VLC-style: fullscreen controls slide away when the mouse sits still over the picture.
        if (IsFull && _bottom.Visible && !_seeking && !_volDrag && !_ended && (DateTime.UtcNow - _lastMove).TotalSeconds > 2.5 && !_bottom.RectangleToScreen(_bottom.ClientRectangle).Contains(cur))
        { _bottom.Visible = false; if (!_cursorHidden) { Cursor.Hide(); _cursorHidden = true; } }
    }
    /// <summary>
    /// _cursorHidden keeps Cursor.Hide and Cursor.Show paired, because those calls are counted and
    /// unmatched ones would leave the cursor hidden.
    /// </summary>
    void ShowControls() { _lastMove = DateTime.UtcNow; if (!_bottom.Visible) _bottom.Visible = true; if (_cursorHidden) { Cursor.Show(); _cursorHidden = false; } }

    /// <summary>
    /// Hours appear only when needed: 65,000 ms gives "1:05" and 3,725,000 ms gives "1:02:05".
    /// Negative input shows as 0:00.
    /// </summary>
    static string Fmt(long ms) { var ts = TimeSpan.FromMilliseconds(Math.Max(0, ms)); return ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"m\:ss"); }

    void SetVolume(int v) { _vol.Value = v; try { _mp.Volume = v; } catch { } }
    /// <summary>
    /// After the end, the media is restarted before seeking. With Length 200,000 and f = 0.25, Time
    /// becomes 50,000. Without a known length, it falls back to setting Position.
    /// </summary>
    void SeekTo(float f) { try { if (_ended) { _ended = false; _mp.Stop(); _mp.Play(_media!); _playPause.Text = "Pause"; } if (_mp.Length > 0) _mp.Time = (long)(f * _mp.Length); else _mp.Position = f; } catch { } }
    /// <summary>
    /// At the end, a press restarts playback instead of toggling pause.
    /// </summary>
    void TogglePause() { try { if (_ended) { _ended = false; _mp.Stop(); _mp.Play(_media!); _playPause.Text = "Pause"; return; } if (_mp.IsPlaying) { _mp.SetPause(true); _playPause.Text = "Play"; } else { _mp.SetPause(false); _playPause.Text = "Pause"; } } catch { } }
    /// <summary>
    /// Clamped to 0 and to 500 ms short of the end. Time 95,000 with Length 100,000 plus 10,000
    /// lands on 99,500.
    /// </summary>
    void Jump(long ms) { try { var t = Math.Max(0, _mp.Time + ms); if (_mp.Length > 0) t = Math.Min(t, _mp.Length - 500); _mp.Time = t; } catch { } }

    void ToggleFull()
    {
        // On entering fullscreen, the state is reset to Normal first so the borderless form is
        // maximized afresh.
        if (IsFull) { FormBorderStyle = FormBorderStyle.Sizable; WindowState = FormWindowState.Normal; _bottom.Visible = true; _full.Text = "Full screen"; }
        else { FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Normal; WindowState = FormWindowState.Maximized; _full.Text = "Exit full screen"; }
        // IsFull already reflects the new state here, so the button gets 136 px to fit "Exit full
        // screen".
        _full.Width = IsFull ? 136 : 104; Layout2(); ShowControls();
    }

    /// <summary>
    /// The player is stopped and detached from the view before the media and its input are
    /// disposed. The decrypted segments are wiped next, and the player is disposed last.
    /// </summary>
    void CleanUp()
    {
        try { _tick.Stop(); } catch { }
        if (_cursorHidden) { try { Cursor.Show(); } catch { } _cursorHidden = false; }
        try { _mp.Stop(); } catch { }
        try { _view.MediaPlayer = null; } catch { }
        try { _media?.Dispose(); } catch { }
        try { _input?.Dispose(); } catch { }
        try { _seg?.WipeAll(); } catch { }
        try { _mp.Dispose(); } catch { }
        _media = null; _input = null; _seg = null;
    }

    static Button MakeButton(Button b, string text, int width)
    {
        b.Text = text; b.Width = width; b.Height = 34; b.Top = 11; b.FlatStyle = FlatStyle.Flat;
        b.BackColor = PURPLE; b.ForeColor = Color.White; b.FlatAppearance.BorderColor = ORANGE;
        b.Font = new Font("Segoe UI", 10f, FontStyle.Bold); b.TabStop = false; return b;
    }

    /// <summary>
    /// Assumes a 13 px inset on each side of the bar. A bar 226 px wide gives w = 200, so x = 113
    /// gives f = 0.5, which is 500 on the 0..1000 seek bar. Bars 26 px or narrower return Minimum.
    /// </summary>
    static int FromMouse(SpookyBar bar, int x) { int w = bar.Width - 26; if (w <= 0) return bar.Minimum; double f = (x - 13) / (double)w; if (f < 0) f = 0; if (f > 1) f = 1; return bar.Minimum + (int)Math.Round(f * (bar.Maximum - bar.Minimum)); }

    /// <summary>Magic-byte sniff. Treats MP4-family files branded M4A or M4B as audio only.</summary>
    public static bool LooksLikeVideo(byte[] h)
    {
        // Sixteen bytes cover every check except the MPEG-TS one, which needs more than 188.
        if (h == null || h.Length < 16) return false;
        // An ISO media "ftyp" box at offset 4 is followed by its brand at offset 8.
        if (h[4] == (byte)'f' && h[5] == (byte)'t' && h[6] == (byte)'y' && h[7] == (byte)'p')
            return !(h[8] == (byte)'M' && h[9] == (byte)'4' && (h[10] == (byte)'A' || h[10] == (byte)'B'));      // m4a / m4b = audio only
        if (h[0] == 0x1A && h[1] == 0x45 && h[2] == 0xDF && h[3] == 0xA3) return true;                          // matroska / webm
        // A RIFF container whose form type starts with "AVI".
        if (h[0] == (byte)'R' && h[1] == (byte)'I' && h[2] == (byte)'F' && h[3] == (byte)'F' && h[8] == (byte)'A' && h[9] == (byte)'V' && h[10] == (byte)'I') return true;
        if (h[0] == 0x30 && h[1] == 0x26 && h[2] == 0xB2 && h[3] == 0x75) return true;                          // asf / wmv
        if (h[0] == (byte)'F' && h[1] == (byte)'L' && h[2] == (byte)'V') return true;                           // flv
        if (h[0] == 0x00 && h[1] == 0x00 && h[2] == 0x01 && h[3] == 0xBA) return true;                          // mpeg ps
        // Needs the 'G' sync byte both at offset 0 and one 188-byte packet later, to avoid
        // matching any file that merely starts with 'G'.
        if (h[0] == (byte)'G' && h.Length > 188 && h[188] == (byte)'G') return true;                            // mpeg-ts syncword at 0 and 188
        return false;
    }
}

using System;
using LibVLCSharp.Shared;

namespace SpookyPlayer
{
    /// <summary>
    /// Plays a sealed song straight from memory through LibVLC: the container is read through a
    /// SpookySegmentStream, so only the segment being played is ever decrypted.
    /// </summary>
    public sealed class StreamPlayer
    {
        private static LibVLC _vlc;
        private MediaPlayer _mp;
        private Media _media;
        private StreamMediaInput _input;
        private SpookySegmentStream _seg;
        private volatile bool _finished;
        private bool _paused;
        private int _volume = 100;

        public bool Finished => _finished;
        public bool IsPaused => _paused;
        public TimeSpan Elapsed => _mp == null ? TimeSpan.Zero : TimeSpan.FromMilliseconds(Math.Max(0, _mp.Time));

        /// <summary>The length LibVLC reports once it knows it, else a guess from how far the bytes have got.</summary>
        public TimeSpan EstTotal
        {
            get
            {
                if (_mp == null) return TimeSpan.Zero;
                if (_mp.Length > 0) return TimeSpan.FromMilliseconds(_mp.Length);
                return _mp.Position > 0 ? TimeSpan.FromMilliseconds(_mp.Time / _mp.Position) : TimeSpan.Zero;
            }
        }

        public void Start(byte[] container, byte[] binding)
        {
            if (_vlc == null)
            {
                Core.Initialize();
                _vlc = new LibVLC("--no-video", "--no-stats", "--no-media-library", "--quiet");
            }
            _seg = new SpookySegmentStream(container, binding);
            _input = new StreamMediaInput(new SyncStream(_seg));
            _media = new Media(_vlc, _input);
            _mp = new MediaPlayer(_media) { Volume = _volume };
            _mp.EndReached += delegate { _finished = true; };
            _mp.EncounteredError += delegate { _finished = true; };
            _mp.Play();
        }

        public void Pause() { _mp?.SetPause(true); _paused = true; }
        public void Resume() { _mp?.SetPause(false); _paused = false; }

        /// <summary>fraction: 0 is the start, 1 the end.</summary>
        public void Seek(double fraction)
        {
            if (_mp == null) return;
            fraction = Math.Max(0, Math.Min(1, fraction));
            if (_mp.Length > 0) _mp.Time = (long)(fraction * _mp.Length); else _mp.Position = (float)fraction;
        }

        public void SetVolume(float v)
        {
            _volume = (int)Math.Round(Math.Max(0, Math.Min(1, v)) * 100);
            if (_mp != null) _mp.Volume = _volume;
        }

        /// <summary>Stops, releases LibVLC's hold on the stream, and wipes what was decrypted.</summary>
        public void Stop()
        {
            try { _mp?.Stop(); } catch { }
            try { _media?.Dispose(); } catch { }
            try { _input?.Dispose(); } catch { }
            try { _mp?.Dispose(); } catch { }
            _seg?.WipeAll();
            _mp = null; _media = null; _input = null; _seg = null;
        }
    }
}

// STAND-IN for LibVLCSharp.WinForms.VideoView (the LibVLCSharp.WinForms package is not served): a Control
// that hands libvlc its window to draw the video in, the X11 window on Linux (Mono's control handle), the
// HWND on Windows. Only the members the player uses.
using System;
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms
{
    public class VideoView : Control
    {
        private MediaPlayer _mp;

        public MediaPlayer MediaPlayer
        {
            get => _mp;
            set
            {
                if (_mp != null) Detach(_mp);
                _mp = value;
                if (_mp != null && IsHandleCreated) Attach(_mp);
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (_mp != null) Attach(_mp);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            if (_mp != null) Detach(_mp);
            base.OnHandleDestroyed(e);
        }

        private void Attach(MediaPlayer mp)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) mp.Hwnd = Handle;
            else mp.XWindow = (uint)Handle.ToInt64();
        }

        private static void Detach(MediaPlayer mp)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) mp.Hwnd = IntPtr.Zero;
            else mp.XWindow = 0;
        }
    }
}

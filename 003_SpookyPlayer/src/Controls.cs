using System;
using System.Drawing;
using System.Windows.Forms;

namespace SpookyPlayer
{
    /// <summary>One playlist row: the name shown and the file behind it.</summary>
    public sealed class PlaylistItem
    {
        public readonly string Name;
        public readonly string Path;
        public PlaylistItem(string name, string path) { Name = name; Path = path; }
    }

    /// <summary>The player's slider: a track bar in the player's dark colours, sized by its bounds.</summary>
    public sealed class SpookyBar : TrackBar
    {
        public SpookyBar()
        {
            AutoSize = false;
            BackColor = Color.FromArgb(16, 11, 24);
            TickStyle = TickStyle.None;
        }
    }

    /// <summary>The context menu's colours: the same as the desktop app's themed menus.</summary>
    public sealed class MenuColors : ProfessionalColorTable
    {
        private static readonly Color Panel = Color.FromArgb(0x1E, 0x15, 0x2C);
        private static readonly Color Purple = Color.FromArgb(0x5B, 0x2C, 0x9A);
        private static readonly Color PurpleHover = Color.FromArgb(0x7A, 0x46, 0xC4);
        private static readonly Color Gold = Color.FromArgb(0xFF, 0xD6, 0x66);

        public override Color MenuItemSelected => PurpleHover;
        public override Color MenuItemSelectedGradientBegin => PurpleHover;
        public override Color MenuItemSelectedGradientEnd => PurpleHover;
        public override Color MenuItemBorder => Gold;
        public override Color MenuBorder => Purple;
        public override Color ToolStripDropDownBackground => Panel;
        public override Color ImageMarginGradientBegin => Panel;
        public override Color ImageMarginGradientMiddle => Panel;
        public override Color ImageMarginGradientEnd => Panel;
        public override Color SeparatorDark => Purple;
        public override Color SeparatorLight => Panel;
    }

    /// <summary>The branded card shown while a file is opened, until the player has a window up.</summary>
    public static class OpeningCard
    {
        private static Form _card;

        public static void Show(string title)
        {
            Close();
            _card = new Form
            {
                FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = false,
                Size = new Size(420, 130), BackColor = Color.FromArgb(16, 11, 24), TopMost = true,
            };
            _card.Controls.Add(new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(255, 214, 102),
                Font = new Font("Comic Sans MS", 13f, FontStyle.Bold), Text = "SPookY is opening\n" + title, UseMnemonic = false,
            });
            _card.Show();
            _card.Refresh();
        }

        public static void Close()
        {
            if (_card == null) return;
            try { _card.Close(); _card.Dispose(); } catch { }
            _card = null;
        }
    }
}

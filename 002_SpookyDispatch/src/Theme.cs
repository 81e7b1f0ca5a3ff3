using System;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Windows.Forms;

namespace SpookyDispatch
{
    /// <summary>Garrolia duotone look. Bigger fonts/rows; every
    /// screen gets a shared purple context menu.</summary>
    static class Theme
    {
        // Garrolia duotone: deep purple ink, purple + gold accents.
        public static readonly Color Bg = Color.FromArgb(0x10, 0x0B, 0x18); // field
        public static readonly Color Panel = Color.FromArgb(0x1E, 0x15, 0x2C); // menus
        public static readonly Color Field = Color.FromArgb(0x18, 0x11, 0x23); // listview/log/input
        public static readonly Color Purple = Color.FromArgb(0x5B, 0x2C, 0x9A);
        public static readonly Color PurpleHover = Color.FromArgb(0x7A, 0x46, 0xC4);
        public static readonly Color Gold = Color.FromArgb(0xFF, 0xD6, 0x66);
        public static readonly Color Text = Color.FromArgb(0xFF, 0xFF, 0xFF);
        public static readonly Color Dim = Color.FromArgb(0xEC, 0xE7, 0xF6);
        // Semantic accents — softened from pure red/blue so surfaces
        // stratify instead of reading as one uniform neon column.
        public static readonly Color Accent = Color.FromArgb(0xB0, 0xDA, 0xFF);  // admin/system — cool, readable
        public static readonly Color Warn = Color.FromArgb(0xB2, 0x22, 0x22);  // destructive button fill
        public static readonly Color WarnText = Color.FromArgb(0xFF, 0x8A, 0x80);  // destructive label
        public static readonly Color Caution = Color.FromArgb(0xC4, 0x6E, 0x14);  // staged / deferred
        public static readonly Color Orange = Color.FromArgb(0xFF, 0x9F, 0x43);  // menu item text

        // Target scale factor for themed forms.
        public const float Grow = 1.2f;

        // Weak table of forms already themed, so Auto() is idempotent.
        static readonly ConditionalWeakTable<Form, object> _done = new ConditionalWeakTable<Form, object>();

        /// <summary>Theme a form exactly once, when it loads.</summary>
        public static void Auto(Form f) => f.Load += (s, e) => Apply(f);

        public static void Apply(Form f)
        {
            // ConditionalWeakTable.Add throws if the form is already a key, so the lookup must
            // come first. The weak key lets closed forms be collected.
            if (_done.TryGetValue(f, out _)) return; // never double-apply
            _done.Add(f, null);
            // The work area comes from the screen under the cursor, not the form's own screen.
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Scale up to the smaller of the target and what fits the screen.
            float k = Grow;
            // Never grow past the working area less 16 px. Example: a 600 px form on a 1040 px
            // area gives (1040-16)/600 = 1.71, so k stays at 1.2. Math.Max guards against a zero
            // size.
            k = Math.Min(k, (area.Height - 16f) / Math.Max(1, f.Height));
            k = Math.Min(k, (area.Width - 16f) / Math.Max(1, f.Width));
            // Never shrink. A form already taller than the screen keeps k = 1 and is capped below.
            if (k < 1f) k = 1f;
            // Children are given explicit fonts before the form font grows. Reversed, any child
            // inheriting the form font would read the already scaled size and end up at k squared.
            ScaleFonts(f.Controls, k);
            f.Font = new Font(f.Font.FontFamily, f.Font.Size * k, f.Font.Style);
            f.Scale(new SizeF(k, k));
            // After scaling, a form still taller than the work area is cut to fit and scrolls.
            if (f.Height > area.Height) { f.AutoScroll = true; f.Height = area.Height; }
            if (f.StartPosition == FormStartPosition.CenterScreen)
                f.Location = new Point(area.Left + (area.Width - f.Width) / 2,
                    area.Top + Math.Max(0, (area.Height - f.Height) / 2));
            // Centered on owner — after Scale, so the scaled size is used.
            else if (f.StartPosition == FormStartPosition.CenterParent && f.Owner != null)
                f.Location = new Point(f.Owner.Left + (f.Owner.Width - f.Width) / 2,
                    f.Owner.Top + (f.Owner.Height - f.Height) / 2);
            f.BackColor = Bg;
            f.ForeColor = Text;
            Paint(f.Controls);
            if (f.ContextMenuStrip != null) Menu(f.ContextMenuStrip);
        }

        static void ScaleFonts(Control.ControlCollection cs, float k)
        {
            foreach (Control t in cs)
            {
                t.Font = new Font(t.Font.FontFamily, t.Font.Size * k, t.Font.Style);
                // Column widths are scaled here by the same k. Example: 100 px becomes 120 px at
                // 1.2.
                if (t is ListView lv)
                    foreach (ColumnHeader h in lv.Columns) h.Width = (int)(h.Width * k);
                // Skip the UpDown internals: they size their own child and
                // scaling it is why counters render without their numbers.
                if (t.HasChildren && !(t is NumericUpDown)) ScaleFonts(t.Controls, k);
            }
        }

        // Back colors that count as unset and may be replaced by the theme.
        static bool Plain(Color c)
        {
            // Bg counts as unset, so a control painted once can be painted again.
            return c == Bg || c.IsSystemColor || c == Color.Transparent || c == Color.Empty;
        }

        static Color MapFore(Color c)
        {
            // Compare by ARGB so a named colour and the same value built with FromArgb both match.
            // Color's == also compares names.
            int a = c.ToArgb();
            if (a == Color.DimGray.ToArgb() || a == Color.Gray.ToArgb() || a == Color.DarkGray.ToArgb()
                || c == SystemColors.GrayText) return Dim; // empty-state text
            if (a == Color.DarkGoldenrod.ToArgb() || a == Color.Goldenrod.ToArgb()) return Gold;
            if (a == Color.Red.ToArgb() || a == Color.Firebrick.ToArgb() || a == Color.DarkRed.ToArgb())
                return WarnText;
            if (a == Color.Black.ToArgb() || c == SystemColors.ControlText
                || c == SystemColors.WindowText) return Text;
            return c; // orange/green/blue/etc stay specific
        }

        // Recursively themes controls and their context menus.
        static void Paint(Control.ControlCollection cs)
        {
            foreach (Control c in cs)
            {
                switch (c)
                {
                    case Button b:
                        b.FlatStyle = FlatStyle.Flat;
                        b.BackColor = Purple;
                        b.ForeColor = Color.White;
                        b.FlatAppearance.BorderColor = Gold;
                        b.FlatAppearance.BorderSize = 1;
                        b.FlatAppearance.MouseOverBackColor = PurpleHover;
                        b.FlatAppearance.MouseDownBackColor = Panel;
                        b.UseVisualStyleBackColor = false;
                        break;
                    case TextBox t:
                        t.BackColor = Field;
                        t.ForeColor = Text;
                        // A box made borderless (a Msg paragraph) stays so.
                        if (t.BorderStyle != BorderStyle.None) t.BorderStyle = BorderStyle.FixedSingle;
                        break;
                    case NumericUpDown n:
                        n.BackColor = Field;
                        n.ForeColor = Text;
                        n.BorderStyle = BorderStyle.FixedSingle;
                        break;
                    case ComboBox cb:
                        cb.FlatStyle = FlatStyle.Flat;
                        cb.BackColor = Field;
                        cb.ForeColor = Text;
                        break;
                    case ListView lv:
                        List(lv);
                        break;
                    case LinkLabel ll:
                        ll.LinkColor = Gold;
                        ll.ActiveLinkColor = PurpleHover;
                        ll.VisitedLinkColor = Gold;
                        if (Plain(ll.BackColor)) ll.BackColor = Bg;
                        break;
                    // LinkLabel derives from Label, so its case must stay above this one.
                    case Label l:
                        // Bordered labels are the app's headers.
                        if (l.BorderStyle != BorderStyle.None && Plain(l.BackColor))
                        {
                            l.BackColor = Panel;
                            l.ForeColor = Gold;
                            // Any border style on a header label becomes FixedSingle.
                            l.BorderStyle = BorderStyle.FixedSingle;
                        }
                        else if (Plain(l.BackColor))
                        {
                            l.BackColor = Bg;
                            l.ForeColor = MapFore(l.ForeColor);
                        }
                        break;
                    case CheckBox k:
                        k.ForeColor = MapFore(k.ForeColor);
                        if (Plain(k.BackColor)) k.BackColor = Bg;
                        break;
                    case RadioButton rb:
                        rb.ForeColor = MapFore(rb.ForeColor);
                        if (Plain(rb.BackColor)) rb.BackColor = Bg;
                        break;
                    case GroupBox g:
                        g.ForeColor = Gold;
                        g.BackColor = Bg;
                        break;
                    default:
                        if (Plain(c.BackColor)) c.BackColor = Bg;
                        c.ForeColor = MapFore(c.ForeColor);
                        break;
                }
                // Theme any attached context menu.
                if (c.ContextMenuStrip != null) Menu(c.ContextMenuStrip);
                // NumericUpDown children are skipped, as in ScaleFonts.
                if (c.HasChildren && !(c is NumericUpDown)) Paint(c.Controls);
            }
        }

        // Detail lists: fully owner-drawn, with a flat gold header
        // drawn ourselves.
        static void List(ListView lv)
        {
            lv.BackColor = Field;
            lv.ForeColor = Text;
            lv.BorderStyle = BorderStyle.FixedSingle;
            // Views other than Details only get colours, no owner drawing.
            if (lv.View != View.Details) return;
            // Double-buffer the list to avoid flicker while owner-drawing
            try { typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(lv, true); } catch { }
            lv.OwnerDraw = true;
            if (lv.SmallImageList == null)
                lv.SmallImageList = new ImageList { ImageSize = new Size(1, Math.Min(256, (int)(lv.Font.Height * 1.45f))) };
            void fill()
            {
                if (lv.Columns.Count == 0) return;
                int sum = 0;
                for (int i = 0; i < lv.Columns.Count - 1; i++) sum += lv.Columns[i].Width;
                // The last column fills the leftover width. Example: a 600 px client with 150 and
                // 200 px columns before it gives 600-350-2 = 248.
                int w = lv.ClientSize.Width - sum - 2; // -2: the border
                // At 40 px or less the width is left as is, so a narrow list never squeezes the
                // last column. An equal width is not reassigned.
                if (w > 40 && lv.Columns[lv.Columns.Count - 1].Width != w)
                    lv.Columns[lv.Columns.Count - 1].Width = w;
            }
            lv.Resize += (s, e) => fill();
            // ClientSize is only meaningful once the handle exists, so fill runs again then.
            lv.HandleCreated += (s, e) => fill();
            fill();
            // Flat gold header in the app's purple/gold grammar
            var head = new Font(lv.Font, FontStyle.Bold);
            lv.DrawColumnHeader += (s, e) =>
            {
                using (var bg = new SolidBrush(Panel)) e.Graphics.FillRectangle(bg, e.Bounds);
                TextRenderer.DrawText(e.Graphics, e.Header.Text, head,
                    Rectangle.Inflate(e.Bounds, -5, 0), Gold,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                using (var p = new Pen(Purple))
                    e.Graphics.DrawLine(p, e.Bounds.Right - 1, e.Bounds.Top + 3,
                        e.Bounds.Right - 1, e.Bounds.Bottom - 3);
            };
            // No DrawDefault here. The rows are painted only by DrawSubItem.
            lv.DrawItem += (s, e) => { }; // subitems draw everything
            lv.DrawSubItem += (s, e) =>
            {
                if (e.Item == null || e.SubItem == null) return;
                bool sel = e.Item.Selected;
                // With grid lines on, 1 px is left unfilled at the right and bottom so the lines
                // stay visible.
                int gridPad = lv.GridLines ? 1 : 0; // no spare line when off
                using (var bg = new SolidBrush(sel ? Purple : lv.BackColor))
                    e.Graphics.FillRectangle(bg, new Rectangle(
                        e.Bounds.X, e.Bounds.Y,
                        e.Bounds.Width - gridPad, e.Bounds.Height - gridPad));
                // When the item style applies to its subitems, the item's colour wins.
                Color fg = e.Item.UseItemStyleForSubItems ? e.Item.ForeColor : e.SubItem.ForeColor;
                // Selected rows draw white; others map legacy colors.
                fg = sel ? Color.White : MapFore(fg);
                // NoPrefix keeps '&' in cell text literal rather than an underline marker.
                var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
                    | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
                var align = lv.Columns[e.ColumnIndex].TextAlign;
                flags |= align == HorizontalAlignment.Center ? TextFormatFlags.HorizontalCenter
                      : align == HorizontalAlignment.Right ? TextFormatFlags.Right
                      : TextFormatFlags.Left;
                TextRenderer.DrawText(e.Graphics, e.SubItem.Text, lv.Font,
                    Rectangle.Inflate(e.Bounds, -5, 0), fg, flags);
            };
        }

        private sealed class MenuColors : ProfessionalColorTable
        {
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

        // Status rows (tagged "status" or disabled) keep default colors — no purple
        public static bool IsStatus(ToolStripItem it)
        {
            // A non-string Tag reads as null here. Any disabled item counts as status.
            return it.Tag as string == "status" || !it.Enabled;
        }

        private sealed class MenuPainter : ToolStripProfessionalRenderer
        {
            public MenuPainter() : base(new MenuColors())
            {
                RoundedEdges = false; // hard edges only
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                // Selected items sit on PurpleHover, so their text turns white instead of orange.
                e.TextColor = IsStatus(e.Item) || e.Item.Selected ? Color.White : Orange;
                base.OnRenderItemText(e);
            }

            // Status rows get no highlight background
            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
            {
                if (IsStatus(e.Item)) return;
                base.OnRenderMenuItemBackground(e);
            }
        }

        public static void Menu(ContextMenuStrip m)
        {
            // The Tag marker makes this idempotent, but it replaces whatever Tag the menu held.
            if (m.Tag as string == "themed") return;
            m.Tag = "themed";
            m.Renderer = new MenuPainter();

            // Strip white from the background of the menu
            m.BackColor = Panel;
            m.ForeColor = Text;

            // The same renderer is shared with all sub menus.
            var r = m.Renderer;

            // Force big fonts and custom colors on all children recursively
            var big = new Font("Segoe UI", 11f, FontStyle.Bold);
            void apply(System.Windows.Forms.ToolStripItemCollection items)
            {
                foreach (ToolStripItem it in items)
                {
                    it.ForeColor = Text;
                    // One font for the menu, shared by every item on each pass, including every Opening.
                    it.Font = big;

                    if (it is ToolStripMenuItem tmi && tmi.HasDropDownItems)
                    {
                        tmi.DropDown.Renderer = r;
                        tmi.DropDown.BackColor = Panel; // no white in sub menus
                        apply(tmi.DropDownItems);
                    }
                }
            }

            apply(m.Items);

            // ensure it updates if items are added later
            m.Opening += (s, e) => apply(m.Items);
        }
    }
}

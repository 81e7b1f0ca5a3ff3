// Themed message dialogs with selectable/copyable text via read-only textboxes.
// A leading "» " marks a user request (bold, accent colour) and is not shown;
// "⚠ " paragraphs are bold and red.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace SpookyDispatch
{
    /// <summary>
    /// Builds a new themed modal dialog on every call. Any text and caption are laid out as one
    /// read-only textbox per blank-line-separated paragraph, with a button row sized to fit.
    /// </summary>
    internal static class Msg
    {
        /// <summary>
        /// These shorter forms default to no owner, a single OK button, no icon and the first
        /// button as default, then forward to the six-argument form.
        /// </summary>
        public static DialogResult Show(string text, string caption) => Show((IWin32Window?)null, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        public static DialogResult Show(IWin32Window? owner, string text, string caption) => Show(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        public static DialogResult Show(string text, string caption, MessageBoxButtons b, MessageBoxIcon i) => Show((IWin32Window?)null, text, caption, b, i, MessageBoxDefaultButton.Button1);
        public static DialogResult Show(string text, string caption, MessageBoxButtons b, MessageBoxIcon i, MessageBoxDefaultButton d, MessageBoxOptions o) => Show((IWin32Window?)null, text, caption, b, i, d);

        /// <summary>
        /// Returns the DialogResult of the button pressed, taken from ShowDialog.
        /// </summary>
        public static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons b, MessageBoxIcon i, MessageBoxDefaultButton d)
        {
            // Off an STA thread, the whole call is rerun on a new STA thread with owner null. Join
            // blocks the caller until that dialog closes, and the closure carries the result back.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                // Callers may be on a worker thread; WinForms needs an STA thread.
                DialogResult result = DialogResult.None;
                var t = new Thread(() => { result = Show(null, text, caption, b, i, d); });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();
                return result;
            }
            // Example: caption "Error" with text "Error\n\nDisk full" shows only "Disk full". The
            // check runs before CRLF normalisation, so a "\r\n\r\n" separator is not stripped.
            text ??= "";
            caption = string.IsNullOrEmpty(caption) ? "SPookY" : caption;
            if (text.StartsWith(caption + "\n\n")) text = text[(caption.Length + 2)..];   // heading leads each message; don't repeat it

            // The icon only decides the bar and heading colours; paragraph colours come from the
            // "⚠ " marker.
            bool warn = i == MessageBoxIcon.Warning || i == MessageBoxIcon.Error;

            // Shown via ShowDialog directly so no blank owner window flashes first.
            using var f = new Form
            {
                Text = caption,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = true,
                ShowInTaskbar = owner == null,        // only standalone dialogs get a taskbar button
                StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
                Font = new Font("Segoe UI", 10),
                KeyPreview = true
            };

            var body = new Font("Segoe UI", 10);
            var bodyBold = new Font("Segoe UI", 11, FontStyle.Bold);

            // Measure the longest line so the panel hugs the text.
            string[] paras = text.Replace("\r\n", "\n").Split("\n\n");
            // Width starts at 320 and grows to the widest paragraph, measured wrapped at 460 plus
            // 8 and capped at 460. A paragraph measuring 200 leaves it at 320; one wanting 500
            // gives 460.
            int textW = 320;
            foreach (string raw in paras)
            {
                bool bold = raw.StartsWith("» ") || raw.StartsWith("⚠ ");
                string disp = bold ? raw[2..] : raw;
                textW = Math.Max(textW, Math.Min(460, TextRenderer.MeasureText(disp, bold ? bodyBold : body, new Size(460, 0), TextFormatFlags.WordBreak).Width + 8));
            }

            // Each paragraph is its own selectable, copyable textbox.
            var boxes = new System.Collections.Generic.List<TextBox>();
            var accents = new System.Collections.Generic.List<Color>();
            // The heading occupies 14 to 40, so the first paragraph starts 6 pixels below it.
            int my = 46;
            foreach (string raw in paras)
            {
                bool request = raw.StartsWith("» ");
                bool warned = raw.StartsWith("⚠ ");
                // Only the request marker is cut from the shown text; a "⚠ " paragraph is bold but
                // keeps its marker.
                string disp = request ? raw[2..] : raw;
                Font font = request || warned ? bodyBold : body;
                // Height is measured at textW - 6 to match the textbox's inner wrap, plus 6
                // padding, never below 22.
                int bh = Math.Max(22, TextRenderer.MeasureText(disp, font, new Size(textW - 6, 0), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 6);
                // Text is normalised to LF first so existing CRLFs aren't doubled, then every LF
                // becomes CRLF, which a multiline TextBox needs to break lines.
                boxes.Add(new TextBox { Text = disp.Replace("\r\n", "\n").Replace("\n", "\r\n"), Left = 22, Top = my, Width = textW, Height = bh, Font = font, ReadOnly = true, Multiline = true, WordWrap = true, BorderStyle = BorderStyle.None, TabStop = false, ScrollBars = ScrollBars.None, Cursor = Cursors.IBeam });
                // Colours are kept in a list parallel to boxes and applied only after Theme.Apply.
                accents.Add(warned ? Color.FromArgb(255, 90, 90) : (request ? Theme.Accent : Theme.Text));
                my += bh + 10;
            }

            var bar = new Label  { Left = 0, Top = 0, Width = 6, Height = 10, BackColor = warn ? Theme.Warn : Theme.Purple };
            var head = new Label  { Text = caption, Left = 22, Top = 14, Width = textW, Height = 26, Font = new Font("Segoe UI", 12, FontStyle.Bold), ForeColor = warn ? Theme.WarnText : Theme.Gold };
            string[] labels;
            DialogResult[] results;
            switch (b)
            {
                case MessageBoxButtons.OKCancel: labels = new[] { "OK", "Cancel" }; results = new[] { DialogResult.OK, DialogResult.Cancel }; break;
                case MessageBoxButtons.YesNo: labels = new[] { "Yes", "No" }; results = new[] { DialogResult.Yes, DialogResult.No }; break;
                case MessageBoxButtons.YesNoCancel: labels = new[] { "Yes", "No", "Cancel" }; results = new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel }; break;
                case MessageBoxButtons.RetryCancel: labels = new[] { "Retry", "Cancel" }; results = new[] { DialogResult.Retry, DialogResult.Cancel }; break;
                case MessageBoxButtons.AbortRetryIgnore: labels = new[] { "Abort", "Retry", "Ignore" }; results = new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore }; break;
                // OK and any other button set fall back to a single OK button.
                default: labels = new[] { "OK" }; results = new[] { DialogResult.OK }; break;
            }

            int btnTop = my + 8;
            int bw = 96, gap = 8;
            // The wider of text plus 22 margins each side, or the button row. Three buttons need
            // 3*104+36 = 348, so with textW 320 the panel is 364.
            int panelW = Math.Max(textW + 44, labels.Length * (bw + gap) + 36);
            f.ClientSize = new Size(panelW, btnTop + 32 + 16);
            // Set after ClientSize so the bar spans the final height.
            bar.Height = f.ClientSize.Height;

            var btns = new Button[labels.Length];
            for (int k = 0; k < labels.Length; k++)
            {
                // Buttons are right-aligned 18 from the edge. With panelW 364 and two buttons,
                // Left is 146 and 250, and the last ends at 346.
                btns[k] = new Button { Text = labels[k], DialogResult = results[k], Width = bw, Height = 32, Top = btnTop, Left = panelW - 18 - (labels.Length - k) * (bw + gap) + gap };
                f.Controls.Add(btns[k]);
            }
            f.Controls.AddRange(new Control[] { bar, head });
            f.Controls.AddRange(boxes.ToArray());

            int def = d == MessageBoxDefaultButton.Button2 ? 1 : d == MessageBoxDefaultButton.Button3 ? 2 : 0;
            // Clamped to the last button, so Button3 with only OK and Cancel defaults to Cancel.
            f.AcceptButton = btns[Math.Min(def, btns.Length - 1)];
            int ei = Array.IndexOf(results, DialogResult.Cancel);
            if (ei < 0) ei = Array.IndexOf(results, DialogResult.No);
            // Escape maps to Cancel, else No, else the last button. An OK-only dialog closes with
            // OK, and AbortRetryIgnore with Ignore.
            f.CancelButton = btns[ei >= 0 ? ei : btns.Length - 1];

            // Ctrl+C copies the whole message (minus the request markers); textboxes also allow select & copy.
            f.KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.C)
                {
                    // Copies the heading and the text after heading stripping, with every "» "
                    // removed. Clipboard failures are ignored.
                    try { Clipboard.SetText(caption + "\r\n\r\n" + text.Replace("» ", "")); }
                    catch { }
                }
            };
            // Standalone dialogs are forced to the front so they don't open behind other windows.
            if (owner == null) f.Shown += (s, e) => Program.ForceFront(f, false);
            // Focuses the default button on show, since the textboxes have TabStop off.
            f.Shown += (s, e) => f.ActiveControl = (Control)f.AcceptButton;
            // A form doesn't dispose the fonts it is given: the four made here go with it.
            var given = new[] { f.Font, head.Font, body, bodyBold };
            // Runs when the using disposes the form after ShowDialog returns.
            f.Disposed += (s, e) => { foreach (var g in given) g.Dispose(); };
            Theme.Apply(f);
            // The bar colour is reassigned and the box colours are set after Theme.Apply(f), so
            // these values are the final ones whatever Apply sets.
            bar.BackColor = warn ? Theme.Warn : Theme.Purple;
            for (int k = 0; k < boxes.Count; k++)
            {
                boxes[k].BackColor = f.BackColor;
                boxes[k].ForeColor = accents[k];
            }
            // With an owner, the dialog centres on it and gets no taskbar button.
            return owner != null ? f.ShowDialog(owner) : f.ShowDialog();
        }
    }
}

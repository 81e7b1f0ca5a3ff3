using System.Security.Cryptography;
using System.Text;
using SpookyKeys;
using System.Drawing.Printing;

namespace SpookyDispatch;

/// <summary>First-run setup, in plain words, with two paths a person actually understands.</summary>
static class SetupWindow
{
    /// <summary>
    /// Returns true only after a key was committed and checked with ChipKey.Find; closing the
    /// window any other way returns false. A non-empty forFile adds a line naming the file that
    /// could not be opened.
    /// </summary>
    public static bool Run(string? forFile = null)
    {
        bool done = false;
        // A new code is made on every run, even when the person goes on to restore, and it is
        // shown only on page 2.
        string code = ChipKey.NewCode();
        string[] groups = code.Split('-');
        // Picks two different group indexes from 0 to 7, which assumes the code splits into eight
        // groups.
        int ga = RandomNumberGenerator.GetInt32(8), gb;
        do { gb = RandomNumberGenerator.GetInt32(8); } while (gb == ga);
        // Keeps the lower group first on the check page, e.g. ga=5, gb=2 becomes 2 and 5, shown as
        // "Group 3" and "Group 6".
        if (ga > gb) (ga, gb) = (gb, ga);
        string who = Environment.MachineName + " (" + Environment.UserName + ")";

        using var f = new Form();
        Theme.Auto(f);
        f.Text = "Set up SPookY on this computer";
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false; f.MinimizeBox = false;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.TopMost = true;
        f.ClientSize = new System.Drawing.Size(620, 540);
        f.Font = new System.Drawing.Font("Segoe UI", 10);

        // Every page is a hidden panel added straight to the form, so show() can switch pages by
        // visibility alone.
        Panel panel() { var p = new Panel { Left = 0, Top = 0, Width = 620, Height = 600, Visible = false }; f.Controls.Add(p); return p; }
        void show(Panel p)
        {
            // This hides every other control on the form, so pages must be the form's only direct
            // children.
            foreach (Control c in f.Controls) c.Visible = (c == p);
            // Size the window to the content on the done page so the buttons never clip.
            if (p.Controls.Count > 0 && p.Controls[p.Controls.Count-1].Text == "Finish")
            {
                var lastBtn = p.Controls[p.Controls.Count-1];
                f.ClientSize = new System.Drawing.Size(f.ClientSize.Width, lastBtn.Bottom + lastBtn.Height/2 + 12);
                // The form was resized after it was first placed, so it has to be centred again by
                // hand. With Finish at Top 130 and Height 34, the client height becomes 164 + 17 +
                // 12 = 193.
                var wa = Screen.FromControl(f).WorkingArea;
                f.Location = new System.Drawing.Point(wa.Left + (wa.Width - f.Width) / 2, wa.Top + (wa.Height - f.Height) / 2);
            }
        }

        // ---- Page 1: two paths ----
        var p0 = panel();
        var t0 = Label(p0, "Set up SPookY on this computer", 18, 34, true, 15); t0.ForeColor = Theme.Gold;
        var who0 = Label(p0, "This computer: " + who, 56, 24, false, 10); who0.ForeColor = Theme.Dim;
        int p0y = 88;
        if (!string.IsNullOrEmpty(forFile))
        {
            Label(p0, "You opened " + System.IO.Path.GetFileName(forFile) +
                ", a SPookY file. It won't open on this computer yet, because this Windows account doesn't have its SPookY key right now.",
                p0y, 54, false, 11); p0y += 60;
        }
        Label(p0, "Pick the one that fits you:", p0y, 28, true, 12); p0y += 36;
        if (ChipKey.SetUpBefore())
        {
            var warn = Label(p0, "This Windows account had SPookY before. If your SPookY files stopped opening, pick the first button and type your recovery code.", p0y, 54, true, 11);
            warn.ForeColor = Theme.Gold; p0y += 62;
        }
        // The first button sits at btnTop, the note at btnTop+106 (44 high), and the second button
        // at btnTop+156, so the note fits in the gap between them.
        int btnTop = p0y;
        bool alreadySetUp = ChipKey.SetUpBefore();
        Label(p0, alreadySetUp
                ? "No recovery code? You can start fresh with a new key, but SPookY files locked to the old key will never open again."
                : "No recovery code yet? Start using SPookY right now: this computer gets its own key in about a minute.",
              btnTop + 106, 44, false, 10.5f).ForeColor = alreadySetUp ? Theme.Accent : Theme.Dim;

        var haveCode = new Button
        {
            Text = "I have my SPookY recovery code\nI moved to a new computer, fixed this one, reinstalled Windows, or my SPookY files stopped opening",
            Left = 24, Top = btnTop, Width = 572, Height = 100
        };
        haveCode.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        haveCode.Font = new System.Drawing.Font("Segoe UI", 12.5f, System.Drawing.FontStyle.Bold);
        var newHere = new Button
        {
            Text = "I'm new to SPookY on this computer\nI don't have a recovery code for it yet",
            Left = 24, Top = btnTop + 156, Width = 572, Height = 100
        };
        newHere.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        newHere.Font = new System.Drawing.Font("Segoe UI", 12.5f, System.Drawing.FontStyle.Bold);
        p0.Controls.AddRange(new Control[] { haveCode, newHere });

        // ---- Page 2: here is your code make it safe ----
        var p1 = panel();
        var t1 = Label(p1, "Your new SPookY key for this computer", 18, 34, true, 15); t1.ForeColor = Theme.Gold;
        var who1 = Label(p1, "This computer: " + who, 56, 24, false, 10); who1.ForeColor = Theme.Dim;
        Label(p1, "Its key will live inside this computer and never leaves it. Write down this recovery code and keep it somewhere safe, like a house deed. You'll need it if this computer is replaced, rebuilt, or Windows is reinstalled.",
              84, 80, false, 11);
        var codeLbl = new Label
        {
            Text = code, Left = 24, Top = 170, Width = 572, Height = 54,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Font = new System.Drawing.Font("Consolas", 19, System.Drawing.FontStyle.Bold),
            BorderStyle = BorderStyle.FixedSingle
        };
        p1.Controls.Add(codeLbl);
        Label(p1, "If you lose both this computer and this code, nobody can open its files, not even SPookY.", 232, 44, true, 10).ForeColor = Theme.Accent;
        Label(p1, "Before you continue, tick all four:", 280, 22, true, 10);
        var boxes = new[]
        {
            new CheckBox { Text = "I understand this is the only time I will ever see this code." },
            new CheckBox { Text = "I understand SPookY does not keep a copy. Nobody is holding it for me." },
            new CheckBox { Text = "I understand that if I lose this code and this computer, my files are gone for good, and that is on me." },
            new CheckBox { Text = "I have written down or printed this code and put it somewhere safe." }
        };
        int yy = 306;
        foreach (var cb in boxes) { cb.Left = 30; cb.Top = yy; cb.Width = 566; cb.Height = 40; p1.Controls.Add(cb); yy += 44; }
        var back1 = new Button { Text = "Back", Left = 24, Top = 490, Width = 120, Height = 34 };
        var printBtn = new Button { Text = "Print it", Left = 160, Top = 490, Width = 120, Height = 34 };
        var next = new Button { Text = "Continue", Left = 476, Top = 490, Width = 120, Height = 34, Enabled = false };
        p1.Controls.AddRange(new Control[] { back1, printBtn, next });
        // Continue is enabled only while all four boxes are ticked. Unticking any box disables it
        // again.
        foreach (var cb in boxes) cb.CheckedChanged += delegate { next.Enabled = Array.TrueForAll(boxes, x => x.Checked); };

        printBtn.Click += delegate
        {
            try
            {
                using var doc = new PrintDocument();
                using var dlg = new PrintDialog { Document = doc, UseEXDialog = true };
                doc.DocumentName = "Recovery code";
                doc.PrintPage += (ps, pe) =>
                {
                    var g = pe.Graphics;
                    float x = pe.MarginBounds.Left, y = pe.MarginBounds.Top;
                    using (var bold = new Font("Segoe UI", 16, FontStyle.Bold))
                    { g.DrawString("SPookY recovery code", bold, Brushes.Black, x, y); y += 40; }
                    using (var reg = new Font("Segoe UI", 11))
                    {
                        g.DrawString("Computer: " + who, reg, Brushes.Black, x, y); y += 24;
                        g.DrawString("Made: " + DateTime.Now.ToString("MMMM d, yyyy"), reg, Brushes.Black, x, y); y += 40;
                    }
                    using (var mono = new Font("Consolas", 22, FontStyle.Bold))
                    { g.DrawString(code, mono, Brushes.Black, x, y); y += 60; }
                    using var note = new Font("Segoe UI", 11);
                    g.DrawString("Keep this somewhere safe. It rebuilds this computer's SPookY key if the computer is replaced, rebuilt, or Windows is reinstalled. SPookY does not keep a copy. If you lose both this computer and this code, nobody can open its files.", note, Brushes.Black,
                        new RectangleF(x, y, pe.MarginBounds.Width, 200));
                };
                // Printing happens only if the dialog returns OK. Any failure lands in the catch,
                // which tells the person to copy the code by hand.
                if (dlg.ShowDialog(f) == DialogResult.OK) doc.Print();
            }
            catch (Exception ex) { Msg.Show(f, "Printing didn't work: " + ex.Message + "\n\nWrite the code down by hand instead.", "SPookY"); }
        };

        // Run the key work on this thread behind a wait cursor.
        bool Commit(string typed, Label err)
        {
            // Clears the previous error, then lets the wait cursor paint before the blocking key
            // work runs on the UI thread.
            err.Text = "";
            f.UseWaitCursor = true;
            Application.DoEvents();
            // Success needs both a call that does not throw and a key that Find can then locate.
            try
            {
                ChipKey.KeepFromCode(typed);
                // Outside Windows GarroliaLink keeps a key file of its own: made from the same code, so one setup serves both.
                if (!OperatingSystem.IsWindows()) KeepLinkKey(typed);
                return ChipKey.Find() != null;
            }
            catch (InvalidOperationException ex) { err.Text = ex.Message; return false; }
            catch (CryptographicException ex) { err.Text = "The security chip refused: " + ex.Message.Trim(); return false; }
            catch (Exception ex) { err.Text = "Something went wrong: " + ex.Message; return false; }
            finally { f.UseWaitCursor = false; }
        }

        // ---- Page 3: check you wrote it down ----
        var p2 = panel();
        var t2 = Label(p2, "Check your paper", 18, 30, true, 14); t2.ForeColor = Theme.Gold;
        Label(p2, "The code is hidden now. Type these two groups from your paper, so we know it was written down correctly.", 56, 48);
        Label(p2, $"Group {ga + 1}:", 124, 28, true).Width = 110;   // clear of the box beside it
        Label(p2, $"Group {gb + 1}:", 170, 28, true).Width = 110;   // clear of the box beside it
        // Four uppercase characters per box, one group each. CleanGroup normalises the input
        // before it is compared.
        var tA = new TextBox { Left = 140, Top = 120, Width = 120, Font = new System.Drawing.Font("Consolas", 14), CharacterCasing = CharacterCasing.Upper, MaxLength = 4 };
        var tB = new TextBox { Left = 140, Top = 166, Width = 120, Font = new System.Drawing.Font("Consolas", 14), CharacterCasing = CharacterCasing.Upper, MaxLength = 4 };
        var err2 = Label(p2, "", 214, 48, false, 10); err2.ForeColor = Theme.WarnText;
        var back2 = new Button { Text = "Back", Left = 24, Top = 486, Width = 120, Height = 34 };
        var check = new Button { Text = "Confirm", Left = 476, Top = 486, Width = 120, Height = 34 };
        p2.Controls.AddRange(new Control[] { tA, tB, back2, check });

        // ---- Page 4: welcome back, restore ----
        var p3 = panel();
        var t3 = Label(p3, "Welcome back", 18, 34, true, 15); t3.ForeColor = Theme.Gold;
        Label(p3, "Type the recovery code from your paper. Every file locked to that key will open here again.", 58, 54, false, 11);
        // 39 = 32 characters plus 7 dashes between the eight groups of four.
        var tC = new TextBox { Left = 24, Top = 120, Width = 572, Font = new System.Drawing.Font("Consolas", 16), CharacterCasing = CharacterCasing.Upper, MaxLength = 39 };
        Label(p3, "Just type the letters and numbers. The dashes go in by themselves.", 166, 26, false, 10).ForeColor = Theme.Dim;
        var err3 = Label(p3, "", 198, 66, false, 10); err3.ForeColor = Theme.WarnText;
        var back3 = new Button { Text = "Back", Left = 24, Top = 486, Width = 120, Height = 34 };
        var restore = new Button { Text = "Continue", Left = 476, Top = 486, Width = 120, Height = 34 };
        p3.Controls.AddRange(new Control[] { tC, back3, restore });
        bool fmt = false; int lastLen = 0;
        tC.TextChanged += delegate
        {
            // Setting tC.Text below raises TextChanged again. The fmt flag stops that nested call
            // from reformatting.
            if (fmt) return; fmt = true;
            var s = new StringBuilder();
            // Keeps only letters and digits, at most 32, uppercased with the invariant culture.
            foreach (char c in tC.Text) if (char.IsLetterOrDigit(c) && s.Length < 32) s.Append(char.ToUpperInvariant(c));
            var outp = new StringBuilder();
            for (int i = 0; i < s.Length; i++) { if (i > 0 && i % 4 == 0) outp.Append('-'); outp.Append(s[i]); }
            // A trailing dash is added only when the text grew, so backspace can remove a dash.
            // E.g. typing the fourth character turns "ABCD" into "ABCD-", and at 32 characters no
            // trailing dash is added.
            if (tC.Text.Length > lastLen && s.Length > 0 && s.Length % 4 == 0 && s.Length < 32) outp.Append('-');
            // The caret always moves to the end, so editing in the middle puts it back at the end
            // after each key.
            tC.Text = outp.ToString(); tC.SelectionStart = tC.Text.Length; lastLen = tC.Text.Length;
            fmt = false;
        };

        // ---- Page 5: done ----
        var p4 = panel();
        var t4 = Label(p4, "SPookY is set up on this computer", 18, 30, true, 14); t4.ForeColor = Theme.Gold;
        var doneMsg = Label(p4, "", 56, 66);
        var finish = new Button { Text = "Finish", Left = 476, Top = 130, Width = 120, Height = 34 };
        p4.Controls.Add(finish);

        // Clears the check boxes on every visit so old input is never carried over.
        next.Click += delegate { tA.Text = ""; tB.Text = ""; err2.Text = ""; show(p2); tA.Focus(); };
        back2.Click += delegate { show(p1); };
        back1.Click += delegate { show(p0); };
        newHere.Click += delegate { show(p1); };
        haveCode.Click += delegate { tC.Text = ""; err3.Text = ""; show(p3); tC.Focus(); };
        back3.Click += delegate { show(p0); };
        check.Click += delegate
        {
            // Only these two groups are checked against the generated code. The full code
            // committed below is the generated one, not anything typed.
            string a1 = ChipKey.CleanGroup(tA.Text), b1 = ChipKey.CleanGroup(tB.Text);
            if (a1 != groups[ga]) { err2.Text = $"That doesn't match group {ga+1} on your paper. Check it and try again."; return; }
            if (b1 != groups[gb]) { err2.Text = $"That doesn't match group {gb+1} on your paper. Check it and try again."; return; }
            if (Commit(code, err2))
            {
                done = true;
                doneMsg.Text = "This computer's key is now locked inside it.\n\nKeep your paper safe. SPookY does not keep a copy of the code.";
                show(p4);
            }
        };
        restore.Click += delegate
        {
            // The formatted text, dashes included, goes to ChipKey as typed.
            if (Commit(tC.Text, err3))
            {
                done = true;
                doneMsg.Text = "The old computer's key is now locked inside this one.\n\nEvery file locked to the old computer will open here.";
                show(p4);
            }
        };
        // By the time Finish is clicked, done is already true, so FormClosing lets the window
        // close without asking.
        finish.Click += delegate { f.DialogResult = DialogResult.OK; f.Close(); };

        f.FormClosing += delegate(object? s, FormClosingEventArgs e)
        {
            // Closing before a key is committed asks first. "No" is the default button, and any
            // answer but Yes keeps the window open.
            if (done) return;
            var ans = Msg.Show(f, "SPookY isn't set up yet, so it can't open or send files on this computer.\n\nStop setting up for now? To set it up later, double-click any SPookY file.", "SPookY",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (ans != DialogResult.Yes) e.Cancel = true;
        };
        f.Shown += delegate
        {
            foreach (var box in new[] { tA, tB, tC }) { box.BackColor = Theme.Field; box.ForeColor = Theme.Text; box.BorderStyle = BorderStyle.FixedSingle; }
            // The first page appears only once the form is shown, and the form is then forced to
            // the front.
            show(p0); Program.ForceFront(f, false);
        };
        f.ShowDialog();
        return done;
    }

    /// <summary>GarroliaLink beside Garrolia, as the agent runs it: setup restore --replace, the code on its input.</summary>
    static void KeepLinkKey(string typed)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(Agent.LinkExe()) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var a in new[] { "setup", "restore", "--replace" }) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi)!;
        p.StandardInput.WriteLine(typed);
        p.StandardInput.Close();
        var said = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        if (!said.Contains("Done. This device is ")) throw new InvalidOperationException("GarroliaLink couldn't keep the key: " + said.Split('\n').Last());
    }

    /// <summary>
    /// Labels share a 24-pixel left margin and 572 width (620 minus two margins). The helper
    /// returns the label so callers can set colours.
    /// </summary>
    internal static Label Label(Panel p, string t, int y, int h, bool bold = false, float size = 10)
    {
        var l = new Label { Text = t, Left = 24, Top = y, Width = 572, Height = h,
            Font = new System.Drawing.Font("Segoe UI", size, bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular) };
        p.Controls.Add(l); return l;
    }
}

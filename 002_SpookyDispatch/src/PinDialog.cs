/*
 * Shows modal PIN dialogs and turns a correct PIN into a node key. The public entry points AskNode
 * and SetUp pass their work to OnSta, which runs it on a new STA thread and blocks the caller
 * until the dialog closes. AskHere asks for the PIN and passes it to NodeFor, which unlocks the
 * chip, derives the node key, wipes the chip key, and stores the node's public part the first
 * time. CodeHere sets a PIN from the recovery code, either when none exists or through a forgot
 * link, and ChangeHere replaces an existing PIN. AskHere, CodeHere and ChangeHere all build their
 * form with MakeForm and place controls at fixed pixel offsets.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using SpookyKeys;

namespace SpookyDispatch;

// The PIN dialogs: asking for the PIN that opens a PIN node, setting up a PIN with the
// recovery code, and changing it. Each window runs on an STA thread of its own and
// brings itself to the front, since a form without an owner opens behind the active window.

internal static class PinDialog
{
    // Runs f on an STA thread of its own and waits for it.

    private static T OnSta<T>(Func<T> f)
    {
        // The worker thread writes r, and the caller reads it only after Join, so the caller
        // always sees the finished value.
        T r = default;
        // Any exception thrown by f is shown here, and the caller gets default(T), which is null
        // for a string.
        var t = new Thread(() => { try { r = f(); } catch (Exception ex) { Msg.Show("Something went wrong with your SPookY PIN:\n\n" + ex.Message, "SPookY"); } });
        // WinForms dialogs need a single-threaded apartment, and the apartment state must be set
        // before Start because it can't be changed once the thread runs.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Join blocks the calling thread for as long as the dialog stays open.
        t.Join();
        return r;
    }

    // Themed frame with a title bar, brought to the front when shown.

    private static Form MakeForm(string title, int height)
    {
        var f = new Form();
        Theme.Auto(f);
        f.Text = "SPookY";
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false;
        f.MinimizeBox = false;
        // TopMost, together with ForceFront on Shown, keeps the ownerless dialog above whatever
        // window is active.
        f.TopMost = true;
        f.ShowInTaskbar = true;
        f.StartPosition = FormStartPosition.CenterScreen;
        // The width of 520 fits the layout the helpers use: a 14-pixel left margin, a 492-pixel
        // control and 14 pixels to spare.
        f.ClientSize = new Size(520, height);
        f.Font = new Font("Segoe UI", 10F);
        f.Icon = Agent.LoadIcon();
        f.Controls.Add(new Label
        {
            Text = title,
            BackColor = Theme.Purple, ForeColor = Theme.Gold,
            Font = new Font("Segoe UI", 13F, FontStyle.Bold),
            Dock = DockStyle.Top, Height = 40,
            TextAlign = ContentAlignment.MiddleCenter
        });
        f.Shown += (_, _) => Program.ForceFront(f, false);
        return f;
    }

    private static Label Note(int top, int h, string text) => new()
    {
        Left = 14, Top = top, Width = 492, Height = h,
        Text = text
    };

    /// <summary>
    /// Input is limited to 32 characters, and it starts masked.
    /// </summary>
    private static TextBox PinBox(int top) => new()
    {
        Left = 14, Top = top, Width = 492,
        PasswordChar = '*', Font = new Font("Segoe UI", 13F),
        MaxLength = 32
    };

    private static Label Problem(int top) => new()
    {
        Left = 14, Top = top, Width = 492, Height = 40,
        ForeColor = Color.FromArgb(255, 90, 90),     // bright red
        Font = new Font("Segoe UI", 10F, FontStyle.Bold)
    };

    /// <summary>
    /// Every box passed in is toggled together, and a PasswordChar of '\0' turns masking off so the
    /// text shows plainly.
    /// </summary>
    private static CheckBox ShowPin(int left, int top, params TextBox[] boxes)
    {
        var c = new CheckBox { Text = "Show PIN", Left = left, Top = top, Width = 110, Height = 24 };
        c.CheckedChanged += (_, _) =>
        {
            foreach (var b in boxes)
                b.PasswordChar = c.Checked ? '\0' : '*';
        };
        return c;
    }

    // Asks for the PIN that opens the node `nodeKey`. Safe to call from any thread:
    // the dialog runs on its own STA thread.

    public static string AskNode(string why, string nodeKey)
    {
        // A null node key returns null at once, without opening any window.
        if (nodeKey == null)
            return null;
        return OnSta(() => AskHere(why, nodeKey));
    }

    private static string AskHere(string why, string nodeKey)
    {
        // Without a PIN there is nothing to check, so the user sets one instead, and the PIN
        // string that CodeHere returns is passed straight on to NodeFor.
        if (!ChipKey.HasPin())
        {
            Msg.Show("This needs your SPookY PIN, but no PIN is set up for this Windows account " +
                "yet.\n\nSet one up now. (If you had a PIN before, on this computer or another one, " +
                "set it up again with your recovery code: the same code brings your PIN files back.)",
                "SPookY");
            string code = CodeHere(false);
            if (code == null)
                return null;
            return NodeFor(code, nodeKey, out _);
        }

        // result stays null unless OK or the forgot path produces a node key, so Cancel or closing
        // the window returns null.
        string result = null;
        int wrong = 0;
        using var f = MakeForm("Your SPookY PIN", 250);
        var box = PinBox(100);
        box.Width = 380;
        var show = ShowPin(404, 104, box);
        var msg = Problem(138);
        var ok = new Button { Text = "OK", Left = 270, Top = 200, Width = 120, Height = 36 };
        var cancel = new Button { Text = "Cancel", Left = 396, Top = 200, Width = 110, Height = 36,
            DialogResult = DialogResult.Cancel };
        var forgot = new LinkLabel { Text = "Forgot my PIN", Left = 14, Top = 210, Width = 200, Height = 24,
            LinkColor = Theme.Gold, ActiveLinkColor = Theme.Gold };

        ok.Click += (_, _) =>
        {
            // Disabling the button and pumping messages lets the disabled state and wait cursor
            // appear before the chip call blocks the UI thread.
            ok.Enabled = false;
            f.Cursor = Cursors.WaitCursor;
            Application.DoEvents();
            var got = NodeFor(box.Text, nodeKey, out var r);
            ok.Enabled = true;
            f.Cursor = Cursors.Default;
            if (got != null)
            {
                result = got;
                f.DialogResult = DialogResult.OK;
                f.Close();
                return;
            }
            box.SelectAll();
            box.Focus();
            // Each PinResult gets its own message, and only Wrong counts toward the delay and the
            // forgot hint.
            if (r == ChipKey.PinResult.LockedOut)
                msg.Text = "Too many wrong PINs: the security chip is pausing. Wait a while and try " +
                    "again, or use Forgot my PIN.";
            else if (r == ChipKey.PinResult.Wrong)
            {
                wrong++;
                msg.Text = "That's not your PIN." + (wrong >= 3 ? " Forgot it? Use Forgot my PIN." : "");
                // The delay grows with each wrong PIN: 400 ms after the first, 1200 ms after the
                // third, then a cap of 2000 ms from the fifth on. The form is frozen while it
                // sleeps.
                Thread.Sleep(Math.Min(wrong, 5) * 400);
            }
            else
                msg.Text = "Your PIN couldn't be checked. Use Forgot my PIN to set it again with " +
                    "your recovery code.";
        };
        forgot.LinkClicked += (_, _) =>
        {
            // The PIN form is hidden while the recovery dialog is open, then closed so ShowDialog
            // returns whatever result the recovery path produced.
            f.Hide();
            string code = CodeHere(true);
            if (code != null)
                result = NodeFor(code, nodeKey, out _);
            f.DialogResult = result != null ? DialogResult.OK : DialogResult.Cancel;
            f.Close();
        };

        // why is placed in the middle of a sentence, so callers pass a phrase such as a verb and
        // its object.
        f.Controls.AddRange(new Control[] { Note(52, 44, "Type your SPookY PIN to " + why + "."),
            box, show, msg, forgot, ok, cancel });
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        f.ShowDialog();
        return result;
    }

    // The node key behind a PIN, unlocked through the chip. Saves the node's public
    // part when none is stored yet.

    private static string NodeFor(string pin, string nodeKey, out ChipKey.PinResult r)
    {
        // Only Ok goes on to derive the node key, and every other result goes back through r so
        // the dialog can choose its message.
        r = ChipKey.UnlockPin(pin, out var chipKek);
        if (r != ChipKey.PinResult.Ok)
            return null;
        try
        {
            string node = ChipKey.PinNode(nodeKey, chipKek);
            // The public part is written only when none is stored, so an existing copy is never
            // overwritten.
            if (Program.LoadPinPublic(nodeKey) == null)
                Program.SavePinPublic(node, nodeKey);
            return node;
        }
        finally
        {
            // The finally block wipes the chip key even when PinNode or saving throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(chipKek);
        }
    }

    // Sets up a PIN, and, when one exists already, changes it.

    public static void SetUp()
    {
        // The 0 returned below exists only because OnSta needs a value.
        OnSta(() =>
        {
            if (ChipKey.HasPin())
                ChangeHere();
            else
            {
                // The PIN is set first, and the node key is derived from it only when both a PIN
                // and a node key were found.
                string code = CodeHere(false);
                string node = Program.FindNodeKey();
                if (code != null && node != null)
                    NodeFor(code, node, out _);
            }
            return 0;
        });
    }

    // Sets up a PIN with the recovery code, or, with forgot, sets a new one.
    // Returns the PIN, or null.

    private static string CodeHere(bool forgot)
    {
        string done = null;
        using var f = MakeForm(forgot ? "Set a new SPookY PIN" : "Set up your SPookY PIN", 420);
        var note = Note(50, 70, forgot
            ? "Type your recovery code (from your paper) and a new PIN. Everything you locked " +
              "with your old PIN opens with the new one."
            : "Your PIN is checked by this computer's security chip, which pauses after repeated " +
              "wrong guesses, so it can't be guessed by trying them all. Type your recovery " +
              "code too: if you ever forget your PIN, that code sets a new one.");
        var l1 = Note(124, 22, "New PIN (6 or more letters and numbers):");
        var p1 = PinBox(146);
        p1.Width = 380;
        var show = ShowPin(404, 150, p1);
        var l2 = Note(184, 22, "The same PIN again:");
        var p2 = PinBox(206);
        p2.Width = 380;
        var l3 = Note(244, 22, "Your recovery code (8 groups of 4):");
        var code = new TextBox { Left = 14, Top = 266, Width = 492,
            Font = new Font("Consolas", 13F), CharacterCasing = CharacterCasing.Upper, MaxLength = 48 };
        var msg = Problem(302);
        var ok = new Button { Text = forgot ? "Set new PIN" : "Set up PIN",
            Left = 250, Top = 370, Width = 140, Height = 36 };
        var cancel = new Button { Text = "Cancel", Left = 396, Top = 370, Width = 110, Height = 36,
            DialogResult = DialogResult.Cancel };

        ok.Click += (_, _) =>
        {
            // PinProblem returns null for an acceptable PIN and otherwise returns text to show.
            // Both checks run before anything touches the chip.
            string problem = ChipKey.PinProblem(p1.Text);
            if (problem != null)
            {
                msg.Text = problem;
                p1.Focus();
                return;
            }
            if (p1.Text != p2.Text)
            {
                msg.Text = "The two PINs don't match.";
                p2.SelectAll();
                p2.Focus();
                return;
            }
            ok.Enabled = false;
            f.Cursor = Cursors.WaitCursor;
            msg.Text = "";
            Application.DoEvents();
            try
            {
                // If the recovery code is rejected, the exception's message appears in the form,
                // the dialog stays open and done stays null.
                ChipKey.SetPinWithCode(p1.Text, code.Text);
                done = p1.Text;
                f.DialogResult = DialogResult.OK;
                f.Close();
                // The confirmation appears after the form closes, so it doesn't stack on top of
                // the dialog.
                Msg.Show(forgot ? "Your new SPookY PIN is set." :
                    "Your SPookY PIN is set.\n\nTo use it, tick \"Ask for my SPookY PIN\" when you " +
                    "lock a file.", "SPookY");
            }
            catch (Exception e)
            {
                msg.Text = e.Message;
            }
            finally
            {
                ok.Enabled = true;
                f.Cursor = Cursors.Default;
            }
        };
        // The checkbox came from ShowPin with only p1, so this second handler makes it unmask the
        // confirmation box as well.
        show.CheckedChanged += (_, _) => p2.PasswordChar = show.Checked ? '\0' : '*';

        f.Controls.AddRange(new Control[] { note, l1, p1, show, l2, p2, l3, code, msg, ok, cancel });
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        f.ShowDialog();
        return done;
    }

    private static void ChangeHere()
    {
        using var f = MakeForm("Change your SPookY PIN", 330);
        var l0 = Note(52, 22, "Your current PIN:");
        var p0 = PinBox(74);
        p0.Width = 380;
        var l1 = Note(112, 22, "New PIN (6 or more letters and numbers):");
        var p1 = PinBox(134);
        p1.Width = 380;
        var l2 = Note(172, 22, "The same new PIN again:");
        var p2 = PinBox(194);
        p2.Width = 380;
        var show = ShowPin(404, 78, p0, p1, p2);
        var msg = Problem(230);
        var ok = new Button { Text = "Change PIN", Left = 250, Top = 284, Width = 140, Height = 36 };
        var cancel = new Button { Text = "Cancel", Left = 396, Top = 284, Width = 110, Height = 36,
            DialogResult = DialogResult.Cancel };
        var forgot = new LinkLabel { Text = "Forgot my current PIN", Left = 14, Top = 294, Width = 220, Height = 24,
            LinkColor = Theme.Gold, ActiveLinkColor = Theme.Gold };

        ok.Click += (_, _) =>
        {
            string problem = ChipKey.PinProblem(p1.Text);
            if (problem != null)
            {
                msg.Text = problem;
                p1.Focus();
                return;
            }
            if (p1.Text != p2.Text)
            {
                msg.Text = "The two new PINs don't match.";
                p2.SelectAll();
                p2.Focus();
                return;
            }
            ok.Enabled = false;
            Application.DoEvents();
            // The current PIN is checked only by ChangePin, and the new PIN has already passed the
            // local checks above.
            var r = ChipKey.ChangePin(p0.Text, p1.Text);
            ok.Enabled = true;
            if (r == ChipKey.PinResult.Ok)
            {
                f.DialogResult = DialogResult.OK;
                f.Close();
                Msg.Show("Your SPookY PIN is changed.", "SPookY");
            }
            else
            {
                msg.Text = r == ChipKey.PinResult.LockedOut ?
                    "Too many wrong PINs: the security chip is pausing. Wait a while, or use " +
                    "Forgot my current PIN." :
                    r == ChipKey.PinResult.Wrong ? "Your current PIN isn't right." :
                    "Your PIN couldn't be changed. Use Forgot my current PIN to set it with " +
                    "your recovery code.";
                p0.SelectAll();
                p0.Focus();
            }
        };
        forgot.LinkClicked += (_, _) =>
        {
            f.Hide();
            // CodeHere's result isn't used here, and the change dialog closes whether or not a new
            // PIN was set.
            CodeHere(true);
            f.Close();
        };

        f.Controls.AddRange(new Control[] { l0, p0, show, l1, p1, l2, p2, msg, forgot, ok, cancel });
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        f.ShowDialog();
    }
}

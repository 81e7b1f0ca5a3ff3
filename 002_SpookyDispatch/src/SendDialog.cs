using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SpookyDispatch;

/// <summary>The send window of Explorer's "Send to": who gets it, for how long, and whether to compare a safety code.</summary>
static class SendDialog
{
    static readonly string[] Magics = { "SPKBOX", "SPKPKG", "SPKSEG", "SPKROL" };

    /// <summary>Already a SPookY file, by its name or its first bytes: the other person couldn't open it.</summary>
    public static bool IsLocked(string path)
    {
        if (path.EndsWith(".spooky", StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            var head = new byte[6];
            using (var f = File.OpenRead(path)) if (f.Read(head, 0, 6) < 6) return false;
            return Array.IndexOf(Magics, Encoding.ASCII.GetString(head)) >= 0;
        }
        catch { return false; }
    }

    static readonly (string Text, int Seconds)[] Lengths =
        { ("30 minutes", 1800), ("2 hours", 7200), ("1 day", 86400), ("7 days", 604800), ("30 days", 2592000), ("No end", 0) };

    /// <summary>False when closed or cancelled; else the address, how long the offer stays open (seconds, 0: no end), and whether to verify.</summary>
    public static bool Ask(List<SendEntry> entries, int locked, out string email, out int ttl, out string group, out bool verify)
    {
        email = ""; ttl = 604800; group = ""; verify = false;
        using var f = new Form { Text = "Send with SPookY", ClientSize = new Size(460, 360), FormBorderStyle = FormBorderStyle.FixedDialog,
                                 MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen, Font = new Font("Segoe UI", 10) };
        Theme.Auto(f);
        f.Icon = Agent.LoadIcon();
        var what = new ListBox { Left = 12, Top = 32, Width = 436, Height = 110 };
        foreach (var e in entries) what.Items.Add(e.Name);
        var note = locked > 0 ? "  (" + locked + " already locked, left out)" : "";
        var to = new ComboBox { Left = 12, Top = 176, Width = 436, DropDownStyle = ComboBoxStyle.DropDown, Name = "to" };
        foreach (var (name, mail, _, _) in Rolodex.People()) to.Items.Add(mail);
        var len = new ComboBox { Left = 12, Top = 236, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, Name = "ttl" };
        foreach (var (text, _) in Lengths) len.Items.Add(text);
        len.SelectedIndex = 3;
        var check = new CheckBox { Left = 230, Top = 236, Width = 218, Height = 26, Text = "Compare a safety code", Name = "verify" };
        var send = new Button { Text = "Send", Left = 236, Top = 300, Width = 100, Height = 36, Name = "send" };
        var cancel = new Button { Text = "Cancel", Left = 348, Top = 300, Width = 100, Height = 36, DialogResult = DialogResult.Cancel };
        f.Controls.AddRange(new Control[]
        {
            new Label { Text = "Sending" + note, Left = 12, Top = 8, Width = 436 }, what,
            new Label { Text = "To (their email):", Left = 12, Top = 152, Width = 436 }, to,
            new Label { Text = "Keep offering it for:", Left = 12, Top = 212, Width = 200 }, len, check, send, cancel,
        });
        f.AcceptButton = send; f.CancelButton = cancel;
        send.Click += (s, e) => { if (to.Text.Trim().Length == 0) to.Focus(); else f.DialogResult = DialogResult.OK; };
        if (f.ShowDialog() != DialogResult.OK) return false;
        email = to.Text.Trim();
        ttl = Lengths[len.SelectedIndex].Seconds;
        verify = check.Checked;
        return true;
    }
}

/// <summary>A themed one-line prompt.</summary>
static class InputDialog
{
    /// <summary>What was typed, or null when cancelled. retype: the text is checked against something typed before, so nothing is filled in for it.</summary>
    public static string? Ask(string title, string prompt, string initial, bool retype)
    {
        using var f = new Form { Text = title, ClientSize = new Size(420, 200), FormBorderStyle = FormBorderStyle.FixedDialog,
                                 MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen, Font = new Font("Segoe UI", 10) };
        Theme.Auto(f);
        f.Icon = Agent.LoadIcon();
        var box = new TextBox { Left = 12, Top = 110, Width = 396, Text = retype ? "" : initial, Name = "answer" };
        var ok = new Button { Text = "OK", Left = 196, Top = 152, Width = 100, Height = 34, DialogResult = DialogResult.OK, Name = "ok" };
        var cancel = new Button { Text = "Cancel", Left = 308, Top = 152, Width = 100, Height = 34, DialogResult = DialogResult.Cancel };
        f.Controls.AddRange(new Control[] { new Label { Text = prompt, Left = 12, Top = 10, Width = 396, Height = 96 }, box, ok, cancel });
        f.AcceptButton = ok; f.CancelButton = cancel;
        return f.ShowDialog() == DialogResult.OK ? box.Text : null;
    }
}

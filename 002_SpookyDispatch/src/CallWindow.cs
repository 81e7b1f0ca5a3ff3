using System;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SpookyDispatch;

/// <summary>
/// The call window: it opens the call page on the SPookY server (addressed the way MyCard addresses the
/// card page, in the link's fragment) with who is called, which devices and which end this is. With no
/// embedded browser here the page opens in the default browser, and the window says so.
/// </summary>
static class CallWindow
{
    static string B64Url(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The page's link: "#call=" or "#text=" and what the page needs, as base64url JSON.</summary>
    internal static string PageLink(string what, string role, string emailOrId, string extra) =>
        SpookyPackage.Server + "/#" + what + "=" + B64Url(JsonSerializer.Serialize(role == "caller"
            ? (object)new { role, email = emailOrId, devices = extra }
            : new { role, id = emailOrId }));

    public static int Run(string role, string emailOrId, string extra, bool ringing) => Show("call", role, emailOrId, extra, ringing);

    internal static int Show(string what, string role, string emailOrId, string extra, bool ringing)
    {
        Application.EnableVisualStyles();
        string noun = what == "call" ? "call" : "text";
        if (ringing)
        {
            using var ring = Ringing("SPookY " + noun, "Someone in your Rolodex wants to " + (what == "call" ? "call you." : "text with you."));
            if (ring.ShowDialog() != DialogResult.Yes) { Decline(emailOrId); return 0; }
        }
        var link = PageLink(what, role, emailOrId, extra);
        bool opened;
        try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); opened = true; }
        catch { opened = false; }
        using var f = new Form { Text = "SPookY " + noun + (role == "caller" ? " to " + emailOrId : ""), ClientSize = new Size(520, 220),
                                 FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen, Font = new Font("Segoe UI", 10) };
        Theme.Auto(f);
        f.Icon = Agent.LoadIcon();
        var say = new Label
        {
            Left = 12, Top = 12, Width = 496, Height = 110, Name = "say",
            Text = (opened ? "The " + noun + " is open in your web browser." : "No web browser could be opened here. Open this link in one to start the " + noun + ":")
                   + "\n\nThis computer's SPookY signs your end and shows the safety code when the page asks.",
        };
        var box = new TextBox { Left = 12, Top = 126, Width = 496, ReadOnly = true, Text = link, Name = "link" };
        var close = new Button { Text = "Close", Left = 408, Top = 168, Width = 100, Height = 36, DialogResult = DialogResult.OK };
        f.Controls.AddRange(new Control[] { say, box, close });
        f.AcceptButton = close;
        f.ShowDialog();
        return 0;
    }

    /// <summary>A ringing card: Accept gives DialogResult.Yes, No thanks DialogResult.No.</summary>
    internal static Form Ringing(string title, string text)
    {
        var f = new Form { Text = title, ClientSize = new Size(420, 190), FormBorderStyle = FormBorderStyle.FixedToolWindow, TopMost = true,
                           StartPosition = FormStartPosition.CenterScreen, Font = new Font("Segoe UI", 10) };
        Theme.Auto(f);
        var accept = new Button { Text = "Accept", Left = 12, Top = 140, Width = 190, Height = 38, DialogResult = DialogResult.Yes, Name = "accept" };
        var no = new Button { Text = "No thanks", Left = 218, Top = 140, Width = 190, Height = 38, DialogResult = DialogResult.No, Name = "no" };
        accept.Click += (s, e) => { f.DialogResult = DialogResult.Yes; f.Close(); };
        no.Click += (s, e) => { f.DialogResult = DialogResult.No; f.Close(); };
        f.Controls.AddRange(new Control[] { new Label { Text = text, Left = 12, Top = 12, Width = 396, Height = 120 }, accept, no });
        return f;
    }

    /// <summary>No thanks: the server tells whoever rang (their send ends "They clicked No thanks").</summary>
    internal static void Decline(string id)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.PostAsync(SpookyPackage.Server + "/api/call/decline", new StringContent(JsonSerializer.Serialize(new { id }), Encoding.UTF8, "application/json")).Wait();
        }
        catch { }
    }
}

/// <summary>The text window: the same as a call's, on the text page.</summary>
static class TextWindow
{
    public static int Run(string role, string emailOrId, string extra, bool ringing) => CallWindow.Show("text", role, emailOrId, extra, ringing);
}

/// <summary>
/// Garrolia confirm &lt;kind&gt; &lt;role&gt; &lt;code&gt; &lt;peerId&gt; &lt;name&gt; &lt;email&gt; [known]: the other end of GarroliaLink's
/// --ask prompts. "show" only shows the code; new, changed, other and verify ask, and print
/// "OK\t&lt;name&gt;\t&lt;email&gt;" as the first line when confirmed, nothing when declined or closed.
/// </summary>
static class ConfirmDialog
{
    public static int Run(string[] args)
    {
        string Arg(int i) => i < args.Length ? args[i] : "";
        string kind = Arg(1), role = Arg(2), code = Arg(3), peer = Arg(4), name = Arg(5), email = Arg(6), known = Arg(7);
        Application.EnableVisualStyles();
        bool show = kind == "show";
        bool person = kind == "new" || kind == "changed";
        using var f = new Form { Text = "SPookY safety code" + (role == "send" ? ": sending" : role == "receive" ? ": receiving" : role == "call" ? ": call" : ""), ClientSize = new Size(480, person ? 360 : 260), FormBorderStyle = FormBorderStyle.FixedDialog,
                                 MaximizeBox = false, MinimizeBox = false, TopMost = true, StartPosition = FormStartPosition.CenterScreen, Font = new Font("Segoe UI", 10) };
        Theme.Auto(f);
        f.Icon = Agent.LoadIcon();
        string about = kind switch
        {
            "changed" => "NEW DEVICE FOR SOMEONE YOU KNOW. The devices you confirmed for them: " + known + ". It may be their new computer, or someone pretending to be them: compare the code by phone or in person.",
            "other" => "This device is in your Rolodex as " + known + ", not " + (email != "" ? email : name) + ". Do the codes match?",
            "verify" => "Compare this code with " + (name != "" ? name : email) + " by phone or in person.",
            "new" => "Device " + peer + " isn't in your Rolodex yet. Does the other person see the same code?",
            _ => "Read it to the other person. If both screens show the same code, nobody is in the middle.",
        };
        var codeLabel = new Label { Text = code, Left = 12, Top = 10, Width = 456, Height = 50, TextAlign = ContentAlignment.MiddleCenter,
                                    Font = new Font("Segoe UI", 20, FontStyle.Bold), Name = "code" };
        var text = new Label { Text = about, Left = 12, Top = 64, Width = 456, Height = 100 };
        f.Controls.AddRange(new Control[] { codeLabel, text });
        var nameBox = new TextBox { Left = 12, Top = 196, Width = 456, Text = name, Name = "name" };
        var mailBox = new TextBox { Left = 12, Top = 252, Width = 456, Text = email, Name = "email" };
        if (person)
            f.Controls.AddRange(new Control[]
            {
                new Label { Text = "Their name or organization", Left = 12, Top = 172, Width = 456 }, nameBox,
                new Label { Text = "Their email", Left = 12, Top = 228, Width = 456 }, mailBox,
            });
        int y = f.ClientSize.Height - 48;
        var yes = new Button { Text = show ? "OK" : "The codes match", Left = show ? 356 : 176, Top = y, Width = show ? 112 : 180, Height = 36, Name = "yes" };
        f.Controls.Add(yes);
        f.AcceptButton = yes;
        yes.Click += (s, e) =>
        {
            if (person && !Regex.IsMatch(mailBox.Text.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) { mailBox.Focus(); return; }
            f.DialogResult = DialogResult.OK;
        };
        if (!show)
        {
            var no = new Button { Text = "No", Left = 368, Top = y, Width = 100, Height = 36, DialogResult = DialogResult.Cancel, Name = "no" };
            f.Controls.Add(no);
            f.CancelButton = no;
        }
        if (f.ShowDialog() != DialogResult.OK || show) return 0;
        Console.WriteLine("OK\t" + (person ? nameBox.Text.Trim() : name) + "\t" + (person ? mailBox.Text.Trim() : email));
        Console.Out.Flush();
        return 0;
    }
}

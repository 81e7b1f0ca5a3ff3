using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using static Rtc;

/*
 * SPookY Link: the safety-code box, the confirmation prompt and a few small
 * helpers, split out from Program.cs so each piece of work reads on its own.
 */
partial class Program
{
    // The console safety-code box: 40 columns of border, with the code inside.
    internal static void WriteCode(string code, ConsoleColor color, string note)
    {
        // Example: a 5-character code makes "SAFETY CODE:   " plus the code 20 characters.
        // PadLeft(35) adds 15 spaces and PadRight(40) adds 5, filling the 40 columns between the
        // borders.
        var bar = new string('=', 40);
        Console.WriteLine();
        Console.ForegroundColor = color;
        Console.WriteLine("  +" + bar + "+");
        Console.WriteLine($"  |{"",40}|");
        Console.WriteLine("  |" + ("SAFETY CODE:   " + code).PadLeft(35).PadRight(40) + "|");
        Console.WriteLine($"  |{"",40}|");
        Console.WriteLine("  +" + bar + "+");
        Console.ResetColor();
        Console.WriteLine(note);
        Console.WriteLine();
    }

    // presetName/presetEmail: optional, filled in when it's known who this is
    // for (still always confirmed here with the safety code).
    // strict: the known-contact-new-device case; its wording warns about
    // someone pretending (see the call site).
    internal static bool AskConsent(byte[] key, string presetEmail, string presetName, bool strict = false)
    {
        Transfer.SendControl(Cb.Channel, "CHECKING");   // tells the peer not to time out while this prompt waits
        // In --ask mode the same question goes through Gui; otherwise it is
        // typed here.
        if (Gui.On)
        {
            // A strict ask appears as "changed" in the Gui, any other as "new".
            var a = Gui.Ask(strict ? "changed" : "new", key, presetName, presetEmail, Gui.Known);
            // Without an email there is no card to file the device under, so an empty one counts
            // as a refusal.
            if (!a.Ok || a.Email == "") { Console.WriteLine("  Not confirmed. Disconnecting; nothing was sent or saved."); return false; }
            Rolodex.Load();   // re-read first: merge, never overwrite what's just there
            // A blank name falls back to the email.
            var filed = a.Name == "" ? a.Email : a.Name;
            Rolodex.Add(filed, a.Email, key);
            Rolodex.Save();
            Console.WriteLine(strict ? $"  Added to {filed}'s devices: {DeviceKey.IdOf(key)}." : $"  Saved to your Rolodex: {filed} <{a.Email}>, device {DeviceKey.IdOf(key)}.");
            return true;
        }
        if (!strict) Console.WriteLine("  Device " + DeviceKey.IdOf(key) + " is NOT in your Rolodex yet.");
        if (strict)
            Console.Write("  Have you confirmed THIS safety code with them by phone or in person? Type YES to continue: ");
        else
            Console.Write("  Does the other person see the SAME safety code? (Y/N): ");
        var confirm = (Console.ReadLine() ?? "").Trim().ToUpper();
        // Input is upper-cased first. Strict mode needs the full word YES; otherwise Y or YES will
        // do.
        if (strict ? confirm != "YES" : confirm != "Y" && confirm != "YES")
        { Console.WriteLine("  Not confirmed. Disconnecting; nothing was sent or saved."); return false; }

        string name;
        // Pressing Enter keeps the preset name.
        if (presetName != "")
        {
            Console.Write("  Their name or organization [" + presetName + "]: ");
            name = (Console.ReadLine() ?? "").Trim();
            if (name == "") name = presetName;
        }
        else
        {
            Console.Write("  Their name or organization: ");
            name = (Console.ReadLine() ?? "").Trim();
        }

        string email = presetEmail;
        // A preset email is shown but neither re-asked nor re-checked here.
        if (presetEmail != "")
        {
            Console.WriteLine("  Their email: " + email);
        }
        while (presetEmail == "")
        {
            Console.Write("  Their email: ");
            // The end of the input answers nothing, so nothing is confirmed.
            var typed = Console.ReadLine();
            if (typed == null) { Console.WriteLine("  Not confirmed. Disconnecting; nothing was sent or saved."); return false; }
            email = typed.Trim();
            if (!IsEmail(email)) { Console.WriteLine("  That doesn't look like an email address."); continue; }
            Console.Write("  Type the email again to confirm: ");
            var again = (Console.ReadLine() ?? "").Trim();
            // The two typings need only match ignoring case.
            if (string.Equals(email, again, StringComparison.OrdinalIgnoreCase)) break;
            Console.WriteLine("  The two don't match. Let's try again.");
        }
        // A blank name is filed under the email.
        if (name == "") name = email;

        Rolodex.Load();   // re-read just before adding: a card changed elsewhere moments ago is kept
        Rolodex.Add(name, email, key);
        Rolodex.Save();
        Console.WriteLine(strict ? $"  Rolodex updated: {name} <{email}> is now device {DeviceKey.IdOf(key)}." : $"  Saved to your Rolodex: {name} <{email}>, device {DeviceKey.IdOf(key)}.");
        return true;
    }

    internal static bool IsEmail(string e) => e.Length > 4 && e.Contains('@') && e.IndexOf('.', e.IndexOf('@')) > e.IndexOf('@') + 1 && !e.Contains(' ');

    internal static string SafetyCode(int pc) => Sdp.SafetyCode(pc);

    internal static string RemoteDesc(int pc) => Sdp.Remote(pc);

    internal static string LocalDesc(int pc) => Sdp.Local(pc);

    internal static void DescribePath(int pc) => Sdp.ShowPath(pc);

    // The kind of sealed SPookY file, read from its first six bytes: a
    // split-key package ("SPKPKG") or a sealed box ("SPKBOX"); "" if it
    // isn't one of those.
    internal static string DetectSealed(string path)
    {
        // Files shorter than six bytes are "". The tag is compared exactly, case included.
        var head = new byte[6];
        int n;
        using (var f = File.OpenRead(path)) n = f.Read(head, 0, 6);
        if (n < 6) return "";
        var s = System.Text.Encoding.ASCII.GetString(head);
        if (s == "SPKPKG") return "split-key package";
        if (s == "SPKBOX") return "sealed box";
        return "";
    }
}

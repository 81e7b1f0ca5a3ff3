using System.Diagnostics;

/// <summary>
/// The pairing pop-ups, run by a separate helper program: ShowCode shows the
/// pairing code, Ask puts one question and reads back a tab-separated line that
/// starts with "OK" when it was accepted.
/// </summary>
internal static class Gui
{
    public static bool On;
    static bool _shown;
    public static string Code = "";
    public static string Role = "";
    public static string PeerId = "";
    public static volatile bool WillAsk;
    public static string Known = "";

    /// <summary>
    /// Role and On survive a reset; only the values for one pairing are cleared.
    /// </summary>
    public static void Reset() { _shown = false; Code = ""; PeerId = ""; Known = ""; WillAsk = false; }

    public static void ShowCode()
    {
        // Only one code pop-up is shown per pairing, until Reset is called.
        if (_shown) return;
        _shown = true;
        try
        {
            var psi = new ProcessStartInfo(GarroliaPath()) { UseShellExecute = false, CreateNoWindow = true };
            // The empty slots keep the same argument positions that Ask uses.
            foreach (var a in new[] { "confirm", "show", Role, Code, PeerId, "", "" })
                psi.ArgumentList.Add(a);
            // This is not waited on, so the pop-up stays up while pairing continues; only the handle is let go.
            Process.Start(psi)?.Dispose();
        }
        catch { }
    }

    static string GarroliaPath()
    {
        if (!OperatingSystem.IsWindows())
        {
            // Outside Windows the helper is "garrolia" beside this program, else the one on the path.
            var exe = Path.Combine(AppContext.BaseDirectory, "garrolia");
            return File.Exists(exe) ? exe : "garrolia";
        }
        // On Windows the helper sits one directory above this program.
        var p = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Garrolia.exe"));
        return File.Exists(p) ? p : "Garrolia.exe";
    }

    /// <summary>
    /// One pop-up of the given kind. Returns whether OK was pressed and what it held.
    /// </summary>
    public static (bool Ok, string Name, string Email) Ask(string kind, byte[] key, string presetName, string presetEmail, string known = "")
        => Ask(kind, DeviceKey.IdOf(key), presetName, presetEmail, known);

    /// <summary>The same, for a device known by its ID.</summary>
    public static (bool Ok, string Name, string Email) Ask(string kind, string peerId, string presetName, string presetEmail, string known = "")
    {
        try
        {
            var psi = new ProcessStartInfo(GarroliaPath())
            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            // Nulls become empty strings, so every argument stays in its position.
            foreach (var a in new[] { "confirm", kind, Role, Code,
                    peerId, presetName ?? "", presetEmail ?? "", known ?? "" })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // The line is read while waiting, so the helper is not left blocked on its output. The wait ends
            // when the helper exits, not at the end of its output, which a program it started may hold open.
            var line = p.StandardOutput.ReadLineAsync();  // first line only
            p.WaitForExit();
            var outText = line.Wait(2000) ? line.Result ?? "" : "";
            var parts = outText.Split('\t');
            // Anything else, including a failed start, counts as declined.
            if (parts.Length >= 3 && parts[0] == "OK")
                return (true, parts[1].Trim(), parts[2].Trim());
        }
        catch { }
        return (false, "", "");
    }
}

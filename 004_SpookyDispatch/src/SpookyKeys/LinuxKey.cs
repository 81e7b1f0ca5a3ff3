using System.Security.Cryptography;

namespace SpookyKeys;

/// <summary>
/// Non-Windows device key: the 32-byte key in an owner-only (chmod-600) file
/// under ~/.config/.sys_core/ (<c>cache.lk</c>), tagged "KLK1".
/// Windows has ChipKey instead.
/// </summary>
public static class LinuxKey
{
    private static readonly byte[] Tag = { (byte)'K', (byte)'L', (byte)'K', (byte)'1' };

    public static string? LastProblem { get; private set; } = "";

    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".config", ".sys_core");

    private static string FilePath => Path.Combine(Dir, "cache.lk");

    /// <summary>True when a key file is on disk -- same role as
    /// ChipKey.HasKeyFile.</summary>
    public static bool HasKeyFile()
    {
        try { return File.Exists(FilePath); } catch { return false; }
    }

    /// <summary>The stored device key as lowercase hex, or null when this
    /// account has no usable key on this machine (the reason is kept in
    /// <see cref="LastProblem"/>).  Always null on Windows.</summary>
    public static string? Find()
    {
        // On Windows this returns null without setting LastProblem.
        if (OperatingSystem.IsWindows()) return null;
        try
        {
            if (!File.Exists(FilePath)) return null;
            // Refuse a file others can read or write rather than trust it.
            if ((File.GetUnixFileMode(FilePath) &
                 (UnixFileMode.GroupRead | UnixFileMode.GroupWrite |
                  UnixFileMode.OtherRead | UnixFileMode.OtherWrite)) != 0)
            { LastProblem = "the key file can be read by other users; SPookY won't use it (run: chmod 600 " + FilePath + ")"; return null; }
            byte[] file = File.ReadAllBytes(FilePath);
            // Exactly 36 bytes, 4 tag bytes then the 32-byte key; any other size is refused.
            if (file.Length != 36 || file[0] != Tag[0] || file[1] != Tag[1] ||
                file[2] != Tag[2] || file[3] != Tag[3])
            { LastProblem = "not a SPookY key file"; return null; }
            string node = Convert.ToHexString(file, 4, 32).ToLowerInvariant();
            CryptographicOperations.ZeroMemory(file);
            return node;
        }
        catch (Exception e)
        { LastProblem = e.Message; return null; }
    }

    /// <summary>Keep a device key (from a recovery code): new file created
    /// owner-only, then a rename.  The folder is restricted to its owner
    /// too.</summary>
    public static void Keep(byte[] deviceKey)
    {
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("on Windows the chip keeps the key (ChipKey)");
        if (deviceKey is null || deviceKey.Length != 32)
            throw new ArgumentException("a device key is 32 bytes");
        Directory.CreateDirectory(Dir);
        // Set on every Keep, so a folder made earlier with wider permissions is narrowed to
        // owner-only.
        File.SetUnixFileMode(
            Dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string tmp = FilePath + ".new";
        var payload = new byte[36];
        Tag.CopyTo(payload, 0);
        deviceKey.CopyTo(payload, 4);
        // Create with the owner-only mode in the SAME call -- the key must
        // never exist under default umask permissions, even for an instant.
        using (FileStream fs = new(tmp, new FileStreamOptions
        {
            Mode = FileMode.Create, Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        }))
            fs.Write(payload, 0, payload.Length);
        CryptographicOperations.ZeroMemory(payload);
        // The rename keeps the new file's owner-only mode and replaces the old key in one step.
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>Derive the device key from the typed code and keep it: the
    /// same 32 bytes ChipKey derives, in a chmod-600 file.</summary>
    public static void KeepFromCode(string typed)
    {
        byte[] k = RecoveryCode.DeviceKey(typed);
        try { Keep(k); }
        finally { CryptographicOperations.ZeroMemory(k); }
    }
}

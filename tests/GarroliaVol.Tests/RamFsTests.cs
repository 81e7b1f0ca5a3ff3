using System.Security.AccessControl;
using DokanNet;
using GarroliaVol;
using FileAccess = DokanNet.FileAccess;

namespace GarroliaVol.Tests;

/// <summary>Drives RamFs through its IDokanOperations members the way the driver calls them.</summary>
public class RamFsTests
{
    sealed class Info : IDokanFileInfo
    {
        public object? Context { get; set; }
        public bool DeleteOnClose { get; set; }
        public bool IsDirectory { get; set; }
        public bool NoCache => false;
        public bool PagingIo { get; set; }
        public int ProcessId => 1;
        public bool SynchronousIo => false;
        public bool WriteToEndOfFile { get; set; }
        public bool DeletePending { get; set; }
        public System.Security.Principal.WindowsIdentity GetRequestor() => throw new NotSupportedException();
        public bool TryResetTimeout(int milliseconds) => true;
    }

    static NtStatus Create(RamFs fs, string name, FileMode mode, bool dir = false)
        => fs.CreateFile(name, FileAccess.GenericAll, FileShare.ReadWrite, mode, FileOptions.None, 0, new Info { IsDirectory = dir });

    static int Write(RamFs fs, string name, byte[] data, long offset = 0)
    {
        Assert.Equal(NtStatus.Success, fs.WriteFile(name, data, out var n, offset, new Info()));
        return n;
    }

    static byte[] Read(RamFs fs, string name, int max = 65536)
    {
        var buf = new byte[max];
        Assert.Equal(NtStatus.Success, fs.ReadFile(name, buf, out var n, 0, new Info()));
        return buf[..n];
    }

    static void Delete(RamFs fs, string name) => fs.Cleanup(name, new Info { DeletePending = true });

    [Fact]
    public void CreateWriteReadListRenameDelete()
    {
        var fs = new RamFs(1 << 20, "GARROLIA");
        Assert.Equal(NtStatus.Success, Create(fs, @"\docs", FileMode.CreateNew, dir: true));
        Assert.Equal(NtStatus.Success, Create(fs, @"\docs\a.txt", FileMode.CreateNew));
        Assert.Equal(NtStatus.ObjectNameCollision, Create(fs, @"\docs\a.txt", FileMode.CreateNew));
        Assert.Equal(5, Write(fs, @"\docs\a.txt", "hello"u8.ToArray()));
        Assert.Equal("hello"u8.ToArray(), Read(fs, @"\docs\a.txt"));

        Assert.Equal(NtStatus.Success, fs.FindFiles(@"\docs", out var files, new Info()));
        Assert.Equal("a.txt", Assert.Single(files).FileName);
        Assert.Equal(5, files[0].Length);

        Assert.Equal(NtStatus.Success, fs.MoveFile(@"\docs\a.txt", @"\b.txt", false, new Info()));
        Assert.Equal(NtStatus.ObjectNameNotFound, Create(fs, @"\docs\a.txt", FileMode.Open));
        Assert.Equal("hello"u8.ToArray(), Read(fs, @"\b.txt"));

        Create(fs, @"\docs\x", FileMode.CreateNew);
        Assert.Equal(NtStatus.DirectoryNotEmpty, fs.DeleteDirectory(@"\docs", new Info()));
        Assert.Equal(NtStatus.Success, fs.DeleteFile(@"\b.txt", new Info()));
        Delete(fs, @"\b.txt");
        Assert.Equal(NtStatus.ObjectNameNotFound, Create(fs, @"\b.txt", FileMode.Open));
        Assert.Equal(NtStatus.ObjectPathNotFound, Create(fs, @"\nope\c.txt", FileMode.CreateNew));
    }

    [Fact]
    public void CapacityIsKeptEvenInsideAGrownBuffer()
    {
        var fs = new RamFs(10_000, "GARROLIA");
        Create(fs, @"\f", FileMode.CreateNew);
        Create(fs, @"\g", FileMode.CreateNew);
        Write(fs, @"\g", new byte[6_000]);
        Write(fs, @"\f", new byte[4_000]);
        // f's buffer holds 4,096 bytes, but the volume is full.
        Assert.Equal(NtStatus.DiskFull, fs.WriteFile(@"\f", new byte[96], out _, 4_000, new Info()));
        fs.GetDiskFreeSpace(out var free, out var total, out _, new Info());
        Assert.Equal((0L, 10_000L), (free, total));

        // Overwriting inside the file costs nothing; a delete gives the space back.
        Write(fs, @"\f", new byte[500], 100);
        Delete(fs, @"\f");
        fs.GetDiskFreeSpace(out free, out _, out _, new Info());
        Assert.Equal(4_000, free);
    }

    [Fact]
    public void NamedStreamsRenameByCaseAndReplace()
    {
        var fs = new RamFs(1 << 20, "GARROLIA");
        Create(fs, @"\f", FileMode.CreateNew);
        Assert.Equal(NtStatus.Success, Create(fs, @"\f:s", FileMode.CreateNew));
        Write(fs, @"\f:s:$DATA", "abc"u8.ToArray());
        Assert.Equal(NtStatus.Success, fs.MoveFile(@"\f:s", @"\f:S", true, new Info()));
        Assert.Equal("abc"u8.ToArray(), Read(fs, @"\f:S"));

        Create(fs, @"\f:t", FileMode.CreateNew);
        Write(fs, @"\f:t", "zz"u8.ToArray());
        Assert.Equal(NtStatus.ObjectNameCollision, fs.MoveFile(@"\f:t", @"\f:s", false, new Info()));
        Assert.Equal(NtStatus.Success, fs.MoveFile(@"\f:t", @"\f:s", true, new Info()));
        Assert.Equal("zz"u8.ToArray(), Read(fs, @"\f:s"));
        fs.GetDiskFreeSpace(out var free, out _, out _, new Info());
        Assert.Equal((1 << 20) - 2, free);
    }

    [Fact]
    public void MovingADirectoryIntoItselfIsRefused()
    {
        var fs = new RamFs(1 << 20, "GARROLIA");
        Create(fs, @"\a", FileMode.CreateNew, dir: true);
        Create(fs, @"\a\b", FileMode.CreateNew, dir: true);
        Assert.Equal(NtStatus.InvalidParameter, fs.MoveFile(@"\a", @"\a\b\c", false, new Info()));
    }

    [Fact]
    public void WipeAllEmptiesTheVolume()
    {
        var fs = new RamFs(1 << 20, "GARROLIA");
        Create(fs, @"\d", FileMode.CreateNew, dir: true);
        Create(fs, @"\d\f", FileMode.CreateNew);
        Write(fs, @"\d\f", new byte[4000]);
        fs.WipeAll();
        fs.FindFiles(@"\", out var files, new Info());
        Assert.Empty(files);
        fs.GetDiskFreeSpace(out var free, out _, out _, new Info());
        Assert.Equal(1 << 20, free);
        fs.GetVolumeInformation(out var label, out _, out _, out _, new Info());
        Assert.Equal("GARROLIA", label);
    }
}

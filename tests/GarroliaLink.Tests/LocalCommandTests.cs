using System.Security.Cryptography;
using SpookyKeys;

namespace GarroliaLink.Tests;

/// <summary>The commands that need no second computer: id, setup, outbox, lock, contacts.</summary>
public class LocalCommandTests
{
    static string KeyFile(string home) => Path.Combine(home, ".config", ".sys_core", "cache.lk");

    [Fact]
    public void IdSaysHowToSetUpThenPrintsTheDeviceId()
    {
        var home = Link.NewHome();
        Assert.Contains("Run: ./GarroliaLink setup", Link.Run(home, "", "id").Out);

        var (_, shown) = Link.Setup(home);
        var id = System.Text.RegularExpressions.Regex.Match(shown, @"This device is ([0-9A-F-]{14})\.").Groups[1].Value;
        Assert.NotEqual("", id);
        Assert.Equal(id, Link.Run(home, "", "id").Out.Trim());
        Assert.Contains("already has a SPookY key", Link.Run(home, "", "setup").Out);
    }

    [Fact]
    public void SetupWithAMistypedCodeSetsNothingUp()
    {
        var home = Link.NewHome();
        Assert.Contains("That doesn't match. Nothing was set up", Link.Run(home, "ABCD\n", "setup").Out);
        Assert.False(File.Exists(KeyFile(home)));
    }

    [Fact]
    public void SetupRestoreMakesTheSameKeyFromTheCode()
    {
        var first = Link.NewHome();
        var (code, _) = Link.Setup(first);

        var second = Link.NewHome();
        var groups = code.Split('-');
        groups[2] = (groups[2][0] == '0' ? '2' : '0') + groups[2][1..];
        Assert.Contains("looks wrong", Link.Run(second, string.Join("-", groups) + "\n", "setup", "restore").Out);
        Assert.False(File.Exists(KeyFile(second)));

        Assert.Contains("Done. This device is", Link.Run(second, code.ToLowerInvariant() + "\n", "setup", "restore").Out);
        Assert.Equal(File.ReadAllBytes(KeyFile(first)), File.ReadAllBytes(KeyFile(second)));

        // --replace takes another code over the key there is.
        var other = RecoveryCode.New();
        Assert.Contains("Done.", Link.Run(second, other + "\n", "setup", "restore", "--replace").Out);
        Assert.NotEqual(File.ReadAllBytes(KeyFile(first)), File.ReadAllBytes(KeyFile(second)));
    }

    [Fact]
    public void OutboxWritesPiecesTheOutboxReaderOpensAgain()
    {
        var home = Link.HomeWithKey();
        var a = Path.Combine(home, "a.txt"); File.WriteAllText(a, "hello");
        var b = Path.Combine(home, "b.bin"); File.WriteAllBytes(b, RandomNumberGenerator.GetBytes(600_000));

        var (_, text) = Link.Run(home, "", "outbox", Path.Combine(home, "out"), a, b);
        var outPath = text.Trim();
        Assert.Matches(@"test-\d{6}\.SPookY$", outPath);

        var d = Outbox.TryLoad(outPath);
        Assert.NotNull(d);
        Assert.Equal("2 test files", d.Name);
        Assert.Equal(["a.txt", "b.bin"], d.Manifest.Entries.ConvertAll(e => e.Name));
        Assert.Equal([5L, 600_000L], d.Manifest.Entries.ConvertAll(e => e.Size));
        Assert.Equal([Hash(a), Hash(b)], d.Manifest.Entries.ConvertAll(e => e.Sha256));

        // A single piece goes to an old receiver as itself.
        File.Delete(b);
        var one = Link.Run(home, "", "outbox", Path.Combine(home, "one"), a).Out.Trim();
        var d1 = Outbox.TryLoad(one);
        Assert.Null(d1.AssembleForOldReceiver(DeviceKey.FindNodeKey()!));
        Assert.Equal(("a.txt", "hello"), (d1.Name, System.Text.Encoding.UTF8.GetString(d1.Content)));
    }

    static string Hash(string f) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant();

    [Fact]
    public void ShredAndSweepRemoveTheOutboxFileAndItsPieces()
    {
        var home = Link.HomeWithKey();
        var a = Path.Combine(home, "a.txt"); File.WriteAllText(a, "hello");
        var dir = Path.Combine(home, "out");
        var outPath = Link.Run(home, "", "outbox", dir, a).Out.Trim();
        var second = Path.Combine(dir, "second.SPookY");
        SpookyDispatch.SpookyOutbox.Write(second, "x", [("a.txt", () => File.OpenRead(a), 5L)], DeviceKey.FindNodeKey()!);
        Assert.Equal(4, Directory.GetFiles(dir).Length);

        Assert.True(SpookyDispatch.SpookyOutbox.Shred(outPath, DeviceKey.FindNodeKey()!));
        Assert.Equal(2, Directory.GetFiles(dir).Length);

        // Pieces whose outbox file is gone are swept; the others stay.
        File.Delete(second);
        File.WriteAllBytes(Path.Combine(dir, "third.SPookY"), []);
        File.WriteAllBytes(Path.Combine(dir, "third.SPookY.0011.spk.part"), [1]);
        SpookyDispatch.SpookyOutbox.Sweep(dir);
        Assert.Equal(["third.SPookY"], Directory.GetFiles(dir).Select(Path.GetFileName));
    }

    [Fact]
    public void LockMakesABoxThatOpensToTheSameFile()
    {
        var home = Link.HomeWithKey();
        var f = Path.Combine(home, "note.txt"); File.WriteAllText(f, "secret words");
        var (_, text) = Link.Run(home, "", "lock", f);
        Assert.Contains("Locked: " + f + ".SPookY", text);
        var d = Outbox.TryLoad(f + ".SPookY");
        Assert.Equal(("note.txt", "secret words"), (d.Name, System.Text.Encoding.UTF8.GetString(d.Content)));

        Assert.Contains("Usage: ElsaLor lock <file>", Link.Run(home, "", "lock", "nothing-here").Out);
        // A box sealed under another key is not this node's.
        Link.HomeWithKey();
        Assert.Null(Outbox.TryLoad(f + ".SPookY"));
    }

    [Fact]
    public void ContactsShowTestAndRemove()
    {
        var home = Link.HomeWithKey();
        Assert.Contains("Your Rolodex is empty", Link.Run(home, "", "contacts").Out);
        Assert.Contains("Self-test PASSED", Link.Run(home, "", "contacts", "test").Out);
        Assert.Contains("Nobody with the email ann@example.com", Link.Run(home, "", "contacts", "remove", "ann@example.com").Out);

        Assert.True(Rolodex.Load());
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Rolodex.Add("Ann", "ann@example.com", other.ExportSubjectPublicKeyInfo());
        Rolodex.Save();
        var shown = Link.Run(home, "", "contacts").Out;
        Assert.Contains("ann@example.com", shown);
        Assert.Contains(DeviceKey.IdOf(other.ExportSubjectPublicKeyInfo()), shown);
        Assert.Contains("Removed Ann <ann@example.com>", Link.Run(home, "", "contacts", "remove", "ANN@example.com").Out);
        Assert.True(Rolodex.Load());
        Assert.Empty(Rolodex.Entries);
    }

    [Fact]
    public void WithoutAModeItPrintsTheUsage()
    {
        var home = Link.NewHome();
        var text = Link.Run(home, "", "receive").Out;
        Assert.StartsWith("Usage: ElsaLor send <file> [their email]", text);
        Assert.Contains("ElsaLor contacts remove <email>", text);
    }
}

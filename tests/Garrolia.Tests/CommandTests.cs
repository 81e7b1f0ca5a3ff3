using System.Text;
using SpookyDispatch;
using SpookyKeys;
using static Garrolia.Tests.Computer;

namespace Garrolia.Tests;

/// <summary>Garrolia's commands as `mono Garrolia.exe &lt;command&gt;` runs them, answering the real windows.</summary>
public class CommandTests : IClassFixture<Computer>
{
    readonly Computer _c;
    public CommandTests(Computer c) => _c = c;

    [Fact]
    public void LockThenUnlockAFile()
    {
        var f = NewFile("plan.txt", "the plan");
        var s = new Screen().Click("Lock it", form => Screen.All(form).OfType<CheckBox>().First().Checked = false).Click("OK");
        Assert.Equal(0, s.Main("lock", f));
        Assert.Contains("Lock to this computer", s.Said);
        var box = Path.Combine(Path.GetDirectoryName(f)!, "plan.SPookY");
        Assert.True(File.Exists(box));
        Assert.True(File.Exists(f));
        Assert.StartsWith("SPKBOX", Encoding.ASCII.GetString(File.ReadAllBytes(box), 0, 6));

        // Unlocking asks for the PIN.
        _c.HavePin();
        File.Delete(f);
        var u = new Screen().Click("Yes").Click("OK", TypePin).Click("OK");
        Assert.Equal(0, u.Main("unlock", box));
        Assert.Contains("Unlocked: ", u.Said);
        Assert.Equal("the plan", File.ReadAllText(f));
    }

    /// <summary>Types this computer's PIN into the PIN window, if that is the window asking.</summary>
    static void TypePin(Form form) { var box = Screen.All(form).OfType<TextBox>().FirstOrDefault(t => t.PasswordChar == '*'); if (box != null) box.Text = "abc123"; }

    [Fact]
    public void LockAFolderAsOneWorkspaceThenUnlockIt()
    {
        var dir = Path.GetDirectoryName(NewFile("a.txt", "one"))!;
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "two");
        var s = new Screen().Click("Lock it").Click("OK");
        Assert.Equal(0, s.Main("lock", dir));
        Assert.Contains("(2 files, as one workspace)", s.Said);
        var box = Assert.Single(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
        Assert.EndsWith(".SPookY", box);
        Assert.StartsWith("SPKBOX", Encoding.ASCII.GetString(File.ReadAllBytes(box), 0, 6));

        // Unlocked, both files come back in a new folder beside the box, with the same bytes.
        _c.HavePin();
        var u = new Screen().Click("Yes").Click("OK", TypePin).Click("OK");
        Assert.Equal(0, u.Main("unlock", box));
        var back = Path.Combine(dir, Path.GetFileNameWithoutExtension(box) + " (unlocked)");
        Assert.Equal(new[] { "one", "two" }, new[] { "a.txt", "b.txt" }.Select(n => File.ReadAllText(Directory.GetFiles(back, n, SearchOption.AllDirectories).Single())));
    }

    [Fact]
    public void SeveralFilesSelectedAtOnceAreGatheredIntoOneWindow()
    {
        // Explorer starts one Garrolia a file, all at once: one gathers, the others hand their path over and end.
        var files = new[] { NewFile("one.txt", "1"), NewFile("two.txt", "2") };
        var runs = files.Select(f => _c.Start("mono", Path.Combine(Layout, "Garrolia.exe"), "lock", f)).ToList();
        var handedOver = Task.WhenAny(runs.Select(p => Task.Run(() => p.WaitForExit()))).Wait(30000);
        Assert.True(handedOver);
        using (PressEnter()) Assert.True(runs.All(p => p.WaitForExit(60000) && p.ExitCode == 0));
        foreach (var f in files)
        {
            Assert.False(File.Exists(f));
            Assert.True(File.Exists(Path.ChangeExtension(f, ".SPookY")));
        }
    }

    [Fact]
    public void ThePageLocksPicksAndUnlocksButKeepsReceivedSongsLocked()
    {
        var f = NewFile("memo.txt", "the memo");
        var s = new Screen().Pick(f);
        var id = s.Route("GET", "/spooky/pick").Json.GetProperty("items")[0].GetProperty("id").GetString()!;
        var results = s.Route("POST", "/spooky/lock", new { ids = new[] { id, id }, shred = true }).Json.GetProperty("results");
        Assert.Equal("memo.SPookY", results[0].GetProperty("note").GetString());
        Assert.False(results[1].GetProperty("locked").GetBoolean());
        Assert.False(File.Exists(f));

        _c.HavePin();
        var u = new Screen().Pick(Path.ChangeExtension(f, ".SPookY")).Click("Yes").Click("OK", TypePin);
        Assert.Equal("memo.txt", u.Route("POST", "/spooky/unlock").Json.GetProperty("opened")[0].GetString());
        Assert.Equal("the memo", File.ReadAllText(f));

        // A song sealed somewhere else (not stamped by this computer) was sent here: it stays locked.
        var song = NewFile("tune.mp3.SPookY", SpookyOpener.SealToSelf(new byte[4096], Program.FindNodeKey()!, true));
        var r = new Screen().Pick(song).Route("POST", "/spooky/unlock").Json;
        Assert.Equal("tune.mp3.SPookY", r.GetProperty("see")[0].GetString());
        Assert.Empty(r.GetProperty("opened").EnumerateArray());
    }

    [Fact]
    public void APinLockedBoxAsksThePinThenOpensWithItsKey()
    {
        _c.HavePin();
        string LockWithPin(string file)
        {
            var s = new Screen().Click("Lock it", form => Screen.All(form).OfType<CheckBox>().Last().Checked = true).Click("OK", TypePin).Click("OK");
            Assert.Equal(0, s.Main("lock", file));
            return Path.ChangeExtension(file, ".SPookY");
        }
        // A document opens with the PIN's key and goes on to the RAM drive, which this computer can't give.
        var doc = LockWithPin(NewFile("diary.txt", "dear diary"));
        var d = new Screen().Click("OK", TypePin).Click("OK");
        Assert.Equal(1, d.Main(doc));
        Assert.Contains("Garrolia Volume Service is not reachable", d.Said);

        // A song goes to the player with the PIN's key on its stdin.
        var song = LockWithPin(NewFile("hum.mp3", new byte[4096]));
        using (var run = _c.Typing("^SPookY$", "abc123", song))
            Assert.True(run.WaitForExit(60000) && run.ExitCode == 0);
        var player = Player(song + "\0--pin-stdin");
        Assert.NotNull(player);
        player!.Kill();
    }

    [Fact]
    public void LockShredsTheOriginalWhenAsked()
    {
        var f = NewFile("secret.txt", "burn after reading");
        var s = new Screen().Click("Lock it").Click("OK");
        Assert.Equal(0, s.Main("lock", f));
        Assert.False(File.Exists(f));
        Assert.Contains("The original is shredded.", s.Said);
    }

    [Fact]
    public void ShredAFileAFolderAndRefuseTheHomeFolder()
    {
        var f = NewFile("old.txt", "gone soon");
        var s = new Screen().Click("Yes").Click("OK");
        s.Main("shred", f);
        Assert.False(File.Exists(f));

        var dir = Path.GetDirectoryName(NewFile("x.txt", "x"))!;
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "sub", "y.txt"), "y");
        var w = new Screen().Click("Shred it all", form => Screen.All(form).OfType<CheckBox>().First().Checked = true);
        Assert.Equal(0, w.Main("shred", dir));
        Assert.Contains("2 files in 1 subfolder", w.Said);
        Assert.False(Directory.Exists(dir));

        var r = new Screen().Click("OK");
        r.Main("shred", Home);
        Assert.True(Directory.Exists(Home));
    }

    [Fact]
    public void ThePinIsSetUpWithTheRecoveryCodeThenChanged()
    {
        // A computer whose PIN was never set up.
        File.Delete(Path.Combine(Home, ".config", ".sys_core", "cache.pk"));
        Assert.False(new Screen().Route("GET", "/spooky/pin/status").Json.GetProperty("pin").GetBoolean());
        void Fill(Form form, params string[] texts) { var boxes = Screen.All(form).OfType<TextBox>().ToList(); for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i]; }

        var setup = new Screen().Click("Set up PIN", form => Fill(form, "first1", "first1", _c.Code)).Click("OK");
        Assert.Equal(0, setup.Main("pin"));
        Assert.Contains("Your SPookY PIN is set.", setup.Said);

        var change = new Screen()
            .Click("Change PIN", form => Fill(form, "wrong1", "abc123", "abc123"))
            .Click("Change PIN", form => Fill(form, "first1", "abc123", "abc123")).Click("OK");
        Assert.True(change.Route("POST", "/spooky/pin/setup").Json.GetProperty("pin").GetBoolean());
        Assert.Contains("Your current PIN isn't right.", change.Said);
        Assert.Contains("Your SPookY PIN is changed.", change.Said);
    }

    [Fact]
    public void PintestAndDrivecheckSayWhatTheyFound()
    {
        var p = new Screen().Click("OK");
        p.Main("pintest");
        Assert.Contains("PIN", p.Said);
        var d = new Screen().Click("OK");
        Assert.Equal(0, d.Main("drivecheck"));
        Assert.Contains("Windows didn't answer", d.Said);
    }
}

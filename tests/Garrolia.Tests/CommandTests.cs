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
        if (!ChipKey.HasPin()) ChipKey.SetPinWithCode("abc123", _c.Code);
        File.Delete(f);
        var u = new Screen().Click("Yes").Click("OK", form => Screen.All(form).OfType<TextBox>().First(t => t.PasswordChar == '*').Text = "abc123").Click("OK");
        Assert.Equal(0, u.Main("unlock", box));
        Assert.Contains("Unlocked: ", u.Said);
        Assert.Equal("the plan", File.ReadAllText(f));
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
    public void ShredAFileAndRefuseTheHomeFolder()
    {
        var f = NewFile("old.txt", "gone soon");
        var s = new Screen().Click("Yes").Click("OK");
        s.Main("shred", f);
        Assert.False(File.Exists(f));

        var r = new Screen().Click("OK");
        r.Main("shred", Home);
        Assert.True(Directory.Exists(Home));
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

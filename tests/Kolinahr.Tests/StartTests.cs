using System.Windows.Forms;
using SpookyPlayer;
using static Kolinahr.Tests.Computer;

namespace Kolinahr.Tests;

/// <summary>Kolinahr.exe started as a program: a second start, --pin-stdin, another device's file, spookify, vlccache.</summary>
public class StartTests : IClassFixture<Computer>
{
    readonly Computer _c;
    public StartTests(Computer c) => _c = c;

    [Fact]
    public void ASecondStartHandsItsFilesToTheRunningPlayer() => OnUi(() =>
    {
        using var form = new PlayerForm();
        form.Show();
        Pump(300);
        // The running player holds its mutex as Program.Main does.
        using var hold = Start("mono", MonoCore, "hold", @"Local\KolinahrPlayer");
        Assert.Equal("held", hold.StandardOutput.ReadLine());
        using var second = StartPlayer(_c.Third);
        PumpUntil(() => second.HasExited, 30);
        Assert.Equal(0, second.ExitCode);
        var list = Field<ListBox>(form, "_list");
        PumpUntil(() => list.Items.Contains("third"));
        Assert.Equal("▶  third", Field<Label>(form, "_nowPlaying").Text);
        hold.StandardInput.Close();
    });

    [Fact]
    public void APinLockedBoxPlaysWithTheKeyOnStdin()
    {
        var pinKey = Helper(_c.Code + "\n", "pin", "abc123").Trim();
        var song = Path.Combine(Home, "locked.mp3");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "song.mp3"), song, true);
        Helper("", "pinmedia", song, pinKey);

        // With the key behind the PIN the player opens it and stays up with its window.
        using var player = StartPlayer(song + ".SPookY", "--pin-stdin");
        player.StandardInput.WriteLine(pinKey);
        player.StandardInput.Close();
        Assert.False(player.WaitForExit(6000));
        player.Kill();

        // Without it, the box can't open here: the another-device page, and the player ends by itself.
        using var without = StartPlayer(song + ".SPookY");
        Assert.True(without.WaitForExit(30000));
        Assert.Equal(0, without.ExitCode);
    }

    [Fact]
    public void AFileSealedToAnotherDeviceShowsTheAnotherDevicePage()
    {
        // Sealed to a node key that is not this computer's.
        var other = BitConverter.ToString(SpookyKeys.RecoveryCode.DeviceKey(SpookyKeys.RecoveryCode.New())).Replace("-", "").ToLowerInvariant();
        var data = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "song.mp3"));
        var foreign = Path.Combine(Home, "gift.mp3.SPookY");
        File.WriteAllBytes(foreign, SpookyDispatch.SpookyStamp.AddSelfTag(SpookyDispatch.SpookyOpener.SealToSelf(data, other, true), other));
        using var p = StartPlayer(foreign);
        Assert.True(p.WaitForExit(30000));
        Assert.Equal(0, p.ExitCode);
        Assert.Throws<Exception>(() => PlayerForm.LoadMedia(foreign));
    }

    [Fact]
    public void SpookifySealsARawSongTheSegmentsOpenHere()
    {
        var dir = Path.Combine(Home, "raw");
        Directory.CreateDirectory(dir);
        var mp3 = Path.Combine(dir, "tune.mp3");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "song.mp3"), mp3, true);
        using (var p = StartPlayer("spookify", mp3))
        {
            Assert.Contains("Spookified -> " + Path.Combine(dir, "tune.SPookY"), p.StandardOutput.ReadToEnd());
            p.WaitForExit();
        }
        var blob = File.ReadAllBytes(Path.Combine(dir, "tune.SPookY"));
        var raw = File.ReadAllBytes(mp3);
        var first = SpookySeg.OpenSegment(blob, 0, DeviceKey.Binding());
        Assert.Equal(raw.Take(49152), first);
        Assert.Equal((raw.Length + 49151) / 49152, SpookySeg.Count(blob));
        Assert.False(PlayerForm.LoadMedia(Path.Combine(dir, "tune.SPookY")).Video);

        using var again = StartPlayer("spookify", Path.Combine(dir, "tune.SPookY"));
        Assert.Contains("ALREADY a SPookY file", again.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void VlccacheRebuildsThePluginCacheAndEnds()
    {
        using var p = StartPlayer("vlccache");
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);
    }
}

using System.Diagnostics;
using System.Reflection;
using SpookyDispatch;

namespace GarroliaLink.Tests;

/// <summary>What the net48 core seals under Mono opens with the .NET 10 core.</summary>
public class MonoInteropTests
{
    static void UnderMono(string home, string how, string file)
    {
        var exe = typeof(MonoInteropTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "MonoCore").Value!;
        var psi = new ProcessStartInfo("mono") { UseShellExecute = false };
        foreach (var a in new[] { exe, how, file }) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void BoxesPiecesAndSelfTagsSealedUnderMonoOpenHere()
    {
        var home = Link.HomeWithKey();
        var node = DeviceKey.FindNodeKey()!;
        var f = Path.Combine(home, "song.txt");
        File.WriteAllText(f, "sealed under Mono");

        UnderMono(home, "box", f);
        var d = Outbox.TryLoad(f + ".SPookY");
        Assert.Equal(("song.txt", "sealed under Mono"), (d.Name, System.Text.Encoding.UTF8.GetString(d.Content)));

        UnderMono(home, "pieces", f);
        using (var r = new PieceLock.Reader(f + ".spk", node))
            Assert.Equal("sealed under Mono", System.Text.Encoding.UTF8.GetString(r.Next()));

        UnderMono(home, "tag", f);
        var tagged = File.ReadAllBytes(f + ".tag");
        Assert.Equal("sealed under Mono", System.Text.Encoding.UTF8.GetString(SpookyOpener.Open(SpookyStamp.CheckAndStrip(tagged, node), node)));
        tagged[^40] ^= 1;
        Assert.Throws<Exception>(() => SpookyStamp.CheckAndStrip(tagged, node));
    }
}

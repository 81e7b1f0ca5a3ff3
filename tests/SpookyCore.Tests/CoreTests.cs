using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using SpookyDispatch;
using SpookyKeys;

// The tests share this process's HOME (Mono reads it once; core.runsettings sets it), so they run one
// at a time and each starts by forgetting the keys there.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpookyCore.Tests;

/// <summary>The net48 core under Mono: it opens what GarroliaLink (.NET 10) seals, and the chip stand-in behind ChipKey.</summary>
public class CoreTests
{
    static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public CoreTests()
    {
        Assert.Contains("spooky-core-tests", Home);
        ChipKey.Forget();
    }

    /// <summary>Runs GarroliaLink (.NET 10) in this HOME with lines typed in.</summary>
    static string Link(string input, params string[] args)
    {
        var dll = typeof(CoreTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "GarroliaLink").Value!;
        var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
        psi.EnvironmentVariables["HOME"] = Home;
        using var p = Process.Start(psi)!;
        p.StandardInput.Write(input); p.StandardInput.Close();
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }

    /// <summary>GarroliaLink's key (LinuxKey) made from this code.</summary>
    static void LinuxKeyFor(string code) => Assert.Contains("Done.", Link(code + "\n", "setup", "restore", "--replace"));

    [Fact]
    public void WhatGarroliaLinkSealsOpensUnderMono()
    {
        LinuxKeyFor(RecoveryCode.New());
        var node = DeviceKey.FindNodeKey()!;
        var f = Path.Combine(Home, "note.txt");
        File.WriteAllText(f, "sealed by .NET 10");

        // lock: a self-tagged box, read both ways the programs read one.
        Assert.Contains("Locked:", Link("", "lock", f));
        var box = File.ReadAllBytes(f + ".SPookY");
        var body = SealBox.Open(SealBox.StripSelfTag(box, node)!, node);
        Assert.EndsWith("note.txtsealed by .NET 10", Encoding.UTF8.GetString(body));
        Assert.Equal(body, SpookyOpener.Open(SpookyStamp.CheckAndStrip(box, node), node));

        // outbox: the manifest box and its PieceLock piece files.
        var outPath = Link("", "outbox", Path.Combine(Home, "out"), f).Trim();
        var plain = SpookyOpener.Open(SpookyStamp.CheckAndStrip(File.ReadAllBytes(outPath), node), node);
        var m = System.Text.Json.JsonSerializer.Deserialize<SpookyOutbox.Manifest>(plain.AsSpan(7))!;
        var entry = Assert.Single(m.Entries);
        using (var r = new PieceLock.Reader(SpookyOutbox.EntryPath(outPath, entry), node))
            Assert.Equal("sealed by .NET 10", Encoding.UTF8.GetString(r.Next()));

        // Another computer's node key opens none of it.
        var other = Convert.ToHexString(RecoveryCode.DeviceKey(RecoveryCode.New())).ToLowerInvariant();
        Assert.Null(SealBox.StripSelfTag(box, other));
        Assert.ThrowsAny<Exception>(() => new PieceLock.Reader(SpookyOutbox.EntryPath(outPath, entry), other).Dispose());
    }

    [Fact]
    public void ChipKeyFromARecoveryCodeIsTheNodeKeyLinuxKeyGives()
    {
        var code = RecoveryCode.New();
        Assert.Null(ChipKey.Find());
        ChipKey.KeepFromCode(code);
        var chip = ChipKey.Find();
        Assert.Equal(Convert.ToHexString(RecoveryCode.DeviceKey(code)).ToLowerInvariant(), chip);

        LinuxKeyFor(code);
        Assert.Equal(chip, LinuxKey.Find());
        // The key file is sealed by the chip: it holds no plain copy of the key.
        Assert.DoesNotContain(chip!.ToUpperInvariant(), Convert.ToHexString(File.ReadAllBytes(Path.Combine(Home, ".config", ".sys_core", "cache.dk"))));

        ChipKey.Forget();
        Assert.Null(ChipKey.Find());
    }

    [Fact]
    public void PinUnlocksWithTheRightPinOnly()
    {
        var code = RecoveryCode.New();
        ChipKey.KeepFromCode(code);
        Assert.Equal(ChipKey.PinResult.NotSetUp, ChipKey.UnlockPin("abc123", out _));
        Assert.Throws<InvalidOperationException>(() => ChipKey.SetPinWithCode("abc123", RecoveryCode.New()));
        ChipKey.SetPinWithCode("abc123", code);
        Assert.True(ChipKey.HasPin());

        Assert.Equal(ChipKey.PinResult.Ok, ChipKey.UnlockPin("abc123", out var secret));
        Assert.Equal(32, secret!.Length);
        Assert.Equal(ChipKey.PinResult.Wrong, ChipKey.UnlockPin("abc124", out var none));
        Assert.Null(none);

        Assert.Equal(ChipKey.PinResult.Wrong, ChipKey.ChangePin("nope99", "xyz789"));
        Assert.Equal(ChipKey.PinResult.Ok, ChipKey.ChangePin("abc123", "xyz789"));
        Assert.Equal(ChipKey.PinResult.Ok, ChipKey.UnlockPin("xyz789", out var again));
        Assert.Equal(secret, again);
        Assert.Equal(ChipKey.PinResult.Wrong, ChipKey.UnlockPin("abc123", out _));
    }

    [Fact]
    public void SigningKeySignsAndKeepsItsPrivateHalf()
    {
        using var key = ChipKey.SigningKey(out bool created)!;
        Assert.True(created);
        var data = Encoding.UTF8.GetBytes("SPookY-offer-v1\nv=0");
        var sig = key.SignData(data, HashAlgorithmName.SHA256);
        Assert.Equal(64, sig.Length);

        using var check = ECDsa.Create();
        check.ImportSubjectPublicKeyInfo(key.ExportSubjectPublicKeyInfo(), out _);
        Assert.Equal(256, check.KeySize);
        Assert.True(check.VerifyData(data, sig, HashAlgorithmName.SHA256));
        Assert.False(check.VerifyData(Encoding.UTF8.GetBytes("SPookY-offer-v1\nv=1"), sig, HashAlgorithmName.SHA256));
        Assert.Throws<CryptographicException>(() => key.ExportPkcs8PrivateKey());

        using var same = ChipKey.SigningKey(out created)!;
        Assert.False(created);
        Assert.Equal(key.ExportSubjectPublicKeyInfo(), same.ExportSubjectPublicKeyInfo());
    }
}

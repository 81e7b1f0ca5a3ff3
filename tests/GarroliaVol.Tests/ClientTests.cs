using System.Diagnostics;

namespace GarroliaVol.Tests;

/// <summary>The mount/unmount command line, run as the program a user runs.</summary>
public class ClientTests
{
    internal static (int Code, string Out) Run(string tmp, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GarroliaVol.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        // The pipe lives in the temp folder, so each test gets a service of its own.
        psi.Environment["TMPDIR"] = tmp;
        using var p = Process.Start(psi)!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, text);
    }

    [Theory]
    [InlineData("mount", "E")]
    [InlineData("unmount")]
    public void TooFewArgumentsPrintTheUsage(params string[] args)
    {
        var (code, text) = Run(Path.GetTempPath(), args);
        Assert.Equal(2, code);
        Assert.StartsWith("usage: GarroliaVol " + args[0], text);
    }

    [Fact]
    public void NoServiceToReach()
    {
        var tmp = Directory.CreateTempSubdirectory().FullName;
        var (code, text) = Run(tmp, "mount", "E", "64");
        Assert.Equal(1, code);
        Assert.Contains("Could not reach the Garrolia Volume Service", text);
        Assert.Contains("Is it installed and running?", text);
    }
}

using System.Diagnostics;
using SpookyKeys;

// Tests here set HOME for this process (the key and the Rolodex live under it), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarroliaLink.Tests;

/// <summary>Runs GarroliaLink as a user does, each pretend computer a HOME of its own.</summary>
public static class Link
{
    public static string NewHome() => Directory.CreateTempSubdirectory("spooky-home-").FullName;

    public static Process Start(string home, IDictionary<string, string>? env, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false, WorkingDirectory = home };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GarroliaLink.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        return Process.Start(psi)!;
    }

    /// <summary>Run to the end with the given lines typed in; returns the exit code and all it printed.</summary>
    public static (int Code, string Out) Run(string home, string input, params string[] args)
    {
        using var p = Start(home, null, args);
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, text);
    }

    /// <summary>`setup`, typing back the code it shows. Returns the code and what it printed.</summary>
    public static (string Code, string Out) Setup(string home, params string[] more)
    {
        using var p = Start(home, null, ["setup", .. more]);
        string all = "", line;
        while ((line = p.StandardOutput.ReadLine()!) != null && !line.Contains("WRITE IT DOWN")) all += line + "\n";
        p.StandardOutput.ReadLine();
        var code = p.StandardOutput.ReadLine()!.Trim();
        p.StandardInput.WriteLine(code);
        all += p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (code, all);
    }

    /// <summary>This process acts as the computer whose home this is.</summary>
    public static void Be(string home) => Environment.SetEnvironmentVariable("HOME", home);

    /// <summary>A key made straight from a new recovery code, for tests whose subject is not setup.</summary>
    public static string HomeWithKey()
    {
        var home = NewHome();
        Be(home);
        LinuxKey.KeepFromCode(RecoveryCode.New());
        return home;
    }
}

using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using SpookyKeys;

// One pretend computer for the whole process (Mono reads HOME once; kolinahr.runsettings sets it).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// The starts come first: a player window made in this process keeps listening on the queue pipe after it closes.
[assembly: TestCollectionOrderer("Kolinahr.Tests.StartsFirst", "Kolinahr.Tests")]

namespace Kolinahr.Tests;

/// <summary>This process's HOME with a chip key, and media sealed the way Garrolia's lock seals it.</summary>
public sealed class Computer
{
    public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public readonly string Code = RecoveryCode.New();
    public readonly string Music, Song, Second, Video, Third;

    public Computer()
    {
        Assert.Contains("spooky-kolinahr-tests", Home);
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
        Directory.CreateDirectory(Home);
        Helper(Code + "\n", "chip");
        Music = Path.Combine(Home, "Music set");
        Directory.CreateDirectory(Music);
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        Song = Seal(Path.Combine(data, "song.mp3"), Path.Combine(Music, "song.mp3"));
        Second = Seal(Path.Combine(data, "song.mp3"), Path.Combine(Music, "second.mp3"));
        Third = Seal(Path.Combine(data, "song.mp3"), Path.Combine(Home, "third.mp3"));
        Video = Seal(Path.Combine(data, "clip.webm"), Path.Combine(Home, "clip.webm"));
    }

    string Seal(string from, string to, string how = "media")
    {
        File.Copy(from, to, true);
        Helper("", how, to);
        File.Delete(to);
        return to + ".SPookY";
    }

    public static readonly string MonoCore = typeof(Computer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "MonoCore").Value!;

    /// <summary>The MonoCore helper in this HOME.</summary>
    public static string Helper(string input, params string[] args)
    {
        using var p = Start("mono", new[] { MonoCore }.Concat(args).ToArray());
        p.StandardInput.Write(input); p.StandardInput.Close();
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return text;
    }

    public static Process Start(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Home };
        psi.EnvironmentVariables["HOME"] = Home;
        return Process.Start(psi)!;
    }

    /// <summary>Kolinahr.exe run as Garrolia runs it.</summary>
    public static Process StartPlayer(params string[] args) => Start("mono", new[] { Path.Combine(AppContext.BaseDirectory, "Kolinahr.exe") }.Concat(args).ToArray());

    /// <summary>Runs a test's forms on a UI thread of their own.</summary>
    public static void OnUi(Action body)
    {
        Exception? err = null;
        var t = new Thread(() => { try { body(); } catch (Exception e) { err = e; } });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
    }

    public static void PumpUntil(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("the window never got there");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static void Pump(int ms) { var end = DateTime.UtcNow.AddMilliseconds(ms); PumpUntil(() => DateTime.UtcNow > end); }

    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>A mouse button let go at x on a control, as the user does on the player's bars.</summary>
    public static void ReleaseAt(Control c, int x) =>
        typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, 5, 0) });
}

/// <summary>Runs the StartTests collection before the others.</summary>
public sealed class StartsFirst : Xunit.ITestCollectionOrderer
{
    public IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(IEnumerable<Xunit.Abstractions.ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName.Contains("StartTests") ? 0 : 1).ThenBy(c => c.DisplayName);
}

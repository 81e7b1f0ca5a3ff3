using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using SpookyKeys;

// One pretend computer for the whole process (Mono reads HOME once; garrolia.runsettings sets it).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garrolia.Tests;

/// <summary>
/// This process's HOME set up as Garrolia's setup and GarroliaLink's setup leave it (one recovery code),
/// the server stand-in, and Garrolia's agent running from the layout, as every command expects.
/// </summary>
public sealed class Computer : IDisposable
{
    public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public static readonly string Layout = Meta("Layout");
    public readonly string Code = RecoveryCode.New();
    public readonly string Server;
    public readonly int Port = FreePort();
    readonly Process _server, _agent;

    internal static string Meta(string key) => typeof(Computer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value!;

    public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    public Computer()
    {
        Assert.Contains("spooky-garrolia-tests", Home);
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
        Directory.CreateDirectory(Home);
        ChipKey.KeepFromCode(Code);
        Link(Code + "\n", "setup", "restore");
        Server = "http://127.0.0.1:" + FreePort();
        Environment.SetEnvironmentVariable("SPOOKY_SERVER", Server);
        _server = Start("dotnet", Meta("Server"), "--urls", Server);
        _agent = Start("mono", Path.Combine(Layout, "Garrolia.exe"), "agent");
        using var http = new HttpClient();
        for (int i = 0; i < 100; i++) { try { http.GetAsync("http://127.0.0.1:" + Port + "/spooky/call/hello").Wait(); break; } catch { Thread.Sleep(200); } }
    }

    public void Dispose()
    {
        // What the agent started (deliveries still waiting for an answer) goes with it.
        try { using var kids = Process.Start(new ProcessStartInfo("pkill", "-P " + _agent.Id) { UseShellExecute = false })!; kids.WaitForExit(); } catch { }
        foreach (var p in new[] { _agent, _server }) { try { p.Kill(); } catch { } p.Dispose(); }
    }

    /// <summary>This computer's PIN, abc123, set with its recovery code unless it is set already.</summary>
    public void HavePin() { if (!ChipKey.HasPin()) ChipKey.SetPinWithCode("abc123", Code); }

    /// <summary>A file of this name, in a folder of its own under this HOME.</summary>
    public static string NewFile(string name, byte[] bytes)
    {
        var dir = Path.Combine(Home, "files-" + Guid.NewGuid().ToString("n").Substring(0, 6));
        Directory.CreateDirectory(dir);
        var f = Path.Combine(dir, name);
        File.WriteAllBytes(f, bytes);
        return f;
    }

    public static string NewFile(string name, string text) => NewFile(name, System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>A program started in this HOME, with this computer's server and agent port.</summary>
    public Process Start(string file, params string[] args) => StartIn(Home, Port, file, args);

    /// <summary>The same, in another pretend computer's HOME with its agent's port.</summary>
    public Process StartIn(string home, int port, string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = home };
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["SPOOKY_SERVER"] = Server ?? "";
        psi.EnvironmentVariables["GARROLIA_AGENT_PORT"] = port.ToString();
        return Process.Start(psi)!;
    }

    /// <summary>
    /// Garrolia.exe from the layout as its own program, a person pressing Enter (each window's default
    /// button) once a window is up, as many times as given; its exit code.
    /// </summary>
    public int Garrolia(int enters, params string[] args)
    {
        using var p = Start("mono", new[] { Path.Combine(Layout, "Garrolia.exe") }.Concat(args).ToArray());
        for (int i = 0; i < enters && !p.WaitForExit(2500); i++) X("key Return");
        if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("Garrolia " + string.Join(" ", args) + " didn't end"); }
        return p.ExitCode;
    }

    /// <summary>xdotool run with these arguments; the lines it printed.</summary>
    static string[] X(string args)
    {
        using var x = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var lines = x.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        x.WaitForExit();
        return lines;
    }

    /// <summary>The windows up now whose title matches.</summary>
    public static string[] Windows(string title) => X("search --onlyvisible --name \"" + title + "\"");

    /// <summary>A person waiting for a window of that title that wasn't up before, then pressing these keys (typing the text first); whether it came up.</summary>
    public static bool Answer(string title, string[] before, string text, string keys = "Return")
    {
        bool up = false;
        for (int i = 0; i < 300 && !(up = Windows(title).Except(before).Any()); i++) Thread.Sleep(200);
        if (text != "") X("type --delay 40 \"" + text + "\"");
        X("key --delay 100 " + keys);
        return up;
    }

    /// <summary>A person clicking the control whose text matches, once it is up (under Mono each control is an X window named by its text).</summary>
    public static void ClickOn(string text)
    {
        for (int i = 0; i < 300 && Windows(text).Length == 0; i++) Thread.Sleep(200);
        X("mousemove --window " + Windows(text).First() + " 10 10 click 1");
    }

    /// <summary>Garrolia.exe from the layout as its own program, a person typing this into the first window of that title it shows and pressing Enter.</summary>
    public Process Typing(string window, string text, params string[] args)
    {
        var before = Windows(window);
        var p = Start("mono", new[] { Path.Combine(Layout, "Garrolia.exe") }.Concat(args).ToArray());
        Answer(window, before, text);
        return p;
    }

    /// <summary>A person pressing Enter every two seconds (each window's default button), until disposed.</summary>
    public static IDisposable PressEnter()
    {
        var stop = new CancellationTokenSource();
        new Thread(() =>
        {
            while (!stop.Token.WaitHandle.WaitOne(2000)) X("key Return");
        }) { IsBackground = true }.Start();
        return stop;
    }

    /// <summary>Another pretend computer: a HOME of its own, its chip key and GarroliaLink's made from one new recovery code, as Garrolia's setup makes them.</summary>
    public string Another(string who)
    {
        var home = Path.Combine(Path.GetTempPath(), "spooky-garrolia-" + who + "-" + Guid.NewGuid().ToString("n").Substring(0, 6));
        Directory.CreateDirectory(home);
        var code = RecoveryCode.New() + "\n";
        using (var chip = StartIn(home, 0, "mono", Meta("MonoCore"), "chip")) { chip.StandardInput.Write(code); chip.StandardInput.Close(); chip.WaitForExit(); }
        using (var setup = LinkIn(home, code, "setup", "restore")) setup.WaitForExit();
        return home;
    }

    /// <summary>GarroliaLink from the layout in that HOME, given this input.</summary>
    public Process LinkIn(string home, string input, params string[] args)
    {
        var p = StartIn(home, 0, Path.Combine(Layout, "GarroliaLink", "GarroliaLink.exe"), args);
        p.StandardInput.Write(input); p.StandardInput.Close();
        return p;
    }

    /// <summary>A file of that HOME, locked by its GarroliaLink; the box.</summary>
    public string LockedIn(string home, string name)
    {
        File.WriteAllText(Path.Combine(home, name), "for " + name);
        using (var p = LinkIn(home, "", "lock", Path.Combine(home, name))) p.WaitForExit();
        return Path.Combine(home, name + ".SPookY");
    }

    /// <summary>A process whose command line passes the test (and, given a HOME, that runs in it), waited for up to ten seconds.</summary>
    public static Process? Running(Func<string, bool> commandLine, string? home = null)
    {
        for (int i = 0; i < 50; i++)
        {
            var found = Directory.GetDirectories("/proc").FirstOrDefault(d =>
            {
                try { return commandLine(File.ReadAllText(d + "/cmdline")) && (home == null || File.ReadAllText(d + "/environ").Contains("HOME=" + home + "\0")); } catch { return false; }
            });
            if (found != null) return Process.GetProcessById(int.Parse(Path.GetFileName(found)));
            Thread.Sleep(200);
        }
        return null;
    }

    /// <summary>The Kolinahr that a Garrolia started, found by its command line.</summary>
    public static Process? Player(string commandLine) => Running(cmd => cmd.Contains("Kolinahr.exe") && cmd.Contains(commandLine));

    /// <summary>The agent's own web API: the status and the JSON it answers.</summary>
    public (int, JsonElement) Agent(string method, string path, object? body = null)
    {
        using var http = new HttpClient();
        var url = "http://127.0.0.1:" + Port + path;
        var r = method == "GET" ? http.GetAsync(url).Result : http.PostAsync(url, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).Result;
        return ((int)r.StatusCode, JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.Clone());
    }

    /// <summary>GarroliaLink from the layout, run to the end.</summary>
    public string Link(string input, params string[] args)
    {
        using var p = LinkIn(Home, input, args);
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }
}

/// <summary>
/// The printer, a device: a CUPS server of the test's own (Debian's cupsd) on a socket in a temp folder, with
/// one raw queue, Paper, whose jobs go to /dev/null. Its page log has a line for each job printed.
/// </summary>
public sealed class Printer : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "spooky-printer-" + Guid.NewGuid().ToString("n").Substring(0, 6));
    readonly Process _cupsd;
    string Socket => Path.Combine(_dir, "cups.sock");

    public Printer()
    {
        foreach (var d in new[] { "spool", "tmp", "cache", "state" }) Directory.CreateDirectory(Path.Combine(_dir, d));
        File.WriteAllText(Path.Combine(_dir, "cups-files.conf"), string.Concat(new[] { "ServerRoot ", "RequestRoot spool", "TempDir tmp", "CacheDir cache", "StateDir state", "ErrorLog error_log", "PageLog page_log" }
            .Select(l => l.Split(' ')[0] + " " + Path.Combine(_dir, l.Split(' ')[1]) + "\n")));
        File.WriteAllText(Path.Combine(_dir, "cupsd.conf"), "Listen " + Socket + "\nWebInterface No\nBrowsing No\n<Location />\n  Order allow,deny\n  Allow all\n</Location>\n" +
            "<Policy default>\n  <Limit All>\n    Order allow,deny\n    Allow all\n  </Limit>\n</Policy>\n");
        _cupsd = Process.Start(new ProcessStartInfo("/usr/sbin/cupsd", "-f -c " + _dir + "/cupsd.conf -s " + _dir + "/cups-files.conf") { UseShellExecute = false })!;
        for (int i = 0; i < 50 && !File.Exists(Socket); i++) Thread.Sleep(100);
        using (var add = Process.Start(new ProcessStartInfo("lpadmin", "-h " + Socket + " -p Paper -E -v file:///dev/null -m raw") { UseShellExecute = false, RedirectStandardError = true })!)
            add.WaitForExit();
        Environment.SetEnvironmentVariable("CUPS_SERVER", Socket);
    }

    /// <summary>The page log: a line a job.</summary>
    public string Printed
    {
        get { var log = Path.Combine(_dir, "page_log"); for (int i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100); return File.Exists(log) ? File.ReadAllText(log) : ""; }
    }

    public void Dispose() { Environment.SetEnvironmentVariable("CUPS_SERVER", null); try { _cupsd.Kill(); } catch { } _cupsd.Dispose(); }
}

using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace GarroliaLink.Tests;

/// <summary>A GarroliaLink run answered at its prompts, as a person at the console would.</summary>
public sealed class Term : IDisposable
{
    readonly Process _p;
    readonly StringBuilder _out = new();
    int _seen;

    public Term(string home, string server, params string[] args)
    {
        _p = Link.Start(home, new Dictionary<string, string> { ["SPOOKY_SERVER"] = server }, args);
        var t = new Thread(() =>
        {
            var buf = new char[4096]; int n;
            while ((n = _p.StandardOutput.Read(buf, 0, buf.Length)) > 0) lock (_out) _out.Append(buf, 0, n);
        }) { IsBackground = true };
        t.Start();
    }

    public string Output { get { lock (_out) return _out.ToString(); } }

    /// <summary>Wait for the pattern past what was matched before; returns its first group.</summary>
    public string Expect(string pattern, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            lock (_out)
            {
                var m = new Regex(pattern).Match(_out.ToString(), _seen);
                if (m.Success) { _seen = m.Index + m.Length; return m.Groups.Count > 1 ? m.Groups[1].Value : m.Value; }
            }
            Thread.Sleep(50);
        }
        throw new Exception("never saw /" + pattern + "/ in:\n" + Output);
    }

    public void Send(string line) { _p.StandardInput.WriteLine(line); _p.StandardInput.Flush(); }

    public int Exit(int seconds = 60)
    {
        if (!_p.WaitForExit(seconds * 1000)) throw new Exception("still running:\n" + Output);
        _p.WaitForExit();
        return _p.ExitCode;
    }

    /// <summary>Confirm the safety code for a device not yet known, and file it under this person.</summary>
    public string ConfirmNew(string name, string email)
    {
        var code = Expect(@"SAFETY CODE:\s+([\d-]+)");
        Expect(@"\(Y/N\): "); Send("Y");
        Expect("name or organization: "); Send(name);
        Expect("Their email: "); Send(email);
        Expect("again to confirm: "); Send(email);
        return code;
    }

    public void Dispose() { try { _p.Kill(true); } catch { } _p.Dispose(); }
}

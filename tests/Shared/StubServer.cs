using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SpookyTests;

/// <summary>The server stand-in (stubs/server) run as a process on a free loopback port.</summary>
public sealed class StubServer : IDisposable
{
    readonly Process _p;
    readonly System.Text.StringBuilder _log = new();
    public string Url { get; }

    public StubServer() : this(Array.Empty<string>()) { }

    /// <summary>One with settings of its own, such as --OfferSeconds.</summary>
    public static StubServer With(params string[] settings) => new(settings);

    StubServer(string[] settings)
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        var dll = Path.Combine(AppContext.BaseDirectory, "SpookyServer.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { dll, "--urls", Url }.Concat(settings)) psi.ArgumentList.Add(a);
        _p = Process.Start(psi)!;
        _p.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _p.BeginOutputReadLine();
        using var http = new HttpClient();
        for (int i = 0; i < 100; i++)
        {
            try { http.GetAsync(Url + "/api/link/offer/0").Wait(); return; } catch { Thread.Sleep(100); }
        }
        throw new Exception("the server stand-in did not start");
    }

    public string Log { get { lock (_log) return _log.ToString(); } }

    public void Dispose() { try { _p.Kill(true); } catch { } _p.Dispose(); }
}

using System.IO.Pipes;
using System.Security.Principal;
using System.Text.RegularExpressions;
using DokanNet;
using DokanNet.Logging;
using Microsoft.Extensions.Hosting;

namespace GarroliaVol;

/// <summary>
/// Runs as a Windows service.
///
/// The service owns the volumes (RAM is allocated to the service, not to a
/// login session, so drives outlive the app). SPookY asks for a drive by
/// talking to this pipe, which is reachable only by authenticated users.
/// </summary>
internal static class Program
{
    public const string PipeName = "GarroliaVol";
    public const string ServiceName = "GarroliaVol";

    static async Task<int> Main(string[] args)
    {
        // Client mode: a command-line mount/unmount (for the demo and for
        // scripting) goes over the same pipe the UI uses.
        if (args.Length > 0 && (args[0].Equals("mount", StringComparison.OrdinalIgnoreCase)
                             || args[0].Equals("unmount", StringComparison.OrdinalIgnoreCase)))
            return await ClientMain(args);

        // Any other arguments fall through to service mode.
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = ServiceName);
        builder.Services.AddHostedService<MountWorker>();
        await builder.Build().RunAsync();
        return 0;
    }

    static async Task<int> ClientMain(string[] args)
    {
        string cmd;
        if (args[0].Equals("mount", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Length < 3) { Console.WriteLine("usage: GarroliaVol mount <letter> <MB>"); return 2; }
            // Arguments are passed on unchecked, and the service validates them. No label is sent,
            // so the service uses GARROLIA.
            cmd = $"MOUNT {args[1]} {args[2]}";
        }
        else
        {
            if (args.Length < 2) { Console.WriteLine("usage: GarroliaVol unmount <letter>"); return 2; }
            cmd = $"UNMOUNT {args[1]}";
        }

        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            // Waits up to 5000 ms; a timeout throws and is reported by the catch below.
            pipe.Connect(5000);
            var sw = new StreamWriter(pipe) { AutoFlush = true };
            var sr = new StreamReader(pipe);
            await sw.WriteLineAsync(cmd);
            var reply = await sr.ReadLineAsync();
            Console.WriteLine(reply ?? "(no reply)");
            // Exit code 0 only for an OK reply, 1 for an error reply or no reply, 2 for usage
            // errors.
            return reply != null && reply.StartsWith("OK") ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Could not reach the Garrolia Volume Service: {ex.Message}");
            Console.WriteLine("Is it installed and running? (sc.exe query GarroliaVol)");
            return 1;
        }
    }
}

internal class MountWorker : BackgroundService
{
    // Mounts are owned here in the service process: the RAM is allocated to
    // the service, not to a login session, so killing the app does not kill
    // the drive. The app process is just a client — close it and the drives
    // survive.
    private static readonly object _lock = new();
    /// <summary>
    /// Keyed by the upper-cased letter from TryLetter, so "d" and "D" name the same entry. Read and
    /// written only under _lock.
    /// </summary>
    private static readonly Dictionary<char, (DokanInstance Instance, RamFs Fs)> _mounts = new();
    private static Dokan? _dokan;

    public override async Task StopAsync(CancellationToken ct)
    {
        lock (_lock)
        {
            // A failing Dispose is swallowed so WipeAll still runs and the remaining drives still
            // get torn down.
            foreach (var m in _mounts.Values) { try { m.Instance.Dispose(); } catch { } m.Fs.WipeAll(); }
            _mounts.Clear();
        }
        await base.StopAsync(ct);
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                // Each connection gets a new pipe instance, which the finally block below
                // disposes, so requests are served one at a time.
                server = CreatePipe();
                await server.WaitForConnectionAsync(stop);
                await Handle(server);
            }
            catch (OperationCanceledException) { continue; }
            catch { /* keep the service running across one bad round-trip */ }
            finally { server?.Dispose(); }
        }
    }

    private static NamedPipeServerStream CreatePipe()
    {
        var acl = new System.IO.Pipes.PipeSecurity();
        // Authenticated users — the local user's token, which is what
        // SPookY runs as. Deny to other tokens by not mentioning them. They may connect but not
        // create instances of this pipe, so none of them can stand in for the service.
        acl.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
            System.IO.Pipes.PipeAccessRights.ReadWrite
            | System.IO.Pipes.PipeAccessRights.ReadExtendedAttributes | System.IO.Pipes.PipeAccessRights.WriteExtendedAttributes
            | System.IO.Pipes.PipeAccessRights.ReadAttributes | System.IO.Pipes.PipeAccessRights.WriteAttributes
            | System.IO.Pipes.PipeAccessRights.ReadPermissions,
            System.Security.AccessControl.AccessControlType.Allow));
        acl.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            System.IO.Pipes.PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(Program.PipeName,
            PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            0 /* inBufferSize */, 0 /* outBufferSize */, acl);
    }

    private static async Task Handle(NamedPipeServerStream server)
    {
        var sr = new StreamReader(server);
        var sw = new StreamWriter(server) { AutoFlush = true };
        var line = await sr.ReadLineAsync();
        var reply = Execute(line);
        await sw.WriteLineAsync(reply);
        // Waits until the client has read the reply, because ExecuteAsync disposes the pipe
        // straight after Handle returns.
        try { server.WaitForPipeDrain(); } catch { /* client gone */ }
    }

    private static string Execute(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return "ERR empty command";
        // Splits on single spaces only, so a label can never contain a space. After the whitespace
        // check, p always has at least one element.
        var p = line.Trim().Split((char[])[' '], StringSplitOptions.RemoveEmptyEntries);
        switch (p[0].ToUpperInvariant())
        {
            case "MOUNT":
                {
                    if (p.Length != 3 && p.Length != 4) return "ERR usage: MOUNT <letter> <MB> [label]";
                    // TryLetter rejects the system-adjacent A/B/C letters so a
                    // request can never shadow C: or the real system drives.
                    if (!TryLetter(p[1], out char letter)) return "ERR bad drive letter";
                    if (!int.TryParse(p[2], out int mb) || mb < 1 || mb > 8192) return "ERR size out of range (1-8192 MB)";
                    string mount = letter + ":";
                    // Refuses any letter that already resolves to a root, whether or not this
                    // service mounted it.
                    if (System.IO.Directory.Exists(mount + "\\")) return $"ERR {mount} already in use";
                    // The label is upper-cased before the regex, so lowercase input is accepted.
                    string label = p.Length == 4 ? p[3].ToUpperInvariant() : "GARROLIA";
                    // Restricts the mounted-volume label to alnum + dash,
                    // no path separators or control characters.
                    if (label.Length > 16 || !Regex.IsMatch(label, @"^[A-Z0-9-]+$")) return "ERR bad label";
                    lock (_lock)
                    {
                        try
                        {
                            // One Dokan instance is created on first mount and shared by all later
                            // mounts.
                            _dokan ??= new Dokan(new NullLogger());
                            // The cast to long comes before multiplying: 8192 MB is 8192 * 1024 *
                            // 1024 = 8,589,934,592 bytes, past int.MaxValue (2,147,483,647).
                            var fs = new RamFs((long)mb * 1024 * 1024, label);
                            var inst = new DokanInstanceBuilder(_dokan)
                                .ConfigureOptions(o => { o.MountPoint = letter + @":\"; o.Options = DokanOptions.AltStream; })
                                .Build(fs);
                            // Polls for up to 50 x 100 ms = 5 s for the drive to appear. This
                            // sleeps while holding _lock, so other mount and unmount requests wait
                            // behind it.
                            for (int i = 0; i < 50 && !System.IO.Directory.Exists(mount + "\\"); i++)
                                System.Threading.Thread.Sleep(100);
                            // On timeout nothing is recorded in _mounts, so the instance and its
                            // RAM are released here or not at all.
                            if (!System.IO.Directory.Exists(mount + "\\"))
                            {
                                try { inst.Dispose(); } catch { }
                                fs.WipeAll();
                                return "ERR mount failed (is Dokany installed?)";
                            }
                            // Only successful mounts are recorded, and UNMOUNT acts only on
                            // recorded letters, so it cannot remove a drive this service did not
                            // create.
                            _mounts[letter] = (inst, fs);
                        }
                        catch (Exception ex) { return "ERR mount failed: " + ex.Message; }
                    }
                    return $"OK mounted {mount}";
                }
            case "UNMOUNT":
                {
                    if (p.Length != 2) return "ERR usage: UNMOUNT <letter>";
                    if (!TryLetter(p[1], out char letter)) return "ERR bad drive letter";
                    string mount = letter + ":";
                    lock (_lock)
                    {
                        if (_mounts.TryGetValue(letter, out var m))
                        {
                            try { m.Instance.Dispose(); } catch { }
                            m.Fs.WipeAll();
                            _mounts.Remove(letter);
                            return $"OK unmounted {mount}";
                        }
                    }
                    return $"ERR no SPookY drive at {mount}";
                }
            default:
                return "ERR unknown command";
        }
    }

    private static bool TryLetter(string s, out char letter)
    {
        letter = '\0';
        // Accepts both "D" and "D:".
        s = s.TrimEnd(':');
        if (s.Length != 1 || !char.IsLetter(s[0])) return false;
        char l = char.ToUpperInvariant(s[0]);
        // A/B/C are blocked: never let a client mount over the system drives.
        if (l is 'A' or 'B' or 'C') return false;
        letter = l;
        return true;
    }
}

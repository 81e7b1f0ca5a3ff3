using System.Diagnostics;
using System.IO.Pipes;

namespace GarroliaVol.Tests;

/// <summary>The service started as a process, asked through its own client and straight on the pipe.</summary>
public class ServiceTests
{
    static string Ask(string tmp, string line)
    {
        // A rooted name is the pipe's own path; the service's pipe sits in its temp folder.
        using var pipe = new NamedPipeClientStream(".", Path.Combine(tmp, "CoreFxPipe_GarroliaVol"), PipeDirection.InOut);
        pipe.Connect(5000);
        var sw = new StreamWriter(pipe) { AutoFlush = true };
        sw.WriteLine(line);
        return new StreamReader(pipe).ReadLine()!;
    }

    [Fact]
    public void ServiceMountsAndUnmountsThroughTheClient()
    {
        var tmp = Directory.CreateTempSubdirectory().FullName;
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = tmp };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GarroliaVol.dll"));
        psi.Environment["TMPDIR"] = tmp;
        using var svc = Process.Start(psi)!;
        try
        {
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(tmp, "CoreFxPipe_GarroliaVol")); i++) Thread.Sleep(100);

            Assert.Equal((0, "OK mounted E:\n"), ClientTests.Run(tmp, "mount", "E", "64"));
            Assert.True(Directory.Exists(Path.Combine(tmp, "E:\\")));
            Assert.Equal((1, "ERR E: already in use\n"), ClientTests.Run(tmp, "mount", "E", "64"));
            Assert.Equal((1, "ERR bad drive letter\n"), ClientTests.Run(tmp, "mount", "C", "64"));
            Assert.Equal((1, "ERR size out of range (1-8192 MB)\n"), ClientTests.Run(tmp, "mount", "F", "9000"));
            Assert.Equal((0, "OK unmounted E:\n"), ClientTests.Run(tmp, "unmount", "E"));
            Assert.False(Directory.Exists(Path.Combine(tmp, "E:\\")));
            Assert.Equal((1, "ERR no SPookY drive at G:\n"), ClientTests.Run(tmp, "unmount", "G"));

            Assert.Equal("OK mounted F:", Ask(tmp, "MOUNT F 64 GARROLIA-S1"));
            Assert.Equal("ERR bad label", Ask(tmp, "MOUNT G 64 BAD/LABEL"));
            Assert.Equal("ERR usage: MOUNT <letter> <MB> [label]", Ask(tmp, "MOUNT G"));
            Assert.Equal("ERR unknown command", Ask(tmp, "FORMAT F"));
            Assert.Equal("OK unmounted F:", Ask(tmp, "unmount f:"));
        }
        finally { svc.Kill(); }
    }
}

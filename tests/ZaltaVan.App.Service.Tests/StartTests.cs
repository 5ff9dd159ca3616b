/*
 * Runs the built service as a child process twice on the same fresh data and temp folders, and
 * stops it each time with SIGINT through libc kill. Each run waits on the named pipe for one
 * config call. The first run's InstanceID must appear in the saved config file and come back
 * unchanged from the second run. The log files and the crash-dump folder show what start and
 * shutdown did. OnTemp swaps TMPDIR in this process only while the channel is created, so the
 * client reaches the child's pipe rather than the fixture's.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Xunit;
using ZaltaVan.Core.External.GrpcDotNetNamedPipes;
using ZaltaVanGrpcAPI;

namespace ZaltaVan.App.Service.Tests;

[Collection("service")]
public class StartTests
{
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    /// <summary>
    /// The signal number of SIGINT on Linux.
    /// </summary>
    private const int SigInt = 2;

    [Fact]
    public void BuiltProgramServesThePipeKeepsItsInstanceIdAndStopsOnSigint()
    {
        var root = Directory.CreateTempSubdirectory("zaltavan-start-").FullName;
        var data = Path.Combine(root, "data");
        var tmp = Directory.CreateDirectory(Path.Combine(root, "tmp")).FullName;
        // Crash dumps left by earlier runs, oldest first: the start keeps the 30 newest.
        var dumps = Directory.CreateDirectory(Path.Combine(data, "ZaltaVan", "Service", "Dumps")).FullName;
        // 32 files written 10 ms apart get distinct timestamps in name order. Keeping the 30
        // newest removes crash00 and crash01.
        for (var i = 0; i < 32; i++)
        {
            File.WriteAllText(Path.Combine(dumps, $"crash{i:D2}.dmp"), "dump");
            Thread.Sleep(10);
        }

        var first = RunOnce(data, tmp);
        var configFile = Path.Combine(data, "ZaltaVan", "Config", "zaltavan.config");
        Assert.Contains(first, File.ReadAllText(configFile));
        var log = string.Concat(Directory.GetFiles(Path.Combine(data, "ZaltaVan", "Service", "Logs"), "*.log")
            .Select(File.ReadAllText));
        Assert.Contains("The service is exiting", log);
        Assert.Contains("[SHUTDOWN] OnShutdown completed", log);
        // The PowerModeChanged subscription fails here, and the start is expected to log this and
        // carry on.
        Assert.Contains("Failed to subscribe to SystemEvents.PowerModeChanged", log);
        Assert.Equal(30, Directory.GetFiles(dumps).Length);
        Assert.False(File.Exists(Path.Combine(dumps, "crash01.dmp")));

        // A second start on the same data folder reports the same InstanceID.
        Assert.Equal(first, RunOnce(data, tmp));
    }

    /// <summary>Starts the program, reads its InstanceID through the pipe, stops it with SIGINT.</summary>
    private static string RunOnce(string data, string tmp)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ZaltaVan.App.Service.dll"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // Only the child gets these folders; the fixture's service in this process keeps its own.
        start.Environment["XDG_DATA_HOME"] = data;
        start.Environment["TMPDIR"] = tmp;
        using var process = Process.Start(start)!;
        try
        {
            var client = new ZaltaVanGrpcApp.ZaltaVanGrpcAppClient(OnTemp(tmp, () => new NamedPipeChannel(".", "ZaltaVanApp")));
            // WithWaitForReady plus a 60 s deadline lets the call wait while the child is still
            // starting and opening its pipe.
            var config = client.RpcGetServiceConfig(new Empty(),
                new CallOptions(deadline: DateTime.UtcNow.AddSeconds(60)).WithWaitForReady());
            return config.InstanceID;
        }
        finally
        {
            // In finally so the child is stopped even when the call fails. WaitForExit fails the
            // test if SIGINT has not ended the child within 60 s.
            kill(process.Id, SigInt);
            Assert.True(process.WaitForExit(60_000));
        }
    }

    /// <summary>The channel finds the socket under the temp folder that the child was given.</summary>
    private static T OnTemp<T>(string tmp, Func<T> create)
    {
        var saved = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", tmp);
        try
        {
            return create();
        }
        finally
        {
            // Restored so the fixture's client and later channels keep using the fixture's temp
            // folder.
            Environment.SetEnvironmentVariable("TMPDIR", saved);
        }
    }
}

using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Xunit;
using ZaltaVan.Connect.Service.Properties;
using ZaltaVan.Core.Native;
using ZaltaVanGrpcAPI;

namespace ZaltaVan.App.Service.Tests;

[Collection("service")]
public class FeedbackTests(ServiceFixture fixture)
{
    private readonly ZaltaVanGrpcApp.ZaltaVanGrpcAppClient _client = fixture.Client;

    [Fact]
    public void BuildArchivesTheChosenFoldersAndDownloadStreamsIt()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "setup.log"), "setup");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "notes");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(ApplicationEx.SvcDumpFolderPath).FullName, "crash.dmp"), "dump");
        // A log still open for writing, as the service's own log is.
        using var log = new FileStream(Path.Combine(ApplicationEx.SvcLogsFolderPath, "held.log"), FileMode.Create, FileAccess.Write, FileShare.Read);
        log.Write("service"u8);
        log.Flush();

        _client.RpcFeedbackStart(new Empty());
        var status = Build(true, true, dir, dir);
        Assert.Equal(100, status.Progress);

        var (zip, size) = Download();
        Assert.Equal(status.FileSize, size);
        Assert.Equal("service", Read(zip, "DumpDirectoryLogs/held.log"));
        Assert.Equal("notes", Read(zip, "DumpAppDirectoryLogs/notes.txt"));
        Assert.Equal("setup", Read(zip, "DumpDirectoryInstallerLogs/setup.log"));
        Assert.Null(zip.GetEntry("DumpDirectoryInstallerLogs/notes.txt"));
        Assert.Equal("dump", Read(zip, "DumpDirectoryCrashDumps/crash.dmp"));
    }

    [Fact]
    public void DisableLogsCollectionKeepsEveryLogOut()
    {
        using var restore = ServiceFixture.Setting(s => s.DisableLogsCollection = true);
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "app.log"), "app");
        File.WriteAllText(Path.Combine(ApplicationEx.SvcLogsFolderPath, "kept-out.log"), "log");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(ApplicationEx.SvcDumpFolderPath).FullName, "crash.dmp"), "dump");

        _client.RpcFeedbackStart(new Empty());
        Build(true, true, dir, dir);

        var entries = Download().Zip.Entries.Select(e => e.FullName).ToList();
        Assert.Contains("DumpDirectoryCrashDumps/crash.dmp", entries);
        Assert.All(entries, e => Assert.StartsWith("DumpDirectoryCrashDumps/", e));
    }

    [Fact]
    public void StartAndFinishDropTheBuiltArchive()
    {
        _client.RpcFeedbackStart(new Empty());
        Build(false, false, "", "");
        _client.RpcFeedbackStart(new Empty());
        var error = Assert.Throws<RpcException>(() => Download());
        Assert.Equal(StatusCode.NotFound, error.StatusCode);

        Assert.True(Build(false, false, "", "").FileSize > 0);
        _client.RpcFeedbackFinish(new Empty());
        var status = _client.RpcFeedbackGetStatus(new Empty());
        Assert.False(status.Finished);
        Assert.Equal(0, status.FileSize);
    }

    [Fact]
    public void SendPostsTheFieldsAndTheArchive()
    {
        _client.RpcFeedbackStart(new Empty());
        var built = Build(true, false, "", "");
        _client.RpcFeedbackSend(new RpcFeedbackSendRequest { Name = "Ann", Email = "ann@example.com", Message = "It broke", IncludeAttachment = true });
        Assert.True(WaitForEnd().Finished);

        // FeedbackUrl points at the fixture's web stand-in, which stores each post.
        var stored = Directory.GetDirectories(fixture.Web.Folder, "feedback-*").Single();
        var fields = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(stored, "fields.json")))!;
        Assert.Equal(["Ann", "ann@example.com", Settings.Default.InstanceID.ToString(), "It broke"],
            [fields["name"], fields["email"], fields["instance-id"], fields["message"]]);
        Assert.Equal(built.FileSize, new FileInfo(Path.Combine(stored, fields["attachment"])).Length);
    }

    [Fact]
    public void SendAnswered500Fails()
    {
        var port = FreePort();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        listener.GetContextAsync().ContinueWith(c =>
        {
            c.Result.Response.StatusCode = 500;
            c.Result.Response.Close();
        });
        using var url = ServiceFixture.Setting(s => s.FeedbackUrl = $"http://127.0.0.1:{port}/");

        _client.RpcFeedbackStart(new Empty());
        _client.RpcFeedbackSend(new RpcFeedbackSendRequest { Message = "m" });
        var status = WaitForEnd();
        Assert.Equal(unchecked((int)0xc00f0001), status.Status);
        Assert.False(status.Finished);
        Assert.Contains("500", status.Message);
    }

    [Fact]
    public async Task CancelStopsARunningSend()
    {
        // It takes the connection and never answers.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        try
        {
            using var url = ServiceFixture.Setting(s => s.FeedbackUrl = $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/");
            _client.RpcFeedbackStart(new Empty());
            _client.RpcFeedbackSend(new RpcFeedbackSendRequest { Message = "m" });
            using var connection = await server.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.False(_client.RpcFeedbackGetStatus(new Empty()).Finished);

            _client.RpcFeedbackCancel(new Empty());
            var status = WaitForEnd();
            Assert.True(status.Canceled);
            Assert.False(status.Finished);
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public void ProhibitFeedbackRefusesEveryCall()
    {
        using var restore = ServiceFixture.Setting(s => s.ProhibitFeedback = true);
        Action[] calls =
        [
            () => _client.RpcFeedbackStart(new Empty()),
            () => _client.RpcFeedbackBuild(new RpcFeedbackBuildRequest()),
            () => _client.RpcFeedbackSend(new RpcFeedbackSendRequest()),
            () => _client.RpcFeedbackGetStatus(new Empty()),
            () => _client.RpcFeedbackCancel(new Empty()),
            () => _client.RpcFeedbackFinish(new Empty()),
            () => Download()
        ];
        Assert.All(calls, call => Assert.Equal(StatusCode.PermissionDenied, Assert.Throws<RpcException>(call).StatusCode));
    }

    private RpcFeedbackStatus Build(bool logs, bool dumps, string appData, string appTemp)
    {
        _client.RpcFeedbackBuild(new RpcFeedbackBuildRequest { IncludeLogs = logs, IncludeDumps = dumps, AppDataDirectory = appData, AppTempDirectory = appTemp });
        var status = WaitForEnd();
        Assert.True(status.Finished, status.Message);
        return status;
    }

    /// <summary>Polls until the operation ends; the last answer is read again so its fields agree.</summary>
    private RpcFeedbackStatus WaitForEnd()
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var status = _client.RpcFeedbackGetStatus(new Empty());
            if (status.Finished || status.Canceled || status.Status != 0)
            {
                return _client.RpcFeedbackGetStatus(new Empty());
            }

            Assert.True(DateTime.UtcNow < until, "The feedback operation did not end");
            Thread.Sleep(50);
        }
    }

    private (ZipArchive Zip, long Size) Download()
    {
        var bytes = new MemoryStream();
        using var call = _client.RpcFeedbackDownload(new Empty());
        while (call.ResponseStream.MoveNext(CancellationToken.None).GetAwaiter().GetResult())
        {
            bytes.Write(call.ResponseStream.Current.Data.Span);
        }

        bytes.Position = 0;
        return (new ZipArchive(bytes), bytes.Length);
    }

    private static string Read(ZipArchive zip, string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

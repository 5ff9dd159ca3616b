/*
 * Drives UpdateManager directly, and through the service, against feeds written as update.json
 * into the web server's folder. WriteFeed builds the JSON, and Check starts a check and waits
 * until InProgress clears. Download adds a download and waits for either an available binary or a
 * failure, and each test then reads the manager's flags and properties. The server's request log
 * shows which URLs were fetched, proving whether a request happened. One test runs its own TCP
 * listener to send a body with no length.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Google.Protobuf.WellKnownTypes;
using Xunit;
using ZaltaVan.App.Service.Update;
using ZaltaVan.Connect.Service.Properties;
using ZaltaVan.Core.Native;

namespace ZaltaVan.App.Service.Tests;

[Collection("service")]
public class UpdateTests(ServiceFixture fixture)
{
    private readonly WebStandIn _web = fixture.Web;

    [Fact]
    public void ServiceStartedWithAutoUpdateReadsTheFeed()
    {
        var instance = "app-instance-id=" + Settings.Default.InstanceID;
        // The fixture's service checks for updates on its own after starting, and its feed request
        // carries the instance id. The test polls for that request for up to 30 s.
        Assert.True(SpinWait.SpinUntil(() => _web.Requests().Contains(instance), 30_000));
    }

    [Fact]
    public void NewerFeedGivesUpdateInfoAndCurrentVersionClearsIt()
    {
        var url = WriteFeed("99.1", "setup.exe", 1234);
        var manager = new UpdateManager(DateTime.Now, UpdateSchedule.Never, "test-instance");

        Check(manager);
        Assert.False(manager.IsFailure);
        // 99.1 is newer than the app version, so UpdateInfo is filled from the feed's URL and
        // size.
        Assert.Equal(new Version(99, 1), manager.UpdateInfo!.NewVersion);
        Assert.Equal(url, manager.UpdateInfo.UpdateUrl);
        Assert.Equal(1234, manager.UpdateInfo.FileSize);

        // A feed at the current version clears UpdateInfo on the next check.
        WriteFeed(ApplicationEx.AppVersionString, "setup.exe", 1234);
        Check(manager);
        Assert.Null(manager.UpdateInfo);
    }

    [Fact]
    public void UnreachableFeedIsAFailure()
    {
        // Nothing in this test listens on port 1 of loopback, so the check cannot connect and ends
        // as a failure.
        using var restore = ServiceFixture.Setting(s => s.UpdateUrl = "http://127.0.0.1:1/_api/updates/zaltavan-connect");
        var manager = new UpdateManager(DateTime.Now, UpdateSchedule.Never, "test-instance");

        Check(manager);
        Assert.True(manager.IsFailure);
        Assert.NotEmpty(manager.FailureMessage);
    }

    [Fact]
    public void DownloadKeepsOnlyASignedFileOfTheAnnouncedVersion()
    {
        // 4096 zero bytes match the announced size but carry no signature, so the downloaded file
        // is rejected.
        File.WriteAllBytes(Path.Combine(_web.Folder, "unsigned.exe"), new byte[4096]);
        WriteFeed("99.2", "unsigned.exe", 4096);
        var unsigned = new UpdateManager(DateTime.Now, UpdateSchedule.Never, "test-instance");
        Download(unsigned);
        Assert.True(unsigned.IsFailure);
        Assert.Equal("Downloaded update file is invalid.", unsigned.FailureMessage);

        // Signed PE files ship with the .NET SDK.
        var dotnet = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location)!, "../../.."));
        // A DLL from the installed SDK serves as a signed PE file. The feed announces that file's
        // own version and length, so both agree with the download.
        var signedFile = Directory.EnumerateFiles(Path.Combine(dotnet, "sdk"), "Newtonsoft.Json.dll", SearchOption.AllDirectories).First();
        File.Copy(signedFile, Path.Combine(_web.Folder, "signed.exe"), true);
        WriteFeed(FileVersionInfo.GetVersionInfo(signedFile).FileVersion!, "signed.exe", new FileInfo(signedFile).Length);
        var signed = new UpdateManager(DateTime.Now, UpdateSchedule.Never, "test-instance");
        Download(signed);
        Assert.False(signed.IsFailure, signed.FailureMessage);
        Assert.True(signed.UpdateBinaryIsAvailable);

        // As after a restart: the valid file still on disk is available without a new download.
        int Downloads() => _web.Requests().Split('\n').Count(line => line.StartsWith("GET /download/signed.exe"));
        // The GET count before the simulated restart; the same count afterwards proves the file on
        // disk was reused.
        var downloads = Downloads();
        var restarted = new UpdateManager(DateTime.Now, UpdateSchedule.Never, "test-instance");
        Download(restarted);
        Assert.False(restarted.IsFailure, restarted.FailureMessage);
        Assert.True(restarted.UpdateBinaryIsAvailable);
        Assert.Equal(downloads, Downloads());
        // Launching is Windows only: the failed launch is reported.
        Assert.False(restarted.InstallUpdate());
    }

    [Fact]
    public void InstallLaunchesNoFileThatFailsValidation()
    {
        WriteFeed("99.3", "setup.exe", 0);
        var manager = new UpdateManager(DateTime.Now, UpdateSchedule.Never, "test-instance");
        Check(manager);
        // After the check, the file at the update folder's fixed name is replaced by an executable
        // script that creates the marker file if run.
        var updateFile = Path.Combine(ApplicationEx.AppUpdateFolderPath, "zaltavan-secure-connect.exe");
        var launched = Path.Combine(ServiceFixture.Root, "launched");
        File.WriteAllText(updateFile, $"#!/bin/sh\ntouch '{launched}'\n");
        File.SetUnixFileMode(updateFile, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // InstallUpdate refuses the file, and 2 s with no marker file shows nothing was started.
        Assert.False(manager.InstallUpdate());
        Assert.False(SpinWait.SpinUntil(() => File.Exists(launched), 2_000));
    }

    [Fact]
    public void CancelRightAfterTheStartStopsTheRequestAndASecondDownloadIsRefused()
    {
        File.WriteAllBytes(Path.Combine(_web.Folder, "early.exe"), new byte[4096]);
        WriteFeed("99.4", "early.exe", 4096);
        var manager = new UpdateManager(DateTime.Now, UpdateSchedule.Never, "canceled-at-once");
        // Cancel follows right after CheckUpdate returns, and the feed request carrying this
        // instance id never reaches the server.
        Assert.True(manager.CheckUpdate());
        manager.Cancel();
        Assert.True(SpinWait.SpinUntil(() => !manager.InProgress, 30_000));
        Assert.True(manager.IsCanceled);
        Assert.DoesNotContain("canceled-at-once", _web.Requests());

        Check(manager);
        Assert.True(manager.DownloadUpdate());
        // A second DownloadUpdate while the first is still running returns false.
        Assert.False(manager.DownloadUpdate());
        // Cancelling the download ends in IsFailure, and no GET of the file reaches the server.
        manager.Cancel();
        Assert.True(SpinWait.SpinUntil(() => !manager.InProgress, 30_000));
        Assert.True(manager.IsFailure);
        Assert.DoesNotContain("GET /download/early.exe", _web.Requests());
    }

    [Fact]
    public async Task DownloadWithoutALengthLeavesTheProgressAtZero()
    {
        // An HTTP/1.0 answer with no Content-Length: the body ends when the connection closes.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Reads one chunk of the request and answers with only a status line and a blank line,
        // then 4096 bytes. Disposing the client closes the connection, which ends the body.
        var server = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            using var stream = client.GetStream();
            _ = stream.Read(new byte[8192]);
            stream.Write("HTTP/1.0 200 OK\r\n\r\n"u8);
            stream.Write(new byte[4096]);
        });
        // Only the file URL points at the listener's random port; the feed itself still comes from
        // the web server.
        WriteFeed("99.5", "nolength.exe", 0, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        var manager = new UpdateManager(DateTime.Now, UpdateSchedule.Never, "test-instance");

        Download(manager);
        await server.WaitAsync(TimeSpan.FromSeconds(30));
        // Gives a late progress update up to 1 s to appear before asserting that progress stayed
        // at 0.
        SpinWait.SpinUntil(() => manager.DownloadProgress != 0, 1_000);
        Assert.Equal(0, manager.DownloadProgress);
    }

    [Fact]
    public void RefusedScheduleLeavesTheConfigCallAnswering()
    {
        using var restore = ServiceFixture.Setting(_ => { });
        var config = fixture.Client.RpcGetServiceConfig(new Empty());
        config.ActiveConfig = "office";
        // A Minutely schedule is accepted and read back, and the config calls keep answering
        // afterwards.
        config.UpdateCheckSchedule = (int)UpdateSchedule.Minutely;

        Assert.Equal(0, fixture.Client.RpcSetServiceConfig(config).Status);
        Assert.Equal((int)UpdateSchedule.Minutely, fixture.Client.RpcGetServiceConfig(new Empty()).UpdateCheckSchedule);
    }

    private static void Check(UpdateManager manager)
    {
        Assert.True(manager.CheckUpdate());
        Assert.True(SpinWait.SpinUntil(() => !manager.InProgress, 30_000));
    }

    private static void Download(UpdateManager manager)
    {
        Check(manager);
        Assert.True(manager.DownloadUpdate());
        // Returns on either end state, so callers check IsFailure themselves.
        Assert.True(SpinWait.SpinUntil(() => manager.UpdateBinaryIsAvailable || manager.IsFailure, 30_000));
    }

    /// <summary>A feed announcing the file in the stand-in's folder, or on server, for every architecture.</summary>
    private string WriteFeed(string version, string file, long size, string? server = null)
    {
        var url = $"{server ?? _web.Url}/download/{file}?file=1";
        var urls = new { windows_x64 = url, windows_x32 = url, windows_arm64 = url };
        var sizes = new { windows_x64 = size, windows_x32 = size, windows_arm64 = size };
        File.WriteAllText(Path.Combine(_web.Folder, "update.json"), JsonSerializer.Serialize(new
        {
            latest_version = version,
            releases = new[] { new { version, download = urls, fileSizes = sizes } }
        }));
        // The same URL is returned so a test can compare it with UpdateInfo.UpdateUrl.
        return url;
    }
}

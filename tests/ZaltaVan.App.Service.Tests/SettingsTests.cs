/*
 * Checks the service config RPCs end to end. A full config is written through the client, then the
 * static Settings.Default and a fresh read show which values the service stored, clamped or
 * replaced. Tests that change settings wrap themselves in ServiceFixture.Setting, so the shared
 * service returns to its earlier settings afterwards.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Xunit;
using ZaltaVan.App.Service.Sentry;
using ZaltaVan.Connect.Service.Properties;
using ZaltaVanGrpcAPI;

namespace ZaltaVan.App.Service.Tests;

[Collection("service")]
public class SettingsTests(ServiceFixture fixture)
{
    private readonly ZaltaVanGrpcApp.ZaltaVanGrpcAppClient _client = fixture.Client;

    [Fact]
    public void SetConfigIsReadBackWithItsClampsAndAdjustments()
    {
        // An empty change still snapshots all settings, so everything this test writes is undone
        // when restore is disposed.
        using var restore = ServiceFixture.Setting(_ => { });
        var config = _client.RpcGetServiceConfig(new Empty());
        config.ActiveConfig = "office";
        config.LogLimit = 5000;
        config.ConnectionTimeout = 45;
        // ConnectionTimeout 45 and an empty AllowedIPs are sent so the asserts below can show what
        // the service puts in their place.
        config.AllowedIPs = "";
        config.DisallowedApps = "game.exe";
        config.Jc = 4;
        config.EnableAnalytics = true;
        // A client may leave the timestamp unset; the saved one stays.
        var lastUpdateCheck = config.LastUpdateCheck;
        config.LastUpdateCheck = null;

        Assert.Equal(0, _client.RpcSetServiceConfig(config).Status);
        // Crash reports are gated live by EnableAnalytics.
        Assert.True(SentrySupport.IsEnabled);
        // Reset so the static flag does not carry into other tests of the collection.
        SentrySupport.IsEnabled = false;
        // AdjustConfigParametersLocked changes the values in memory only, and again after each reload.
        Assert.Equal(0, Settings.Default.ConnectionTimeout);
        Assert.Equal("0.0.0.0/0,::/0", Settings.Default.AllowedIPs);

        var read = _client.RpcGetServiceConfig(new Empty());
        Assert.Equal("office", read.ActiveConfig);
        Assert.Equal("game.exe", read.DisallowedApps);
        Assert.Equal(4, read.Jc);
        // 5000 was sent and 1000 comes back, which is the clamp on LogLimit.
        Assert.Equal(1000, read.LogLimit);
        Assert.Equal(0, read.ConnectionTimeout);
        // Matches the value read before it was cleared, because the null was sent.
        Assert.Equal(lastUpdateCheck, read.LastUpdateCheck);
    }

    [Fact]
    public void ZeroConfigIsRefused()
    {
        var error = Assert.Throws<RpcException>(() =>
            _client.RpcSetServiceConfig(new RpcProtoServiceConfig { LastUpdateCheck = new Timestamp() }));
        Assert.Equal(StatusCode.InvalidArgument, error.StatusCode);
    }

    [Fact]
    public void ProhibitConfigUpdateRefusesTheChange()
    {
        using var restore = ServiceFixture.Setting(s => s.ProhibitConfigUpdate = true);
        var config = _client.RpcGetServiceConfig(new Empty());
        config.ActiveConfig = "changed";

        var error = Assert.Throws<RpcException>(() => _client.RpcSetServiceConfig(config));
        Assert.Equal(StatusCode.PermissionDenied, error.StatusCode);
        // Reads again to show the refused change was not stored.
        Assert.NotEqual("changed", _client.RpcGetServiceConfig(new Empty()).ActiveConfig);
    }
}

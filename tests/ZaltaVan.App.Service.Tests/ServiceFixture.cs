/*
 * Starts the app service in-process once for the "service" test collection. Environment variables
 * first move its data and temp folders under Root, and settings are redirected to a portable
 * config file there. The update and feedback URLs are then pointed at the local web server before
 * the host starts. Tests reach the service through Client on the named pipe, and they use Setting
 * to change settings for one test with a restore afterwards.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;
using ZaltaVan.App.Service;
using ZaltaVan.App.Service.PortableSettings;
using ZaltaVan.Connect.Service.Properties;
using ZaltaVan.Core.External.GrpcDotNetNamedPipes;
using ZaltaVan.Core.Native;
using ZaltaVanGrpcAPI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZaltaVan.App.Service.Tests;

/// <summary>
/// The service as Program builds it, on data and a temp folder of this test run, with a client on
/// its pipe. Settings.Default, the folders and the pipe are process-wide.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    public static readonly string Root = Directory.CreateTempSubdirectory("zaltavan-tests-").FullName;

    private readonly IHost _host;

    public ServiceFixture()
    {
        // Set before the settings folder, the host and the pipe channel are created below, so
        // everything they place under these variables lands inside Root.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(Root, "tmp")).FullName);

        // The file name and folder are set before ApplyProvider and Save, so settings are read
        // from and written to zaltavan.config in the app config folder.
        PortableSettingsProvider.SettingsFileName = "zaltavan.config";
        PortableSettingsProviderBase.SettingsDirectory = ApplicationEx.AppConfigFolderPath;
        PortableSettingsProvider.ApplyProvider(Settings.Default);

        Web = new WebStandIn(Path.Combine(Root, "web"));
        // Saved before the host starts, so the service uses the local server's address from its
        // first request on.
        Settings.Default.UpdateUrl = Web.Url + "/_api/updates/zaltavan-connect";
        Settings.Default.FeedbackUrl = Web.Url + "/_api/feedback";
        Settings.Default.Save();

        _host = Host.CreateDefaultBuilder()
            .ConfigureServices(services =>
            {
                services.AddSingleton<ZaltaVanAppService>();
                services.AddHostedService<WindowsBackgroundService>();
            })
            .Build();
        // IHost.Start returns after the hosted services have started, so the pipe is served before
        // Client is used.
        _host.Start();
        AppService = _host.Services.GetRequiredService<ZaltaVanAppService>();
        Client = new ZaltaVanGrpcApp.ZaltaVanGrpcAppClient(new NamedPipeChannel(".", "ZaltaVanApp"));
    }

    public ZaltaVanAppService AppService { get; }

    public WebStandIn Web { get; }

    public ZaltaVanGrpcApp.ZaltaVanGrpcAppClient Client { get; }

    /// <summary>Saves a change to the settings and undoes it when the returned scope ends.</summary>
    internal static IDisposable Setting(Action<Settings> change)
    {
        // Snapshots every property value, not just the one being changed. The returned scope
        // writes all of them back and then saves.
        var saved = Settings.Default.PropertyValues.Cast<System.Configuration.SettingsPropertyValue>()
            .ToDictionary(v => v.Name, v => v.PropertyValue);
        change(Settings.Default);
        Settings.Default.Save();
        return new Scope(() =>
        {
            foreach (var (name, value) in saved)
            {
                Settings.Default[name] = value;
            }

            Settings.Default.Save();
        });
    }

    public void Dispose()
    {
        // Stops the service before the web server it talks to is killed.
        _host.StopAsync().Wait();
        _host.Dispose();
        Web.Dispose();
    }

    private sealed class Scope(Action end) : IDisposable
    {
        public void Dispose() => end();
    }
}

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>;

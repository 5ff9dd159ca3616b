using System.Configuration;

namespace ZaltaVan.App.Service.PortableSettings;

public sealed class PortableSettingsProvider : PortableSettingsProviderBase
{
    public static string SettingsFileName { get; set; } = "user.config";

    protected override string SettingsFilePath => Path.Combine(SettingsDirectory, SettingsFileName);

    /// <summary>
    /// Binds every property of the given settings to this provider; the statics of both classes must
    /// be set first. The values are read on the first access or on the caller's Reload.
    /// </summary>
    public static void ApplyProvider(params ApplicationSettingsBase[] settingsList)
    {
        foreach (var settings in settingsList)
        {
            var provider = new PortableSettingsProvider();
            provider.Initialize(null, null);
            settings.Providers.Clear();
            settings.Providers.Add(provider);
            foreach (SettingsProperty property in settings.Properties)
            {
                property.Provider = provider;
            }
        }
    }
}

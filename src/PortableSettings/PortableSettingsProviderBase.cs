using System.Collections.Specialized;
using System.Configuration;
using System.Xml.Linq;

namespace ZaltaVan.App.Service.PortableSettings;

/// <summary>
/// Keeps every setting of the bound ApplicationSettingsBase in one XML file,
/// SettingsDirectory/SettingsFileName: read on Reload, written on Save, created when missing.
/// </summary>
public abstract class PortableSettingsProviderBase : SettingsProvider
{
    /// <summary>
    /// AllRoaming and LegacyFormat are taken from the caller's setup; this provider keeps one file in
    /// one layout, roaming or not, so neither changes what it writes.
    /// </summary>
    public static bool AllRoaming { get; set; }

    public static bool LegacyFormat { get; set; }

    public static string SettingsDirectory { get; set; }

    protected abstract string SettingsFilePath { get; }

    public override string ApplicationName { get; set; } = "ZaltaVan";

    public override void Initialize(string name, NameValueCollection config)
    {
        base.Initialize(string.IsNullOrEmpty(name) ? GetType().Name : name, config);
    }

    public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
    {
        var stored = ReadFile();
        var values = new SettingsPropertyValueCollection();
        foreach (SettingsProperty property in collection)
        {
            var value = new SettingsPropertyValue(property);
            // A value missing from the file keeps the property's default.
            if (stored.TryGetValue(property.Name, out var serialized))
            {
                value.SerializedValue = serialized;
                value.IsDirty = false;
            }

            values.Add(value);
        }

        return values;
    }

    public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
    {
        var stored = ReadFile();
        // Only changed values are written; the others keep what the file holds, or their default.
        foreach (SettingsPropertyValue value in collection)
        {
            if (!value.IsDirty) continue;
            stored[value.Name] = value.SerializedValue?.ToString() ?? string.Empty;
            value.IsDirty = false;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)!);
        new XDocument(new XElement("settings",
                stored.Select(x => new XElement("setting", new XAttribute("name", x.Key), x.Value))))
            .Save(SettingsFilePath);
    }

    private Dictionary<string, string> ReadFile()
    {
        if (!File.Exists(SettingsFilePath))
        {
            return new Dictionary<string, string>();
        }

        return XDocument.Load(SettingsFilePath).Root!.Elements("setting")
            .ToDictionary(x => (string)x.Attribute("name")!, x => x.Value);
    }
}

using System.Text;

namespace ZaltaVan.Core;

/// <summary>
/// Profiles kept as WireGuard-style text files "&lt;name&gt;.conf" in one folder, which is created on
/// the first save. Names are plain file names, so no call reaches a file outside the folder.
/// </summary>
public class ZaltaVanProfileManager(string folder)
{
    private const string Extension = ".conf";

    /// <summary>The names found by the last Load, sorted; each Load assigns a new list.</summary>
    public List<string> Profiles { get; private set; } = [];

    public void Load()
    {
        Profiles = Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*" + Extension)
                .Select(Path.GetFileNameWithoutExtension)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList()
            : [];
    }

    public string LoadProfileToString(string name)
    {
        return File.ReadAllText(ExistingPathOf(name));
    }

    /// <summary>
    /// Parses [Section] headers and their "Key = Value" lines; blank lines and # comments are skipped.
    /// Throws InvalidDataException for a line outside a section, a line without '=' or no [Interface].
    /// </summary>
    public ZaltaVanProfile LoadProfileFromString(string name, string body)
    {
        var profile = new ZaltaVanProfile(name);
        var lines = body.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                profile.Sections.Add((line[1..^1].Trim(), []));
                continue;
            }

            if (profile.Sections.Count == 0)
                throw new InvalidDataException($"Profile '{name}', line {i + 1}: outside a section");

            var eq = line.IndexOf('=');
            if (eq < 0)
                throw new InvalidDataException($"Profile '{name}', line {i + 1}: no '='");

            // Values such as base64 keys may end in '=', so only the first one splits.
            profile.Sections[^1].Entries.Add((line[..eq].Trim(), line[(eq + 1)..].Trim()));
        }

        if (!profile.Sections.Any(s => s.Name.Equals("Interface", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException($"Profile '{name}' has no [Interface] section");

        return profile;
    }

    /// <summary>Writes the sections back as text, creating or replacing the profile's file.</summary>
    public void SaveProfileToFile(ZaltaVanProfile profile)
    {
        var path = PathOf(profile.Name);
        var text = new StringBuilder();
        foreach (var (section, entries) in profile.Sections)
        {
            if (text.Length > 0)
                text.AppendLine();
            text.AppendLine($"[{section}]");
            foreach (var (key, value) in entries)
                text.AppendLine($"{key} = {value}");
        }

        Directory.CreateDirectory(folder);
        File.WriteAllText(path, text.ToString());
    }

    public void ImportProfileFromString(string name, string body)
    {
        var profile = LoadProfileFromString(name, body);
        if (File.Exists(PathOf(name)))
            throw new IOException($"Profile '{name}' already exists");

        SaveProfileToFile(profile);
    }

    /// <summary>Copies the profile to the first free name "&lt;name&gt; (N)", N from 1.</summary>
    public void DuplicateProfile(string name)
    {
        var path = ExistingPathOf(name);
        var n = 1;
        while (File.Exists(PathOf($"{name} ({n})")))
            n++;

        File.Copy(path, PathOf($"{name} ({n})"));
    }

    /// <summary>File.Move refuses with IOException when newName is taken.</summary>
    public void RenameProfile(string name, string newName)
    {
        File.Move(ExistingPathOf(name), PathOf(newName));
    }

    public void RemoveProfile(string name)
    {
        File.Delete(ExistingPathOf(name));
    }

    private string PathOf(string name)
    {
        // '\\' is refused on every platform, as it is a separator on Windows.
        if (string.IsNullOrEmpty(name) || name == ".." || name.Contains('\\')
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException($"'{name}' is not a valid profile name", nameof(name));

        return Path.Combine(folder, name + Extension);
    }

    private string ExistingPathOf(string name)
    {
        var path = PathOf(name);
        if (!File.Exists(path))
            throw new FileNotFoundException($"Profile '{name}' not found", path);

        return path;
    }
}

/// <summary>A parsed profile: its name and its sections ([Interface], [Peer], ...) in file order.</summary>
public class ZaltaVanProfile(string name)
{
    public string Name { get; } = name;

    public List<(string Name, List<(string Key, string Value)> Entries)> Sections { get; } = [];
}

namespace ZaltaVan.Core;

// SKELETON: replaced by the profiles issue's work.
public class ZaltaVanProfileManager
{
    public ZaltaVanProfileManager(string folder) { }
    public List<string> Profiles { get; } = new();
    public void Load() => throw new NotImplementedException();
    public string LoadProfileToString(string name) => throw new NotImplementedException();
    public ZaltaVanProfile LoadProfileFromString(string name, string body) => throw new NotImplementedException();
    public void SaveProfileToFile(ZaltaVanProfile profile) => throw new NotImplementedException();
    public void ImportProfileFromString(string name, string body) => throw new NotImplementedException();
    public void DuplicateProfile(string name) => throw new NotImplementedException();
    public void RenameProfile(string name, string newName) => throw new NotImplementedException();
    public void RemoveProfile(string name) => throw new NotImplementedException();
}

public class ZaltaVanProfile { }

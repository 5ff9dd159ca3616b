namespace ZaltaVan.App.Service.Licensing;

// SKELETON: replaced by the licensing issue's work.
public class LicenseStore
{
    public LicenseStore(string root, string folderName, LicenseRecord? rec = null) => throw new NotImplementedException();
    public LicenseRecord? Base { get; private set; }
    public List<LicenseRecord> Overlays { get; } = new();
    public List<string> Warnings { get; } = new();
    public EffectiveLicense? Effective => throw new NotImplementedException();
    public static LicenseResult LoadFromBase64AndVerify(string encoded, LicenseSignatureVerifier verifier, out LicenseRecord rec) => throw new NotImplementedException();
    public LicenseResult LoadFromFolder() => throw new NotImplementedException();
    public void SaveLicense(LicenseRecord rec) => throw new NotImplementedException();
    public void Delete() => throw new NotImplementedException();
    public LicenseRecord? FindOverlayLicense(string licenseId) => throw new NotImplementedException();
    public void RemoveOverlayLicense(string licenseId) => throw new NotImplementedException();
    public void EncryptLicenses() => throw new NotImplementedException();
}

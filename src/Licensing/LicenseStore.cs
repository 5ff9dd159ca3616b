/*
 * Loads, verifies and stores the licenses of one folder. LoadFromFolder reads the base file and
 * then every other .dlic through ReadLicense. ReadLicense decrypts each file with the shared key
 * from ReadOrCreateKey and hands the text to LoadFromBase64AndVerify, which decodes the JSON,
 * rebuilds its canonical text and checks the signature. A verified base goes into Base before any
 * overlay is read, because FitOverlay compares each overlay with it; overlays that fit go to
 * Overlays and the rest to Warnings. SaveLicense, EncryptLicenses and RemoveOverlayLicense write
 * or delete the encrypted files.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ZaltaVan.Core.Native;
using static ZaltaVan.App.Service.Nlog.CommonLoggers;

namespace ZaltaVan.App.Service.Licensing;

/// <summary>
/// One license folder: the base in zaltavan-base.dlic and each overlay in &lt;LicenseId&gt;.dlic, each
/// file the encoded license encrypted with AES under a key kept in SvcConfigFolderPath.
/// </summary>
public class LicenseStore
{
    private const string ProductId = "zaltavan-secure-connect";
    private const string BaseFileName = "zaltavan-base.dlic";
    private const string KeyFileName = "license.key";
    /// <summary>
    /// One verifier shared by every store; ReadLicense uses it for each file.
    /// </summary>
    private static readonly LicenseSignatureVerifier Verifier = new LicenseSignatureVerifier();
    private readonly string _folder;

    /// <summary>
    /// A record passed here becomes Base without any check, and Overlays stay empty until
    /// LoadFromFolder runs.
    /// </summary>
    public LicenseStore(string root, string folderName, LicenseRecord? rec = null)
    {
        _folder = Path.Combine(root, folderName);
        Base = rec;
    }

    public LicenseRecord? Base { get; private set; }

    public List<LicenseRecord> Overlays { get; } = new List<LicenseRecord>();

    public List<string> Warnings { get; } = new List<string>();

    /// <summary>
    /// A later maintenance end extends a perpetual base's contract; seat add-ons add their delta.
    /// </summary>
    public EffectiveLicense? Effective
    {
        get
        {
            if (Base == null)
            {
                return null;
            }

            // Example: a perpetual base ending at A with maintenance overlays ending at B and C,
            // both later than A, yields the later of B and C. A maintenance end before A is
            // skipped, so overlays never shorten the contract, and a subscription base keeps its
            // own end.
            var until = Base.ContractUntil;
            if (Base.Kind == LicenseKind.Perpetual)
            {
                foreach (var m in Overlays.Where(o => o.Kind == LicenseKind.Maintenance && o.ContractUntil > until))
                {
                    until = m.ContractUntil;
                }
            }

            // Example: a base of 10 seats with add-ons of +5 and +3 gives 18; a null base count or
            // a null delta counts as 0.
            var seats = (Base.Seats ?? 0) + Overlays.Where(o => o.Kind == LicenseKind.SeatAddon).Sum(o => o.SeatsDelta ?? 0);
            return new EffectiveLicense(Base, until, seats, Base.Metric);
        }
    }

    /// <summary>
    /// Decodes base64 (standard or URL-safe) licence JSON and checks its signature over the
    /// canonical JSON. rec is filled as far as decoding got.
    /// </summary>
    public static LicenseResult LoadFromBase64AndVerify(string encoded, LicenseSignatureVerifier verifier, out LicenseRecord rec)
    {
        rec = null;
        var key = StringHelpers.NormalizeBase64(encoded ?? string.Empty);
        if (key.Length == 0)
        {
            return new LicenseResult(LicenseCode.LIC_FILE_EMPTY, "License is empty");
        }

        byte[] json;
        try
        {
            // URL-safe characters are mapped back to the standard alphabet before decoding.
            var b64 = key.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of 4: a 10-character key gets (4 - 10 % 4) % 4 = 2 '=' signs, and
            // a 12-character key gets (4 - 0) % 4 = 0.
            json = Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
        }
        catch (FormatException)
        {
            return new LicenseResult(LicenseCode.LIC_INVALID_BASE64_STRING, "License is not base64");
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return new LicenseResult(LicenseCode.LIC_FILE_INVALID_JSON, "License is not a JSON object");
            }

            rec = doc.RootElement.Deserialize<LicenseRecord>();
            // Key keeps the normalized text, which SaveLicense later encrypts back to disk.
            rec.Key = key;
            // The signature is checked against this rebuilt text, not the decoded bytes, so key
            // order and whitespace in the stored JSON do not affect the result.
            rec.CanonicalJson = Canonicalize(doc.RootElement);
        }
        catch (JsonException ex)
        {
            return new LicenseResult(LicenseCode.LIC_FILE_INVALID_JSON, $"License is not valid JSON: {ex.Message}");
        }

        if (string.IsNullOrEmpty(rec.Sig))
        {
            return new LicenseResult(LicenseCode.LIC_SIG_MISSING, "License has no signature");
        }

        bool verified;
        try
        {
            // An exception from the verifier counts as a bad signature instead of escaping to the
            // caller.
            verified = verifier.Verify(rec.CanonicalJson, rec.Sig);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"License signature could not be checked: {ex.Message}");
            verified = false;
        }

        if (!verified)
        {
            return new LicenseResult(LicenseCode.LIC_SIG_ERR, "License signature is not valid");
        }

        // A correctly signed license for another product is still refused here.
        if (rec.ProductId != ProductId)
        {
            return new LicenseResult(LicenseCode.LIC_PRODUCT_NOT_SUPPORTED, $"License is for product {rec.ProductId}");
        }

        // Only the two base kinds need ContractUntil; overlay kinds pass without it.
        if (rec.Kind is (LicenseKind.Perpetual or LicenseKind.Subscription) && rec.ContractUntil == null)
        {
            return new LicenseResult(LicenseCode.LIC_BASE_CONTRACT_MISSING, "Base license has no contract_until");
        }

        return LicenseResult.OkResult();
    }

    /// <summary>
    /// The object without "sig", keys in ordinal order, no whitespace.
    /// </summary>
    private static string Canonicalize(JsonElement root)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // Relaxed escaping writes characters such as non-ASCII letters unescaped, and that choice
        // changes the bytes the signature is checked over.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            // Only top-level keys are sorted; WriteTo writes nested objects and arrays in their
            // original order.
            foreach (var p in root.EnumerateObject().Where(p => p.Name != "sig").OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                p.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// Loads and verifies the base; overlays that fail or do not fit are left out with a warning.
    /// </summary>
    public LicenseResult LoadFromFolder()
    {
        if (!Directory.Exists(_folder))
        {
            return new LicenseResult(LicenseCode.LIC_FOLDER_MISSING, "License folder is missing", _folder);
        }

        var basePath = Path.Combine(_folder, BaseFileName);
        if (!File.Exists(basePath))
        {
            return new LicenseResult(LicenseCode.LIC_BASE_MISSING, "Base license is missing", basePath);
        }

        var result = ReadLicense(basePath, out var rec);
        if (!result.Ok)
        {
            return result;
        }

        // A verified file of an overlay kind sitting in the base slot is reported as a missing
        // base.
        if (rec.Kind is not (LicenseKind.Perpetual or LicenseKind.Subscription))
        {
            return new LicenseResult(LicenseCode.LIC_BASE_MISSING, $"Base file holds a {rec.Kind} license", basePath);
        }

        // Base is set before the overlay loop because FitOverlay compares against it, and Overlays
        // is cleared so that a reload does not add duplicates.
        Base = rec;
        Overlays.Clear();
        // Every .dlic other than the base is treated as an overlay; the path comparison works
        // because both paths are built from _folder.
        foreach (var path in Directory.EnumerateFiles(_folder, "*.dlic").Where(p => p != basePath))
        {
            result = ReadLicense(path, out var overlay);
            if (result.Ok)
            {
                // The with expression tags the result with the overlay's path for the warning
                // text.
                result = FitOverlay(overlay) with { File = path };
            }

            if (result.Ok)
            {
                Overlays.Add(overlay);
            }
            else
            {
                Warnings.Add($"Overlay left out: {result}");
            }
        }

        return LicenseResult.OkResult();
    }

    /// <summary>
    /// Whether a verified overlay belongs to this store's base.
    /// </summary>
    internal LicenseResult FitOverlay(LicenseRecord overlay)
    {
        // Expects Base to be set, as LoadFromFolder does before calling it.
        if (overlay.ProductId != Base.ProductId)
        {
            return new LicenseResult(LicenseCode.LIC_PRODUCT_MISMATCH, $"Overlay {overlay.LicenseId} is for another product");
        }

        if (overlay.ParentLicenseId != Base.LicenseId)
        {
            return new LicenseResult(LicenseCode.LIC_PARENT_MISMATCH, $"Overlay {overlay.LicenseId} belongs to {overlay.ParentLicenseId}");
        }

        // Arms are tried in order. Maintenance on a non-perpetual base and a seat add-on with
        // another metric are refused before the general accept, and any other kind, such as a
        // second base, is ignored.
        return overlay.Kind switch
        {
            LicenseKind.Maintenance when Base.Kind != LicenseKind.Perpetual =>
                new LicenseResult(LicenseCode.LIC_MAINT_NON_PERPETUAL, $"Maintenance {overlay.LicenseId} on a {Base.Kind} license"),
            LicenseKind.SeatAddon when overlay.Metric != Base.Metric =>
                new LicenseResult(LicenseCode.LIC_SEATS_METRIC_MISMATCH, $"Seat add-on {overlay.LicenseId} counts {overlay.Metric}, not {Base.Metric}"),
            LicenseKind.Maintenance or LicenseKind.SeatAddon => LicenseResult.OkResult(),
            _ => new LicenseResult(LicenseCode.LIC_OVERLAY_KIND_IGNORED, $"Overlay {overlay.LicenseId} of kind {overlay.Kind} is ignored")
        };
    }

    private static LicenseResult ReadLicense(string path, out LicenseRecord rec)
    {
        string encoded;
        try
        {
            using var aes = Aes.Create();
            aes.Key = ReadOrCreateKey();
            var data = File.ReadAllBytes(path);
            // The file holds a 16-byte IV followed by the cipher text. A file shorter than 16
            // bytes, a different key or bad padding throws, and the catch reports it as
            // LIC_IO_ERROR.
            encoded = Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
        catch (Exception ex)
        {
            rec = null;
            return new LicenseResult(LicenseCode.LIC_IO_ERROR, ex.Message, path);
        }

        var result = LoadFromBase64AndVerify(encoded, Verifier, out rec);
        // rec is null when decoding stopped before the JSON was read, so only a decoded record
        // gets its file name.
        if (rec != null)
        {
            // Keeping the real file name lets PathOf find the base file, whose name is not derived
            // from its LicenseId.
            rec.FileName = Path.GetFileName(path);
        }

        return result with { File = path };
    }

    public void SaveLicense(LicenseRecord rec)
    {
        Directory.CreateDirectory(_folder);
        // The stored Key text is encrypted again with a new IV and replaces any file of that name.
        File.WriteAllBytes(PathOf(rec), Encrypt(rec.Key));
    }

    public void Delete()
    {
        // Removes the folder and every license in it; the shared key in SvcConfigFolderPath stays.
        Directory.Delete(_folder, true);
    }

    public LicenseRecord? FindOverlayLicense(string licenseId)
    {
        return Overlays.FirstOrDefault(o => o.LicenseId == licenseId);
    }

    public void RemoveOverlayLicense(string licenseId)
    {
        var rec = FindOverlayLicense(licenseId);
        if (rec == null)
        {
            return;
        }

        // The file is deleted before the record is removed from Overlays.
        File.Delete(PathOf(rec));
        Overlays.Remove(rec);
    }

    /// <summary>
    /// Each plain *.lic (the encoded text) becomes a .dlic of the same name and is deleted.
    /// </summary>
    public void EncryptLicenses()
    {
        foreach (var path in Directory.EnumerateFiles(_folder, "*.lic"))
        {
            try
            {
                // A .dlic of the same name is overwritten. The .lic is deleted only after the
                // encrypted copy has been written; on failure it stays in place and the error is
                // logged.
                File.WriteAllBytes(Path.ChangeExtension(path, ".dlic"), Encrypt(File.ReadAllText(path)));
                File.Delete(path);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Failed to encrypt license {path}: {ex.Message}");
            }
        }
    }

    private string PathOf(LicenseRecord rec) => Path.Combine(_folder, rec.FileName ?? $"{rec.LicenseId}.dlic");

    /// <summary>
    /// The random IV, then the AES-CBC cipher text.
    /// </summary>
    private static byte[] Encrypt(string text)
    {
        using var aes = Aes.Create();
        aes.Key = ReadOrCreateKey();
        // A fresh random IV for each write makes the same text encrypt to different bytes each
        // time.
        var iv = RandomNumberGenerator.GetBytes(16);
        return [.. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv)];
    }

    private static byte[] ReadOrCreateKey()
    {
        var path = Path.Combine(ApplicationEx.SvcConfigFolderPath, KeyFileName);
        // The 32-byte key selects AES-256 and is created on first use. Every store and every file
        // shares it, so losing or replacing it makes each existing .dlic fail to decrypt.
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(ApplicationEx.SvcConfigFolderPath);
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
        }

        return File.ReadAllBytes(path);
    }
}

/*
 * Keeps the license stores found in subfolders of one root folder, each holding one base license
 * plus overlay licenses, and tracks which base license is active. The constructor has each
 * matching store encrypt its files, then loads and sorts all stores, then picks the active
 * license. It uses the requested id if a loaded base has it, else the first unexpired store in
 * sort order, else the first store. Adding or removing a license changes both disk and the
 * in-memory list, re-sorts it, and saves a changed active id to Settings.Default. Sort order
 * matters because every fallback choice of active license takes the first match.
 */
namespace ZaltaVan.App.Service.Licensing;

using System.Linq;
using static ZaltaVan.App.Service.Nlog.CommonLoggers;
using ZaltaVan.Connect.Service.Properties;

public class LicenseManager
{
    /// <summary>
    /// Only subfolders matching this wildcard are treated as license stores; AddLicense names new
    /// store folders so that they match.
    /// </summary>
    private const string FolderPattern = "zaltavan-*";
    private readonly string _folder;
    /// <summary>
    /// Replaced wholesale by LoadAllLicenses and re-sorted after each add or base removal.
    /// </summary>
    private List<LicenseStore> _stores = new List<LicenseStore>();
    /// <summary>
    /// Used by AddLicense and RemoveLicense to check encoded licenses before anything is changed.
    /// </summary>
    private readonly LicenseSignatureVerifier _licenseSignatureVerifier = new LicenseSignatureVerifier();

    public LicenseManager(string folder, string? activeLicenseId = null)
    {
        _folder = folder;

        // Runs before loading, so stores are read only after each matching folder has had
        // EncryptLicenses called on it.
        EncryptLicenses();

        LoadAllLicenses();
        // A null, empty or unknown id returns false and falls through to the automatic choice
        // below.
        if (SetActiveLicense(activeLicenseId))
        {
            AppLogger.Info($"Active license set to: {ActiveLicenseId}");
            return;
        }

        // With no stores ActiveLicenseId stays null; otherwise a fallback is always chosen.
        SetActiveLicense(null);
        AppLogger.Info($"Active license not set, using default: {ActiveLicenseId}");
    }

    /// <summary>
    /// Exposes the list object itself; after LoadAllLicenses, a reference obtained earlier still
    /// points at the old list.
    /// </summary>
    public IReadOnlyList<LicenseStore> Licenses => _stores;

    public string? ActiveLicenseId { get; private set; }

    /// <summary>
    /// Looked up on each access by base license id, so it becomes null once the active store is
    /// removed or no longer loaded.
    /// </summary>
    public LicenseStore? ActiveLicense
        => _stores.FirstOrDefault(x => x.Base != null && x.Base.LicenseId == ActiveLicenseId);

    public EffectiveLicense? ActiveEffective
        => ActiveLicense?.Effective;

    /// <summary>
    /// Returns true when ActiveLicenseId was set. A null or empty id falls back: no stores clears
    /// the id and returns false; otherwise the first store in sort order with an unexpired
    /// Effective license wins, else the first store. Example: sorted [A expired, B valid] picks B;
    /// [A expired] still picks A and returns true. An explicit id must match a base license, so
    /// overlay ids are rejected, and a rejected id leaves ActiveLicenseId unchanged.
    /// </summary>
    public bool SetActiveLicense(string? licenseId = null)
    {
        if (string.IsNullOrEmpty(licenseId))
        {
            if (_stores.Count == 0)
            {
                ActiveLicenseId = null;
                return false;
            }

            var store = FindFirstValidLicense();
            if (store != null)
            {
                ActiveLicenseId = store.Base?.LicenseId;
                return true;
            }

            ActiveLicenseId = _stores[0].Base?.LicenseId;
            return true;
        }

        if (!_stores.Any(x => x.Base != null && x.Base.LicenseId == licenseId))
        {
            return false;
        }

        ActiveLicenseId = licenseId;
        return true;
    }

    /// <summary>
    /// Saves ActiveLicenseId rather than licenseId, so a null request persists the fallback id that
    /// SetActiveLicense chose.
    /// </summary>
    public bool SetActiveLicenseExternal(string? licenseId = null)
    {
        var result = SetActiveLicense(licenseId);
        if (result)
        {
            AppLogger.Warn($"Active license was set to {licenseId}");
            Settings.Default.ActiveLicenseID = ActiveLicenseId;
            Settings.Default.Save();
        }
        else
        {
            AppLogger.Warn($"Failed to set active license to {licenseId}");
        }

        return result;
    }

    /// <summary>
    /// Builds a fresh list without touching _stores. A missing root folder yields an empty list,
    /// and a folder whose LoadFromFolder fails is logged and skipped so the others still load.
    /// </summary>
    private List<LicenseStore> LoadAllLicensesInternal()
    {
        var list = new List<LicenseStore>();

        if (!Directory.Exists(_folder))
        {
            return list;
        }

        foreach (var folderPath in Directory.EnumerateDirectories(_folder, FolderPattern))
        {
            var folderName = Path.GetFileName(folderPath);
            // GetFileName returns an empty name for a path ending in a separator.
            if (string.IsNullOrEmpty(folderName))
            {
                continue;
            }

            var store = new LicenseStore(_folder, folderName);

            var result = store.LoadFromFolder();
            if (!result.Ok)
            {
                AppLogger.Warn($"Failed to load license from folder {folderPath}: {result}");
                continue;
            }

            list.Add(store);
        }

        SortLicenses(list);

        return list;
    }

    /// <summary>
    /// ActiveLicenseId is not rechecked here; if its store did not load again, ActiveLicense
    /// becomes null. Warnings are cleared after logging so a later call does not log them twice.
    /// </summary>
    public void LoadAllLicenses()
    {
        _stores = LoadAllLicensesInternal();

        // move all warnings
        foreach (var licenseStore in _stores)
        {
            foreach (var warning in licenseStore.Warnings)
            {
                AppLogger.Warn($"License load warning: {warning}");
            }

            licenseStore.Warnings.Clear();
        }
    }

    /// <summary>
    /// Orders stores by Effective contract end, latest first, then by base LicenseId in descending
    /// ordinal order. A pair where either side lacks a Base or an Effective license compares equal,
    /// so such stores have no defined place. Example: equal end dates with ids "B" and "A" sort as
    /// ["B", "A"].
    /// </summary>
    private void SortLicenses(List<LicenseStore> stores)
    {
        stores.Sort(
            (a, b) =>
            {
                if (a.Base == null || b.Base == null)
                {
                    return 0;
                }

                var ae = a.Effective;
                var be = b.Effective;

                if (ae == null || be == null)
                {
                    return 0;
                }

                // Arguments are swapped (b against a) so later dates come first; .Value requires
                // b's end date to be set.
                var byUntil = be.EffectiveContractUntil.Value.CompareTo(ae.EffectiveContractUntil);
                if (byUntil != 0)
                {
                    return byUntil;
                }

                return string.Compare(b.Base.LicenseId, a.Base.LicenseId, StringComparison.Ordinal);
            });
    }

    public void SortLicenses()
    {
        SortLicenses(_stores);
    }

    private LicenseStore? FindBaseLicenseStore(string licenseId)
    {
        return _stores.FirstOrDefault(x => x.Base != null && x.Base.LicenseId == licenseId);
    }

    /// <summary>
    /// Walks stores in list order, checking each base id before that store's overlays, and returns
    /// the first hit together with its owning store, or (null, null) when nothing matches.
    /// </summary>
    private (LicenseStore?, LicenseRecord?) FindLicenseById(string licenseId)
    {
        foreach (var store in _stores)
        {
            if (store.Base != null && store.Base.LicenseId == licenseId)
            {
                return (store, store.Base);
            }

            // Returns on the first iteration, so only the first matching overlay in a store is
            // used.
            foreach (var ovl in store.Overlays.Where(ovl => ovl.LicenseId == licenseId))
            {
                return (store, ovl);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Relies on the current sort, so in a sorted list this yields the unexpired store with the
    /// latest contract end.
    /// </summary>
    private LicenseStore? FindFirstValidLicense()
    {
        foreach (var licenseStore in _stores)
        {
            var e = licenseStore.Effective;
            if (e != null && !e.IsExpired)
            {
                return licenseStore;
            }
        }

        return null;
    }

    /// <summary>
    /// Verifies the signed license, then files it by kind: a base license gets a new store folder
    /// and is saved there, while an overlay is attached to its parent base store and saved in that
    /// store. Returns the decode code on failure, LIC_ALREADY_EXISTS for a known id,
    /// LIC_BASE_MISSING when the parent is not loaded, and LIC_UNKNOWN on any exception.
    /// </summary>
    public LicenseCode AddLicense(string encodedLicense)
    {
        AppLogger.Info("Registering new license.");

        try
        {
            var result = LicenseStore.LoadFromBase64AndVerify(encodedLicense, _licenseSignatureVerifier, out var rec);
            if (!result.Ok)
            {
                AppLogger.Warn($"[AddLicense] Failed to decode license: {result}");
                return result.Code;
            }

            switch (rec.Kind)
            {
                case LicenseKind.Perpetual or LicenseKind.Subscription:
                    var exists = FindBaseLicenseStore(rec.LicenseId);
                    if (exists != null)
                    {
                        AppLogger.Warn($"[AddLicense] Base license with ID={rec.LicenseId} already exists.");
                        return LicenseCode.LIC_ALREADY_EXISTS;
                    }

                    // Every base license uses this same file name, each inside its own store
                    // folder.
                    rec.FileName = "zaltavan-base.dlic";

                    // The folder name starts with "zaltavan-", which matches FolderPattern so the
                    // license is found again on the next load.
                    var store = new LicenseStore(_folder, $"zaltavan-{rec.LicenseId}", rec);
                    // Saved before the list is changed, so an exception here leaves _stores as it
                    // was.
                    store.SaveLicense(rec);

                    _stores.Add(store);

                    SortLicenses();

                    AppLogger.Info($"[AddLicense] added new base license: {rec.LicenseId}");

                    // A new base becomes active automatically only when none is active, and that
                    // choice is saved to settings.
                    if (ActiveLicenseId == null)
                    {
                        SetActiveLicense(rec.LicenseId);
                        AppLogger.Info($"Active license set to: {ActiveLicenseId}");
                        Settings.Default.ActiveLicenseID = ActiveLicenseId;
                        Settings.Default.Save();
                    }

                    break;
                case LicenseKind.SeatAddon or LicenseKind.MetricSwitch:
                    var parent = FindBaseLicenseStore(rec.ParentLicenseId!);
                    if (parent == null)
                    {
                        AppLogger.Warn(
                            $"[AddLicense] Can't find base license for overlay license: ID={rec.LicenseId} ParentID={rec.ParentLicenseId}");
                        return LicenseCode.LIC_BASE_MISSING;
                    }

                    // Duplicates are checked only under this parent; the same overlay id under
                    // another base is not found here.
                    var exists2 = parent.FindOverlayLicense(rec.LicenseId);
                    if (exists2 != null)
                    {
                        AppLogger.Warn($"[AddLicense] License with ID={rec.LicenseId} already exists.");
                        return LicenseCode.LIC_ALREADY_EXISTS;
                    }

                    // Added in memory before saving; if SaveLicense throws, the overlay stays in
                    // Overlays until the next load.
                    parent.Overlays.Add(rec);

                    parent.SaveLicense(rec);

                    // Re-sorted because the sort reads the store's Effective license, which may
                    // reflect its overlays.
                    SortLicenses();

                    AppLogger.Info($"[AddLicense] added new overlay license: {rec.LicenseId} ParentID={rec.ParentLicenseId}");

                    break;
                default:
                    AppLogger.Warn($"[AddLicense] Unsupported license kind: {rec.Kind}");
                    // Kinds not matched above are rejected without writing anything.
                    return LicenseCode.LIC_OVERLAY_KIND_IGNORED;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[AddLicense] Unexpected error while adding license: {ex.Message}");
            return LicenseCode.LIC_UNKNOWN;
        }

        return LicenseCode.LIC_OK;
    }

    /// <summary>
    /// After verification, the encoded license supplies only its kind, id and parent id; the stored
    /// copy is then found by id. Removing a base deletes its store and drops it from the list,
    /// while removing an overlay keeps the store.
    /// </summary>
    public LicenseCode RemoveLicense(string encodedLicense)
    {
        try
        {
            var result = LicenseStore.LoadFromBase64AndVerify(encodedLicense, _licenseSignatureVerifier, out var rec);
            if (!result.Ok)
            {
                AppLogger.Warn($"[RemoveLicense] Failed to decode license: {result}");
                return result.Code;
            }

            switch (rec.Kind)
            {
                case LicenseKind.Perpetual or LicenseKind.Subscription:
                    var baseLicense = FindBaseLicenseStore(rec.LicenseId);
                    if (baseLicense == null)
                    {
                        AppLogger.Warn($"[RemoveLicense] Can't find base license: ID={rec.LicenseId}");
                        return LicenseCode.LIC_BASE_MISSING;
                    }

                    baseLicense.Delete();

                    _stores.Remove(baseLicense);

                    SortLicenses();

                    AppLogger.Info($"[RemoveLicense] base license was removed: {rec.LicenseId}");

                    // Fallback is chosen from the remaining, already re-sorted stores, or null
                    // when none remain, and is saved.
                    if (ActiveLicenseId == rec.LicenseId)
                    {
                        SetActiveLicense();
                        AppLogger.Info($"Active license set to: {ActiveLicenseId}");
                        Settings.Default.ActiveLicenseID = ActiveLicenseId;
                        Settings.Default.Save();
                    }

                    break;
                case LicenseKind.SeatAddon or LicenseKind.MetricSwitch:
                    var parent = FindBaseLicenseStore(rec.ParentLicenseId!);
                    if (parent == null)
                    {
                        AppLogger.Warn(
                            $"[RemoveLicense] Can't find base license for overlay license: ID={rec.LicenseId} ParentID={rec.ParentLicenseId}");
                        return LicenseCode.LIC_BASE_MISSING;
                    }

                    var exists = parent.FindOverlayLicense(rec.LicenseId);
                    if (exists == null)
                    {
                        AppLogger.Warn($"[RemoveLicense] Can't find overlay license with ID={rec.LicenseId}.");
                        return LicenseCode.LIC_NOT_FOUND;
                    }

                    parent.RemoveOverlayLicense(rec.LicenseId);

                    AppLogger.Error($"[RemoveLicense] overlay license was removed: {rec.LicenseId} ParentID={rec.ParentLicenseId}");

                    break;
                default:
                    AppLogger.Warn($"[RemoveLicense] Unsupported license kind: {rec.Kind}");
                    return LicenseCode.LIC_OVERLAY_KIND_IGNORED;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[RemoveLicense] Unexpected error while deleting license: {ex.Message}");
            return LicenseCode.LIC_UNKNOWN;
        }

        return LicenseCode.LIC_OK;
    }

    /// <summary>
    /// Same effects as RemoveLicense, but it looks the license up by id with no signature check.
    /// The id may name a base or an overlay, and FindLicenseById's first match decides which.
    /// </summary>
    public LicenseCode RemoveLicenseById(string licenseId)
    {
        try
        {
            var (store, license) = FindLicenseById(licenseId);
            if (license == null || store == null)
            {
                AppLogger.Warn($"[RemoveLicenseById] License with ID={licenseId} not found.");
                return LicenseCode.LIC_NOT_FOUND;
            }

            // Kind comes from the stored record, so a found record of another kind still returns
            // LIC_OVERLAY_KIND_IGNORED.
            switch (license.Kind)
            {
                case LicenseKind.Perpetual or LicenseKind.Subscription:

                    store.Delete();

                    _stores.Remove(store);

                    SortLicenses();

                    AppLogger.Info($"[RemoveLicense] base license was removed: {license.LicenseId}");

                    if (ActiveLicenseId == license.LicenseId)
                    {
                        SetActiveLicense();
                        AppLogger.Info($"Active license set to: {ActiveLicenseId}");
                        Settings.Default.ActiveLicenseID = ActiveLicenseId;
                        Settings.Default.Save();
                    }

                    break;
                case LicenseKind.SeatAddon or LicenseKind.MetricSwitch:

                    store.RemoveOverlayLicense(license.LicenseId);

                    AppLogger.Error($"[RemoveLicense] overlay license was removed: {license.LicenseId} ParentID={license.ParentLicenseId}");

                    break;
                default:
                    AppLogger.Warn($"[RemoveLicense] Unsupported license kind: {license.Kind}");
                    return LicenseCode.LIC_OVERLAY_KIND_IGNORED;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[RemoveLicense] Unexpected error while deleting license: {ex.Message}");
            return LicenseCode.LIC_UNKNOWN;
        }

        return LicenseCode.LIC_OK;
    }

    /// <summary>
    /// Creates a short-lived LicenseStore for each matching folder only to call its
    /// EncryptLicenses; these are not kept, and LoadAllLicenses builds new ones.
    /// </summary>
    public void EncryptLicenses()
    {
        if (!Directory.Exists(_folder))
        {
            return;
        }

        foreach (var folderPath in Directory.EnumerateDirectories(_folder, FolderPattern))
        {
            var folderName = Path.GetFileName(folderPath);
            if (string.IsNullOrEmpty(folderName))
            {
                continue;
            }

            var store = new LicenseStore(_folder, folderName);
            store.EncryptLicenses();
        }
    }
}

/*
 * Declares the service's persisted options as typed properties over the settings base class's
 * name-keyed store. Each property reads and writes the entry named by nameof; when nothing is
 * stored, the DefaultSettingValue text is converted to the property's type. The single Default
 * instance is shared by callers such as FeedbackManager, which reads DisableLogsCollection and
 * FeedbackUrl. A setter changes only the value in memory; nothing reaches disk until the settings
 * are saved, and the portable provider then writes just the changed entries.
 */
using System.Configuration;

namespace ZaltaVan.Connect.Service.Properties;

/// <summary>
/// The service's persisted settings, all user-scoped; Program binds them to the portable settings
/// file in AppConfigFolderPath. UpdateUrl and FeedbackUrl name the web site's feed and feedback
/// addresses, so a run can point them at a server on this machine.
/// </summary>
internal sealed class Settings : ApplicationSettingsBase
{
    /// <summary>
    /// Synchronized wraps the instance so that access from several threads is serialized; every
    /// caller goes through this one shared object.
    /// </summary>
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    /// <summary>
    /// User scope makes each setting writable at run time and saved through the provider; the
    /// default text "False" is converted to a bool when the file holds no value.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool AutoConnect
    {
        // The key is the property name via nameof, and the portable provider stores the same name
        // in its name attribute. Renaming a property therefore orphans its stored value, and the
        // default applies again.
        get => (bool)this[nameof(AutoConnect)];
        // Assigning marks the value as changed in memory; the file changes only when the settings
        // are saved.
        set => this[nameof(AutoConnect)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string ActiveConfig
    {
        get => (string)this[nameof(ActiveConfig)];
        set => this[nameof(ActiveConfig)] = value;
    }

    /// <summary>
    /// An int with no range check in this class; any saved number is returned as it is.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public int VirtualAdapterMode
    {
        get => (int)this[nameof(VirtualAdapterMode)];
        set => this[nameof(VirtualAdapterMode)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string ProfileDirectory
    {
        get => (string)this[nameof(ProfileDirectory)];
        set => this[nameof(ProfileDirectory)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public int ConnectionTimeout
    {
        get => (int)this[nameof(ConnectionTimeout)];
        set => this[nameof(ConnectionTimeout)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool AutoUpdate
    {
        get => (bool)this[nameof(AutoUpdate)];
        set => this[nameof(AutoUpdate)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public int LogLevel
    {
        get => (int)this[nameof(LogLevel)];
        set => this[nameof(LogLevel)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool Reconnect
    {
        get => (bool)this[nameof(Reconnect)];
        set => this[nameof(Reconnect)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public global::System.DateTime LastUpdateCheck
    {
        get => (global::System.DateTime)this[nameof(LastUpdateCheck)];
        set => this[nameof(LastUpdateCheck)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("00000000-0000-0000-0000-000000000000")]
    public global::System.Guid InstanceID
    {
        get => (global::System.Guid)this[nameof(InstanceID)];
        set => this[nameof(InstanceID)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("1")]
    public int UpdateCheckSchedule
    {
        get => (int)this[nameof(UpdateCheckSchedule)];
        set => this[nameof(UpdateCheckSchedule)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool EnableJunkPackets
    {
        get => (bool)this[nameof(EnableJunkPackets)];
        set => this[nameof(EnableJunkPackets)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool OverrideJunkPacketsSettings
    {
        get => (bool)this[nameof(OverrideJunkPacketsSettings)];
        set => this[nameof(OverrideJunkPacketsSettings)] = value;
    }

    /// <summary>
    /// Like every setting here, these four ints are stored and returned unchanged; this class
    /// applies no limits.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public int Jc
    {
        get => (int)this[nameof(Jc)];
        set => this[nameof(Jc)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public int Jd
    {
        get => (int)this[nameof(Jd)];
        set => this[nameof(Jd)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public int Jmin
    {
        get => (int)this[nameof(Jmin)];
        set => this[nameof(Jmin)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public int Jmax
    {
        get => (int)this[nameof(Jmax)];
        set => this[nameof(Jmax)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool TCPSocketTermination
    {
        get => (bool)this[nameof(TCPSocketTermination)];
        set => this[nameof(TCPSocketTermination)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool BypassLanTraffic
    {
        get => (bool)this[nameof(BypassLanTraffic)];
        set => this[nameof(BypassLanTraffic)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public int LogLimit
    {
        get => (int)this[nameof(LogLimit)];
        set => this[nameof(LogLimit)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public int ConfigVersion
    {
        get => (int)this[nameof(ConfigVersion)];
        set => this[nameof(ConfigVersion)] = value;
    }

    /// <summary>
    /// The split tunnelling lists that follow are single strings, and this class neither parses nor
    /// validates their contents.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool EnableSplitTunnelingGlobally
    {
        get => (bool)this[nameof(EnableSplitTunnelingGlobally)];
        set => this[nameof(EnableSplitTunnelingGlobally)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string AllowedIPs
    {
        get => (string)this[nameof(AllowedIPs)];
        set => this[nameof(AllowedIPs)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string DisallowedIPs
    {
        get => (string)this[nameof(DisallowedIPs)];
        set => this[nameof(DisallowedIPs)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string AllowedApps
    {
        get => (string)this[nameof(AllowedApps)];
        set => this[nameof(AllowedApps)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string DisallowedApps
    {
        get => (string)this[nameof(DisallowedApps)];
        set => this[nameof(DisallowedApps)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool OverrideSplitTunnelingSettings
    {
        get => (bool)this[nameof(OverrideSplitTunnelingSettings)];
        set => this[nameof(OverrideSplitTunnelingSettings)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string ActiveLicenseID
    {
        get => (string)this[nameof(ActiveLicenseID)];
        set => this[nameof(ActiveLicenseID)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string Id
    {
        get => (string)this[nameof(Id)];
        set => this[nameof(Id)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string Ip
    {
        get => (string)this[nameof(Ip)];
        set => this[nameof(Ip)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string Ib
    {
        get => (string)this[nameof(Ib)];
        set => this[nameof(Ib)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool EnableAnalytics
    {
        get => (bool)this[nameof(EnableAnalytics)];
        set => this[nameof(EnableAnalytics)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool DisableGettingExternalIp
    {
        get => (bool)this[nameof(DisableGettingExternalIp)];
        set => this[nameof(DisableGettingExternalIp)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool EncryptProfiles
    {
        get => (bool)this[nameof(EncryptProfiles)];
        set => this[nameof(EncryptProfiles)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool EnableKillSwitch
    {
        get => (bool)this[nameof(EnableKillSwitch)];
        set => this[nameof(EnableKillSwitch)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool KillSwitchPreserveLock
    {
        get => (bool)this[nameof(KillSwitchPreserveLock)];
        set => this[nameof(KillSwitchPreserveLock)] = value;
    }

    /// <summary>
    /// The Prohibit flags that follow all default to False and are only stored here; the code that
    /// reads each flag decides what it blocks.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitProfileReading
    {
        get => (bool)this[nameof(ProhibitProfileReading)];
        set => this[nameof(ProhibitProfileReading)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitProfileSaving
    {
        get => (bool)this[nameof(ProhibitProfileSaving)];
        set => this[nameof(ProhibitProfileSaving)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitProfileListing
    {
        get => (bool)this[nameof(ProhibitProfileListing)];
        set => this[nameof(ProhibitProfileListing)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitProfileImport
    {
        get => (bool)this[nameof(ProhibitProfileImport)];
        set => this[nameof(ProhibitProfileImport)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitProfileExport
    {
        get => (bool)this[nameof(ProhibitProfileExport)];
        set => this[nameof(ProhibitProfileExport)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitConnectDisconnect
    {
        get => (bool)this[nameof(ProhibitConnectDisconnect)];
        set => this[nameof(ProhibitConnectDisconnect)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitProfileDeletion
    {
        get => (bool)this[nameof(ProhibitProfileDeletion)];
        set => this[nameof(ProhibitProfileDeletion)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitProfileDuplication
    {
        get => (bool)this[nameof(ProhibitProfileDuplication)];
        set => this[nameof(ProhibitProfileDuplication)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitProfileRenaming
    {
        get => (bool)this[nameof(ProhibitProfileRenaming)];
        set => this[nameof(ProhibitProfileRenaming)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitFeedback
    {
        get => (bool)this[nameof(ProhibitFeedback)];
        set => this[nameof(ProhibitFeedback)] = value;
    }

    /// <summary>
    /// FeedbackManager reads this when building an archive: True leaves out all three log sources
    /// even when the caller asks for logs.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool DisableLogsCollection
    {
        get => (bool)this[nameof(DisableLogsCollection)];
        set => this[nameof(DisableLogsCollection)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitConfigUpdate
    {
        get => (bool)this[nameof(ProhibitConfigUpdate)];
        set => this[nameof(ProhibitConfigUpdate)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitLicenseList
    {
        get => (bool)this[nameof(ProhibitLicenseList)];
        set => this[nameof(ProhibitLicenseList)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitLicenseExport
    {
        get => (bool)this[nameof(ProhibitLicenseExport)];
        set => this[nameof(ProhibitLicenseExport)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitLicenseImport
    {
        get => (bool)this[nameof(ProhibitLicenseImport)];
        set => this[nameof(ProhibitLicenseImport)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitLicenseDeletion
    {
        get => (bool)this[nameof(ProhibitLicenseDeletion)];
        set => this[nameof(ProhibitLicenseDeletion)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProhibitLicenseSetActive
    {
        get => (bool)this[nameof(ProhibitLicenseSetActive)];
        set => this[nameof(ProhibitLicenseSetActive)] = value;
    }

    /// <summary>
    /// The address default lives in the attribute, and a value saved to the file overrides it on
    /// the next load.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("https://www.zaltavan.example/_api/updates/zaltavan-connect")]
    public string UpdateUrl
    {
        get => (string)this[nameof(UpdateUrl)];
        set => this[nameof(UpdateUrl)] = value;
    }

    /// <summary>
    /// FeedbackManager reads this value each time it sends, so a change takes effect on the next
    /// send.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("https://www.zaltavan.example/_api/feedback")]
    public string FeedbackUrl
    {
        get => (string)this[nameof(FeedbackUrl)];
        set => this[nameof(FeedbackUrl)] = value;
    }
}

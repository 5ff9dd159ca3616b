/*
 * Defines the licensing vocabulary: license kinds, seat-counting metrics, post-contract behaviour,
 * detailed result codes and a smaller set of exit codes. LicenseCode and ExitCode share some
 * names, but not every shared name has the same value, so an integer cast between them does not
 * keep the meaning of every member.
 */
namespace ZaltaVan.App.Service.Licensing
{
#nullable enable
    public enum LicenseKind
    {
        Perpetual = 0,
        Subscription = 1,
        Maintenance = 2,
        SeatAddon = 3,
        MetricSwitch = 4
    }

    public enum SeatMetric
    {
        Reserved = 0,
        Named = 1,
        Concurrent = 2,
        Device = 3,
        Site = 4
    }

    public enum PostContractPolicy
    {
        ContinueNoUpdates = 0,
        StopRuntime = 1
    }

    public enum LicenseCode
    {
        LIC_OK = 0,
        LIC_NOT_FOUND = 10,
        LIC_SIG_ERR = 11,
        LIC_EXPIRED = 12,
        LIC_FOLDER_MISSING = 20,
        LIC_BASE_MISSING = 21,
        LIC_BASE_CONTRACT_MISSING = 22,
        LIC_BASE_PRODUCT_MISSING = 23,
        LIC_OVERLAY_KIND_IGNORED = 30,
        LIC_PRODUCT_MISMATCH = 31,
        LIC_PARENT_MISMATCH = 32,
        LIC_MAINT_NON_PERPETUAL = 33,
        /// <summary>
        /// Valued 34 here but 16 in ExitCode under the same name.
        /// </summary>
        LIC_SEATS_METRIC_MISMATCH = 34,
        LIC_FILE_EMPTY = 40,
        LIC_FILE_INVALID_JSON = 41,
        LIC_SIG_MISSING = 42,
        LIC_IO_ERROR = 50,
        LIC_INVALID_KEY = 60,
        LIC_INVALID_BASE64_STRING = 61,
        LIC_PRODUCT_NOT_SUPPORTED = 70,
        LIC_INVALID_FORMAT = 80,
        LIC_BLACK_LISTED = 81,
        LIC_ALREADY_EXISTS = 100,
        /// <summary>
        /// Declared last but valued 19, so numerically it falls between the expiry code and the
        /// folder codes; ExitCode uses 19 too.
        /// </summary>
        LIC_UNKNOWN = 19
    }

    /// <summary>
    /// Values 0, 10, 11, 12 and 19 match LicenseCode; 13 to 17 have no LicenseCode counterpart.
    /// </summary>
    public enum ExitCode
    {
        LIC_OK = 0,
        LIC_NOT_FOUND = 10,
        LIC_SIG_ERR = 11,
        LIC_EXPIRED = 12,
        LIC_WRONG_PRODUCT = 13,
        LIC_SUB_EXPIRED = 14,
        LIC_MAINT_ORPHAN = 15,
        LIC_SEATS_METRIC_MISMATCH = 16,
        LIC_SEAT_ADDON_ORPHAN = 17,
        LIC_UNKNOWN = 19,
    }
}

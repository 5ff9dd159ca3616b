/*
 * Update intervals numbered 0 to 4, with Auto set apart at 10.
 */
namespace ZaltaVan.App.Service.Update
{
#nullable enable
    public enum UpdateSchedule
    {
        Never,
        Daily,
        Weekly,
        Monthly,
        Minutely,
        Auto = 10
    }
}

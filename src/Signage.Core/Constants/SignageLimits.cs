/*
 * Limits and timings for media files, caching, slides, weather, cloud polling and trial licensing;
 * the durations are static readonly because TimeSpan can't be a const.
 */
namespace Signage.Core.Constants;

public static class SignageLimits
{
    /// <summary>
    /// 25 MiB, which is 26,214,400 bytes.
    /// </summary>
    public const long MaxFileBytes = 25L * 1024 * 1024;
    public const long MaxDecodedMegapixels = 40L;
    /// <summary>
    /// The L suffix keeps the product in long: 2 GiB is 2,147,483,648, one more than int.MaxValue.
    /// </summary>
    public const long CacheBudgetBytes = 2L * 1024 * 1024 * 1024;

    public const int WeatherForecastDays = 7;
    public const int IdentityAlgorithmVersion = 1;
    public const string LicenseSchemaVersion = "1";

    public static readonly TimeSpan CloudPollInterval = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan CloudPollInitialJitterMax = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan DefaultSlideDuration = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The 3 to 300 second range contains the 10-second default.
    /// </summary>
    public static readonly TimeSpan MinSlideDuration = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan MaxSlideDuration = TimeSpan.FromSeconds(300);
    public static readonly TimeSpan DefaultTransition = TimeSpan.FromMilliseconds(300);
    public static readonly TimeSpan WeatherRefreshInterval = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan WeatherStaleAfter = TimeSpan.FromHours(6);
    /// <summary>
    /// 168 hours is seven days.
    /// </summary>
    public static readonly TimeSpan TrialDuration = TimeSpan.FromHours(168);
}

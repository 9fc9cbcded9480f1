/*
 * Holds the watchdog timing settings bound from the WatchdogService section, plus a post-configure
 * step that forces them into range. The sanitizer runs after binding and before any consumer reads
 * the options. Each value is clamped to its own bounds, and a warning naming the field, the
 * original value and the result is logged only when clamping changed something.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MibeNex.ResourceDiscovery;

/// <summary>
/// Configuration options for the WatchdogService.
/// </summary>
public class WatchdogOptions
{
    /// <summary>
    /// Configuration section name.
    /// </summary>
    public const string SectionName = "WatchdogService";

    /// <summary>
    /// Timeout in seconds after which a service without activity is marked as unavailable.
    /// Default: 30s, Range: 1-86400s.
    /// </summary>
    public int ServiceTimeoutSeconds { get; set; } = DefaultServiceTimeoutSeconds;

    /// <summary>
    /// Interval in seconds between service health check cycles.
    /// Default: 5s, Range: 1-3600s.
    /// </summary>
    public int HealthCheckIntervalSeconds { get; set; } = DefaultHealthCheckIntervalSeconds;

    // Default values, used by the sanitizer to reset on invalid configuration.
    public const int DefaultServiceTimeoutSeconds = 30;
    /// <summary>
    /// These are only initial property values, used when configuration omits a key; out-of-range
    /// values are moved to the nearest bound instead.
    /// </summary>
    public const int DefaultHealthCheckIntervalSeconds = 5;

    // Valid range constants.
    public const int MinServiceTimeoutSeconds = 1;
    public const int MaxServiceTimeoutSeconds = 86_400; // 24 h
    public const int MinHealthCheckIntervalSeconds = 1;
    public const int MaxHealthCheckIntervalSeconds = 3_600; // 1 h

    /// <summary>
    /// Post-applies validation to <see cref="WatchdogOptions"/> loaded from configuration.
    /// Invalid values are clamped to their valid range and a warning is logged.
    /// </summary>
    public sealed class Sanitizer(ILogger<Sanitizer> logger) : IPostConfigureOptions<WatchdogOptions>
    {
        /// <summary>
        /// The name argument is ignored, so every named WatchdogOptions instance is clamped the
        /// same way. Example: ServiceTimeoutSeconds 0 becomes 1 and 100000 becomes 86400, while
        /// HealthCheckIntervalSeconds -5 becomes 1 and 600 is kept.
        /// </summary>
        public void PostConfigure(string? name, WatchdogOptions options)
        {
            // Originals are captured before clamping, so each warning fires only when its field
            // actually changed and can report the value that was configured.
            var (origTimeout, origInterval) = (options.ServiceTimeoutSeconds, options.HealthCheckIntervalSeconds);

            options.ServiceTimeoutSeconds = Math.Clamp(options.ServiceTimeoutSeconds,
                MinServiceTimeoutSeconds, MaxServiceTimeoutSeconds);
            options.HealthCheckIntervalSeconds = Math.Clamp(options.HealthCheckIntervalSeconds,
                MinHealthCheckIntervalSeconds, MaxHealthCheckIntervalSeconds);

            if (options.ServiceTimeoutSeconds != origTimeout)
            {
                logger.LogWarning(
                    "WatchdogOptions: {Field} value {Original} is out of range [{Min},{Max}], clamped to {Effective}.",
                    nameof(options.ServiceTimeoutSeconds), origTimeout,
                    MinServiceTimeoutSeconds, MaxServiceTimeoutSeconds,
                    options.ServiceTimeoutSeconds);
            }

            if (options.HealthCheckIntervalSeconds != origInterval)
            {
                logger.LogWarning(
                    "WatchdogOptions: {Field} value {Original} is out of range [{Min},{Max}], clamped to {Effective}.",
                    nameof(options.HealthCheckIntervalSeconds), origInterval,
                    MinHealthCheckIntervalSeconds, MaxHealthCheckIntervalSeconds,
                    options.HealthCheckIntervalSeconds);
            }
        }
    }
}

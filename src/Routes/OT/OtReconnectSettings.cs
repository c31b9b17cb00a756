using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Routes.OT;

/// <summary>
/// Runtime reconnect behaviour for OT adapters that keep a connected device session.
/// Values are read from the route's "Settings" dictionary
/// (keys: AUTO_RECONNECT, RECONNECT_INITIAL_DELAY, RECONNECT_MAX_DELAY, RECONNECT_MAX_ATTEMPTS)
/// and can therefore be tuned per route instead of being hard coded.
/// </summary>
public sealed class OtReconnectSettings
{
    /// <summary>Attempt to restore the device session automatically after it has been lost.</summary>
    public bool AutoReconnect { get; init; } = true;

    /// <summary>Delay before the first reconnect attempt, in seconds.</summary>
    public int InitialDelaySeconds { get; init; } = 1;

    /// <summary>Upper bound for the backoff delay, in seconds.</summary>
    public int MaxDelaySeconds { get; init; } = 300;

    /// <summary>
    /// Maximum number of reconnect attempts.
    /// </summary>
    public int MaxAttempts { get; init; }

    public static OtReconnectSettings Default { get; } = new();

    public static OtReconnectSettings FromRoute(TalroTix.LOT.RouteProvider route)
    {
        // Only the first config of the route is read.
        var config = route.Configs.FirstOrDefault();
        return FromDictionary(config?.Settings);
    }

    public static OtReconnectSettings FromDictionary(IReadOnlyDictionary<string, string>? settings)
    {
        // Returns the shared Default instance rather than a new one.
        if (settings == null || settings.Count == 0)
            return Default;

        bool autoReconnect = true;
        if (settings.TryGetValue("AUTO_RECONNECT", out var autoRaw) &&
            !string.IsNullOrWhiteSpace(autoRaw) &&
            !bool.TryParse(autoRaw, out autoReconnect))
        {
            // An unparseable value falls back to true. A missing or blank value keeps the initial
            // true.
            autoReconnect = true;
        }

        int initialDelay = Default.InitialDelaySeconds;
        // Values that are zero, negative or unparseable are ignored and the default is kept. The
        // same applies to the maximum delay.
        if (settings.TryGetValue("RECONNECT_INITIAL_DELAY", out var initialRaw) &&
            int.TryParse(initialRaw, out var initialVal) && initialVal > 0)
        {
            initialDelay = initialVal;
        }

        int maxDelay = Default.MaxDelaySeconds;
        if (settings.TryGetValue("RECONNECT_MAX_DELAY", out var maxRaw) &&
            int.TryParse(maxRaw, out var maxVal) && maxVal > 0)
        {
            maxDelay = maxVal;
        }

        int maxAttempts = Default.MaxAttempts;
        // Zero is accepted here, unlike the delays.
        if (settings.TryGetValue("RECONNECT_MAX_ATTEMPTS", out var attemptsRaw) &&
            int.TryParse(attemptsRaw, out var attemptsVal) && attemptsVal >= 0)
        {
            maxAttempts = attemptsVal;
        }

        return new OtReconnectSettings
        {
            AutoReconnect = autoReconnect,
            InitialDelaySeconds = initialDelay,
            MaxDelaySeconds = maxDelay,
            MaxAttempts = maxAttempts
        };
    }

    /// <summary>
    /// Delay before the next reconnect attempt: exponential backoff starting at
    /// <see cref="InitialDelaySeconds"/>, capped by <see cref="MaxDelaySeconds"/>,
    /// with +-15% jitter so reconnect storms do not synchronise.
    /// </summary>
    public static TimeSpan CalculateBackoffDelay(
        int consecutiveFailures,
        OtReconnectSettings settings,
        Random? random = null)
    {
        random ??= Random.Shared;

        double initialMs = settings.InitialDelaySeconds * 1000.0;
        double maxMs = settings.MaxDelaySeconds * 1000.0;

        // Zero or negative failure counts are treated as the first failure, giving exponent 0.
        int exponent = Math.Max(1, consecutiveFailures) - 1;
        // The exponent stops at 10, so raw is at most about 57.7 times the initial delay. With the
        // default 1 s start, that is about 57.7 s, which never reaches the default 300 s cap.
        // Example: 3 failures give 1000 * 1.5^2 = 2250 ms, then 1912.5 to 2587.5 ms after jitter.
        double raw = initialMs * Math.Pow(BackoffMultiplier, Math.Min(exponent, 10));
        double jitter = random.NextDouble() * 0.3 + 0.85; // 0.85 .. 1.15
        // Never shorter than the initial delay. If MaxDelaySeconds is below InitialDelaySeconds,
        // the initial delay wins over the cap. On the first failure the jitter can only lengthen
        // the wait.
        double delayMs = Math.Max(initialMs, Math.Min(maxMs, raw * jitter));

        return TimeSpan.FromMilliseconds(delayMs);
    }

    private const double BackoffMultiplier = 1.5;
}

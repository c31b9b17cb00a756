using System.Text;

namespace TalroTix.Capabilities;

/// <summary>
/// How much of each item a list result carries.
///
/// <see cref="Concise"/> keeps just enough structure for an agent to choose what to do
/// next; <see cref="Detailed"/> returns everything.
/// </summary>
public enum ResponseFormat
{
    Concise,
    Detailed,
}

/// <summary>
/// Paging and detail controls for any broker list command (<c>-returnTopics</c>,
/// <c>-returnRoutes</c>, <c>-returnTopicData</c>, …).
///
/// Limits are enforced by the gateway rather than the broker, which sends back its whole
/// list in one MQTT message. That keeps the broker unchanged while still bounding what a
/// constrained caller sees.
/// </summary>
public sealed class ListQuery
{
    /// <summary>Returned when the caller names no window at all.</summary>
    public const int DefaultLimit = 50;

    /// <summary>The most a single page may carry.</summary>
    public const int MaxLimit = 200;

    /// <summary>
    /// Builds a normalized query.
    /// </summary>
    public static ListQuery Parse(int? limit, string? cursor, string? responseFormat)
    {
        var format = ResponseFormat.Concise;
        // Any value other than "detailed", including null or a misspelling, yields concise.
        if (string.Equals(responseFormat, "detailed", StringComparison.OrdinalIgnoreCase))
        {
            format = ResponseFormat.Detailed;
        }

        var requested = limit ?? DefaultLimit;
        // The limit is clamped into 1..200: 0 or a negative gives 1, 500 gives 200, and null gives
        // 50.
        requested = Math.Max(1, requested);
        requested = Math.Min(requested, MaxLimit);

        return new ListQuery
        {
            Limit = requested,
            Cursor = cursor,
            Format = format,
        };
    }

    /// <summary>
    /// Earliest page, or the number of items to skip encoded by the cursor.
    /// </summary>
    public int Skip
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Cursor))
            {
                return 0;
            }

            try
            {
                // A cursor that is not base64, not a number, or not positive restarts at the first
                // page instead of failing.
                var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(Cursor));
                return Int32.TryParse(decoded, out var skip) && skip > 0 ? skip : 0;
            }
            catch (FormatException)
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Issues an opaque next-page cursor, or null when there is nothing to skip.
    /// </summary>
    public static string? EncodeCursor(int skip)
    {
        // A skip of 0 issues no cursor, which keeps the start of the list and an absent cursor
        // identical.
        return skip > 0 ? Convert.ToBase64String(Encoding.UTF8.GetBytes(skip.ToString())) : null;
    }

    public int Limit { get; init; } = DefaultLimit;
    public string? Cursor { get; init; }
    public ResponseFormat Format { get; init; } = ResponseFormat.Concise;
}

using System.Globalization;
using Cronos;

namespace TalroTix.LOT;

/// <summary>
/// Validates and fires LOT <c>ON CRON '&lt;expression&gt;' [WITH TIMEZONE '&lt;tz&gt;']</c> schedules.
/// Evaluation uses the <a href="https://github.com/HangfireIO/Cronos">Cronos</a> library for the
/// standard 5-field cron format. On top of that this class adds:
/// <list type="bullet">
///   <item>
///     <term><b>IANA time zones.</b> <see cref="ResolveIanaTimeZone"/> accepts only canonical IANA
///     zone ids and rejects offsets and aliases.</term>
///   </item>
///   <item>
///     <term><b>DST gap/fold disambiguation.</b> The next-occurrence search runs Cronos in UTC over
///     wall-clock values and then maps each wall instant into the zone: gap → first valid instant at
///     or past the wall time unless the cron's hour field is unrestricted, in which case skip;
///     fold → earlier occurrence only (all occurrences when the hour field is unrestricted).</term>
///   </item>
/// </list>
///
/// <para><b>Classic cron OR rule.</b> When both day-of-month and day-of-week are restricted the
/// expression is searched as two halves and the earlier occurrence wins.</para>
/// </summary>
public static class CronSchedule
{
    // 5 whitespace-separated fields: minute hour day-of-month month day-of-week.
    private static readonly string[] FieldNames = ["minute", "hour", "day-of-month", "month", "day-of-week"];
    /// <summary>
    /// Day-of-week allows both 0 and 7 for Sunday, so a set can hold both values.
    /// </summary>
    private static readonly (int Min, int Max)[] FieldRanges =
    [
        (0, 59), // minute
        (0, 23), // hour
        (1, 31), // day-of-month
        (1, 12), // month
        (0, 7),  // day-of-week (Sun=0, Sun=7)
    ];

    private sealed class ParsedFields
    {
        public HashSet<int> Minutes { get; }
        public HashSet<int> Hours { get; }
        public HashSet<int> DaysOfMonth { get; }
        public HashSet<int> Months { get; }
        public HashSet<int> DaysOfWeek { get; }
        /// <summary>True iff the day-of-month field starts with <c>*</c> — drives the classic
        /// OR split rule.</summary>
        public bool DomStar { get; }
        /// <summary>True iff the day-of-week field starts with <c>*</c>.</summary>
        public bool DowStar { get; }

        public ParsedFields(
            HashSet<int> minutes, HashSet<int> hours, HashSet<int> daysOfMonth, HashSet<int> months,
            HashSet<int> daysOfWeek, bool domStar, bool dowStar)
        {
            Minutes = minutes;
            Hours = hours;
            DaysOfMonth = daysOfMonth;
            Months = months;
            DaysOfWeek = daysOfWeek;
            DomStar = domStar;
            DowStar = dowStar;
        }
    }

    /// <summary>
    /// Gate applied at the engine's parse boundary. Verifies the expression has 5 fields and that
    /// <b>every</b> field is non-empty, uses only the syntax LOT supports (<c>*</c>, <c>a</c>,
    /// <c>a-b</c>, <c>*/step</c>, comma lists of those), and is in range — naming the offending token.
    /// Unsupported qualifiers (<c>?</c>, <c>L</c>, <c>W</c>, <c>#</c>) and letters surface as generic
    /// cron-token rejections. The expression is then parsed by Cronos, and finally checked to be
    /// reachable: an expression that never fires fails validation rather than idling silently.
    ///
    /// <para><paramref name="expression"/> is the raw token LOT gave us — the quoted <c>ON CRON '…'</c> string.</para>
    /// </summary>
    public static void Validate(string expression)
    {
        // Runs the LOT syntax gate first so unsupported tokens are rejected with a field name
        // before Cronos reports its own error.
        var parsed = ParseFields(expression);
        try
        {
            CronExpression.Parse(expression.Trim(), CronFormat.Standard);
        }
        catch (CronFormatException ex)
        {
            throw new ArgumentException(
                $"ON CRON expression is invalid: {ex.Message}", ex);
        }
        try
        {
            // Reachability check: an expression that never occurs, such as day 31 in month 2,
            // throws here and is reported as never firing. It is always checked in UTC.
            _ = GetNextUtc(expression.Trim(), DateTime.UtcNow, TimeZoneInfo.Utc);
        }
        catch (InvalidOperationException)
        {
            throw new ArgumentException(
                $"ON CRON expression '{expression.Trim()}' never fires");
        }
    }

    /// <summary>
    /// Validate and resolve an IANA time zone id for ON CRON WITH TIMEZONE '&lt;tz&gt;'.
    /// <para>
    /// Callers pass LOT's extracted string value (contents of <c>'America/New_York'</c>).
    /// Offset forms (leading <c>+</c>/<c>-</c>, <c>UTC+</c>, <c>UTC-</c>) are rejected. The zone must
    /// be found by <see cref="TimeZoneInfo.TryFindSystemTimeZoneById"/>, have an IANA id, and its id
    /// must equal the given name exactly — so case variants and Windows display names are rejected.
    /// </para>
    /// </summary>
    public static TimeZoneInfo ResolveIanaTimeZone(string ianaId)
    {
        if (string.IsNullOrWhiteSpace(ianaId))
        {
            throw new ArgumentException(
                "ON CRON WITH TIMEZONE requires a non-empty IANA time zone name");
        }
        var key = ianaId.Trim();
        // Offset forms are rejected before the zone lookup, so the lookup never resolves them to a
        // fixed-offset zone.
        if (key.Length > 0 && (key[0] is '+' or '-'
            || key.StartsWith("UTC+", StringComparison.Ordinal)
            || key.StartsWith("UTC-", StringComparison.Ordinal)))
        {
            throw new ArgumentException(
                $"ON CRON timezone \"{key}\" is not a known IANA time zone");
        }
        // The ordinal id comparison rejects case variants and names that resolve to a zone under
        // another id, so only the exact IANA spelling is accepted.
        if (!TimeZoneInfo.TryFindSystemTimeZoneById(key, out var tz)
            || !tz.HasIanaId
            || !string.Equals(tz.Id, key, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"ON CRON timezone \"{key}\" is not a known IANA time zone");
        }
        return tz;
    }

    /// <summary>
    /// Next UTC instant after <paramref name="utcFrom"/> at which the expression fires, applying
    /// wall-clock semantics in the given zone (UTC when none is given).
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Computation model.</b> For non-UTC zones the search runs Cronos in UTC over wall-clock
    /// values and disambiguates each candidate wall instant in the zone (see
    /// <see cref="GetNextUtcInZone"/>).
    /// </para>
    /// <para>
    /// The mixed form (DOM and DOW both non-star) is searched as two independent cron
    /// expressions (<c>M H D M *</c> and <c>M H * M W</c>) and the earlier result wins.
    /// </para>
    /// </remarks>
    public static DateTime GetNextUtc(string expression, DateTime utcFrom, TimeZoneInfo? timeZone = null)
    {
        ParsedFields fieldsForHours = ParseFields(expression);
        var tz = timeZone ?? TimeZoneInfo.Utc;
        // Local or Unspecified input is relabelled as UTC without conversion; the caller must
        // already pass a UTC value.
        var from = utcFrom.Kind == DateTimeKind.Utc
            ? utcFrom
            : DateTime.SpecifyKind(utcFrom, DateTimeKind.Utc);

        // Mixed dom/dow must fire on every member of the union (OR), not the intersection —
        // each half carries the other day field as *.
        var trimmed = expression.Trim();
        var tokens = trimmed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Each day field is tested against its leading star rather than its expanded set, so 1-31
        // for day-of-month counts as restricted and causes the split.
        var singleSearch = !ShouldOrSplitDomDow(fieldsForHours.DomStar, fieldsForHours.DowStar);
        DateTime? next;
        if (!singleSearch)
        {
            // Each half sets the other day field to *, so Cronos matches the union of the two day
            // sets instead of the intersection.
            var domFieldExpr = $"{tokens[0]} {tokens[1]} {tokens[2]} {tokens[3]} *";
            var dowFieldExpr = $"{tokens[0]} {tokens[1]} * {tokens[3]} {tokens[4]}";
            var domHours = ParseFields(domFieldExpr);
            var dowHours = ParseFields(dowFieldExpr);
            DateTime? a = TryGetNextUtcSingle(domFieldExpr, domHours, from, tz);
            DateTime? b = TryGetNextUtcSingle(dowFieldExpr, dowHours, from, tz);
            if (!a.HasValue && !b.HasValue)
            {
                throw new InvalidOperationException(
                    $"ON CRON expression '{trimmed}' has no future occurrence");
            }
            // The earlier of the two halves wins; a half with no occurrence is ignored, and only
            // both missing is an error.
            next = !a.HasValue
                ? b!.Value
                : !b.HasValue
                    ? a.Value
                    : a.Value <= b.Value ? a.Value : b.Value;
        }
        else
        {
            next = TryGetNextUtcSingle(trimmed, ParseFields(trimmed), from, tz);
        }
        if (!next.HasValue)
        {
            throw new InvalidOperationException(IsUtcZone(tz)
                ? $"ON CRON expression '{trimmed}' has no future occurrence"
                : $"ON CRON expression has no future occurrence in zone '{tz.Id}'");
        }
        return next.Value;
    }

    /// <summary>
    /// Classic cron OR combination: both day-of-month and day-of-week non-wildcard → union.
    /// When either day field is <c>*</c>, one expression suffices (AND of restricted + wild
    /// = intersection = restricted only).
    /// </summary>
    private static bool ShouldOrSplitDomDow(bool domStar, bool dowStar) => !domStar && !dowStar;

    /// <summary>
    /// Next instant for one Cronos expression.
    /// </summary>
    /// <param name="expression">Raw 5-field cron expression.</param>
    /// <param name="fieldsForHours">Parsed fields for this expression (hour-unrestricted for gap policy).</param>
    /// <param name="from">UTC search cursor (exclusive).</param>
    /// <param name="tz">Zone context for DST disambiguation.</param>
    /// <remarks>
    /// UTC uses one Cronos occurrence (Kind=UTC). Non-UTC uses
    /// <see cref="GetNextUtcInZone"/>.
    /// </remarks>
    private static DateTime? TryGetNextUtcSingle(
        string expression, ParsedFields fieldsForHours, DateTime from, TimeZoneInfo tz)
    {
        var cron = CronExpression.Parse(expression, CronFormat.Standard);
        if (IsUtcZone(tz))
        {
            // Search is exclusive, so an occurrence exactly at from is not returned.
            var utcOcc = cron.GetNextOccurrence(from, TimeZoneInfo.Utc, inclusive: false);
            return utcOcc.HasValue
                ? DateTime.SpecifyKind(utcOcc.Value, DateTimeKind.Utc)
                : (DateTime?)null;
        }
        return GetNextUtcInZone(cron, unrestricted: fieldsForHours.Hours.Count == 24, from, tz);
    }

    /// <summary>
    /// <c>true</c> when the hour field covers all 24 hours.
    /// <para>The gap policy keys on the <b>hour field alone</b> (not DOM/DOW):
    /// <c>0 2 13 1 5</c> is still an hour-restricted <c>2</c>.</para>
    /// <para>Every spelling of the hour wildcard (<c>*</c>, <c>0-23</c>, <c>*/1</c>) expands to the
    /// full 24-value set via <see cref="ExpandField"/>.</para>
    /// </summary>
    public static bool IsHourFieldUnrestricted(string hourField) =>
        ExpandField(hourField, 0, 23).Count == 24;

    /// <summary>
    /// Zones with these ids use the direct Cronos search and skip the gap and fold handling.
    /// </summary>
    private static bool IsUtcZone(TimeZoneInfo tz) =>
        Equals(tz, TimeZoneInfo.Utc) ||
        string.Equals(tz.Id, "UTC", StringComparison.Ordinal) ||
        string.Equals(tz.Id, "Etc/UTC", StringComparison.Ordinal);

    // --------------------------------------------------------------- non-UTC zones = UTC mechanics

    /// <summary>
    /// Forward search horizon in years for the wall-clock occurrence walk.
    /// </summary>
    private const int SearchHorizonYears = 9;

    /// <summary>
    /// Look-back applied to the wall-clock search origin so that occurrences around a DST
    /// transition just before the cursor are still considered, and the window past the best
    /// candidate within which later wall instants are still examined.
    /// </summary>
    private static readonly TimeSpan FoldLookBack = TimeSpan.FromHours(3);

    /// <summary>
    /// Walks Cronos occurrences over wall-clock values (run in UTC, so no offsets are applied),
    /// starting <see cref="FoldLookBack"/> before the cursor's local time and bounded by
    /// <see cref="SearchHorizonYears"/>. Each wall instant is mapped to UTC instants by
    /// <see cref="InstantsFor"/>; the earliest instant after <paramref name="utcFrom"/> wins.
    /// The walk stops once a wall instant lies beyond the best candidate's local time plus
    /// <see cref="FoldLookBack"/>.
    /// </summary>
    private static DateTime? GetNextUtcInZone(
        CronExpression cron, bool unrestricted, DateTime utcFrom, TimeZoneInfo tz)
    {
        var localFrom = TimeZoneInfo.ConvertTimeFromUtc(utcFrom, tz);
        // Starting three hours before the local cursor lets a wall time that lies before it, but
        // whose UTC instant is after it (the second pass of a fold), still be found.
        var wallFrom = DateTime.SpecifyKind(localFrom - FoldLookBack, DateTimeKind.Utc);
        var wallTo = wallFrom.AddYears(SearchHorizonYears);
        
        DateTime? result = null, bestWallEarly = null;
        while (true)
        {
            var utcOcc = cron.GetNextOccurrence(wallFrom, TimeZoneInfo.Utc, inclusive: false);
            // With no occurrence within the horizon the method returns null, and GetNextUtc turns
            // that into an InvalidOperationException.
            if (!utcOcc.HasValue || utcOcc.Value > wallTo) return result;

            var wall = DateTime.SpecifyKind(utcOcc.Value, DateTimeKind.Unspecified);
            // Once a wall instant lies past the best candidate's local time plus the look-back, no
            // later wall instant can map to an earlier UTC instant, so the walk can stop.
            if (bestWallEarly.HasValue && wall > bestWallEarly.Value) return result;

            // Advancing the cursor to the wall occurrence itself, not to a mapped UTC instant,
            // keeps the walk moving forward even when InstantsFor yields nothing for a gap.
            wallFrom = utcOcc.Value;
            foreach (var candidate in InstantsFor(wall, unrestricted, tz))
            {
                // The look-back makes wall instants that are already past come up again; only UTC
                // instants strictly after the cursor count.
                if (candidate <= utcFrom) continue;
                if (result.HasValue && candidate >= result.Value) continue;
                result = candidate;
                // A later wall instant can still map to an earlier UTC instant across a fold, so
                // the bound is the best candidate's local time plus the look-back.
                bestWallEarly = TimeZoneInfo.ConvertTimeFromUtc(candidate, tz) + FoldLookBack;
            }
        }
    }

    /// <summary>
    /// Wall instant verdict. gap → first valid UTC at/past the wall time, unless the hour field is
    /// unrestricted → nothing; fold → earlier occurrence only when the hour field is restricted,
    /// every occurrence (in order) when unrestricted; otherwise the single UTC instant.
    /// </summary>
    private static IEnumerable<DateTime> InstantsFor(DateTime wall, bool unrestricted, TimeZoneInfo tz)
    {
        if (tz.IsInvalidTime(wall))
        {
            // With every hour allowed, the next hour's occurrence already covers the skipped time,
            // so a nonexistent wall time yields no instant.
            if (unrestricted) yield break;
            var next = wall;
            while (tz.IsInvalidTime(next)) next = next.AddMinutes(1);
            yield return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(next, tz), DateTimeKind.Utc);
            yield break;
        }
        if (tz.IsAmbiguousTime(wall))
        {
            var offs = tz.GetAmbiguousTimeOffsets(wall);
            // Collect all instants in order; a restricted hour field yields the earliest only.
            var instants = new List<DateTime>(offs.Length);
            foreach (var off in offs)
                instants.Add(DateTime.SpecifyKind(wall - off, DateTimeKind.Utc));
            // Subtracting the larger offset gives the earlier UTC instant, so sorting by instant
            // puts the first pass of the fold at index 0.
            instants.Sort();
            // A restricted hour fires once in a repeated hour; an unrestricted hour fires on both
            // passes, as it would on any other hour.
            if (!unrestricted)
            {
                yield return instants[0];
                yield break;
            }
            foreach (var inst in instants)
            {
                yield return inst;
            }
            yield break;
        }
        yield return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(wall, tz), DateTimeKind.Utc);
    }

    // ---------------------------------------------------------------- Cronos-agnostic field expansion

    private static ParsedFields ParseFields(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            throw new ArgumentException(
                "ON CRON expression must be a non-empty 5-field string");
        }

        // Splitting on null with RemoveEmptyEntries treats any run of whitespace as one separator.
        var tokens = expression.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length != 5)
        {
            throw new ArgumentException(
                $"ON CRON expression must have exactly 5 fields " +
                $"(minute hour day-of-month month day-of-week), got {tokens.Length}");
        }

        for (var i = 0; i < 5; i++)
        {
            ValidateField(tokens[i], FieldNames[i], FieldRanges[i].Min, FieldRanges[i].Max);
        }

        return new ParsedFields(
            ExpandField(tokens[0], 0, 59),
            ExpandField(tokens[1], 0, 23),
            ExpandField(tokens[2], 1, 31),
            ExpandField(tokens[3], 1, 12),
            ExpandField(tokens[4], 0, 7),
            tokens[2].StartsWith('*'),
            tokens[4].StartsWith('*'));
    }

    /// <summary>
    /// Structural expansion of a cron field into its matching integers: <c>*</c> /
    /// <c>start-end</c> / <c>a/step</c> / <c>*/step</c> / comma lists. A range whose end is below
    /// its start wraps around the field's maximum. The field is expected to have passed
    /// <see cref="ValidateField"/>.
    /// </summary>
    private static HashSet<int> ExpandField(string field, int min, int max)
    {
        var values = new HashSet<int>();
        foreach (var token in field.Split(','))
        {
            var stepParts = token.Split('/');
            var step = 1;
            if (stepParts.Length is 2)
            {
                step = int.Parse(stepParts[1], CultureInfo.InvariantCulture);
            }
            var rangePart = stepParts[0];

            int lo;
            int hi;
            if (rangePart == "*")
            {
                lo = min;
                hi = max;
            }
            else
            {
                var rangeParts = rangePart.Split('-');
                lo = int.Parse(rangeParts[0], CultureInfo.InvariantCulture);
                hi = rangeParts.Length is 2
                    ? int.Parse(rangeParts[1], CultureInfo.InvariantCulture)
                    : stepParts.Length is 2 ? max : lo;
            }

            // A range whose end is below its start wraps past max, e.g. hour 22-2 gives span
            // (23-22)+(2-0)+1 = 4, so v = 0..4 yields 22, 23, 0, 1, 2.
            var span = hi >= lo ? hi - lo : (max - lo) + (hi - min) + 1;
            for (var v = 0; v <= span; v += step)
            {
                var val = lo + v;
                // Folds wrapped values back into the field, e.g. 22+2 = 24 becomes 24-24 = 0 for
                // hours; ranges that do not wrap never reach this.
                if (val > max) val -= (max - min + 1);
                values.Add(val);
            }
        }
        return values;
    }

    private static void ValidateField(string field, string name, int min, int max)
    {
        // Only non-negative integers, ranges, steps and comma lists are accepted; letters
        // (including Unix names like sun/jan) are rejected. Out-of-range values name the
        // token and the range.
        if (field.Length is 0)
        {
            throw new ArgumentException(
                $"ON CRON expression is invalid: {name} field '{field}' is not a valid cron token");
        }
        // Reject unsupported qualifiers and any letters.
        if (field.IndexOfAny(['?', 'L', 'W', '#']) >= 0
            || field.Any(char.IsLetter))
        {
            throw new ArgumentException(
                $"ON CRON expression is invalid: {name} field '{field}' is not a valid cron token");
        }
        foreach (var token in field.Split(','))
        {
            if (token.Length is 0)
            {
                throw new ArgumentException(
                    $"ON CRON expression is invalid: {name} field '{field}' is not a valid cron token");
            }
            var stepParts = token.Split('/');
            if (stepParts.Length > 2)
            {
                throw new ArgumentException(
                    $"ON CRON expression is invalid: {name} field '{field}' is not a valid cron token");
            }
            if (stepParts.Length is 2
                && (!int.TryParse(stepParts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var step) || step <= 0))
            {
                throw new ArgumentException(
                    $"ON CRON expression is invalid: {name} field '{field}' is not a valid cron token");
            }
            var range = stepParts[0];
            if (range == "*")
            {
                continue;
            }
            var parts = range.Split('-');
            // Split never returns an empty array, so in practice this only catches more than one
            // dash; negative values cannot pass because parts like "" fail to parse.
            if (parts.Length > 2 || parts.Length == 0)
            {
                throw new ArgumentException(
                    $"ON CRON expression is invalid: {name} field '{field}' is not a valid cron token");
            }
            foreach (var part in parts)
            {
                if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
                {
                    throw new ArgumentException(
                        $"ON CRON expression is invalid: {name} field '{field}' is not a valid cron token");
                }
                // Both ends of a range are checked, but their order is not; a reversed range is
                // accepted and wraps in ExpandField.
                if (value < min || value > max)
                {
                    throw new ArgumentException(
                        $"ON CRON expression is invalid: {name} field '{part}' is out of range ({min}-{max})");
                }
            }
        }
    }
}

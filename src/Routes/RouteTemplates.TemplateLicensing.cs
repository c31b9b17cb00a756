/*
 * Declares an immutable record grouping a template's license, minimum tier, advanced flag and
 * optional action-slot count.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Net.Http;
using System.Threading.Channels;

namespace TalroTix.Routes;

public static partial class RouteTemplates
{
    /// <summary>
    /// A null ActionSlots stays distinct from zero, and records compare equal by all four values.
    /// </summary>
    public sealed record TemplateLicensing(string License, string MinimumTier, bool Advanced, int? ActionSlots);
}

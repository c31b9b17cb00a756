using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Things
{
    /// <summary>Outcome of <c>ThingParser</c>: successfully parsed definitions plus all collected diagnostics.</summary>
    public sealed record ThingParseResult(
        IReadOnlyList<ThingDefinition> Definitions,
        IReadOnlyList<ThingDiagnostic> Diagnostics)
    {
        /// <summary>True when any collected diagnostic is an error (see <see cref="ThingDiagnostic.IsError"/>).</summary>
        public bool HasErrors => Diagnostics.Any(d => d.IsError);
    }
}

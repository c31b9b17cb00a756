using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Things
{
    /// <summary>
    /// One entity-scoped clause inside a <c>thing</c> definition body.
    /// </summary>
    /// <param name="Kind">The clause's kind (see <see cref="ThingClauseKind"/>).</param>
    /// <param name="Keyword">The clause's header keyword.</param>
    /// <param name="Name">The clause's name.</param>
    /// <param name="HeaderTail">Everything after <paramref name="Name"/> on the header line.</param>
    /// <param name="HeaderTailColumn">1-based source column of <paramref name="HeaderTail"/>.</param>
    /// <param name="BodyLines">
    /// The clause's own body lines, each paired with its own source position; empty when this
    /// clause has no body at all.
    /// </param>
    /// <param name="Line">1-based source line of this clause's header keyword.</param>
    /// <param name="Column">1-based source column of this clause's header keyword.</param>
    public sealed record ThingEntityClause(
        ThingClauseKind Kind,
        string Keyword,
        string Name,
        string HeaderTail,
        int HeaderTailColumn,
        IReadOnlyList<ThingBodyLine> BodyLines,
        int Line,
        int Column)
    {
        /// <summary>
        /// The clause body joined back together with plain <c>'\n'</c> separators, exactly as each
        /// body line's own <see cref="ThingBodyLine.Text"/> appears.
        /// </summary>
        public string Body => string.Join('\n', BodyLines.Select(l => l.Text));
    }
}

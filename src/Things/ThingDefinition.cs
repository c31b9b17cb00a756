using System.Collections.Generic;

namespace TalroTix.Things
{
    /// <summary>
    /// A parsed <c>thing</c> definition.
    /// </summary>
    public sealed record ThingDefinition(
        string Name,
        bool IsTemplate,
        string? Of,
        IReadOnlyList<ThingParam> Params,
        IReadOnlyList<ThingInstanceClause> Instances,
        IReadOnlyList<ThingEntityClause> Clauses,
        string Source,
        int Line,
        int Column)
    {
        /// <summary>
        /// True when this definition is not a template.
        /// </summary>
        public bool IsRoot => !IsTemplate;

        /// <summary>
        /// True when an <c>of</c> clause is present.
        /// </summary>
        public bool IsInstanceRoot => Of != null;
    }
}

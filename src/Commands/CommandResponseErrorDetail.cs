using System.Collections.Generic;

namespace TalroTix.Commands
{
    /// <summary>
    /// Public JSON error contract for failed command responses. Rich authoring metadata
    /// (<c>line</c>, <c>column</c>, <c>sourceLines</c>, <c>suggestions</c>) is exposed here.
    /// </summary>
    public sealed class CommandResponseErrorDetail
    {
        /// <summary>Optional machine-readable code.</summary>
        public string? Code { get; set; }

        /// <summary>
        /// First error text, with the suggestions block, "Parsing error: " prefix and line tail
        /// removed.
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// Set only on the first entry of a list; null when unknown.
        /// </summary>
        public int? Line { get; set; }

        public int? Column { get; set; }

        /// <summary>Authoring source snippet keyed by line number.</summary>
        public Dictionary<int, string>? SourceLines { get; set; }

        /// <summary>
        /// Null rather than empty when there are none.
        /// </summary>
        public List<string>? Suggestions { get; set; }
    }
}

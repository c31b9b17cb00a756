/*
 * Result types for rule parsing and conflict checking, each carrying a success flag and a list of
 * error messages.
 */
using System.Collections.Generic;

namespace TalroTix.Rules
{
    public class ParseResultRule
    {
        public bool Success { get; set; }

        public List<string> Errors { get; set; } = new();

        public LOT.RuleProvider ParsedRule { get; set; }

        public int? ErrorLine { get; set; }

        public int? ErrorColumn { get; set; }
    }

    public class ConflictResult
    {
        public bool Success { get; set; }

        public List<string> Errors { get; set; } = new();
    }
}

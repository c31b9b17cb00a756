/*
 * Per-token-type rule: a C# output template, follow-up types and a verbatim-append flag.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class TokenInfo
    {
        public string? CSharp { get; set; }
        public List<string>? Next { get; set; }
        public bool UseDirectAppend { get; set; } = false;
    }
}

using System.Collections.Generic;
namespace TalroTix.LOT
{
/// <summary>Spec 1.5.13: CALL LLM "ROUTE".&lt;method-name&gt; (arg := expr, ...) [ = var ]. Same shape as CallMcpToolStatement; <see cref="Method"/> is one of the LLM_ROUTE surface's fixed method names.</summary>
    public class CallLlmStatement : ASTNode
    {
        /// <summary>
        /// Route whose method is called; may be null.
        /// </summary>
        public string? RouteName { get; set; }
        /// <summary>
        /// Set by the parser; starts as null despite the non-nullable type.
        /// </summary>
        public string Method { get; set; } = default!;
        /// <summary>The LoT variable the method's output is assigned to, or null when the call is a bare statement with the output discarded.</summary>
        public string? ReturnVariable { get; set; }
        /// <summary>Method arguments as name -> value expression, mirroring <see cref="CallMcpToolStatement.Arguments"/>.</summary>
        public Dictionary<string, ASTNode> Arguments { get; set; } = new();
        /// <summary>
        /// Only argument values are children; route, method and return variable are plain strings.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren() => Arguments.Values;
    }
}

using System.Collections.Generic;

namespace TalroTix.LOT
{
   /// <summary>
   /// CALL AGENT "ROUTE".method (arg := expr, ...) [ = var ] — invoke a
   /// declared agent route's method; same shape as <see cref="CallLlmStatement"/>.
   /// </summary>
   public class CallAgentStatement : ASTNode
    {
        /// <summary>
        /// Agent route whose method is called; may be null.
        /// </summary>
        public string? RouteName { get; set; }
        /// <summary>
        /// Set by the parser; starts as null despite the non-nullable type.
        /// </summary>
        public string Method { get; set; } = default!;
        /// <summary>The LoT variable the method's body is assigned to, or null when the call is a bare statement with the output discarded.</summary>
        public string? ReturnVariable { get; set; }
        /// <summary>Method arguments as name -> value expression, mirroring <see cref="CallLlmStatement.Arguments"/>.</summary>
        public Dictionary<string, ASTNode> Arguments { get; set; } = new();
        /// <summary>
        /// Only argument values are children; route, method and return variable are plain strings.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren() => Arguments.Values;
   }
}

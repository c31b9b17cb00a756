using System.Collections.Generic;
namespace TalroTix.LOT
{
/// <summary>
/// CALL MCP: invoke a named tool on a route; only the argument expressions are children.
/// </summary>
public class CallMcpToolStatement : ASTNode
    {
        /// <summary>
        /// Route the tool is called on; may be null.
        /// </summary>
        public string? RouteName { get; set; }
        /// <summary>
        /// Set by the parser; starts as null despite the non-nullable type.
        /// </summary>
        public string ToolName { get; set; } = default!;
        /// <summary>The LoT variable the tool's output is assigned to, or null when the call is a bare statement with the output discarded.</summary>
        public string? ReturnVariable { get; set; }
        /// <summary>Tool arguments as name -> value expression.</summary>
        public Dictionary<string, ASTNode> Arguments { get; set; } = new();
        /// <summary>
        /// Children follow the dictionary's enumeration order; the return variable and names are
        /// not nodes.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren() => Arguments.Values;
    }
}

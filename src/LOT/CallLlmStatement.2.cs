/*
 * LLM call node holding a route, a method, named argument expressions and a result variable name.
 * Tree walks see only the argument value expressions.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class CallLlmStatement : ASTNode
    {
        public string RouteName { get; set; }
        public string Method { get; set; }
        public Dictionary<string, ASTNode> Arguments { get; set; } = new Dictionary<string, ASTNode>();
        public string ReturnVariable { get; set; }

        public override IEnumerable<ASTNode> GetChildren()
        {
            return Arguments.Values;
        }
    }
}

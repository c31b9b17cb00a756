using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalroTix.LOT
{
    /// <summary>A JSONPath expression (spec 12.3). With no <see cref="Source"/> the path
    /// reads the accumulator body; otherwise it reads the source expression's result.
    /// <see cref="SpecificType"/> pins the read type.</summary>
    public class JsonKeyExpression : ASTNode
    {
        /// <summary>
        /// Path text; a runtime subscript from JsonPathNode is stringified into it.
        /// </summary>
        public string JsonPath {get;set;}
        /// <summary>Spec 9.3 (1.6): a parenthesized expression used as a JSONPath subscript —
        /// evaluated at runtime and stringified into <see cref="JsonPath"/>.</summary>
        public ASTNode? JsonPathNode {get;set;}
        /// <summary>
        /// Null means the path reads the accumulator body.
        /// </summary>
        public ASTNode? Source {get;set;}
        /// <summary>
        /// None leaves the read type unpinned; unlike PayloadExpression, setting it does not change
        /// the accumulator.
        /// </summary>
        public ExpressionVarHolder.KeywordType SpecificType {get;set;}
    }
}

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalroTix.LOT
{
    /// <summary>A JSON object literal (1.9.1): <c>size := {width: 100, height: 200}</c>.
    /// Field VALUES are constant only — strings, typed integers, bits, the duration /
    /// timestamp JSON objects, nested literals, and constant arrays
    /// {a1, .., aN}.</summary>
    public class JsonObjectLiteralExpression : ASTNode
    {
        /// <summary>
        /// A list rather than a dictionary, so field order is kept and a duplicate key is not
        /// rejected here.
        /// </summary>
        public List<(string Key, ASTNode Value)> Fields {get;set;} = new();
        /// <summary>
        /// Only field values are children; keys are plain strings.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            foreach (var (_, value) in Fields) yield return value;
        }
    }
}

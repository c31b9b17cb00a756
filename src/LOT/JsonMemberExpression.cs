using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalroTix.LOT
{
    /// <summary>A JSON member expression (1.9.1): <c>object@"shape":member.path</c> or
    /// <c>object."shape":member.path</c> selects a member declared by the unified
    /// model registry — nested shapes qualified by dotted paths. <see cref="IsShortForm"/> marks
    /// the '@' short-form (1.9.7).</summary>
    public class JsonMemberExpression : ASTNode
    {
        /// <summary>
        /// Object the member is read from; may be null.
        /// </summary>
        public ASTNode? Source {get;set;}
        /// <summary>
        /// Segments in order from outermost to innermost; empty by default.
        /// </summary>
        public System.Collections.Generic.List<JsonPathSegment> Path {get;set;} = new();

        /// <summary>Dotted rendering of <see cref="Path"/>: each segment's key followed by
        /// its indices ("2", "1.1.0.1.1").</summary>
        public string ToDotNumberPath()
        {
            // Each key is followed by its indices.
            var parts = new System.Collections.Generic.List<string>();
            foreach (var segment in Path)
            {
                // Example: segments "a"[1] and "b" render as "a.1.b".
                parts.Add(segment.Key);
                foreach (var i in segment.Indices)
                    parts.Add(i.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return string.Join(".", parts);
        }

        /// <summary>True when the path's last segment carries at least one index.</summary>
        public bool LastSegmentIsIndex => Path.Count > 0 && Path[Path.Count - 1].Indices.Count > 0;

        /// <summary>Keys/Length selection on the member (2.9.1).</summary>
        public enum JsonKeysKind { None, Keys, KeysLength }
        /// <summary>
        /// Defaults to None, meaning the member itself is selected.
        /// </summary>
        public JsonKeysKind KeysKind { get; set; }

        /// <summary>Spec 12.4 (1.9.9): a '?' suffix — member presence check.</summary>
        public string? HasKey {get;set;}
        /// <summary>
        /// None leaves the read type unpinned.
        /// </summary>
        public ExpressionVarHolder.KeywordType SpecificType {get;set;}

        /// <summary>True when the source is a short-form JSON member expression
        /// (<c>..@content:message</c>).</summary>
        public bool IsShortForm {get;set;}

        /// <summary>
        /// Only Source is a child; path segments are not AST nodes.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Source != null) yield return Source;
        }
    }
}

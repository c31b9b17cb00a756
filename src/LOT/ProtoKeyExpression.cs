using System.Text.Json;
using System.Text.Json.Nodes;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace TalroTix.LOT
{
    /// <summary><para>Proto field traversal (spec 12.5) for proto-subject routes: `(field)`,
    /// `(f1.f2.f3)`, `model(field)`, `(1.1.0.1.1)`, and descent from an earlier proto value.
    /// Field paths are either dot-separated names or field-number paths wholly made of
    /// digits.</para>
    /// <para>Spec 1.5.23: Source marks model-family traversal — the field path runs against
    /// an earlier model expression's value; ModelName is the resolved proto.</para></summary>
    public class ProtoKeyExpression : ASTNode
    {
        /// <summary>
        /// Dotted names or an all-digit field-number path, such as "1.1.0.1.1".
        /// </summary>
        public string? FieldPath {get;set;}
        /// <summary>
        /// A path given by an expression instead of a fixed string.
        /// </summary>
        public ASTNode? FieldPathNode {get;set;}
        /// <summary>
        /// Null unless the traversal runs against an earlier model value.
        /// </summary>
        public ASTNode? Source {get;set;}
        /// <summary>
        /// Starts null until the parser resolves the proto.
        /// </summary>
        public string ModelName {get;set;}
        /// <summary>
        /// None leaves the read type unpinned.
        /// </summary>
        public ExpressionVarHolder.KeywordType SpecificType {get;set;}
    }
}

namespace TalroTix.LOT
{
    /// <summary>
    /// Expression for reading a field (key) from a ProtoBuf message
    /// For example: READ KEY "sensorValue" COMING FROM grpcMessage
    /// </summary>
    public class ProtoKeyExpression : ASTNode
    {
        /// <summary>
        /// The field path in the ProtoBuf message (e.g., "temperature", "data.sensorValue")
        /// </summary>
        public string FieldPath { get; set; }  // Legacy: Direct path without quotes
        /// <summary>
        /// Only one of FieldPath and FieldPathNode is expected to be set; neither is exposed
        /// through GetChildren.
        /// </summary>
        public ASTNode FieldPathNode { get; set; }  // New: Expression that evaluates to path

        /// <summary>
        /// The source variable containing the ProtoBuf message
        /// </summary>
        public ASTNode Source { get; set; } = null;

        /// <summary>
        /// The model/class name of the ProtoBuf message type
        /// </summary>
        public string ModelName { get; set; }

        /// <summary>
        /// Expected data type of the value
        /// </summary>
        public ExpressionVarHolder.KeywordType SpecificType { get; set; } = ExpressionVarHolder.KeywordType.None;
    }

    /// <summary>
    /// Expression for checking if the current payload is ProtoBuf or JSON
    /// For example: IF PAYLOAD IS PROTO { ... }
    /// </summary>
    public class PayloadTypeCheckExpression : ASTNode
    {
        /// <summary>
        /// The source variable to check
        /// </summary>
        public ASTNode Source { get; set; } = null;

        /// <summary>
        /// If true, checks for ProtoBuf; if false, checks for JSON
        /// </summary>
        public bool IsProto { get; set; }
    }
}

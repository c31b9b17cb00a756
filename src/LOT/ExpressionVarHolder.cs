using System;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.LOT
{
    /// <summary>
    /// Static type information carried by an AST node's accumulator.
    /// </summary>
    public class ExpressionVarHolder
    {
        /// <summary>
        /// Member order fixes the numeric values; new members go at the end so stored numbers keep
        /// their meaning.
        /// </summary>
        public enum KeywordType
        {
            None,
            ARRAY,
            OBJECT,
            INT,
            DOUBLE,
            BOOL,
            STRING,
            TIME_STRING,
            TIME_DOUBLE_MILISECONDS,
            MODEL,
            TIME_DOUBLE_SECONDS,
            MODELARRAY,
            // Sequence-of-bytes type; one past MODELARRAY, so the numbering of the
            // existing members stays exactly as it was.
            BYTES,
            // A type name that matched no keyword.
            UNKNOWN,
        }

        /// <summary>
        /// Starts as whatever the constructor was given; GetExpression and PayloadExpression change
        /// it when a pinned type is set.
        /// </summary>
        public KeywordType Type { get; set; }
        /// <summary>
        /// Extra type detail; empty by default.
        /// </summary>
        public string ExpressionTypeAdditionalInfo { get; set; }

        /// <summary>
        /// additionalInfo defaults to an empty string, never null.
        /// </summary>
        public ExpressionVarHolder(KeywordType type, string additionalInfo = "")
        {
            Type = type;
            ExpressionTypeAdditionalInfo = additionalInfo;
        }

    }
}

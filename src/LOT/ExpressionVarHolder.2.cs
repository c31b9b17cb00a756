using System;

namespace TalroTix.LOT
{
    public class ExpressionVarHolder
    {
        /// <summary>
        /// The order of these members fixes their numeric values, so add new members only at the
        /// end.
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
            BYTES            // raw byte[] field to be Base64-encoded at publish-bytes time
        }
        public KeywordType Type { get; set; }
        
        // This to declare a certain type of object or time format
        public string ExpressionTypeAdditionalInfo { get; set; }

        /// <summary>
        /// Additional info defaults to an empty string, not null.
        /// </summary>
        public ExpressionVarHolder(KeywordType type, string additionalInfo = "")
        {
            Type = type;
            ExpressionTypeAdditionalInfo = additionalInfo;
        }
    }

}

using System;
using System.Collections.Generic;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Maps user-provided tag types to the EtherNet/IP adapter contract.
    ///
    /// Tags declared as <c>ASCII</c> are translated into
    /// <see cref="OTDataType.CHAR"/>; the declared type itself is left unchanged.
    /// </summary>
    public static class EthernetIPTagTypes
    {
        /// <summary>
        /// Adjusts tag definitions in place so the adapter only sees supported
        /// tag kinds. Callers that need to surface the original label should
        /// look at <see cref="OTTag.DeclaredDataType"/>.
        /// </summary>
        public static void ApplyDataTypeAliases(IEnumerable<OTTag> tags)
        {
            // A null sequence throws, while an empty one is a no-op.
            ArgumentNullException.ThrowIfNull(tags);

            foreach (var tag in tags)
            {
                // Matches "ASCII" in any letter case; tags with a null declared type simply fail
                // the comparison and keep their DataType.
                if (string.Equals(tag.DeclaredDataType, "ASCII", StringComparison.OrdinalIgnoreCase))
                {
                    // Only DataType is overwritten, so DeclaredDataType keeps the user's label;
                    // other tags pass through untouched.
                    tag.DataType = OTDataType.CHAR;
                }
            }
        }
    }
}

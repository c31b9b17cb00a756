namespace TalroTix.LOT
{
    public class TimestampExpression : ASTNode
    {
        public string TimeFormat { get; } // e.g., "ISO", "UNIX", "UNIX-MS", or a custom format like "dd/M/yyyy HH:mm:ss"
        public TimestampFormat FormatType { get; }

        /// <summary>
        /// A null time string throws in ToUpper.
        /// </summary>
        public TimestampExpression(string time)
        {
            TimeFormat = time;
            FormatType = DetectFormatType(time);
        }

        private TimestampFormat DetectFormatType(string format)
        {
            // Matching ignores case, and any other string is treated as a custom format pattern.
            return format.ToUpper() switch
            {
                "ISO" => TimestampFormat.ISO,
                "UTC" => TimestampFormat.UTC,
                "UNIX" => TimestampFormat.UNIX,
                "UNIX-MS" => TimestampFormat.UNIX_MS,
                _ => TimestampFormat.Custom
            };
        }

        public enum TimestampFormat
        {
            ISO,    // ISO 8601 format
            UTC,
            UNIX,   // UNIX timestamp in seconds
            UNIX_MS, // UNIX timestamp in milliseconds
            Custom  // Custom format like "dd/M/yyyy HH:mm:ss"
        }
    }
}

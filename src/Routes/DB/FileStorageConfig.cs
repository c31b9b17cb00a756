/*
 * Holds settings for storing records as files: directory, format, file name pattern, date format
 * and CSV delimiter, defaulting to appending, timestamps on and 10000 records per file.
 */
namespace TalroTix.Routes.DB
{
    public class FileStorageConfig
    {
        public string StorageDirectory { get; set; }
        public FileStorageFormat Format { get; set; }
        public string FileNamePattern { get; set; }
        public bool AppendToExisting { get; set; } = true;
        public string DateFormat { get; set; } = "yyyy-MM-dd HH:mm:ss";
        public string CsvDelimiter { get; set; } = ",";
        public bool IncludeTimestamp { get; set; } = true;
        public int MaxRecordsPerFile { get; set; } = 10000;
    }
}

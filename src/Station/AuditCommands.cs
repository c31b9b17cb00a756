/*
 * Command handlers that read the station's daily audit logs: a status summary of available dates,
 * a dump of one day's records with an optional single-field filter, and export of one day to a
 * JSON file. Each handler catches any exception and returns it as a failed CommandResult carrying
 * the message. The handlers that need a key get it from GetAuditKey and return a failure message
 * before calling AuditEncryption if none is found. The data classes at the end describe the
 * records and the .meta index that AuditLogger writes.
 */
using Newtonsoft.Json;

namespace TalroTix.Station;

public static class AuditCommands
{
    /// <summary>
    /// Works without a key, passing null to AuditEncryption. Statistics are gathered for the first
    /// seven dates in the order GetAvailableDates returns them, and dates whose statistics come
    /// back null are left out.
    /// </summary>
    public static Commands.CommandResult AuditStatusCommand(string argument)
    {
        var result = new Commands.CommandResult();
        try
        {
            var availableDates = AuditEncryption.GetAvailableDates(null);
            var statistics = new List<AuditStatistics>();

            foreach (var date in availableDates.Take(7))
            {
                var stats = AuditEncryption.GetStatistics(date, null);
                if (stats != null)
                {
                    statistics.Add(stats);
                }
            }

            var statusInfo = new
            {
                AvailableDates = availableDates,
                RecentStatistics = statistics
            };

            result.Success = true;
            result.Message = JsonConvert.SerializeObject(statusInfo, Formatting.Indented);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = ex.Message;
            result.Errors.Add(ex.Message);
        }
        return result;
    }

    public static Commands.CommandResult AuditQueryCommand(string argument)
    {
        var result = new Commands.CommandResult();
        try
        {
            // The argument is "<date>|<field>=<value>", so "<date>|operator=admin" gives field
            // "operator" and value "admin"; with no query the whole day is returned. A null
            // argument throws here and is reported through the catch.
            var parts = argument.Split('|');
            string date = parts[0].Trim();
            string? query = parts.Length > 1 ? parts[1].Trim() : null;

            var auditKey = GetAuditKey();
            if (string.IsNullOrEmpty(auditKey))
            {
                result.Success = false;
                result.Message = "Audit key not found. Set CALROREL_AUDIT_KEY environment variable or create audit.key file.";
                return result;
            }

            List<AuditRecord> records;

            if (!string.IsNullOrEmpty(query))
            {
                // Only a single '=' is accepted: "a=b=c" splits into three parts and, like an
                // unknown field name, falls back to the unfiltered day. The field name is matched
                // case-insensitively and the value is passed on as given.
                var queryParts = query.Split('=');
                if (queryParts.Length == 2)
                {
                    string field = queryParts[0].ToLowerInvariant();
                    string value = queryParts[1];

                    records = field switch
                    {
                        "operationname" => AuditEncryption.QueryAuditRecords(date, auditKey, value),
                        "operationcategory" => AuditEncryption.QueryAuditRecords(date, auditKey, operationCategory: value),
                        "operator" => AuditEncryption.QueryAuditRecords(date, auditKey, operatorName: value),
                        "result" => AuditEncryption.QueryAuditRecords(date, auditKey, result: value),
                        _ => AuditEncryption.DecryptAuditFile(date, auditKey)
                    };
                }
                else
                {
                    records = AuditEncryption.DecryptAuditFile(date, auditKey);
                }
            }
            else
            {
                records = AuditEncryption.DecryptAuditFile(date, auditKey);
            }

            result.Success = true;
            result.Message = JsonConvert.SerializeObject(new { Count = records.Count, Records = records }, Formatting.Indented);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = ex.Message;
            result.Errors.Add(ex.Message);
        }
        return result;
    }

    public static Commands.CommandResult DecryptAuditCommand(string argument)
    {
        var result = new Commands.CommandResult();
        try
        {
            // With an output path the day is written to that file and only the count is returned;
            // without one, the records go into the message. The count comes from the decryption
            // done here, not from the export.
            var parts = argument.Split('|');
            string date = parts[0].Trim();
            string? outputPath = parts.Length > 1 ? parts[1].Trim() : null;

            var auditKey = GetAuditKey();
            if (string.IsNullOrEmpty(auditKey))
            {
                result.Success = false;
                result.Message = "Audit key not found. Set CALROREL_AUDIT_KEY environment variable or create audit.key file.";
                return result;
            }

            var records = AuditEncryption.DecryptAuditFile(date, auditKey);

            if (!string.IsNullOrEmpty(outputPath))
            {
                AuditEncryption.ExportToJson(date, auditKey, outputPath);
                result.Message = $"Exported {records.Count} records to {outputPath}";
            }
            else
            {
                result.Message = JsonConvert.SerializeObject(new { Count = records.Count, Records = records }, Formatting.Indented);
            }
            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = ex.Message;
            result.Errors.Add(ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Checks the CALROREL_AUDIT_KEY environment variable first, then audit.key under the station
    /// base path. The file content is trimmed but the variable is returned untouched, and null
    /// means neither source had a value.
    /// </summary>
    private static string? GetAuditKey()
    {
        var envKey = Environment.GetEnvironmentVariable("CALROREL_AUDIT_KEY");
        if (!string.IsNullOrEmpty(envKey))
        {
            return envKey;
        }

        var keyFile = Path.Combine(StationRuntime.CFBasePath, "audit.key");
        if (File.Exists(keyFile))
        {
            return File.ReadAllText(keyFile).Trim();
        }

        return null;
    }

    /// <summary>
    /// Export a single day's audit log as plaintext JSON. Argument: "&lt;YYYY-MM-DD&gt;|&lt;outputPath&gt;".
    /// </summary>
    public static Commands.CommandResult AuditExportCommand(string argument)
    {
        var result = new Commands.CommandResult();
        try
        {
            // Unlike the other handlers, a null argument is treated as empty here, and both date
            // and output path must be present before a key is looked up.
            var parts = (argument ?? string.Empty).Split('|');
            string date = parts[0].Trim();
            string? outputPath = parts.Length > 1 ? parts[1].Trim() : null;

            if (string.IsNullOrEmpty(date) || string.IsNullOrEmpty(outputPath))
            {
                result.Success = false;
                result.Message = "Usage: -auditExport argument is <YYYY-MM-DD>|<outputPath> (same pairing as -decryptAudit plus -auditExport).";
                return result;
            }

            var auditKey = GetAuditKey();
            if (string.IsNullOrEmpty(auditKey))
            {
                result.Success = false;
                result.Message = "Audit key not found. Set CALROREL_AUDIT_KEY environment variable or create audit.key file.";
                return result;
            }

            var records = AuditEncryption.DecryptAuditFile(date, auditKey);
            AuditEncryption.ExportToJson(date, auditKey, outputPath);
            result.Success = true;
            result.Message = $"Exported {records.Count} records to {outputPath}";
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = ex.Message;
            result.Errors.Add(ex.Message);
        }
        return result;
    }
}

/// <summary>
/// One audited operation, written by AuditLogger as a single JSON line. EndTime, DurationMs and
/// Result are filled when the operation ends, and a missing operator or address is stored as
/// "unknown".
/// </summary>
public class AuditRecord
{
    public Guid Id { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public long? DurationMs { get; set; }
    public string? SourceType { get; set; }
    public string? Operator { get; set; }
    public string? IPAddress { get; set; }
    public string? OperationName { get; set; }
    public string? OperationCategory { get; set; }
    public string? Result { get; set; }
    public string? Details { get; set; }
}

/// <summary>
/// Index kept beside each day's file as audit-&lt;date&gt;.meta and rewritten after every flush.
/// Checksum is the base64 SHA-256 of the closed file and is cleared when the file is reopened.
/// Algorithm keeps its default label even when records are written unencrypted, and in that case
/// Blocks stays empty.
/// </summary>
public class AuditFileMetadata
{
    public int Version { get; set; } = 1;
    public string Algorithm { get; set; } = "AES-256-GCM";
    public string? Date { get; set; }
    public string? KeySource { get; set; }
    public int RecordCount { get; set; }
    public List<AuditBlock> Blocks { get; set; } = new();
    public string? Checksum { get; set; }
}

/// <summary>
/// Locates one encrypted block: a 4-byte ciphertext length, 12-byte nonce, ciphertext and 16-byte
/// tag. Offset is where the length field starts and Length covers all four parts, so 100 bytes of
/// ciphertext give Length 132.
/// </summary>
public class AuditBlock
{
    public long Offset { get; set; }
    public int Length { get; set; }
    public string? IV { get; set; }
    public int Records { get; set; }
}

/*
 * Reads the day-stamped audit files and turns them back into records. DecryptAuditFile walks an
 * audit-{date}.enc file block by block, decrypts each block with AES-GCM and parses the
 * newline-separated JSON records inside; QueryAuditRecords and ExportToJson both start from its
 * output. VerifyIntegrity and GetStatistics instead read the sidecar audit-{date}.meta JSON, and
 * VerifyIntegrity compares its stored checksum with a SHA-256 hash of the whole encrypted file.
 * Every method finds its files by the same naming pattern, under the given directory or a default
 * below StationRuntime.CFBasePath, and the methods keep no shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Serilog;

namespace TalroTix.Station
{
    /// <summary>
    /// Static utility for decrypting and querying audit records.
    /// </summary>
    public static class AuditEncryption
    {
        /// <summary>
        /// Decrypt all audit records for a given date.
        /// </summary>
        /// <param name="date">Date in YYYY-MM-DD format</param>
        /// <param name="key">Base64-encoded 256-bit key</param>
        /// <param name="auditDirectory">Optional custom directory</param>
        /// <returns>List of decrypted audit records</returns>
        public static List<AuditRecord> DecryptAuditFile(string date, string key, string? auditDirectory = null)
        {
            var records = new List<AuditRecord>();
            // AesGcm accepts only 16, 24 or 32 byte keys, so a key of another length fails when
            // the first block is decrypted, not here; a key that is not valid base64 fails here.
            var keyBytes = Convert.FromBase64String(key);
            var auditDir = auditDirectory ?? Path.Combine(StationRuntime.CFBasePath, "logs/audit");
            var fileName = $"audit-{date}.enc";
            var filePath = Path.Combine(auditDir, fileName);
            var metadataPath = Path.Combine(auditDir, $"audit-{date}.meta");

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"Audit file not found: {filePath}");
            }

            // Read metadata if available
            AuditFileMetadata? metadata = null;
            if (File.Exists(metadataPath))
            {
                var metaJson = File.ReadAllText(metadataPath);
                metadata = JsonConvert.DeserializeObject<AuditFileMetadata>(metaJson);
            }

            // Decrypt file with streaming
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var lenBuf = new byte[4];

                // Each pass reads one block laid out as a 4-byte length, a 12-byte IV, that many
                // ciphertext bytes and a 16-byte tag; for example, 200 bytes of ciphertext make a
                // block of 4+12+200+16 = 232 bytes.
                while (fs.Position < fs.Length)
                {
                    // Read length
                    if (fs.Read(lenBuf, 0, 4) != 4) break;
                    // BitConverter reads the length in the host's byte order.
                    int len = BitConverter.ToInt32(lenBuf, 0);

                    // Read IV
                    var iv = new byte[12];
                    if (fs.Read(iv, 0, 12) != 12)
                        throw new InvalidDataException("Invalid audit file format: missing IV");

                    // Read ciphertext
                    var ciphertext = new byte[len];
                    // GCM ciphertext is the same length as its plaintext, which is why the
                    // plaintext buffer below is also len bytes.
                    if (fs.Read(ciphertext, 0, len) != len)
                        throw new InvalidDataException("Invalid audit file format: truncated ciphertext");

                    // Read authentication tag
                    var tag = new byte[16];
                    if (fs.Read(tag, 0, 16) != 16)
                        throw new InvalidDataException("Invalid audit file format: missing tag");

                    // Decrypt
                    using (var aesGcm = new AesGcm(keyBytes, 16))
                    {
                        var plaintext = new byte[len];
                        // If the tag does not match, for example because the key is wrong or the
                        // block was altered, Decrypt throws a CryptographicException. Nothing here
                        // catches it, so one bad block aborts the whole call and no records are
                        // returned.
                        aesGcm.Decrypt(iv, ciphertext, tag, plaintext);

                        var decryptedJson = Encoding.UTF8.GetString(plaintext);
                        // One block can hold several records, one JSON object per line, and blank
                        // lines are dropped.
                        var lines = decryptedJson.Split('\n', StringSplitOptions.RemoveEmptyEntries);

                        foreach (var line in lines)
                        {
                            // A line that fails to parse is logged at debug level and skipped, so
                            // the other lines of the block still load.
                            try
                            {
                                var record = JsonConvert.DeserializeObject<AuditRecord>(line);
                                if (record != null)
                                {
                                    records.Add(record);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Debug(ex, "Failed to parse audit record: {Line}", line);
                            }
                        }
                    }
                }
            }

            return records;
        }

        /// <summary>
        /// Query and filter audit records.
        /// </summary>
        public static List<AuditRecord> QueryAuditRecords(
            string date,
            string key,
            string? operationName = null,
            string? operationCategory = null,
            string? operatorName = null,
            string? result = null,
            string? auditDirectory = null)
        {
            // The whole day is decrypted first, and the filters then narrow the list in memory.
            var records = DecryptAuditFile(date, key, auditDirectory);

            // Apply filters
            if (!string.IsNullOrEmpty(operationName))
            {
                // Only the operation name is a substring match; the other filters need a
                // whole-value match. All of them ignore case, and a record whose field is null is
                // dropped whenever that filter is set.
                records = records.Where(r => r.OperationName?.Contains(operationName, StringComparison.OrdinalIgnoreCase) == true).ToList();
            }
            if (!string.IsNullOrEmpty(operationCategory))
            {
                records = records.Where(r => r.OperationCategory?.Equals(operationCategory, StringComparison.OrdinalIgnoreCase) == true).ToList();
            }
            if (!string.IsNullOrEmpty(operatorName))
            {
                records = records.Where(r => r.Operator?.Equals(operatorName, StringComparison.OrdinalIgnoreCase) == true).ToList();
            }
            if (!string.IsNullOrEmpty(result))
            {
                records = records.Where(r => r.Result?.Equals(result, StringComparison.OrdinalIgnoreCase) == true).ToList();
            }

            return records;
        }

        /// <summary>
        /// Verify the integrity of an audit file using its checksum.
        /// </summary>
        public static bool VerifyIntegrity(string date, string? auditDirectory = null)
        {
            var auditDir = auditDirectory ?? Path.Combine(StationRuntime.CFBasePath, "logs/audit");
            var fileName = $"audit-{date}.enc";
            var filePath = Path.Combine(auditDir, fileName);
            var metadataPath = Path.Combine(auditDir, $"audit-{date}.meta");

            // A missing data file and a missing metadata file both give false, which is the same
            // answer as a checksum mismatch.
            if (!File.Exists(filePath) || !File.Exists(metadataPath))
            {
                return false;
            }

            var metaJson = File.ReadAllText(metadataPath);
            var metadata = JsonConvert.DeserializeObject<AuditFileMetadata>(metaJson);

            if (string.IsNullOrEmpty(metadata?.Checksum))
            {
                return false; // No checksum available
            }

            // Compute checksum of encrypted file
            using (var sha256 = SHA256.Create())
            {
                using (var fs = File.OpenRead(filePath))
                {
                    // The hash covers the encrypted bytes as stored on disk, so the check needs no
                    // key.
                    var hash = sha256.ComputeHash(fs);
                    var computedChecksum = Convert.ToBase64String(hash);
                    // Both sides are base64 strings of the digest, compared ordinally.
                    return computedChecksum == metadata.Checksum;
                }
            }
        }

        /// <summary>
        /// Get audit file statistics.
        /// </summary>
        public static AuditStatistics? GetStatistics(string date, string? auditDirectory = null)
        {
            var auditDir = auditDirectory ?? Path.Combine(StationRuntime.CFBasePath, "logs/audit");
            var metadataPath = Path.Combine(auditDir, $"audit-{date}.meta");

            if (!File.Exists(metadataPath))
            {
                return null;
            }

            var metaJson = File.ReadAllText(metadataPath);
            var metadata = JsonConvert.DeserializeObject<AuditFileMetadata>(metaJson);

            // IntegrityValid comes from VerifyIntegrity, which re-reads and hashes the whole .enc
            // file, so fetching statistics costs a full read of the data file.
            return new AuditStatistics
            {
                Date = date,
                RecordCount = metadata!.RecordCount,
                BlockCount = metadata.Blocks.Count,
                Algorithm = metadata.Algorithm,
                KeySource = metadata.KeySource,
                IntegrityValid = VerifyIntegrity(date, auditDir)
            };
        }

        /// <summary>
        /// List all available audit files.
        /// </summary>
        public static List<string> GetAvailableDates(string? auditDirectory = null)
        {
            var auditDir = auditDirectory ?? Path.Combine(StationRuntime.CFBasePath, "logs/audit");

            if (!Directory.Exists(auditDir))
                return new List<string>();

            // "audit-" is six characters, so Substring(6) leaves just the date part of the name.
            // Sorting that string in descending order puts the newest day first only when dates
            // are written as YYYY-MM-DD, whose text order matches calendar order.
            return Directory.GetFiles(auditDir, "audit-*.enc")
                .Select(f => Path.GetFileNameWithoutExtension(f).Substring(6))
                .OrderByDescending(d => d)
                .ToList();
        }

        /// <summary>
        /// Export audit records to JSON file.
        /// </summary>
        public static void ExportToJson(string date, string key, string outputPath, string? auditDirectory = null)
        {
            // Records that failed to parse during decryption are already gone here. The output is
            // the decrypted records as an indented JSON array, written over any existing file at
            // outputPath.
            var records = DecryptAuditFile(date, key, auditDirectory);
            var json = JsonConvert.SerializeObject(records, Formatting.Indented);
            File.WriteAllText(outputPath, json);
        }
    }

    /// <summary>
    /// Statistics about an audit file.
    /// </summary>
    public class AuditStatistics
    {
        /// <summary>
        /// Every field is copied from the day's metadata file except IntegrityValid, which
        /// GetStatistics computes.
        /// </summary>
        public string? Date { get; set; }
        public int RecordCount { get; set; }
        public int BlockCount { get; set; }
        public string? Algorithm { get; set; }
        public string? KeySource { get; set; }
        public bool IntegrityValid { get; set; }
    }
}

/*
 * Collects audit records for station operations in memory and appends them, on a timer or when the
 * buffer fills, to one file per UTC day, encrypted in AES-GCM blocks when a key is available.
 * Initialize must run first; before it and after Shutdown, the Begin and Log entry points drop
 * records. Records go from BeginOperation/EndOperation or LogOperation into a concurrent queue,
 * optionally out to MQTT, and then through FlushBuffer to WriteRecords. WriteRecords owns the open
 * stream and the day's metadata. Initialisation, flushing and shutdown share one static lock, so
 * no two of them write at once.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Serilog;

namespace TalroTix.Station;

public static class AuditLogger
{
    private static readonly object _lock = new();
    private static bool _initialized = false;
    private static AuditConfig _config = null!;
    private static byte[]? _encryptionKey;
    private static string? _keySource;
    /// <summary>
    /// Holds operations that were begun but not yet ended, keyed by the id BeginOperation returns.
    /// Entries leave only through EndOperation, so an operation that is never ended is never
    /// written.
    /// </summary>
    private static System.Collections.Concurrent.ConcurrentDictionary<Guid, AuditRecord> _pendingOperations = new();
    /// <summary>
    /// Filled from any thread without the lock and drained under it by FlushBuffer.
    /// </summary>
    private static System.Collections.Concurrent.ConcurrentQueue<AuditRecord> _recordBuffer = new();
    private static System.Threading.Timer? _flushTimer;
    private static string? _currentDate;
    private static FileStream? _currentFile;
    private static AuditFileMetadata? _currentMetadata;

    public static void Initialize(AuditConfig? config = null)
    {
        lock (_lock)
        {
            // Repeat calls do nothing, including after a disabled start. Shutdown resets the flag,
            // so a later call initialises again.
            if (_initialized)
            {
                return;
            }

            _config = config ?? new AuditConfig();

            // A disabled configuration still counts as initialised but sets up no key or timer.
            // The entry points then return early because Enabled is false.
            if (!_config.Enabled)
            {
                Log.Information("Audit logging is disabled");
                _initialized = true;
                return;
            }

            try
            {
                var auditDir = Path.Combine(StationRuntime.CFBasePath, _config.AuditDirectory);
                Directory.CreateDirectory(auditDir);

                if (_config.Encryption.Enabled)
                {
                    _encryptionKey = GetEncryptionKey();
                }

                // The first tick comes after one interval and then repeats at that interval.
                _flushTimer = new System.Threading.Timer(FlushBuffer, null,
                    TimeSpan.FromSeconds(_config.Encryption.FlushIntervalSeconds),
                    TimeSpan.FromSeconds(_config.Encryption.FlushIntervalSeconds));

                _initialized = true;
                Log.Information("AuditLogger initialized. Encryption: {Encryption}, KeySource: {KeySource}",
                    _config.Encryption.Enabled, _keySource);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to initialize AuditLogger");
                // _initialized stays false, so a later Initialize call tries again.
                throw;
            }
        }
    }

    /// <summary>
    /// Tries the configured environment variable, then the key file under the base path (both
    /// base64), then a derived key if allowed. A value that fails to decode is logged and the next
    /// source is tried. _keySource is set before decoding and is overwritten by each later source
    /// tried. The decoded length is not checked here, and AesGcm accepts only 16, 24 or 32 bytes.
    /// </summary>
    private static byte[] GetEncryptionKey()
    {
        var envKey = Environment.GetEnvironmentVariable(_config.Encryption.KeyEnvironmentVariable);
        if (!string.IsNullOrEmpty(envKey))
        {
            try
            {
                _keySource = "environment";
                return Convert.FromBase64String(envKey);
            }
            catch
            {
                Log.Warning("CALROREL_AUDIT_KEY is not valid base64");
            }
        }

        var keyFilePath = Path.Combine(StationRuntime.CFBasePath, _config.Encryption.KeyFilePath);
        if (File.Exists(keyFilePath))
        {
            try
            {
                var keyContent = File.ReadAllText(keyFilePath).Trim();
                _keySource = "file";
                return Convert.FromBase64String(keyContent);
            }
            catch
            {
                Log.Warning("audit.key file is not valid base64");
            }
        }

        if (_config.Encryption.AllowDerivedKey)
        {
            if (_config.Encryption.WarnOnDerivedKey)
            {
                Log.Warning("Using derived audit encryption key. For production, set {EnvVar} or create {KeyFile}",
                    _config.Encryption.KeyEnvironmentVariable, _config.Encryption.KeyFilePath);
            }
            _keySource = "derived";
            return DeriveKey();
        }

        throw new InvalidOperationException("No encryption key available and derived key is not allowed");
    }

    /// <summary>
    /// PBKDF2 with SHA-256 and 100,000 iterations turns the machine identifier into a 32-byte
    /// AES-256 key. The salt includes the base path, so the same machine with a different
    /// CFBasePath derives a different key.
    /// </summary>
    private static byte[] DeriveKey()
    {
        var machineId = GetMachineIdentifier();
        var salt = Encoding.UTF8.GetBytes("CalrorelAudit_v1_" + StationRuntime.CFBasePath);
        using var pbkdf2 = new Rfc2898DeriveBytes(machineId, salt, 100000, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(32);
    }

    /// <summary>
    /// Prefers the Windows MachineGuid, then /etc/machine-id, then machine name plus processor
    /// count; any exception gives machine name plus "_fallback". The derived key depends on this
    /// string, so a change of branch, or of processor count on the third branch, changes the key.
    /// </summary>
    private static string GetMachineIdentifier()
    {
        try
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key != null)
                {
                    var machineGuid = key.GetValue("MachineGuid")?.ToString();
                    if (!string.IsNullOrEmpty(machineGuid))
                    {
                        return machineGuid;
                    }
                }
            }

            if (File.Exists("/etc/machine-id"))
            {
                return File.ReadAllText("/etc/machine-id").Trim();
            }

            return Environment.MachineName + "_" + Environment.ProcessorCount.ToString();
        }
        catch
        {
            return Environment.MachineName + "_fallback";
        }
    }

    public static bool IsCategoryEnabled(string category)
    {
        if (!_initialized || !_config.Enabled)
        {
            return false;
        }

        // Matching ignores case. "assets" is always off, and an unlisted or null category is on.
        return category?.ToLowerInvariant() switch
        {
            "commands" => _config.Categories.Commands,
            "authentication" => _config.Categories.Authentication,
            "authorization" => _config.Categories.Authorization,
            "routes" => _config.Categories.Routes,
            "models" => _config.Categories.Models,
            "actions" => _config.Categories.Actions,
            "assets" => false,
            "users" => _config.Categories.Users,
            "env" => _config.Categories.Env,
            "secrets" => _config.Categories.Secrets,
            "mqttpublish" => _config.Categories.MqttPublish,
            "mqttsubscribe" => _config.Categories.MqttSubscribe,
            _ => true
        };
    }

    public static Guid BeginOperation(
        string operationName,
        string operationCategory,
        string? sourceType,
        string? operatorName,
        string? ipAddress,
        string? details = null)
    {
        // A skipped operation returns Guid.Empty, which EndOperation accepts and ignores, so
        // callers can pair the two calls without checking.
        if (!_initialized || !_config.Enabled || !IsCategoryEnabled(operationCategory))
        {
            return Guid.Empty;
        }

        var record = new AuditRecord
        {
            Id = Guid.NewGuid(),
            StartTime = DateTime.UtcNow,
            OperationName = operationName,
            OperationCategory = operationCategory,
            SourceType = sourceType,
            Operator = operatorName ?? "unknown",
            IPAddress = ipAddress ?? "unknown",
            Details = details
        };

        _pendingOperations[record.Id] = record;
        return record.Id;
    }

    public static void EndOperation(Guid operationId, bool success, string? resultDetails = null)
    {
        if (operationId == Guid.Empty)
        {
            return;
        }

        // An unknown or already-ended id finds nothing and is ignored. Result details are appended
        // to the start details, so "user=a" and "rows=3" become "user=a | rows=3".
        if (_pendingOperations.TryRemove(operationId, out var record))
        {
            record.EndTime = DateTime.UtcNow;
            record.DurationMs = (long)(record.EndTime.Value - record.StartTime).TotalMilliseconds;
            record.Result = success ? "Success" : "Failure";
            if (!string.IsNullOrEmpty(resultDetails))
            {
                record.Details = string.IsNullOrEmpty(record.Details) ? resultDetails : record.Details + " | " + resultDetails;
            }

            EnqueueRecord(record);
        }
    }

    public static void LogOperation(
        string operationName,
        string operationCategory,
        string? sourceType,
        string? operatorName,
        string? ipAddress,
        bool success,
        string? details = null,
        long? durationMs = null)
    {
        if (!_initialized || !_config.Enabled || !IsCategoryEnabled(operationCategory))
        {
            return;
        }

        var now = DateTime.UtcNow;
        var record = new AuditRecord
        {
            Id = Guid.NewGuid(),
            StartTime = durationMs.HasValue ? now.AddMilliseconds(-durationMs.Value) : now,
            EndTime = now,
            DurationMs = durationMs ?? 0,
            OperationName = operationName,
            OperationCategory = operationCategory,
            SourceType = sourceType,
            Operator = operatorName ?? "unknown",
            IPAddress = ipAddress ?? "unknown",
            Result = success ? "Success" : "Failure",
            Details = details
        };

        EnqueueRecord(record);
    }

    private static void EnqueueRecord(AuditRecord record)
    {
        _recordBuffer.Enqueue(record);

        // Each record is published on its own thread-pool task, so MQTT order can differ from file
        // order.
        if (_config.MqttStreamingEnabled)
        {
            _ = Task.Run(() => PublishToMqtt(record));
        }

        // Reaching MaxBufferRecords starts an early flush off the caller's thread. Several such
        // flushes wait on the lock, and the later ones drain only what arrived since.
        if (_recordBuffer.Count >= _config.Encryption.MaxBufferRecords)
        {
            _ = Task.Run(() => FlushBuffer(null));
        }
    }

    private static void FlushBuffer(object? state)
    {
        // This quick check runs without the lock. The count is checked again after draining
        // because another flush may have emptied the queue in between.
        if (_recordBuffer.IsEmpty)
        {
            return;
        }

        // Serialises timer ticks, size-triggered flushes and Shutdown. Shutdown already holds the
        // lock when it calls here, which works because C# lock is re-entrant on the same thread.
        lock (_lock)
        {
            try
            {
                var records = new List<AuditRecord>();
                while (_recordBuffer.TryDequeue(out var record))
                {
                    records.Add(record);
                }

                if (records.Count == 0)
                {
                    return;
                }

                WriteRecords(records);
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown, so they do not escape the timer or thread-pool
                // callback. Records dequeued in this pass are not put back.
                Log.Error(ex, "Failed to flush audit buffer");
            }
        }
    }

    private static void WriteRecords(List<AuditRecord> records)
    {
        // The day comes from the flush time in UTC, not from the records, so records buffered just
        // before midnight can land in the next day's file.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var auditDir = Path.Combine(StationRuntime.CFBasePath, _config.AuditDirectory);

        if (_currentDate != today || _currentFile == null)
        {
            CloseCurrentFile();

            _currentDate = today;
            var filePath = Path.Combine(auditDir, $"audit-{today}.enc");
            var metaPath = Path.Combine(auditDir, $"audit-{today}.meta");

            // Reopening a day continues its block list and record count. The checksum is dropped
            // because the file is about to grow.
            if (File.Exists(metaPath))
            {
                _currentMetadata = JsonConvert.DeserializeObject<AuditFileMetadata>(File.ReadAllText(metaPath))!;
                _currentMetadata.Checksum = null;
            }
            else
            {
                _currentMetadata = new AuditFileMetadata
                {
                    Date = today,
                    KeySource = _keySource
                };
            }

            // Append mode puts Position at the end of the file, which the block offset below
            // relies on. FileShare.Read lets readers open the file while it is being written.
            _currentFile = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        }

        var sb = new StringBuilder();
        foreach (var record in records)
        {
            sb.AppendLine(JsonConvert.SerializeObject(record, Formatting.None));
        }

        var plaintext = Encoding.UTF8.GetBytes(sb.ToString());

        if (_config.Encryption.Enabled && _encryptionKey != null)
        {
            // Each block gets a fresh random 12-byte nonce, as AES-GCM needs for every encryption
            // under one key. The nonce is stored both in the block and in the metadata.
            var nonce = new byte[12];
            RandomNumberGenerator.Fill(nonce);

            using var aesgcm = new AesGcm(_encryptionKey, 16);
            var ciphertext = new byte[plaintext.Length];
            var tag = new byte[16];

            aesgcm.Encrypt(nonce, plaintext, ciphertext, tag);

            // The length prefix uses the machine's byte order. For 100 bytes of plaintext the
            // block is 132 bytes: length at 0-3, nonce at 4-15, ciphertext at 16-115 and tag at
            // 116-131.
            var block = new byte[4 + 12 + ciphertext.Length + 16];
            BitConverter.GetBytes(ciphertext.Length).CopyTo(block, 0);
            nonce.CopyTo(block, 4);
            ciphertext.CopyTo(block, 16);
            tag.CopyTo(block, 16 + ciphertext.Length);

            var offset = _currentFile.Position;
            _currentFile.Write(block, 0, block.Length);
            _currentFile.Flush();

            _currentMetadata!.Blocks.Add(new AuditBlock
            {
                Offset = offset,
                Length = block.Length,
                IV = Convert.ToBase64String(nonce),
                Records = records.Count
            });
            _currentMetadata.RecordCount += records.Count;
        }
        else
        {
            // Without encryption, the JSON lines go straight into the .enc file and no block
            // entries are added.
            _currentFile.Write(plaintext, 0, plaintext.Length);
            _currentFile.Flush();
            _currentMetadata!.RecordCount += records.Count;
        }

        SaveMetadata();
    }

    private static void SaveMetadata()
    {
        if (_currentMetadata == null || string.IsNullOrEmpty(_currentDate))
        {
            return;
        }

        try
        {
            var auditDir = Path.Combine(StationRuntime.CFBasePath, _config.AuditDirectory);
            var metaPath = Path.Combine(auditDir, $"audit-{_currentDate}.meta");
            var filePath = Path.Combine(auditDir, $"audit-{_currentDate}.enc");

            // The checksum is computed only after the stream is closed, because an open day file
            // can still grow. CloseCurrentFile nulls the stream before calling here so that this
            // branch runs.
            if (_currentFile == null && File.Exists(filePath))
            {
                using var sha256 = SHA256.Create();
                using var fs = File.OpenRead(filePath);
                _currentMetadata.Checksum = Convert.ToBase64String(sha256.ComputeHash(fs));
            }

            File.WriteAllText(metaPath, JsonConvert.SerializeObject(_currentMetadata, Formatting.Indented));
        }
        catch (Exception ex)
        {
            // Metadata failures are logged at debug level only and do not stop the flush.
            Log.Debug(ex, "Failed to save audit metadata");
        }
    }

    private static void CloseCurrentFile()
    {
        if (_currentFile != null)
        {
            _currentFile.Flush();
            _currentFile.Close();
            _currentFile.Dispose();
            _currentFile = null;
        }
        SaveMetadata();
    }

    private static void PublishToMqtt(AuditRecord record)
    {
        try
        {
            var json = JsonConvert.SerializeObject(record, Formatting.None);

            // Uses the file key with its own nonce and sends a JSON envelope of base64 iv, payload
            // and tag. Without a key, as when file encryption is off, the record goes out as plain
            // JSON.
            if (_config.MqttEncrypted && _encryptionKey != null)
            {
                var nonce = new byte[12];
                RandomNumberGenerator.Fill(nonce);

                var plaintext = Encoding.UTF8.GetBytes(json);
                using var aesgcm = new AesGcm(_encryptionKey, 16);
                var ciphertext = new byte[plaintext.Length];
                var tag = new byte[16];

                aesgcm.Encrypt(nonce, plaintext, ciphertext, tag);

                var encrypted = new { iv = Convert.ToBase64String(nonce), payload = Convert.ToBase64String(ciphertext), tag = Convert.ToBase64String(tag) };
                json = JsonConvert.SerializeObject(encrypted);
            }

            StationRuntime.SendPublishOfTopic(_config.MqttTopic, json, TalroTix.Helpers.BrokerMqttClientIds.InternalSentinel + "Audit");
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Failed to publish audit record to MQTT");
        }
    }

    public static void Shutdown()
    {
        lock (_lock)
        {
            // Stopping the timer, then flushing and closing under the lock, writes out the buffer
            // and leaves the day's metadata with its checksum. Operations begun but never ended
            // are not written.
            _flushTimer?.Dispose();
            FlushBuffer(null);
            CloseCurrentFile();
            _initialized = false;
        }
    }

    public static void CleanupOldFiles()
    {
        if (!_initialized || !_config.Enabled)
        {
            return;
        }

        try
        {
            var auditDir = Path.Combine(StationRuntime.CFBasePath, _config.AuditDirectory);
            var cutoffDate = DateTime.UtcNow.AddDays(-_config.RetentionDays);

            foreach (var file in Directory.GetFiles(auditDir, "audit-*.enc"))
            {
                var fileName = Path.GetFileNameWithoutExtension(file);
                if (fileName.Length >= 16)
                {
                    // Names look like audit-YYYY-MM-DD (16 characters, date at index 6), parsed
                    // with the current culture. A file goes once its date's midnight is before now
                    // minus RetentionDays: with 30 days, the file is kept until 30 days after the
                    // start of its date. Its .meta is deleted with it, but a .meta with no .enc is
                    // left.
                    var dateStr = fileName.Substring(6, 10);
                    if (DateTime.TryParse(dateStr, out var fileDate) && fileDate < cutoffDate)
                    {
                        File.Delete(file);
                        var metaFile = Path.ChangeExtension(file, ".meta");
                        if (File.Exists(metaFile))
                        {
                            File.Delete(metaFile);
                        }
                        Log.Information("Deleted old audit file: {File}", fileName);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to cleanup old audit files");
        }
    }
}

using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Serilog;
using TalroTix.Commands;
using MQTTConfig = TalroTix.MQTT.Config;

namespace TalroTix.Station
{
    /// <summary>
    /// Encrypted environment variables and secrets management.
    ///
    /// Storage:
    /// - Env variables: plaintext, stored in .env (standard dotenv format, gitignore-friendly) (V2.7.0)
    /// - Secrets: AES-256-GCM encrypted, stored in secrets.json with a per-install key (V2.7.0)
    ///
    /// Key model (V2.7.0):
    /// - secret.key next to secrets.json holds a random 256-bit AES key (base64), generated on first
    ///   start. It survives hostname or container recreation, which made the previous hostname-derived
    ///   key impossible to reconstruct.
    /// - secrets.json lives on the CF_SECRETS_PATH host mount; secret.key must live on that same mount
    ///   or the database would come back up without its key.
    /// - Secrets written with the old hostname-derived key are still read (legacy keys are tried and
    ///   the value is re-encrypted under the new key on load). Set CALROREL_LEGACY_MACHINE_ID to the
    ///   old pre-upgrade machine identifier to recover them.
    ///
    /// Usage: KEEP VARIABLE "APPDIR" WITH "/opt/myapp"
    ///        KEEP SECRET "DB_PASSWORD" WITH "supersecret"
    ///        GET ENVIRONMENT "HOME"
    ///        GET SECRET NAMED "DB_PASSWORD"
    /// </summary>
    public static class EnvManager
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, string> _envVars = new(StringComparer.OrdinalIgnoreCase);

        // Secrets. The per-install key lives in secret.key (legacy installs keep the
        // hostname-derived key, loaded as a fallback).
        private static Dictionary<string, SecretEntry> _secrets = new(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> _decryptedSecretsCache = new(StringComparer.OrdinalIgnoreCase);
        private static byte[]? _encryptionKey;
        private static Lazy<List<byte[]>> _legacyKeys = new(() => new List<byte[]>()); // tried by MigrateSecrets

        /// <summary>
        /// Fires when a secret's stored value changes (set or deleted), with the
        /// secret name, so consumers that cache a decrypted value can pick up the
        /// new one. Fired outside the lock; handler exceptions are caught and logged.
        /// </summary>
        public static event Action<string>? SecretChanged;

        /// <summary>
        /// Fires when an environment variable's value changes (set or deleted).
        /// </summary>
        public static event Action<string>? EnvChanged;

        private static string EnvFilePath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(MQTTConfig.MQTTConfig?.EnvsPath))
                {
                    return Path.Combine(StationRuntime.CFBasePath, ".env");
                }
                return Path.Combine(MQTTConfig.MQTTConfig.EnvsPath, ".env");
            }
        }

        private static string SecretsFilePath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(MQTTConfig.MQTTConfig?.SecretsPath))
                {
                    return Path.Combine(StationRuntime.CFBasePath, "secrets.json");
                }
                return Path.Combine(MQTTConfig.MQTTConfig.SecretsPath, "secrets.json");
            }
        }

        /// <summary>
        /// secret.key sits next to secrets.json (CF_SECRETS_PATH host mount) and holds the
        /// base64 256-bit AES key. It must be on that same mount: a database that moves to new
        /// storage without its key comes up unable to decrypt anything.
        /// </summary>
        private static string SecretKeyFilePath
        {
            get
            {
                var keyDir = Path.GetDirectoryName(SecretsFilePath) ?? StationRuntime.CFBasePath;
                return Path.Combine(keyDir, "secret.key");
            }
        }

        private const string ManagedKeySource = "managed";
        private static bool _keyIsManaged; // a real 256-bit key (env / secret.key), not derived from identifiers

        /// <summary>
        /// True when the named secret exists but its ciphertext will not decrypt with any
        /// known key (current or legacy). The value is then read as an empty-string null
        /// marker, so consumers can report that the secret should be re-set instead of
        /// treating it as missing or using the empty value.
        /// </summary>
        private static readonly HashSet<string> _undecryptable = new(StringComparer.OrdinalIgnoreCase);

        private static bool _initialized;

        /// <summary>
        /// Initializes the encryption manager. Called during startup.
        ///
        /// Key resolution order (first hit wins):
        ///   1. CALROREL_SECRET_KEY env var: a base64 256-bit key, for hosts where a file is not an option.
        ///   2. secret.key next to secrets.json (CF_SECRETS_PATH host mount). Generated on first start.
        ///   3. A pre-2.7.0 secret.key at the parent CF_BASE_PATH (adopted onto the secrets mount).
        ///   4. Fallback: key derived from machine identifiers, the pre-2.7.0 behaviour, used when a
        ///      generated key cannot be written. Ties the key to the machine identity instead of a file.
        /// Migration: secrets encrypted with an old hostname-derived key still decrypt (legacy keys
        /// are tried) and are re-encrypted under the managed key.
        /// </summary>
        public static void Initialize()
        {
            lock (_lock)
            {
                if (_initialized)
                {
                    return;
                }

                try
                {
                    // The key must be resolved before LoadSecrets runs, because MigrateSecrets
                    // decrypts every entry with _encryptionKey and with the legacy keys returned
                    // here.
                    _encryptionKey = ResolveEncryptionKey(SecretKeyFilePath, StationRuntime.CFBasePath, Environment.GetEnvironmentVariable("CALROREL_SECRET_KEY"), out _legacyKeys,
                        legacyKeyFilePath: Path.Combine(StationRuntime.CFBasePath, "secret.key"),
                        secretsFilePath: SecretsFilePath);
                    // Recomputed from inputs rather than from which branch ResolveEncryptionKey
                    // took, so a copy of the legacy key that failed to write still counts as
                    // managed (the legacy file exists). The hostname-derived fallback leaves this
                    // false, and SaveSecrets then writes no "managed" stamp.
                    _keyIsManaged = TryParseKey(Environment.GetEnvironmentVariable("CALROREL_SECRET_KEY") ?? string.Empty, out _)
                        || File.Exists(SecretKeyFilePath)
                        || File.Exists(Path.Combine(StationRuntime.CFBasePath, "secret.key"));
                    LoadEnvFile();
                    LoadSecrets();

                    // Seed the process environment with the stored env vars; values
                    // from .env overwrite any inherited process values of the same name.
                    foreach (var kvp in _envVars)
                    {
                        Environment.SetEnvironmentVariable(kvp.Key, kvp.Value, EnvironmentVariableTarget.Process);
                    }

                    _initialized = true;
                    Log.Information("EnvManager initialized. Loaded {EnvCount} env vars and {SecretCount} secrets",
                        _envVars.Count, _secrets.Count);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to initialize EnvManager");
                    throw;
                }
            }
        }

        /// <summary>
        /// Picks the AES key for secrets.json. See Initialize() for the full order.
        /// </summary>
        internal static byte[] ResolveEncryptionKey(
            string keyFilePath,
            string saltPath,
            string? envKey,
            out Lazy<List<byte[]>> legacyKeys,
            IEnumerable<string>? machineIdentifiers = null,
            string? legacyKeyFilePath = null,
            string? secretsFilePath = null)
        {
            var ids = machineIdentifiers;
            // Lazy so the PBKDF2 work (100,000 iterations per identifier) and the macOS scutil
            // calls only run when something asks for legacy keys. A valid env key or an existing
            // secret.key with fully decryptable secrets never builds the list.
            legacyKeys = new Lazy<List<byte[]>>(() =>
                (ids ?? GetLegacyMachineIdentifiers())
                    .Distinct(StringComparer.Ordinal)
                    .Select(id => DeriveLegacyKey(id, saltPath))
                    .ToList());

            if (!string.IsNullOrEmpty(envKey))
            {
                if (TryParseKey(envKey, out var parsed))
                {
                    return parsed;
                }
                Log.Warning("CALROREL_SECRET_KEY is not a base64 256-bit key; ignoring it");
            }

            if (File.Exists(keyFilePath))
            {
                return ReadKeyFile(keyFilePath);
            }

            // Upgrade path: older installs wrote the key at the parent CF_BASE_PATH while
            // secrets.json lives on the secrets mount. Without this fallback the first start
            // would generate a new key and the secrets already on disk would never be read.
            // Adopt the pre-2.7.0 key onto the secrets mount so every stored secret keeps decrypting.
            if (!string.IsNullOrEmpty(legacyKeyFilePath)
                && !PathsEqual(legacyKeyFilePath, keyFilePath)
                && File.Exists(legacyKeyFilePath))
            {
                var adopted = ReadKeyFile(legacyKeyFilePath);
                try
                {
                    WriteKeyFile(keyFilePath, adopted);
                    Log.Information("Copied secrets encryption key from {Legacy} to {Path} (next to secrets.json)",
                        legacyKeyFilePath, keyFilePath);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Could not copy {Legacy} to {Path}; using the legacy key in place",
                        legacyKeyFilePath, keyFilePath);
                }
                return adopted;
            }

            // Only reached when no key file exists anywhere. If secrets.json holds entries that no
            // derived key opens and that are stamped "managed", a new random key would orphan
            // them, so startup stops instead.
            if (!string.IsNullOrEmpty(secretsFilePath) && SecretsNeedMissingKey(secretsFilePath, legacyKeys.Value))
            {
                var message = "secrets.json at " + secretsFilePath + " holds secrets but no secret.key was found at "
                    + keyFilePath + (string.IsNullOrEmpty(legacyKeyFilePath) ? "" : " or " + legacyKeyFilePath)
                    + ". Refusing to generate a new key (it would make those secrets unreadable). Restore secret.key "
                    + "next to secrets.json, set CALROREL_SECRET_KEY, or remove secrets.json to start over.";
                Log.Error(message);
                throw new InvalidOperationException(message);
            }

            try
            {
                var generated = new byte[32];
                RandomNumberGenerator.Fill(generated);
                WriteKeyFile(keyFilePath, generated);
                Log.Information("Generated a new secrets encryption key at {Path}", keyFilePath);
                return generated;
            }
            catch (Exception ex)
            {
                // Hostname-derived keys are fragile (a rename breaks every secret) but stop the
                // broker refusing to start when secret.key cannot be written.
                Log.Warning(ex, "Could not write {Path}; using the hostname-derived key. " +
                    "Set CALROREL_SECRET_KEY to make secrets survive a hostname change", keyFilePath);
                // Uses the first identifier only: GetLegacyMachineIdentifiers yields
                // GetMachineIdentifier() first. That keeps this key identical to the first legacy
                // key, so MigrateSecrets skips it through the SequenceEqual check.
                return (ids ?? GetLegacyMachineIdentifiers())
                    .Select(id => DeriveLegacyKey(id, saltPath))
                    .First();
            }
        }

        /// <summary>
        /// Loads a 256-bit key from secret.key. Any other shape is corruption: every secret was
        /// encrypted with the bytes that were replaced, and the values are unrecoverable either way,
        /// so fix or remove the file rather than fall back to a differently-derived key.
        /// </summary>
        private static byte[] ReadKeyFile(string path)
        {
            if (TryParseKey(File.ReadAllText(path).Trim(), out var key))
            {
                return key;
            }
            throw new InvalidOperationException("secret.key at " + path
                + " is not a base64 256-bit key. Fix or remove it (removing it makes existing secrets unreadable).");
        }

        private static bool PathsEqual(string a, string b) =>
            string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

        private static void WriteKeyFile(string path, byte[] key)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Write-then-rename so a crash never leaves a truncated key file behind. The temp file
            // is created 0600 up front on Unix (no readable window before the chmod).
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }
            try
            {
                using (var stream = new FileStream(temp, options))
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(Convert.ToBase64String(key));
                }
                // overwrite: false means a concurrent writer that created the key first wins, and
                // this move throws instead of replacing a key that secrets may already use. The
                // caller treats the throw as "could not write".
                File.Move(temp, path, overwrite: false);
            }
            finally
            {
                // Runs on both success and failure. After a successful move the temp name no
                // longer exists, so this only removes a leftover temp file when the write or the
                // move failed.
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
        }

        /// <summary>
        /// True when secrets.json holds ciphertext that only a missing key could have produced:
        /// an entry a key derived from the current machine identifiers decrypts means no key is
        /// missing, and an unstamped file is treated as recoverable configuration.
        /// </summary>
        private static bool SecretsNeedMissingKey(string secretsFilePath, List<byte[]> legacy)
        {
            if (!File.Exists(secretsFilePath))
            {
                return false;
            }

            SecretsFile? file;
            try
            {
                file = JsonConvert.DeserializeObject<SecretsFile>(File.ReadAllText(secretsFilePath));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not parse {Path} while resolving the secrets key", secretsFilePath);
                return false;
            }

            if (file?.Secrets == null || file.Secrets.Count == 0)
            {
                return false;
            }

            // Any entry that opens with a derived key means the machine identity still reproduces
            // the old key. MigrateSecrets will re-encrypt those entries, so generating a new key
            // is acceptable.
            var reencryptable = file.Secrets.Values.Any(entry =>
                legacy.Any(k => TryDecryptEntry(entry, k, out _)));
            if (reencryptable)
            {
                return false;
            }

            // A managed key stamp plus undecryptable entries is real loss.
            if (string.Equals(file.KeySource, ManagedKeySource, StringComparison.Ordinal))
            {
                return true;
            }

            // Unstamped: either an old install still keyed off the machine identifiers, or one whose
            // host or container was renamed and whose identifiers no longer reproduce its key. Either
            // way no derived key decrypts these. Start with a new key rather than keep the broker down.
            Log.Error("secrets.json at {Path} holds {Count} secret(s) written with a hostname-derived key this host no longer produces (the host or container was renamed). Starting with a new key; set each secret again with -setSecret, or set CALROREL_LEGACY_MACHINE_ID to the old <hostname>_<cpu count> to recover them", secretsFilePath, file.Secrets.Count);
            return false;
        }

        private static bool TryParseKey(string base64, out byte[] key)
        {
            key = null!;
            try
            {
                var bytes = Convert.FromBase64String(base64);
                // Accepts AES-128/192/256 lengths even though generated keys are always 32 bytes.
                // For example, 44 base64 characters decode to 32 bytes and 24 characters decode to
                // 16 bytes.
                if (bytes.Length is 16 or 24 or 32)
                {
                    key = bytes;
                    return true;
                }
                return false;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// V2.10.19: key = PBKDF2-SHA256(machine id, salt = FIXED bytes("CalrorelSecrets_v1_"
        /// + saltPath), 100k) -> 32 bytes, constant per machine across restarts. New secrets
        /// use secret.key; this key exists so secrets.json written by earlier installs still
        /// decrypts and gets re-encrypted under the managed key.
        /// </summary>
        internal static byte[] DeriveLegacyKey(string machineId, string saltPath)
        {
            // The salt includes CFBasePath, so moving the base path changes every derived key even
            // on the same machine.
            var saltBytes = System.Text.Encoding.UTF8.GetBytes("CalrorelSecrets_v1_" + saltPath);
            using var pbkdf2 = new Rfc2898DeriveBytes(machineId, saltBytes, 100000, HashAlgorithmName.SHA256);
            return pbkdf2.GetBytes(32);
        }

        /// <summary>
        /// Identifiers the pre-2.7.0 builds produced, in order of preference:
        /// the current machine identifier, an optional explicit override (CALROREL_LEGACY_MACHINE_ID), and on
        /// macOS the hostname candidates that resolved differently on some hosts.
        /// </summary>
        internal static IEnumerable<string> GetLegacyMachineIdentifiers()
        {
            yield return GetMachineIdentifier();

            var explicitId = Environment.GetEnvironmentVariable("CALROREL_LEGACY_MACHINE_ID");
            if (!string.IsNullOrWhiteSpace(explicitId))
            {
                yield return explicitId.Trim();
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                foreach (var which in new[] { "LocalHostName", "ComputerName", "HostName" })
                {
                    var name = RunScutil(which);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        // Two spellings per scutil name: the part before the first dot, and the
                        // full name with spaces turned into hyphens. For example, "My Mac.local"
                        // on 8 CPUs gives "My Mac_8" and "My-Mac.local_8".
                        yield return $"{name.Split('.')[0]}_{Environment.ProcessorCount}";
                        yield return $"{name.Replace(' ', '-')}_{Environment.ProcessorCount}";
                    }
                }
            }
        }

        private static string? RunScutil(string which)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("/usr/sbin/scutil", $"--get {which}")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                using var process = System.Diagnostics.Process.Start(psi);
                var output = process?.StandardOutput.ReadToEnd().Trim();
                // ReadToEnd already waited for stdout to close. The 2000 ms wait bounds exit; if
                // the process has not exited, reading ExitCode throws and the catch returns null.
                process?.WaitForExit(2000);
                return process?.ExitCode == 0 ? output : null;
            }
            catch
            {
                return null; // scutil missing inside a Linux container
            }
        }

        /// <summary>
        /// Gets a machine-specific identifier for key derivation.
        /// </summary>
        internal static string GetMachineIdentifier()
        {
            try
            {
                // Try Windows registry first
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    if (key != null)
                    {
                        var guid = key.GetValue("MachineGuid")?.ToString();
                        if (!string.IsNullOrEmpty(guid))
                        {
                            return guid;
                        }
                    }
                }

                // Fall back to /etc/machine-id (Linux)
                if (File.Exists("/etc/machine-id"))
                {
                    return File.ReadAllText("/etc/machine-id").Trim();
                }

                // Final fallback - use hostname + processor count as pseudo-unique ID
                return $"{Environment.MachineName}_{Environment.ProcessorCount}";
            }
            catch
            {
                // Reached when the registry or /etc/machine-id read throws. The result differs
                // from the normal fallback, so a key derived from it does not match one derived
                // from "name_cpucount".
                return $"{Environment.MachineName}_fallback";
            }
        }

        #region Environment Variables
        private static void LoadEnvFile()
        {
            _envVars.Clear();

            if (!File.Exists(EnvFilePath))
            {
                Log.Debug("No .env file found at {Path}", EnvFilePath);
                return;
            }

            try
            {
                var lines = File.ReadAllLines(EnvFilePath);
                foreach (var rawLine in lines)
                {
                    var line = rawLine.Trim();

                    // Skip comments and empty lines
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Parse KEY=value
                    var equalIndex = line.IndexOf('=');
                    // Requires a non-empty key: a line starting with '=' or containing no '=' is
                    // skipped silently. Only the first '=' splits, so a value may itself contain
                    // '='.
                    if (equalIndex > 0)
                    {
                        var key = line.Substring(0, equalIndex).Trim();
                        var value = line.Substring(equalIndex + 1).Trim();

                        // Remove quotes if present
                        if ((value.StartsWith("\"", StringComparison.Ordinal) && value.EndsWith("\"", StringComparison.Ordinal)) ||
                            (value.StartsWith("'", StringComparison.Ordinal) && value.EndsWith("'", StringComparison.Ordinal)))
                        {
                            // Quotes are stripped, and inside double quotes the \" escapes that
                            // SaveEnvFile writes are turned back into plain double quotes.
                            var doubleQuoted = value.StartsWith("\"", StringComparison.Ordinal);
                            value = value.Substring(1, value.Length - 2);
                            if (doubleQuoted)
                            {
                                value = value.Replace("\\\"", "\"");
                            }
                        }

                        _envVars[key] = value;
                    }
                }

                Log.Debug("Loaded {Count} environment variables from .env file", _envVars.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load .env file");
            }
        }

        private static void SaveEnvFile()
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("# Calrorel Environment Variables");
                sb.AppendLine($"# Last updated: {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}");
                sb.AppendLine();

                // Ordinal ordering keeps the file stable between saves, so unchanged variables
                // produce the same lines apart from the timestamp header.
                foreach (var kvp in _envVars.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    var value = kvp.Value;
                    if (value.Contains(" ") || value.Contains("\"") || value.Contains("'"))
                    {
                        value = $"\"{value.Replace("\"", "\\\"")}\"";
                    }
                    sb.AppendLine($"{kvp.Key}={value}");
                }

                File.WriteAllText(EnvFilePath, sb.ToString());
                Log.Debug("Saved {Count} environment variables to .env file", _envVars.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save .env file");
                throw;
            }
        }

        /// <summary>
        /// Checks whether an env var by that name holds a usable value, so boot and
        /// feature-enable checks can warn when a referenced value never resolved (V2.10.10).
        /// Never throws or exposes the value.
        /// </summary>
        public static bool IsEnvSet(string name) => !string.IsNullOrEmpty(GetEnv(name));

        /// <summary>
        /// True when a secret by this name exists (KEEP SECRET has been run) but its
        /// on-disk ciphertext cannot be decrypted with any known key. Distinct from a
        /// secret that is simply unset, so callers can warn that it should be re-set
        /// rather than report it missing (or silently use its current empty value).
        /// V2.10.10.
        /// </summary>
        public static bool IsSecretUndecryptable(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            lock (_lock)
            {
                return _secrets.ContainsKey(name) && _undecryptable.Contains(name);
            }
        }

        /// <summary>
        /// True when a secret value actually resolves to something usable: it exists
        /// AND its ciphertext decrypted. Stale-ciphertext secrets read back as "" from
        /// GetSecret, so this is the precise boot check.
        /// </summary>
        public static bool IsSecretSet(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            lock (_lock)
            {
                return _secrets.ContainsKey(name) && !_undecryptable.Contains(name);
            }
        }

        /// <summary>
        /// Gets an environment variable value.
        /// </summary>
        public static string? GetEnv(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            lock (_lock)
            {
                // Check our stored values first
                if (_envVars.TryGetValue(name, out var value))
                {
                    return value;
                }

                // Fall back to system environment
                return Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Process)
                    ?? Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User)
                    ?? Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
            }
        }

        /// <summary>
        /// Sets an environment variable.
        /// </summary>
        public static void SetEnv(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Environment variable name cannot be empty", nameof(name));
            }

            bool changed;
            lock (_lock)
            {
                // Computed before the write so the event fires only on a real change. A null value
                // counts as empty, so setting null over "" raises nothing.
                changed = !_envVars.TryGetValue(name, out var oldValue) || oldValue != (value ?? string.Empty);
                _envVars[name] = value ?? string.Empty;
                // The process environment gets the raw value while _envVars stores "" for null.
                // Passing null here removes the variable from the process.
                Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.Process);
                // Saving inside the lock keeps the file in the same order as the in-memory writes.
                // A save failure rethrows after the in-memory and process values have already
                // changed.
                SaveEnvFile();
                Log.Debug("Environment variable '{Name}' set", name);
                AuditLogger.LogOperation("SetEnv", "Env", "Internal", "system", "127.0.0.1", true, $"Variable: {name}");
            }

            if (changed)
            {
                RaiseChanged(EnvChanged, name);
            }
        }

        /// <summary>
        /// Deletes an environment variable.
        /// </summary>
        public static bool DeleteEnv(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            lock (_lock)
            {
                if (_envVars.Remove(name))
                {
                    Environment.SetEnvironmentVariable(name, null, EnvironmentVariableTarget.Process);
                    SaveEnvFile();
                    Log.Debug("Environment variable '{Name}' deleted", name);
                }
                else
                {
                    return false;
                }
            }

            // Raised outside the lock so a handler can call back into EnvManager without
            // deadlocking or holding other callers up.
            RaiseChanged(EnvChanged, name);
            return true;
        }

        /// <summary>
        /// Gets a copy of all stored environment variables.
        /// </summary>
        public static Dictionary<string, string> ListEnv()
        {
            lock (_lock)
            {
                return new Dictionary<string, string>(_envVars, StringComparer.OrdinalIgnoreCase);
            }
        }
        #endregion

        #region Secrets
        private static string? _loadedKeySource;

        private static void LoadSecrets()
        {
            _secrets.Clear();
            _loadedKeySource = null;

            if (!File.Exists(SecretsFilePath))
            {
                Log.Debug("No secrets.json file found at {Path}", SecretsFilePath);
                return;
            }

            try
            {
                var json = File.ReadAllText(SecretsFilePath);
                var data = JsonConvert.DeserializeObject<SecretsFile>(json);
                _loadedKeySource = data?.KeySource;
                if (data?.Secrets != null)
                {
                    foreach (var kvp in data.Secrets)
                    {
                        _secrets[kvp.Key] = kvp.Value;
                    }
                }
                Log.Debug("Loaded {Count} secrets from secrets.json", _secrets.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load secrets.json");
                throw;
            }

            MigrateSecrets();
        }

        /// <summary>
        /// Secrets written with a pre-2.7.0 machine-identifier-derived key still decrypt:
        /// each legacy key is tried, and a decryptable value is re-encrypted under the
        /// current key and persisted, so nothing is lost after a hostname change.
        /// Secrets that decrypt with no key are flagged undecryptable until KEEP SECRET
        /// is run again. V2.10.19.
        /// </summary>
        private static void MigrateSecrets()
        {
            // Recompute decryptability from scratch on every load (V2.12.1): a
            // reload replaces _secrets, and a value encrypted after a prior
            // Initialize must be able to clear its own entry from the set. The
            // decrypted-value cache is rebuilt as well.
            _undecryptable.Clear();
            // Cleared alongside _undecryptable; every entry gets a fresh result below, one for
            // each name.
            _decryptedSecretsCache.Clear();

            int migrated = 0;
            foreach (var name in _secrets.Keys.ToList())
            {
                var entry = _secrets[name];
                if (TryDecryptEntry(entry, _encryptionKey!, out var value))
                {
                    _decryptedSecretsCache[name] = value;
                    continue;
                }

                bool recovered = false;
                foreach (var key in _legacyKeys.Value)
                {
                    // Skips a legacy key equal to the current key, because the attempt just above
                    // already failed with it. This happens when the hostname fallback key is the
                    // active key.
                    if (key.SequenceEqual(_encryptionKey!) || !TryDecryptEntry(entry, key, out value))
                    {
                        continue;
                    }

                    // EncryptValue uses _encryptionKey, so a recovered value moves onto the
                    // current key. The original Created timestamp is kept.
                    var (ciphertext, iv, tag) = EncryptValue(value);
                    _secrets[name] = new SecretEntry
                    {
                        IV = Convert.ToBase64String(iv),
                        Value = Convert.ToBase64String(ciphertext) + ":" + Convert.ToBase64String(tag),
                        Created = entry.Created
                    };
                    _decryptedSecretsCache[name] = value;
                    migrated++;
                    recovered = true;
                    break;
                }

                if (!recovered)
                {
                    _undecryptable.Add(name);
                    Log.Error("Secret '{Name}' could not be decrypted with the current key or any legacy key. Set it again with -setSecret {Name}=<value>", name, name);
                }
            }

            if (migrated > 0)
            {
                SaveSecrets();
                Log.Information("Re-encrypted {Count} secret(s) from the legacy hostname-derived key", migrated);
            }
            else if (_keyIsManaged && _secrets.Count > 0
                && !string.Equals(_loadedKeySource, ManagedKeySource, StringComparison.Ordinal))
            {
                // The file is not yet stamped with the managed key source; restamp it.
                SaveSecrets();
            }
        }

        private static bool TryDecryptEntry(SecretEntry entry, byte[] key, out string value)
        {
            value = null!;
            try
            {
                var parts = entry.Value.Split(':');
                if (parts.Length != 2)
                {
                    return false;
                }
                value = DecryptValue(Convert.FromBase64String(parts[0]), Convert.FromBase64String(entry.IV), Convert.FromBase64String(parts[1]), key);
                return true;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
            {
                return false; // wrong key (gcm tag mismatch) or malformed ciphertext
            }
        }

        /// <summary>
        /// Like GetSecret(name) but distinguishes "not set" / "undecryptable" from a real value.
        /// GetSecret returns null when unset and string.Empty for the undecryptable null-marker,
        /// so resolvers should use this instead to tell them apart and report
        /// "is not set" / "could not be decrypted" precisely. V2.10.10.
        /// </summary>
        public static bool TryGetSecret(string name, out string value, out string? error)
        {
            value = string.Empty;
            error = null;
            lock (_lock)
            {
                if (string.IsNullOrEmpty(name) || !_secrets.ContainsKey(name))
                {
                    error = "secret " + name + " is not set";
                    return false;
                }
                if (_undecryptable.Contains(name))
                {
                    error = $"secret {name} could not be decrypted; set it again with -setSecret {name}=<value>";
                    return false;
                }
            }
            // GetSecret takes the lock itself, so it is called between the two lock blocks. Its
            // own failed decrypt can add the name to _undecryptable, which the second check
            // catches.
            value = GetSecret(name) ?? string.Empty;
            lock (_lock)
            {
                if (_undecryptable.Contains(name))
                {
                    error = $"secret {name} could not be decrypted; set it again with -setSecret {name}=<value>";
                    return false;
                }
            }
            return true;
        }

        private static void SaveSecrets()
        {
            try
            {
                var data = new SecretsFile
                {
                    Version = 1,
                    KeySource = _keyIsManaged ? ManagedKeySource : null,
                    Secrets = new Dictionary<string, SecretEntry>(_secrets, StringComparer.OrdinalIgnoreCase)
                };

                // Stamped with its real key source.
                var json = JsonConvert.SerializeObject(data, Formatting.Indented);
                // Written in place rather than write-then-rename as secret.key is. A failure
                // rethrows to SetSecret/DeleteSecret after their in-memory change has been made.
                File.WriteAllText(SecretsFilePath, json);
                Log.Debug("Saved {Count} secrets to secrets.json", _secrets.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save secrets.json");
                throw;
            }
        }

        /// <summary>
        /// Encrypts a value using AES-GCM.
        /// </summary>
        private static (byte[] ciphertext, byte[] iv, byte[] tag) EncryptValue(string plaintext)
        {
            var plainBytes = System.Text.Encoding.UTF8.GetBytes(plaintext);
            // A fresh random 12-byte nonce on every encryption. GCM must never reuse a nonce under
            // the same key, so entries must never share an IV.
            var nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
            RandomNumberGenerator.Fill(nonce);

            using var aesGcm = new AesGcm(_encryptionKey!, AesGcm.TagByteSizes.MaxSize);
            var ciphertext = new byte[plainBytes.Length];
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];

            aesGcm.Encrypt(nonce, plainBytes, ciphertext, tag);

            return (ciphertext, nonce, tag);
        }

        /// <summary>
        /// Decrypts a value using AES-GCM.
        /// </summary>
        private static string DecryptValue(byte[] ciphertext, byte[] iv, byte[] tag, byte[]? key = null)
        {
            using var aesGcm = new AesGcm(key ?? _encryptionKey!, AesGcm.TagByteSizes.MaxSize);
            // GCM ciphertext is the same length as the plaintext, and the tag is stored separately
            // after the ':'.
            var plainBytes = new byte[ciphertext.Length];
            aesGcm.Decrypt(iv, ciphertext, tag, plainBytes);
            return System.Text.Encoding.UTF8.GetString(plainBytes);
        }

        /// <summary>
        /// Gets a decrypted secret value.
        /// </summary>
        public static string? GetSecret(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            lock (_lock)
            {
                if (_decryptedSecretsCache.TryGetValue(name, out var cached))
                {
                    return cached;
                }

                // Already failed to decrypt (e.g. encrypted with a stale machine-id key):
                // return an empty string, the null-value marker resolvers expect, without
                // retrying and logging again.
                if (_undecryptable.Contains(name))
                {
                    return string.Empty;
                }

                if (!_secrets.TryGetValue(name, out var entry))
                {
                    Log.Warning("Secret '{Name}' is not set. Use: KEEP SECRET \"{Name}\" WITH \"<value>\"", name, name);
                    return null;
                }

                try
                {
                    var parts = entry.Value.Split(':');
                    if (parts.Length != 2)
                    {
                        Log.Warning("Invalid secret format for '{Name}'", name);
                        return string.Empty;
                    }

                    var ciphertext = Convert.FromBase64String(parts[0]);
                    var tag = Convert.FromBase64String(parts[1]);
                    var iv = Convert.FromBase64String(entry.IV);

                    var value = DecryptValue(ciphertext, iv, tag);
                    _decryptedSecretsCache[name] = value;
                    return value;
                }
                catch (Exception ex)
                {
                    // Warn once per process and remember the failure so repeated
                    // reads return the null-value marker instead of retrying and
                    // logging every time.
                    Log.Warning("Secret '{Name}' exists but could not be decrypted ({Reason}); set it again with -setSecret {Name}=<value>", name, ex.GetType().Name, name);
                    Log.Debug(ex, "Decrypting secret '{Name}' failed", name);
                    _undecryptable.Add(name);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Sets a secret value (encrypted).
        /// </summary>
        public static void SetSecret(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Secret name cannot be empty", nameof(name));
            }

            bool changed;
            lock (_lock)
            {
                // Any previously undecryptable name counts as changed even with an equal value, so
                // consumers holding the empty marker refresh.
                changed = !_decryptedSecretsCache.TryGetValue(name, out var old) || _undecryptable.Contains(name) || old != (value ?? string.Empty);

                try
                {
                    var (ciphertext, iv, tag) = EncryptValue(value ?? string.Empty);

                    _secrets[name] = new SecretEntry
                    {
                        IV = Convert.ToBase64String(iv),
                        Value = Convert.ToBase64String(ciphertext) + ":" + Convert.ToBase64String(tag),
                        Created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                    };

                    _decryptedSecretsCache[name] = value ?? string.Empty;
                    _undecryptable.Remove(name);

                    SaveSecrets();
                    Log.Debug("Secret '{Name}' set (value encrypted)", name);
                    AuditLogger.LogOperation("SetSecret", "Secrets", "Internal", "system", "127.0.0.1", true, $"Secret: {name}");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to set secret '{Name}'", name);
                    throw;
                }
            }

            if (changed)
            {
                RaiseChanged(SecretChanged, name);
            }
        }

        /// <summary>
        /// Invokes a change handler per subscriber so one throwing handler cannot
        /// skip the rest.
        /// </summary>
        private static void RaiseChanged(Action<string>? handler, string name)
        {
            if (handler is null)
            {
                return;
            }
            // Handlers are invoked one at a time, so an exception in one is logged and the rest
            // still run.
            foreach (Action<string> h in handler.GetInvocationList())
            {
                try
                {
                    h(name);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Change handler for '{Name}' failed", name);
                }
            }
        }

        /// <summary>
        /// Deletes a secret.
        /// </summary>
        public static bool DeleteSecret(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            bool removed;
            lock (_lock)
            {
                removed = _secrets.Remove(name);
                if (removed)
                {
                    _decryptedSecretsCache.Remove(name);
                    _undecryptable.Remove(name);
                    SaveSecrets();
                    Log.Debug("Secret '{Name}' deleted", name);
                }
            }

            if (removed)
            {
                RaiseChanged(SecretChanged, name);
            }
            return removed;
        }

        /// <summary>
        /// Gets all secret names (values not included).
        /// </summary>
        public static List<string> ListSecrets()
        {
            lock (_lock)
            {
                return _secrets.Keys.ToList();
            }
        }

        /// <summary>
        /// Checks if a secret exists.
        /// </summary>
        public static bool SecretExists(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            lock (_lock)
            {
                return _secrets.ContainsKey(name);
            }
        }

        /// <summary>
        /// Checks if an environment variable exists.
        /// </summary>
        public static bool EnvExists(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            lock (_lock)
            {
                // Unlike GetEnv, this checks only the process environment, and treats an empty
                // inherited value as absent.
                return _envVars.ContainsKey(name) || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name));
            }
        }
        #endregion

        #region Command Processing
        public static CommandResult SetEnvCommand(string argument)
        {
            var result = new CommandResult();
            try
            {
                var equalIndex = argument.IndexOf('=');
                if (equalIndex <= 0)
                {
                    result.Success = false;
                    result.Message = "Invalid format. Use: NAME=value";
                    return result;
                }

                var name = argument.Substring(0, equalIndex).Trim();
                // The value is not trimmed or unquoted, unlike SetSecretCommand, so leading spaces
                // and quotes are stored literally.
                var value = argument.Substring(equalIndex + 1);

                SetEnv(name, value);
                result.Success = true;
                result.Message = $"Environment variable '{name}' set successfully";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.Message);
            }

            return result;
        }

        public static CommandResult RemoveEnvCommand(string argument)
        {
            var result = new CommandResult();
            try
            {
                var name = (argument ?? string.Empty).Trim();
                if (name.Length == 0)
                {
                    result.Success = false;
                    result.Message = "Name is required. Use: -removeEnv <NAME>";
                    return result;
                }

                if (!DeleteEnv(name))
                {
                    result.Success = false;
                    result.Message = $"Environment variable '{name}' not found";
                    return result;
                }

                result.Success = true;
                result.Message = $"Environment variable '{name}' removed";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.Message);
            }

            return result;
        }

        public static CommandResult ListEnvCommand(string argument)
        {
            var result = new CommandResult();
            try
            {
                var env = ListEnv();
                var json = JsonConvert.SerializeObject(env, Formatting.Indented);
                result.Success = true;
                result.Message = json;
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
        /// Strips one matching pair of surrounding double quotes from a secret value,
        /// provided no further double quote sits inside. .env files parse such pairs as
        /// format, not content, so SetSecret used to store the quotes themselves (V2.12.3 fix).
        /// </summary>
        internal static string UnquoteSecretValue(string value)
        {
            // Only a single surrounding pair is removed. "\"a\"b\"" keeps its quotes because an
            // inner quote exists, and a lone "\"" is too short to match the pattern.
            if (value is ['"', .., '"']
                && value[1..^1].IndexOf('"') < 0)
            {
                return value[1..^1];
            }
            return value;
        }

        public static CommandResult SetSecretCommand(string argument)
        {
            var result = new CommandResult();
            try
            {
                var equalIndex = argument.IndexOf('=');
                if (equalIndex <= 0)
                {
                    result.Success = false;
                    result.Message = "Invalid format. Use: NAME=value";
                    return result;
                }

                var name = argument.Substring(0, equalIndex).Trim();
                var value = UnquoteSecretValue(argument.Substring(equalIndex + 1));

                // A whitespace-only name or an empty value passes the check above
                // ('=' at index > 0) and must not reach the encryption path.
                if (name.Length == 0 || value.Length == 0)
                {
                    result.Success = false;
                    result.Message = "Invalid format. Use: NAME=value";
                    return result;
                }

                SetSecret(name, value);
                result.Success = true;
                result.Message = $"Secret '{name}' set successfully (encrypted)";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.Message);
            }

            return result;
        }

        public static CommandResult RemoveSecretCommand(string argument)
        {
            var result = new CommandResult();
            try
            {
                var name = (argument ?? string.Empty).Trim();
                if (name.Length == 0)
                {
                    result.Success = false;
                    result.Message = "Name is required. Use: -removeSecret <NAME>";
                    return result;
                }

                if (!DeleteSecret(name))
                {
                    result.Success = false;
                    result.Message = $"Secret '{name}' not found";
                    return result;
                }

                result.Success = true;
                result.Message = $"Secret '{name}' removed";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.Message);
            }

            return result;
        }

        public static CommandResult ListSecretsCommand(string argument)
        {
            var result = new CommandResult();
            try
            {
                var keys = ListSecrets();
                var response = new { names = keys, count = keys.Count };
                var json = JsonConvert.SerializeObject(response, Formatting.Indented);
                result.Success = true;
                result.Message = json;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.Message);
            }

            return result;
        }
        #endregion

        #region Data Types
        private class SecretsFile
        {
            public int Version { get; set; } = 1;

            /// <summary>
            /// Key source the entries in this file were encrypted with. "managed" means a real
            /// 256-bit key (secret.key or CALROREL_SECRET_KEY); absent means identifier-derived.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string? KeySource { get; set; }

            public Dictionary<string, SecretEntry> Secrets { get; set; } = new();
        }

        private class SecretEntry
        {
            public string IV { get; set; } = string.Empty;
            public string Value { get; set; } = string.Empty;
            public string Created { get; set; } = string.Empty;
        }
        #endregion
    }
}

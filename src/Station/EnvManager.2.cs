using TalroTix.Commands;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace TalroTix.Station
{
    /// <summary>
    /// Manages environment variables and secrets for Calrorel Station.
    /// 
    /// - Environment variables: Stored in .env file, accessible via GET env NAME
    /// - Secrets: Encrypted with AES-GCM, stored in secrets.json, accessible via GET secret NAME
    /// 
    /// Files are stored in the configured EnvsPath / SecretsPath, or in the station base path.
    /// </summary>
    public static class EnvManager
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, string> _envVars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, SecretEntry> _secrets = new Dictionary<string, SecretEntry>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> _decryptedSecretsCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static byte[] _encryptionKey;
        private static Lazy<List<byte[]>> _legacyKeys = new Lazy<List<byte[]>>(() => new List<byte[]>());
        private static readonly HashSet<string> _undecryptable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private const string ManagedKeySource = "managed";
        private static bool _keyIsManaged;
        private static string _loadedKeySource;
        private static bool _initialized = false;

        private static string EnvFilePath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(MQTT.Config.MQTTConfig?.EnvsPath))
                    return Path.Combine(MQTT.Config.MQTTConfig.EnvsPath, ".env");
                return Path.Combine(StationRuntime.CFBasePath, ".env");
            }
        }

        private static string SecretsFilePath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(MQTT.Config.MQTTConfig?.SecretsPath))
                    return Path.Combine(MQTT.Config.MQTTConfig.SecretsPath, "secrets.json");
                return Path.Combine(StationRuntime.CFBasePath, "secrets.json");
            }
        }

        // The secret key lives as an ordinary file (chmod 600) next to secrets.json, so
        // secrets are protected by filesystem ownership rather than by an unstable
        // hostname-derived identifier.
        private static string SecretKeyFilePath =>
            Path.Combine(Path.GetDirectoryName(SecretsFilePath) ?? StationRuntime.CFBasePath, "secret.key");

        /// <summary>
        /// Initializes EnvManager by loading .env and secrets.json files.
        /// </summary>
        public static void Initialize()
        {
            lock (_lock)
            {
                if (_initialized) return;

                try
                {
                    // Key resolution, in order (see ResolveEncryptionKey):
                    //   1. CALROREL_SECRET_KEY env var.
                    //   2. A secret.key file next to secrets.json.
                    //   3. A secret.key left in the base path (copied next to secrets.json).
                    //   4. A newly generated key, unless secrets.json holds secrets that need
                    //      the missing key. The legacy machine-derived keys are only used to
                    //      read and migrate secrets written with them.
                    _encryptionKey = ResolveEncryptionKey(SecretKeyFilePath, StationRuntime.CFBasePath,
                        Environment.GetEnvironmentVariable("CALROREL_SECRET_KEY"),
                        out _legacyKeys,
                        legacyKeyFilePath: Path.Combine(StationRuntime.CFBasePath, "secret.key"),
                        secretsFilePath: SecretsFilePath);
                    // Recomputed from the same sources the resolver used rather than returned by
                    // it. This flag decides whether SaveSecrets stamps KeySource "managed". It is
                    // false only when the key came from step 5 or its hostname fallback; a freshly
                    // minted key that was written to disk already makes secret.key exist, so it
                    // counts as managed.
                    _keyIsManaged = TryParseKey(
                            Environment.GetEnvironmentVariable("CALROREL_SECRET_KEY") ?? string.Empty, out _)
                        || File.Exists(SecretKeyFilePath)
                        || File.Exists(Path.Combine(StationRuntime.CFBasePath, "secret.key"));

                    // Order matters: the .env file must load before the process environment is
                    // populated below. LoadSecrets must run after _encryptionKey and _keyIsManaged
                    // are set, because MigrateSecrets decrypts with the key and may rewrite the
                    // file with the KeySource tag.
                    LoadEnvFile();
                    LoadSecrets();

                    // Set all environment variables to the process environment
                    foreach (var kv in _envVars)
                    {
                        Environment.SetEnvironmentVariable(kv.Key, kv.Value, EnvironmentVariableTarget.Process);
                    }

                    // Set only after everything succeeded. A throw leaves _initialized false, so a
                    // later Initialize call retries the whole resolution instead of running with a
                    // half-loaded state.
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
        /// Resolves the secrets encryption key, in priority order:
        ///   1. <paramref name="envKey"/> — the CALROREL_SECRET_KEY environment variable.
        ///   2. A base64 key file at <paramref name="keyFilePath"/>.
        ///   3. A base64 key file at <paramref name="legacyKeyFilePath"/>, copied to <paramref name="keyFilePath"/>.
        ///   4. A newly generated key, written to <paramref name="keyFilePath"/>.
        /// Refuses to mint a new key when secrets.json holds secrets that only the missing key
        /// can read. <paramref name="legacyKeys"/> receives the keys derived from the legacy
        /// machine identifiers, so secrets written with them are still readable and get
        /// re-encrypted with the current key.
        /// <paramref name="machineIdentifiers"/>, when supplied, overrides the discovered
        /// machine identifiers; it exists for tests.
        /// </summary>
        internal static byte[] ResolveEncryptionKey(string keyFilePath, string saltPath, string envKey,
            out Lazy<List<byte[]>> legacyKeys, IEnumerable<string> machineIdentifiers = null,
            string legacyKeyFilePath = null, string secretsFilePath = null)
        {
            var machineIds = machineIdentifiers;
            // Lazy so the PBKDF2 derivations (100000 iterations each) and the scutil process
            // launches only run when a secret fails the current key or when step 4 has to inspect
            // secrets.json. A normal start with a readable key never pays for them.
            legacyKeys = new Lazy<List<byte[]>>(() =>
                (machineIds ?? GetLegacyMachineIdentifiers())
                    .Distinct(StringComparer.Ordinal)
                    .Select(id => DeriveLegacyKey(id, saltPath))
                    .ToList());

            // 1. Explicit environment key — health-checked, else fall through.
            if (!string.IsNullOrEmpty(envKey))
            {
                // A set but malformed CALROREL_SECRET_KEY is ignored with a warning, not treated as
                // fatal, and resolution continues with the key files.
                if (TryParseKey(envKey, out var explicitKey))
                    return explicitKey;
                Log.Warning("CALROREL_SECRET_KEY is not a base64 256-bit key; ignoring it");
            }

            // 2. Key file next to secrets.json.
            if (File.Exists(keyFilePath))
                return ReadKeyFile(keyFilePath);

            // 3. Migrate a secret.key left in the legacy location rather than minting a new key.
            if (!string.IsNullOrEmpty(legacyKeyFilePath) && !PathsEqual(legacyKeyFilePath, keyFilePath)
                    && File.Exists(legacyKeyFilePath))
            {
                var migrated = ReadKeyFile(legacyKeyFilePath);
                try
                {
                    WriteKeyFile(keyFilePath, migrated);
                    Log.Information("Copied secrets encryption key from {Legacy} to {Path} (next to secrets.json)",
                        legacyKeyFilePath, keyFilePath);
                }
                catch (Exception copyEx)
                {
                    // If the copy fails, the legacy key is still returned and used. Secrets stay
                    // readable this run, and the copy is attempted again at the next start.
                    Log.Warning(copyEx, "Could not copy {Legacy} to {Path}; using the legacy key in place",
                        legacyKeyFilePath, keyFilePath);
                }

                return migrated;
            }

            // 4. Last resort before minting: refuse to mint a new key over existing secrets
            //    whose key simply went missing (dropped file, container restart without the
            //    state dir) — that would orphan them for good.
            if (!string.IsNullOrEmpty(secretsFilePath) && SecretsNeedMissingKey(secretsFilePath, legacyKeys.Value))
            {
                var message = "secrets.json at " + secretsFilePath + " holds secrets but no secret.key was found at "
                    + keyFilePath + (string.IsNullOrEmpty(legacyKeyFilePath) ? string.Empty : " or " + legacyKeyFilePath)
                    + ". Refusing to generate a new key (it would make those secrets unreadable). "
                    + "Restore secret.key next to secrets.json, set CALROREL_SECRET_KEY, or remove secrets.json to start over.";
                Log.Error(message);
                throw new InvalidOperationException(message);
            }

            // 5. No key on disk and nothing to orphan: mint a new one and persist it.
            try
            {
                // 32 random bytes give an AES-256 key, the largest size TryParseKey accepts.
                var generated = new byte[32];
                RandomNumberGenerator.Fill(generated);
                WriteKeyFile(keyFilePath, generated);
                Log.Information("Generated a new secrets encryption key at {Path}", keyFilePath);
                return generated;
            }
            catch (Exception ex)
            {
                // Writing the generated key failed: derive one from the first machine identifier.
                Log.Warning(ex, "Could not write {Path}; using the hostname-derived key. "
                    + "Set CALROREL_SECRET_KEY to make secrets survive a hostname change", keyFilePath);
                // This is the first legacy identifier, so secrets written now can be read on a
                // later start through the legacy-key migration path. The key is not managed, so
                // SaveSecrets leaves KeySource unset.
                return (machineIds ?? GetLegacyMachineIdentifiers()).Select(id => DeriveLegacyKey(id, saltPath)).First();
            }
        }

        private static byte[] ReadKeyFile(string path)
        {
            // Trim drops the trailing newline that editors or `echo` add to a hand-written key
            // file, so the file still parses as base64.
            if (TryParseKey(File.ReadAllText(path).Trim(), out var key))
                return key;
            throw new InvalidOperationException(
                "secret.key at " + path + " is not a base64 256-bit key. Fix or remove it (removing it makes existing secrets unreadable).");
        }

        private static bool PathsEqual(string a, string b)
        {
            // Linux filesystems are usually case-sensitive, so comparing case-insensitively there
            // could wrongly treat two distinct files as one and skip the legacy copy.
            var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase;
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), comparison);
        }

        private static void WriteKeyFile(string path, byte[] key)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // Atomic write carrying the tightened mode from the first byte: create a temp
            // file (mode 600 on Unix), write the key, then rename over the target, so the
            // key never exists at a laxer mode and never lands half-written.
            var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // CreateNew fails if the random temp name already exists rather than writing through
            // it.
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

            try
            {
                using (var stream = new FileStream(tempPath, options))
                using (var writer = new StreamWriter(stream))
                    writer.Write(Convert.ToBase64String(key));
                // overwrite: false means an existing key is never replaced. If another process
                // created the target in the meantime, the Move throws, the temp file is removed,
                // and the caller's catch takes over.
                File.Move(tempPath, path, overwrite: false);
            }
            finally
            {
                // Runs on every path. After a successful Move the temp file no longer exists, so
                // this only cleans up after a failed write or a failed rename.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }

        /// <summary>
        /// True when secrets.json exists, holds entries that none of the legacy keys can read,
        /// and was written with a managed key — i.e. real secrets would be orphaned by minting
        /// a new key. Secrets written with a hostname-derived key that is no longer reproduced
        /// are only reported and do not block generation.
        /// </summary>
        private static bool SecretsNeedMissingKey(string secretsFilePath, List<byte[]> legacy)
        {
            if (!File.Exists(secretsFilePath))
                return false;

            SecretsFile file;
            try
            {
                // A parse failure returns false and allows a new key to be minted. LoadSecrets
                // later fails the same way and stops initialization, so nothing readable is lost
                // by minting.
                file = JsonConvert.DeserializeObject<SecretsFile>(File.ReadAllText(secretsFilePath));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not parse {Path} while resolving the secrets key", secretsFilePath);
                return false;
            }

            if (file?.Secrets == null || file.Secrets.Count == 0)
                return false;

            // Entries the legacy key set reads are recoverable by MigrateSecrets — no block.
            if (file.Secrets.Values.Any(entry => legacy.Any(k => TryDecryptEntry(entry, k, out _))))
                return false;

            // Tagged by a key this host no longer reproduces: say why recovery needs the
            // fallback back in play, instead of leaving the operator to guess.
            if (!string.Equals(file.KeySource, ManagedKeySource, StringComparison.Ordinal))
            {
                Log.Error("secrets.json at {Path} holds {Count} secret(s) written with a hostname-derived "
                    + "key this host no longer produces (the host or container was renamed). Starting with "
                    + "a new key; set each secret again with -setSecret, or set CALROREL_LEGACY_MACHINE_ID "
                    + "to the old <hostname>_<cpu count> to recover them", secretsFilePath, file.Secrets.Count);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses a base64-encoded AES key (16, 24 or 32 bytes), or returns false.
        /// </summary>
        private static bool TryParseKey(string base64, out byte[] key)
        {
            key = null;
            try
            {
                var raw = Convert.FromBase64String(base64);
                // AES accepts 128-, 192- or 256-bit keys. For example, 44 base64 characters decode
                // to 32 bytes. Any other length is rejected here, before AesGcm would throw on it.
                if (raw.Length != 16 && raw.Length != 24 && raw.Length != 32)
                    return false;
                key = raw;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Derives the 256-bit PBKDF2 key from a machine identifier. The raw (UTF-8) identifier
        /// is the input key material — NOT hashed first — so the result is byte-identical for
        /// a given identifier.
        /// </summary>
        internal static byte[] DeriveLegacyKey(string machineId, string saltPath)
        {
            // The salt includes the base path, so the same machine identifier gives a different
            // key under a different base path. Changing this prefix or the iteration count makes
            // every secret written with a legacy key unreadable.
            var salt = Encoding.UTF8.GetBytes("CalrorelSecrets_v1_" + saltPath);
            // This iteration count and hash must not change, or legacy keys stop matching the
            // secrets they wrote.
            using (var pbkdf2 = new Rfc2898DeriveBytes(machineId, salt, 100000, HashAlgorithmName.SHA256))
                return pbkdf2.GetBytes(32);
        }

        /// <summary>
        /// Machine identifiers a previous release derived the encryption key from, in priority
        /// order. Secrets written with any of them must stay readable. Kept for migration only —
        /// the processor count moves with container CPU limits and the hostname moves when a
        /// container is recreated, which is what lost stored secrets in Docker/Kubernetes.
        /// </summary>
        internal static IEnumerable<string> GetLegacyMachineIdentifiers()
        {
            // The MachineGuid / /etc/machine-id identifier the very first release used.
            yield return GetMachineIdentifier();

            // Pinning escape hatch for the whole class of problem above: anyone who still remembers
            // their old raw `<hostname>_<cpu count>` can set this to it (e.g. as a container env
            // var) to make their secrets readable.
            var pinned = Environment.GetEnvironmentVariable("CALROREL_LEGACY_MACHINE_ID");
            // Trim so stray spaces or a newline in a container env value still give the exact
            // identifier the key was derived from.
            if (!string.IsNullOrWhiteSpace(pinned))
                yield return pinned.Trim();

            // The `<hostname>_<cpu count>` scheme, whose key moves whenever a different
            // hostname is reported or the CPU count changes.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                foreach (var scutilKey in new[] { "LocalHostName", "ComputerName", "HostName" })
                {
                    var fromScutil = RunScutil(scutilKey);
                    if (string.IsNullOrWhiteSpace(fromScutil))
                        continue;

                    // The short host name (up to the first dot).
                    var shortName = fromScutil.Split('.')[0];
                    // For example, "host.local" with 4 CPUs yields "host_4". The processor count
                    // is read at this moment, so it only matches if the CPU limit is the same as
                    // when the secret was written.
                    yield return shortName + "_" + Environment.ProcessorCount;

                    // scutil reports the *friendly* computer name (network setup), which can
                    // differ from both the short name and Environment.MachineName.
                    yield return fromScutil.Replace(' ', '-') + "_" + Environment.ProcessorCount;
                }
            }
        }

        private static string RunScutil(string which)
        {
            try
            {
                var psi = new ProcessStartInfo("/usr/sbin/scutil", "--get " + which)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                };
                using (var p = Process.Start(psi))
                {
                    var output = p?.StandardOutput.ReadToEnd().Trim();
                    // The output is read to the end before waiting, so a full stdout pipe cannot
                    // deadlock the child. If the process outlives the 2-second wait, reading
                    // ExitCode throws and the catch returns null.
                    p?.WaitForExit(2000);
                    return p?.ExitCode == 0 ? output : null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets an identifier for the machine: the Windows MachineGuid, /etc/machine-id, or
        /// <c>&lt;machine name&gt;_&lt;processor count&gt;</c>.
        /// </summary>
        internal static string GetMachineIdentifier()
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Windows: Use MachineGuid from registry
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                    {
                        var machineGuid = key?.GetValue("MachineGuid")?.ToString();
                        if (!string.IsNullOrEmpty(machineGuid))
                            return machineGuid;
                    }
                }

                // Linux: Use machine-id
                if (File.Exists("/etc/machine-id"))
                    return File.ReadAllText("/etc/machine-id").Trim();
                
                // Fallback: use a combination of machine name and processor count
                return Environment.MachineName + "_" + Environment.ProcessorCount;
            }
            catch
            {
                // Last resort fallback
                return Environment.MachineName + "_fallback";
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
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    // Whole-line comments only. A '#' after a value stays part of that value.
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#"))
                        continue;

                    var idx = trimmed.IndexOf('=');
                    // idx > 0 skips lines with no '=' and lines starting with '=', which would
                    // have an empty name. Only the first '=' splits, so a value may itself contain
                    // '='.
                    if (idx > 0)
                    {
                        var key = trimmed.Substring(0, idx).Trim();
                        var value = trimmed.Substring(idx + 1).Trim();
                        
                        // Remove surrounding quotes if present
                        if ((value.StartsWith("\"") && value.EndsWith("\"")) ||
                            (value.StartsWith("'") && value.EndsWith("'")))
                        {
                            // The outer quotes are removed. Inside a double-quoted value, the
                            // escaped quotes that SaveEnvFile writes as \" are unescaped.
                            var quote = value[0];
                            value = value.Substring(1, value.Length - 2);
                            if (quote == '"')
                                value = value.Replace("\\\"", "\"");
                        }

                        // Later lines overwrite earlier ones, and because the dictionary ignores
                        // case, "Foo" and "FOO" collapse into one entry with the last value.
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
                var sb = new StringBuilder();
                sb.AppendLine("# Calrorel Environment Variables");
                sb.AppendLine($"# Last updated: {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}");
                sb.AppendLine("");

                foreach (var kv in _envVars.OrderBy(k => k.Key))
                {
                    // Quote values with spaces or special characters
                    var value = kv.Value;
                    if (value.Contains(" ") || value.Contains("\"") || value.Contains("'"))
                    {
                        value = $"\"{value.Replace("\"", "\\\"")}\"";
                    }
                    sb.AppendLine($"{kv.Key}={value}");
                }

                // Rewrites the whole file from _envVars, so comments or layout that someone added
                // by hand are not preserved.
                File.WriteAllText(EnvFilePath, sb.ToString());
                Log.Debug("Saved {Count} environment variables to .env file", _envVars.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save .env file");
                // Rethrown so SetEnv and DeleteEnv report a failed write to their caller. By that
                // point the in-memory and process values have already changed.
                throw;
            }
        }

        /// <summary>
        /// True when the environment variable has a non-empty value from any source.
        /// </summary>
        public static bool IsEnvSet(string name) => !string.IsNullOrEmpty(GetEnv(name));

        /// <summary>
        /// True when the secret is registered but its stored value cannot be decrypted with
        /// the current or legacy keys. Callers that must distinguish "wrong key" from "never
        /// set" (e.g. default-credential generation) use this instead of falling through.
        /// </summary>
        public static bool IsSecretUndecryptable(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            lock (_lock)
            {
                // Both checks are needed: _undecryptable can only be trusted for names that are
                // still registered.
                return _secrets.ContainsKey(name) && _undecryptable.Contains(name);
            }
        }

        /// <summary>
        /// True when the secret is registered and its stored value decrypts with the current
        /// or legacy keys. A secret whose key has since been lost returns false — it exists,
        /// but it will not yield a value, so a caller should not treat it as usable.
        /// </summary>
        public static bool IsSecretSet(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            lock (_lock)
            {
                return _secrets.ContainsKey(name) && !_undecryptable.Contains(name);
            }
        }

        /// <summary>
        /// Gets an environment variable value, falling back to process/user/machine
        /// environment for any name not in the .env file.
        /// </summary>
        public static string GetEnv(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;

            lock (_lock)
            {
                // Check .env file first
                if (_envVars.TryGetValue(name, out var value))
                    return value;

                // Fall back to system environment variables (process, user, then machine scope).
                return Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Process)
                    ?? Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User)
                    ?? Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine)
                    ?? string.Empty;
            }
        }

        /// <summary>
        /// Sets an environment variable and persists to .env file
        /// </summary>
        public static void SetEnv(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Environment variable name cannot be empty", nameof(name));

            lock (_lock)
            {
                _envVars[name] = value ?? string.Empty;
                // A null value removes the variable from the process environment, while the .env
                // file stores an empty string for it.
                Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.Process);
                SaveEnvFile();
                Log.Debug("Environment variable '{Name}' set", name);

                TalroTix.Station.AuditLogger.LogOperation(
                    operationType: "SetEnv",
                    targetType: "Env",
                    targetName: "Internal",
                    username: "system",
                    ipAddress: "127.0.0.1",
                    success: true,
                    details: $"Variable: {name}");
            }

            // Raised outside the lock, so a handler that calls back into EnvManager does not run
            // while the lock is held.
            RaiseChanged(EnvChanged, name);
        }

        /// <summary>
        /// Deletes an environment variable
        /// </summary>
        public static void DeleteEnv(string name)
        {
            if (string.IsNullOrEmpty(name))
                return;

            lock (_lock)
            {
                if (_envVars.Remove(name))
                {
                    Environment.SetEnvironmentVariable(name, null, EnvironmentVariableTarget.Process);
                    SaveEnvFile();
                    Log.Debug("Environment variable '{Name}' deleted", name);
                }
            }
        }

        /// <summary>
        /// Lists all environment variables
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
        // Each secret has its own IV; ciphertext and tag are stored in JSON as base64
        private class SecretEntry
        {
            public string IV { get; set; }
            public string Value { get; set; }
            public string Created { get; set; }
        }

        private class SecretsFile
        {
            /// <summary>
            /// How the current key was derived: "managed" once the key is pinned to a file
            /// (secret.key or CALROREL_SECRET_KEY), so a lost key reads as tampering or loss
            /// instead of as a hostname rename. Older files carry null (legacy key).
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string KeySource { get; set; }

            public int Version { get; set; } = 1;

            public Dictionary<string, SecretEntry> Secrets { get; set; } = new Dictionary<string, SecretEntry>();
        }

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
                var file = JsonConvert.DeserializeObject<SecretsFile>(json);
                _loadedKeySource = file?.KeySource;

                if (file?.Secrets != null)
                {
                    foreach (var kv in file.Secrets)
                    {
                        _secrets[kv.Key] = kv.Value;
                    }
                }

                Log.Debug("Loaded {Count} secrets from secrets.json", _secrets.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load secrets.json");
                throw;
            }

            // Re-encrypt any secret stored with a now-stale key into the current
            // one, or flag it as unreadable, so nothing fails silently.
            MigrateSecrets();
        }

        /// <summary>
        /// Settles every stored secret against the current key: secrets already readable are
        /// left alone, ones written with a legacy key are transparently re-encrypted with the
        /// current one, ones no key can open are flagged as undecryptable, and once the key is
        /// managed the file is re-stamped so a later unreadable secret can be told apart from
        /// one written under a hostname legacy key.
        /// </summary>
        private static void MigrateSecrets()
        {
            _undecryptable.Clear();
            _decryptedSecretsCache.Clear();

            var migrated = 0;
            foreach (var name in _secrets.Keys.ToList())
            {
                var entry = _secrets[name];
                // Secrets that already open under the current key are cached here, so later
                // GetSecret calls return without decrypting.
                if (TryDecryptEntry(entry, _encryptionKey, out var value))
                {
                    _decryptedSecretsCache[name] = value;
                    continue;
                }

                var decryptedLegacy = false;
                foreach (var legacyKey in _legacyKeys.Value)
                {
                    // Skip the legacy key that equals the active one - the decrypt above
                    // already proved it wrong, so trying it again only burns time.
                    if (legacyKey.AsSpan().SequenceEqual(_encryptionKey))
                        continue;

                    if (TryDecryptEntry(entry, legacyKey, out value))
                    {
                        // Re-encrypt under the current key; secrets.json is rewritten below
                        // once any entry has been migrated.
                        var (ciphertext, iv, tag) = EncryptValue(value);
                        // A fresh IV is used for the re-encryption. The original Created stamp is
                        // kept, so migration does not look like the operator setting the secret
                        // again.
                        _secrets[name] = new SecretEntry
                        {
                            IV = Convert.ToBase64String(iv),
                            Value = Convert.ToBase64String(ciphertext) + ":" + Convert.ToBase64String(tag),
                            Created = entry.Created
                        };
                        _decryptedSecretsCache[name] = value;
                        migrated++;
                        decryptedLegacy = true;
                        break;
                    }
                }

                if (!decryptedLegacy)
                {
                    _undecryptable.Add(name);
                    Log.Error("Secret '{Name}' could not be decrypted with the current key or any "
                        + "legacy key. Set it again with -setSecret {Name}=<value>", name, name);
                }
            }

            if (migrated > 0)
            {
                // This also writes the KeySource tag, so one save covers both the migration and
                // the tagging that the check below would do.
                SaveSecrets();
                Log.Information("Re-encrypted {Count} secret(s) from the legacy hostname-derived key", migrated);
                return;
            }

            // A managed (file-pinned) key still owes the file a tag, or a secret that is
            // genuinely undecryptable later is indistinguishable from a hostname-key one.
            if (_keyIsManaged && _secrets.Count > 0
                    && !string.Equals(_loadedKeySource, ManagedKeySource, StringComparison.Ordinal))
                SaveSecrets();
        }

        /// <summary>
        /// Attempts to decrypt a stored secret with the given key. Entries are never rewritten
        /// here, so a failed decrypt can be retried against another key without risk.
        /// </summary>
        private static bool TryDecryptEntry(SecretEntry entry, byte[] key, out string value)
        {
            value = null;
            try
            {
                // The stored Value is "ciphertext:tag" in base64. The base64 alphabet has no ':',
                // so a correct entry splits into exactly two parts.
                var valueParts = entry.Value.Split(':');
                if (valueParts.Length != 2)
                    return false;

                value = DecryptValue(
                    Convert.FromBase64String(valueParts[0]),
                    Convert.FromBase64String(entry.IV),
                    Convert.FromBase64String(valueParts[1]),
                    key);
                return true;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Tries to read a secret, reporting (rather than logging) why it cannot be read.
        /// <paramref name="value"/> and <paramref name="error"/> together describe the
        /// outcome. GET secret uses this to turn an undecryptable secret into an operator
        /// error instead of a successful response carrying an empty value.
        /// </summary>
        public static bool TryGetSecret(string name, out string value, out string error)
        {
            value = string.Empty;
            error = null;

            lock (_lock)
            {
                if (string.IsNullOrEmpty(name) || !_secrets.ContainsKey(name))
                {
                    // For an empty name this message reads "secret  is not set".
                    error = "secret " + name + " is not set";
                    return false;
                }

                if (_undecryptable.Contains(name))
                {
                    error = $"secret {name} could not be decrypted; set it again with -setSecret {name}=<value>";
                    return false;
                }
            }

            // Called outside the lock because GetSecret takes the lock itself. The second check
            // then catches a decrypt failure that GetSecret has just flagged.
            value = GetSecret(name);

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
                var file = new SecretsFile
                {
                    Version = 1,
                    KeySource = _keyIsManaged ? ManagedKeySource : null,
                    Secrets = new Dictionary<string, SecretEntry>(_secrets, StringComparer.OrdinalIgnoreCase)
                };

                var json = JsonConvert.SerializeObject(file, Formatting.Indented);

                // The file is overwritten in place, not through a temp file as the key file is.
                File.WriteAllText(SecretsFilePath, json);
                Log.Debug("Saved {Count} secrets to secrets.json", _secrets.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save secrets.json");
                throw;
            }
        }
        private static (byte[] ciphertext, byte[] iv, byte[] tag) EncryptValue(string plaintext)
        {
            var plainBytes = Encoding.UTF8.GetBytes(plaintext);
            // The IV must never repeat under one key in GCM. A random 12-byte IV for each
            // encryption keeps repeats negligible at these volumes.
            var iv = new byte[12]; // GCM IV is 12 bytes
            RandomNumberGenerator.Fill(iv);

            using (var aes = new AesGcm(_encryptionKey, 16)) // 16-byte tag = 128-bit auth tag
            {
                // GCM is a stream mode, so the ciphertext is exactly as long as the plaintext, and
                // an empty secret gives an empty ciphertext.
                var ciphertext = new byte[plainBytes.Length];
                var tag = new byte[16]; // 128-bit auth tag
                aes.Encrypt(iv, plainBytes, ciphertext, tag);
                return (ciphertext, iv, tag);
            }
        }

        private static string DecryptValue(byte[] ciphertext, byte[] iv, byte[] tag, byte[] key = null)
        {
            // With no key given, this uses the current key. MigrateSecrets passes legacy keys in
            // explicitly.
            using (var aes = new AesGcm(key ?? _encryptionKey, 16))
            {
                var plainBytes = new byte[ciphertext.Length];
                // Throws a CryptographicException when the tag does not verify, whether from a
                // wrong key or an altered entry. Callers map this to "undecryptable".
                aes.Decrypt(iv, ciphertext, tag, plainBytes);
                return Encoding.UTF8.GetString(plainBytes);
            }
        }

        /// <summary>
        /// Gets a decrypted secret value.
        /// </summary>
        public static string GetSecret(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;

            lock (_lock)
            {
                // Return from cache if already decrypted
                if (_decryptedSecretsCache.TryGetValue(name, out var cached))
                    return cached;

                if (_undecryptable.Contains(name))
                    return string.Empty;

                if (!_secrets.TryGetValue(name, out var entry))
                {
                    // Logged with the name, but as a warning rather than an error:
                    // one requested secret can fail several reads in a row, which must
                    // not add up to an error storm.
                    Log.Warning("Secret '{Name}' is not set. Use: KEEP SECRET \"{Name}\" WITH \"<value>\"",
                        name, name);
                    return string.Empty;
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
                    // The value cannot be decrypted with the current key. Say so and how to
                    // recover, then flag it so later reads do not retry.
                    Log.Warning("Secret '{Name}' exists but could not be decrypted ({Reason}); "
                        + "set it again with -setSecret {Name}=<value>", name, ex.GetType().Name, name);
                    Log.Debug(ex, "Decrypting secret '{Name}' failed", name);
                    // Flagged so later reads return empty right away, without running the decrypt
                    // again or logging the same warning.
                    _undecryptable.Add(name);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Sets a secret value (encrypts and persists)
        /// </summary>
        public static void SetSecret(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Secret name cannot be empty", nameof(name));

            lock (_lock)
            {
                try
                {
                    // A null value is stored as an empty string, so GetSecret later returns ""
                    // rather than null.
                    var (ciphertext, iv, tag) = EncryptValue(value ?? string.Empty);
                    
                    _secrets[name] = new SecretEntry
                    {
                        IV = Convert.ToBase64String(iv),
                        Value = Convert.ToBase64String(ciphertext) + ":" + Convert.ToBase64String(tag),
                        Created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                    };
                    _decryptedSecretsCache[name] = value ?? string.Empty;
                    // Setting a secret again is the documented way to recover an undecryptable
                    // one. This line clears the flag that TryGetSecret and IsSecretSet check.
                    _undecryptable.Remove(name);
                    // If saving throws, the in-memory entry and cache still hold the new value
                    // even though the file does not. The catch only logs and rethrows.
                    SaveSecrets();
                    Log.Debug("Secret '{Name}' set (value encrypted)", name);

                    TalroTix.Station.AuditLogger.LogOperation(
                        operationType: "SetSecret",
                        targetType: "Secrets",
                        targetName: "Internal",
                        username: "system",
                        ipAddress: "127.0.0.1",
                        success: true,
                        details: $"Secret: {name}");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to set secret '{Name}'", name);
                    throw;
                }
            }

            RaiseChanged(SecretChanged, name);
        }

        /// <summary>
        /// Invokes each handler for the changed name, isolating failures: a broken
        /// watcher must not abort the set/delete the caller asked for.
        /// </summary>
        private static void RaiseChanged(Action<string> handler, string name)
        {
            if (handler == null) return;
            // Each subscriber is called on its own, so one that throws does not stop the others
            // from being notified.
            foreach (var subscriber in handler.GetInvocationList())
            {
                try
                {
                    ((Action<string>)subscriber)(name);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Change handler for '{Name}' failed", name);
                }
            }
        }

        /// <summary>
        /// Raised when a secret is set or deleted through this API with its name.
        /// A secret WRITTEN directly to secrets.json bypasses this event
        /// and its cache, so consumers should poll what they depend on.
        /// </summary>
        public static event Action<string> SecretChanged;

        /// <summary>
        /// Raised when an environment variable is set through this API with its name.
        /// A variable written directly to the .env file bypasses this event, so
        /// consumers should poll what they depend on.
        /// </summary>
        public static event Action<string> EnvChanged;

        /// <summary>
        /// Deletes a secret
        /// </summary>
        public static void DeleteSecret(string name)
        {
            if (string.IsNullOrEmpty(name))
                return;

            lock (_lock)
            {
                if (_secrets.Remove(name))
                {
                    _decryptedSecretsCache.Remove(name);
                    _undecryptable.Remove(name);
                    SaveSecrets();
                    Log.Debug("Secret '{Name}' deleted", name);
                }
            }

            // Raised even when the name was not registered, so subscribers may see a removal for a
            // secret that never existed.
            RaiseChanged(SecretChanged, name);
        }

        /// <summary>
        /// Lists secret names (values are never returned)
        /// </summary>
        public static List<string> ListSecrets()
        {
            lock (_lock)
            {
                return _secrets.Keys.ToList();
            }
        }

        /// <summary>
        /// Checks if a secret exists
        /// </summary>
        public static bool SecretExists(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            lock (_lock)
            {
                return _secrets.ContainsKey(name);
            }
        }

        /// <summary>
        /// True when <paramref name="name"/> has a value from any env-var source (.env file or process environment).
        /// </summary>
        public static bool EnvExists(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            lock (_lock)
            {
                // Unlike GetEnv, this checks only the process scope, not the user or machine
                // environment.
                return _envVars.ContainsKey(name) || !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable(name));
            }
        }
        #endregion

        #region Commands
        public static CommandResult SetEnvCommand(string argument)
        {
            // Format: NAME=value
            var result = new CommandResult();
            try
            {
                var idx = argument.IndexOf('=');
                // idx <= 0 rejects both a missing '=' and an empty name. The value is not trimmed,
                // so leading spaces after '=' are kept.
                if (idx <= 0)
                {
                    result.Success = false;
                    result.Message = "Invalid format. Use: NAME=value";
                    return result;
                }

                var name = argument.Substring(0, idx).Trim();
                var value = argument.Substring(idx + 1);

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
                var name = argument.Trim();
                DeleteEnv(name);
                result.Success = true;
                // Reports success even when no such variable existed, because DeleteEnv does
                // nothing for an unknown name.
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
                var all = ListEnv();
                var json = JsonConvert.SerializeObject(all, Formatting.Indented);
                result.Success = true;
                // These values are returned in plain text. Only secrets are kept out of list
                // output.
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

        public static CommandResult SetSecretCommand(string argument)
        {
            // Format: NAME=value
            var result = new CommandResult();
            try
            {
                var idx = argument.IndexOf('=');
                if (idx <= 0)
                {
                    result.Success = false;
                    result.Message = "Invalid format. Use: NAME=value";
                    return result;
                }

                var name = argument.Substring(0, idx).Trim();
                // Everything after the first '=' is the secret, including further '=' characters
                // and surrounding spaces.
                var value = argument.Substring(idx + 1);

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
                var name = argument.Trim();
                DeleteSecret(name);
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
                var names = ListSecrets();
                // Only names and a count are returned. Secret values never leave this command.
                var payload = new { names, count = names.Count };
                var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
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
    }
}

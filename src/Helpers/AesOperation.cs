/*
 * Seals and opens configuration text with one AES-256-GCM key per install, and decides where that
 * key lives, when it may be created and which key a sealed file needs. EncryptString and
 * DecryptString are the entry points; they reach the key through LoadOrCreateKey or KeyFor, which
 * share lock-guarded static state: the resolved location, the encryption key, the id-to-key map
 * and the id of a key found missing. The location is resolved once and cached, so
 * KeyFilePathOverride, the environment variable and StationRuntime.CFBasePath must be in place
 * before the first call; ResetKeyCacheForTests clears all of it. A new key is created only when no
 * key file exists and nothing already encrypted appears to need one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TalroTix.Station;
using Serilog;

namespace TalroTix.Helpers
{
    /// <summary>
    /// Encrypts the broker's configuration files with a random per-install key kept on disk.
    ///
    /// File format (current): "cfenc2:" + first 16 hex digits of SHA-256(key) + ":" +
    /// base64(nonce[12] || ciphertext || tag[16]), sealed with AES-256-GCM. The key id lets a clear
    /// "wrong key file" error name the key the file needs. GCM authenticates every byte, so
    /// corruption, a missing key and a modified file all surface as distinct errors.
    ///
    /// Legacy files: anything without the "cfenc2:" prefix is decrypted with the fixed legacy key.
    /// See DecryptLegacy.
    /// </summary>
    public class AesOperation
    {
        /// <summary>
        /// Compared ordinally and case-sensitively after leading whitespace is trimmed; text
        /// without it goes down the legacy path.
        /// </summary>
        internal const string Prefix = "cfenc2:";
        /// <summary>
        /// Read only when KeyFilePathOverride is empty; a key named this way is External, which
        /// skips the symbolic-link refusal in LoadKeyFile and turns the permission change in
        /// RestrictToOwner into a warning.
        /// </summary>
        internal const string KeyFileEnvironmentVariable = "CALROREL_CONFIG_KEY_FILE";
        internal const string KeyFileName = "config-key";

        /// <summary>
        /// The 32-byte key selects AES-256; the 12-byte nonce and 16-byte tag fix the sealed layout
        /// nonce || ciphertext || tag.
        /// </summary>
        private const int KeyBytes = 32;
        private const int NonceBytes = 12;
        private const int TagBytes = 16;

        /// <summary>
        /// Authenticated but not stored in the file: decryption must supply the same bytes, and
        /// changing them would make every existing file fail authentication.
        /// </summary>
        private static readonly byte[] AssociatedData = Encoding.ASCII.GetBytes("calrorel-config-v2");
        /// <summary>
        /// Guards every static field below, including the one-time resolution of _location.
        /// </summary>
        private static readonly object KeyLock = new object();

        /// <summary>
        /// Key id to key; filled only by Remember with keys read from or written to the key file,
        /// so DecryptCurrent skips the disk once an id is known.
        /// </summary>
        private static readonly Dictionary<string, byte[]> KeysById = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        /// <summary>
        /// BinDirectory is used only by FindEncryptedFile, to look for sealed files that a new key
        /// would leave unreadable.
        /// </summary>
        private readonly record struct KeyLocation(string KeyPath, string BinDirectory, bool External);

        /// <summary>
        /// Resolved once; later changes to the override, the environment variable or CFBasePath
        /// have no effect until ResetKeyCacheForTests.
        /// </summary>
        private static KeyLocation? _location;
        /// <summary>
        /// The key EncryptString uses; set by Remember from either LoadOrCreateKey or KeyFor.
        /// </summary>
        private static byte[] _cachedKey;
        /// <summary>
        /// Set when a decryption found no key file; from then on CreateKeyFile refuses to create
        /// one, without scanning the bin directory.
        /// </summary>
        private static string _missingKeyId;

        /// <summary>
        /// Points the key file anywhere, bypassing the broker base path. Set it before anything is
        /// encrypted or decrypted.
        /// </summary>
        internal static string KeyFilePathOverride { get; set; }

        /// <summary>
        /// Takes the lock because the first call may resolve and cache the location.
        /// </summary>
        internal static string KeyFilePath
        {
            get
            {
                lock (KeyLock)
                    return CurrentLocation().KeyPath;
            }
        }

        /// <summary>
        /// Clears all four pieces of state so the next call re-resolves the location and rereads
        /// the key file.
        /// </summary>
        internal static void ResetKeyCacheForTests()
        {
            lock (KeyLock)
            {
                KeysById.Clear();
                _location = null;
                _cachedKey = null;
                _missingKeyId = null;
            }
        }

        /// <summary>
        /// By default the key file is config\config-key under the broker base path, and encrypted
        /// files are looked for in its bin directory. KeyFilePathOverride, or else the environment
        /// variable, names the key file instead; only the environment variable marks it External.
        /// </summary>
        private static KeyLocation CurrentLocation()
        {
            if (_location is { } known)
                return known;

            var basePath = string.IsNullOrWhiteSpace(StationRuntime.CFBasePath)
                ? Path.Combine(AppContext.BaseDirectory, "Calrorel")
                : StationRuntime.CFBasePath;

            KeyLocation location;
            if (!string.IsNullOrWhiteSpace(KeyFilePathOverride))
            {
                // The bin directory is a sibling of the key file's folder:
                // "/data/x/config/config-key" gives "/data/x/bin"; with no grandparent directory
                // the base path's bin is used.
                var overridden = Path.GetFullPath(KeyFilePathOverride);
                var override_rootDirectory = Path.GetDirectoryName(Path.GetDirectoryName(overridden)) ?? basePath;
                location = new KeyLocation(KeyFilePathOverride, Path.Combine(override_rootDirectory, "bin"), External: false);
            }
            else
            {
                var fromEnvironment = Environment.GetEnvironmentVariable(KeyFileEnvironmentVariable);
                if (!string.IsNullOrWhiteSpace(fromEnvironment))
                {
                    // Only the key path moves; sealed files are still looked for under the base
                    // path's bin.
                    location = new KeyLocation(fromEnvironment, Path.Combine(basePath, "bin"), External: true);
                }
                else
                {
                    location = new KeyLocation(Path.Combine(basePath, "config", KeyFileName), Path.Combine(basePath, "bin"), External: false);
                }
            }

            _location = location;
            return location;
        }

        /// <summary>True when the text predates the encrypted format (no "cfenc2:" prefix).</summary>
        internal static bool IsLegacyFormat(string text)
        {
            // Null counts as legacy; the check is case-sensitive, so "CFENC2:..." is treated as
            // legacy.
            return !(text ?? string.Empty).TrimStart().StartsWith(Prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Encrypts with this install's key, generating and storing it on first use.
        /// </summary>
        public static string EncryptString(string plainText)
        {
            // Empty text is allowed and seals to 28 bytes: nonce and tag only.
            ArgumentNullException.ThrowIfNull(plainText);

            // May create the key file on first use, and throws instead when existing encrypted
            // data needs a key that is missing.
            var key = LoadOrCreateKey();
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            // A fresh random nonce per call, stored with the output, so the same text encrypts
            // differently each time.
            var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
            var cipherBytes = new byte[plainBytes.Length];
            var tag = new byte[TagBytes];

            using (var gcm = new AesGcm(key, TagBytes))
                gcm.Encrypt(nonce, plainBytes, cipherBytes, tag, AssociatedData);

            // GCM ciphertext is as long as the plaintext: 5 bytes of text seal to 12 + 5 + 16 = 33
            // bytes, 44 Base64 characters.
            var sealed_ = new byte[NonceBytes + cipherBytes.Length + TagBytes];
            Buffer.BlockCopy(nonce, 0, sealed_, 0, NonceBytes);
            Buffer.BlockCopy(cipherBytes, 0, sealed_, NonceBytes, cipherBytes.Length);
            Buffer.BlockCopy(tag, 0, sealed_, NonceBytes + cipherBytes.Length, TagBytes);

            return Prefix + KeyId(key) + ":" + Convert.ToBase64String(sealed_);
        }

        public static string DecryptString(string cipherText)
        {
            return DecryptString(cipherText, out var ignored);
        }

        /// <param name="wasLegacy">true if <paramref name="cipherText"/> was in the previous
        /// fixed-key format.</param>
        public static string DecryptString(string cipherText, out bool wasLegacy)
        {
            // Surrounding whitespace is removed before either path, so the legacy decoder also
            // receives trimmed Base64.
            var text = (cipherText ?? string.Empty).Trim();
            if (text.Length == 0)
                throw new ConfigDecryptionException("The encrypted configuration is empty.");

            wasLegacy = IsLegacyFormat(text);
            return wasLegacy ? DecryptLegacy(text) : DecryptCurrent(text);
        }

        private static string DecryptCurrent(string text)
        {
            // The text is trimmed and starts with the prefix, so the body begins right after it.
            var body = text.Substring(Prefix.Length);
            var separator = body.IndexOf(':');
            // Base64 never contains ':', so the first colon ends the key id; a missing colon or an
            // empty id is rejected.
            if (separator <= 0)
                throw new ConfigDecryptionException("The encrypted configuration is malformed (no key id).");

            var keyId = body.Substring(0, separator);

            byte[] sealed_;
            try
            {
                sealed_ = Convert.FromBase64String(body.Substring(separator + 1));
            }
            catch (FormatException notBase64)
            {
                throw new ConfigDecryptionException("The encrypted configuration is malformed (not base64).", notBase64);
            }

            // Anything shorter cannot hold a nonce and a tag; exactly 28 bytes is an empty
            // plaintext.
            if (sealed_.Length < NonceBytes + TagBytes)
                throw new ConfigDecryptionException("The encrypted configuration is truncated.");

            // Resolved before decrypting, so a missing or mismatched key file gets its own error
            // instead of an authentication failure.
            var key = KeyFor(keyId);
            var cipherLength = sealed_.Length - NonceBytes - TagBytes;
            var plainBytes = new byte[cipherLength];

            try
            {
                using var gcm = new AesGcm(key, TagBytes);
                gcm.Decrypt(
                    nonce: sealed_.AsSpan(0, NonceBytes),
                    ciphertext: sealed_.AsSpan(NonceBytes, cipherLength),
                    tag: sealed_.AsSpan(NonceBytes + cipherLength, TagBytes),
                    plaintext: plainBytes,
                    associatedData: AssociatedData);
            }
            catch (CryptographicException inconsistent)
            {
                // Any altered byte of nonce, ciphertext or tag, or different associated data, ends
                // up here.
                throw new ConfigDecryptionException(
                    "The encrypted configuration failed authentication: it was modified, corrupted or not written by this install.",
                    inconsistent);
            }

            return Encoding.UTF8.GetString(plainBytes);
        }

        /// <summary>
        /// Decrypts a configuration written by a broker before the per-install key existed:
        /// Base64 text, AES in the default mode with an all-zero IV and the fixed legacy key.
        /// Only unreadable input is rejected.
        /// </summary>
        private static string DecryptLegacy(string text)
        {
            try
            {
                var cipherText = Convert.FromBase64String(text);
                using var aes = Aes.Create();
                aes.Key = Encoding.UTF8.GetBytes("LEGACY_KEY_HERE!");
                aes.IV = new byte[16];
                using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using var msDecrypt = new MemoryStream(cipherText);
                // Aes.Create defaults to CBC with PKCS7 padding; a failed padding check surfaces
                // as CryptographicException while reading.
                using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
                using var srDecrypt = new StreamReader(csDecrypt);
                return srDecrypt.ReadToEnd();
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
            {
                // Only these three exception types are rewrapped; any other exception propagates
                // unchanged.
                throw new ConfigDecryptionException("The configuration is neither in the current encrypted format nor a readable legacy file.", ex);
            }
        }

        private static string KeyId(byte[] key)
        {
            // The first 8 bytes of SHA-256(key) as 16 lowercase hex digits, the id written into
            // every sealed file.
            return Convert.ToHexString(SHA256.HashData(key), 0, 8).ToLowerInvariant();
        }

        /// <summary>
        /// Returns the key for a file's id: from KeysById if already seen, else from the single key
        /// file, which must exist and hash to that id. A file sealed with an older key therefore
        /// opens only while the key file holds that key.
        /// </summary>
        private static byte[] KeyFor(string keyId)
        {
            lock (KeyLock)
            {
                if (KeysById.TryGetValue(keyId, out var known))
                    return known;

                var location = CurrentLocation();
                var active = LoadKeyFile(location);
                if (active is null)
                {
                    // Recorded so that a later EncryptString will not create a fresh key while
                    // this data is unreadable.
                    _missingKeyId = keyId;
                    throw new ConfigDecryptionException(
                        $"The configuration was encrypted with key {keyId}, but the key file {location.KeyPath} does not exist. Restore it from the backup of this install's data directory.");
                }

                // Remembered before the id check, so the key on disk still becomes the encryption
                // key even when this file needs another.
                Remember(active);

                var activeId = KeyId(active);
                if (!string.Equals(activeId, keyId, StringComparison.Ordinal))
                    throw new ConfigDecryptionException(
                        $"The configuration was encrypted with key {keyId}, but the key file {location.KeyPath} holds key {activeId}. Restore the matching key file.");

                return active;
            }
        }

        private static byte[] LoadOrCreateKey()
        {
            lock (KeyLock)
            {
                // Once cached, later calls skip the disk entirely, including the permission check
                // in LoadKeyFile.
                if (_cachedKey is not null)
                    return _cachedKey;

                var location = CurrentLocation();
                // Created only when the file is absent; an unreadable or malformed file throws
                // instead.
                var key = LoadKeyFile(location) ?? CreateKeyFile(location);
                Remember(key);
                return key;
            }
        }

        private static void Remember(byte[] key)
        {
            // The same key always gives the same id, so repeated calls overwrite one entry.
            KeysById[KeyId(key)] = key;
            _cachedKey = key;
        }

        /// <returns>null when the file does not exist yet.</returns>
        private static byte[] LoadKeyFile(KeyLocation location)
        {
            var path = location.KeyPath;
            byte[] key;
            try
            {
                // A key file that is not external is never used through a symbolic link.
                if (!location.External && new FileInfo(path).LinkTarget is not null)
                    throw new ConfigDecryptionException($"Refusing to use the configuration key file {path}: it is a symbolic link. Point {KeyFileEnvironmentVariable} at it to use a linked key.");

                if (!File.Exists(path))
                    return null;

                // Whitespace around the Base64 text is ignored; bad Base64 is reported as an
                // invalid key file.
                key = Convert.FromBase64String(File.ReadAllText(path).Trim());
            }
            catch (FormatException malformed)
            {
                throw new ConfigDecryptionException($"The configuration key file {path} is not valid.", malformed);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ConfigDecryptionException($"The configuration key file {path} cannot be read by this process: {ex.Message}", ex);
            }

            // Valid Base64 of the wrong length, such as a truncated file, is rejected the same
            // way.
            if (key.Length != KeyBytes)
                throw new ConfigDecryptionException($"The configuration key file {path} is not valid.");

            // Runs on each read of the key file, so a loosened mode is tightened again the next
            // time the key is loaded from disk.
            if (!OperatingSystem.IsWindows())
                RestrictToOwner(location);

            return key;
        }

        /// <summary>
        /// Best effort: a key file readable by group or world is restricted to its owner (0600),
        /// or only warned about when external. Failures are logged and left alone.
        /// </summary>
        [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
        private static void RestrictToOwner(KeyLocation location)
        {
            var path = location.KeyPath;
            try
            {
                // Any bit beyond owner read and write counts: 0644 and 0700 both trigger, while
                // 0600 and 0400 do not.
                if ((File.GetUnixFileMode(path) & ~(UnixFileMode.UserRead | UnixFileMode.UserWrite)) != 0)
                {
                    if (location.External)
                        Log.Warning("Config encryption: the key file {Path} is readable by other users; restrict it to the broker's user.", path);
                    else
                    {
                        Log.Warning("Config encryption: the key file {Path} was readable by other users; restricting it to its owner (0600).", path);
                        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warning(ex, "Config encryption: could not restrict the key file {Path} to its owner; restrict it to the broker's user.", path);
            }
        }

        private static byte[] CreateKeyFile(KeyLocation location)
        {
            var path = location.KeyPath;
            // A key id recorded by a failed decryption takes priority; otherwise the bin directory
            // is scanned for a file in the current format.
            var orphan = _missingKeyId is { } missingKeyId
                ? "configuration encrypted with key " + missingKeyId
                : FindEncryptedFile(location.BinDirectory);
            if (orphan is not null)
                throw new ConfigDecryptionException(
                    $"The configuration key file {path} does not exist, but {orphan} needs it. Restore {path} from the backup of this install's data directory; creating a new key would make that configuration unreadable.");

            var key = RandomNumberGenerator.GetBytes(KeyBytes);
            var encoded = Convert.ToBase64String(key);
            // The key is staged under a unique temporary name beside the key path and then moved
            // into place, so concurrent creators never write to the same stage file.
            var stage = path + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                SecureConfigFile.WriteNew(stage, encoded);

                try
                {
                    // File.Move without overwrite throws if the key path already exists, for
                    // example when another process created it after LoadKeyFile ran; that key is
                    // then loaded and returned, so both end up using one key.
                    File.Move(stage, path);
                }
                catch (IOException) when (File.Exists(path))
                {
                    return LoadKeyFile(location) ?? throw new ConfigDecryptionException($"The configuration key file {path} could not be read.");
                }

                Log.Information("Config encryption: created the per-install configuration key {Path}. Back it up with the data directory: encrypted configuration cannot be read without it.", path);
                return key;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ConfigDecryptionException($"The configuration key file {path} could not be created: {ex.Message}", ex);
            }
            finally
            {
                // Removes the stage file if the move did not happen; cleanup errors are swallowed
                // so they never replace the result or the original exception.
                try
                {
                    if (File.Exists(stage))
                        File.Delete(stage);
                }
                catch
                {
                }
            }
        }

        /// <returns>the first file in <paramref name="binDirectory"/> in the current encrypted format, or null.</returns>
        private static string FindEncryptedFile(string binDirectory)
        {
            if (!Directory.Exists(binDirectory))
                return null;

            // The first 64 bytes are enough to see the prefix; the buffer is reused, and only the
            // bytes actually read from each file are decoded.
            Span<byte> head = stackalloc byte[64];
            // Top-level files only; an empty file decodes to an empty string, counts as legacy and
            // is skipped.
            foreach (var file in Directory.EnumerateFiles(binDirectory))
            {
                try
                {
                    // FileShare.ReadWrite lets this read files that other processes have open for
                    // writing.
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    var read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
                    if (!IsLegacyFormat(Encoding.ASCII.GetString(head[..read])))
                        return file;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Unreadable files are the caller's problem, not a reason to refuse a new key.
                }
            }

            return null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TalroTix.MQTT;

namespace TalroTix.Certificates;

/// <summary>
/// Administration of the storage directory of trusted client certificates for the config plugin, so they can be
/// managed from the HUB instead of through the host's file system.
///
/// Folder layout (Windows/Linux): the folder directly holds the CURRENTLY TRUSTED certificate files
/// (.pem/.crt/.cer/.der) plus the `revoked/` subfolder. Deleting a file would lose its history, so instead:
///
///   • Import  — copies an uploaded (verified) certificate — or a certificate-only PEM with the
///               embedded key stripped — into the folder and refreshes the trust store.
///   • Revoke  — MOVES the file to `revoked/` so reconnecting clients are rejected, then reloads the trust store.
///   • (no delete) — the history stays on the host.
///
/// Write operations are refused when the directory is not writable for the broker.
///
/// <para><b>Security (path traversal hardening).</b> Every file name coming from the HUB must be a
/// plain file name, refusing any path component or traversal. Downloads additionally verify that the resolved
/// target exists, is in the expected directory (the revoked/ subfolder when <c>revoked=true</c>), is
/// not a symlink (<c>FileInfo.LinkTarget</c>) and is in fact an X.509 certificate.</para>
/// </summary>
public static class BrokerCertificateStore
{
    /// <summary>Upper bound for uploads.</summary>
    public const long MaxUploadBytes = 10 * 1024 * 1024;

    // File extensions accepted for import.
    public static readonly string[] ClientImportExtensions = [".crt", ".pem", ".cer", ".der", ".p12", ".pfx"];

    private static readonly string[] UnixForbiddenRoots =
    [
        "/etc", "/usr", "/bin", "/sbin", "/lib", "/lib64", "/boot", "/dev", "/proc", "/sys", "/root", "/run",
        "/var/run", "/System", "/private/etc", "/private/var/run"
    ];

    private static readonly string[] UnixSafeRoots =
    [
        "/var/lib", "/opt", "/srv", "/data", "/mnt", "/media", "/home", "/Users", "/tmp", "/var/tmp",
        "/private/tmp", "/private/var/tmp", "/var/folders", "/private/var/folders"
    ];

    /// <summary>Subfolder of the storage path that holds the broker's own identity files.</summary>
    public const string BrokerSubfolder = "broker";

    internal static string? DefaultStoragePathOverride { get; set; }
    internal static Action<MqttServiceConfiguration>? PersistConfigOverride { get; set; }

    internal const string KeyOrCsrRefused =
        "Private keys and CSRs are not stored in the client trust store; use Replace on the broker certificate to install a server key.";

    internal const string SafeRootsEnv = "CALROREL_CERT_STORAGE_ROOTS";

    // --- paths -----------------------------------------------------------------------------------

    public static string DefaultStoragePath =>
        DefaultStoragePathOverride ?? OperatingSystem.IsWindows() switch
        {
            false => DataRootForStorage() is { } dataRoot ? Path.Combine(dataRoot, "certs") : "/var/lib/calrorel/certs",
            true => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Calrorel", "certs")
        };

    /// <summary>The data root for the default storage: the absolute data path when set, else the config root.</summary>
    internal static string? DataRootForStorage()
    {
        var dataPath = Environment.GetEnvironmentVariable("CALROREL_DATA_PATH");
        if (!string.IsNullOrWhiteSpace(dataPath) && Path.IsPathFullyQualified(dataPath))
            return dataPath.TrimEnd('/', '\\');
        return ConfigRootForStorage();
    }

    private static MqttServiceConfiguration Cfg => MQTT.Config.MQTTConfig
        ?? throw new InvalidOperationException("Broker configuration is not loaded.");

    public static string EffectiveStoragePath =>
        !string.IsNullOrWhiteSpace(MQTT.Config.MQTTConfig?.ClientCertificateSourcePath)
            ? MQTT.Config.MQTTConfig!.ClientCertificateSourcePath!
            : DefaultStoragePath;

    public static int ThresholdDays =>
        MQTT.Config.MQTTConfig?.CertificateExpiryThresholdDays is { } d and > 0 ? d : 30;

    public static string RevokedPath(string storage) => Path.Combine(storage, "revoked");

    public static StoragePathStatus CheckPath(string? path = null)
    {
        path ??= EffectiveStoragePath;
        var status = new StoragePathStatus { Path = path, DefaultPath = DefaultStoragePath,
            IsDefault = PathsEqual(path, DefaultStoragePath) };
        try
        {
            if (!Path.IsPathFullyQualified(path)) { status.Error = $"'{path}' is not an absolute path."; return status; }
            if (!Directory.Exists(path)) { status.Error = $"Directory '{path}' does not exist or is not reachable."; return status; }
            // Listing one entry proves the folder is readable as well as present; a folder that
            // exists but cannot be listed lands in the catch below with Ok false.
            _ = Directory.EnumerateFiles(path).Take(1).ToList();
            status.Ok = true;

            // Writability = whether a uniquely-named probe file can be created in the directory.
            var probe = Path.Combine(path, ".cf-write-probe-" + Guid.NewGuid().ToString("N"));
            // The probe file gets a fresh Guid name, so it cannot collide with or overwrite a
            // stored certificate, and it is deleted at once; Ok stays true when this fails, so a
            // read-only folder can still be listed.
            try
            {
                File.WriteAllBytes(probe, []);
                File.Delete(probe);
                status.Writable = true;
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException)
            {
                status.Error = $"Directory '{path}' is read-only for the broker (insufficient permissions). Uploads and revocation are disabled.";
            }
        }
        catch (UnauthorizedAccessException) { status.Ok = false; status.Error = $"Insufficient permissions to read '{path}'."; }
        catch (Exception e) { status.Ok = false; status.Error = $"Cannot read '{path}': {e.Message}"; }
        return status;
    }

    // --- listing ---------------------------------------------------------------------------------

    /// <summary>
    /// The CURRENTLY TRUSTED certificate files (top level) plus, optionally, the history kept under
    /// <c>revoked/</c>. Only files with a supported extension are listed.
    /// </summary>
    public static List<CertificateFileInfo> List(string storage, int thresholdDays, bool includeRevoked = true)
    {
        var result = new List<CertificateFileInfo>();
        // Files are sorted case-insensitively so the order stays the same across platforms and
        // reloads.
        foreach (var file in Directory.GetFiles(storage).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            if (CertificateFileInspector.IsSupportedExtension(file))
                result.Add(CertificateFileInspector.InspectFile(file, thresholdDays));
        var revokedPath = RevokedPath(storage);
        if (includeRevoked && Directory.Exists(revokedPath))
            foreach (var file in Directory.GetFiles(revokedPath).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                if (CertificateFileInspector.IsSupportedExtension(file))
                {
                    var info = CertificateFileInspector.InspectFile(file, thresholdDays);
                    info.Revoked = true;
                    // Only files that parse as certificates are relabelled "revoked"; keys and
                    // unreadable files in revoked/ keep their own status.
                    info.Status = info.Kind == "certificate" ? "revoked" : info.Status;
                    result.Add(info);
                }
        return result;
    }

    // --- import ----------------------------------------------------------------------------------

    /// <summary>
    /// Copies an uploaded certificate file into the folder, making it trusted for inbound mTLS.
    /// Accepts PEM/DER certificates and PKCS#12 bundles (only their certificates are kept); a private key
    /// embedded in a PEM upload is discarded.
    /// </summary>
    /// <remarks>
    /// A private key or a CSR is never written: the folder is only the CLIENT trust
    /// store, so only certificates are accepted.
    /// </remarks>
    public static CertificateFileInfo Import(string storage, string fileName, byte[] data, string? password)
    {
        EnsureWritable(storage);
        if (data.Length == 0) throw new ArgumentException("The uploaded file is empty.");
        if (data.Length > MaxUploadBytes) throw new ArgumentException($"The uploaded file exceeds the {MaxUploadBytes / (1024 * 1024)} MB limit.");

        var originalName = SanitizeFileName(fileName);
        var ext = Path.GetExtension(originalName).ToLowerInvariant();
        if (ext is ".key" or ".csr") throw new ArgumentException(KeyOrCsrRefused);
        if (!CertificateFileInspector.IsCertificateExtension(originalName) && !CertificateFileInspector.Pkcs12Extensions.Contains(ext))
            throw new ArgumentException($"Unsupported file type. Allowed: {string.Join(" ", ClientImportExtensions)}");

        // The trust folder only needs the CERTIFICATES a PKCS#12 bundle carries: extract them and store them as PEM.
        var bytes = data;
        var stripped = false;
        if (CertificateFileInspector.Pkcs12Extensions.Contains(ext))
        {
            if (password is null) throw new ArgumentException("This PKCS#12 file needs its passphrase.");
            X509Certificate2Collection all;
            try { all = X509CertificateLoader.LoadPkcs12Collection(data, password, X509KeyStorageFlags.DefaultKeySet); }
            catch (CryptographicException) { throw new ArgumentException("Wrong passphrase or corrupt PKCS#12 file."); }
            if (all.Count == 0) throw new ArgumentException("The PKCS#12 file contains no certificate.");
            // The certificate that holds the private key is treated as the leaf and written first,
            // with the rest of the bundle after it. When no certificate has a key, the first one
            // is used. For example, a bundle of [CA, leaf+key] is written as leaf then CA.
            var leaf = all.FirstOrDefault(c => c.HasPrivateKey) ?? all[0];
            var sb = new System.Text.StringBuilder();
            foreach (var c in new[] { leaf }.Concat(all.Where(c => !ReferenceEquals(c, leaf))))
                sb.Append(c.ExportCertificatePem()).Append('\n');
            bytes = System.Text.Encoding.ASCII.GetBytes(sb.ToString());
            // The stored name takes a .pem extension because the content is now PEM text:
            // "client.p12" is stored as "client.pem", and UniquePath may later make it
            // "client-1.pem".
            originalName = Path.GetFileNameWithoutExtension(originalName) + ".pem";
        }

        var info = CertificateFileInspector.InspectBytes(bytes, originalName, ThresholdDays);
        // Only a readable PEM certificate that carries a key is stripped and then inspected again.
        // A key-only file, a CSR or an unreadable file passes through untouched so that the checks
        // below can reject it with the specific message.
        if (info is { Kind: "certificate", Format: "pem", ContainsPrivateKey: true, Status: not "unreadable" })
        {
            // The folder is only the CLIENT trust store, so store just the certificate chain of
            // the uploaded file: a private key, an encrypted one included, must never reach a trust folder.
            bytes = CertificateFileInspector.CertificatesOnlyPem(bytes);
            info = CertificateFileInspector.InspectBytes(bytes, originalName, ThresholdDays);
            stripped = true;
        }

        // Checks run in this order so that each kind gets its own message: a broken certificate,
        // then a key or CSR, then a file with no certificate at all.
        if (info.Kind == "certificate" && info.Status == "unreadable")
            throw new ArgumentException($"The file is not a valid X.509 certificate: {info.Error}");
        if (info.Kind is "key" or "csr") throw new ArgumentException(KeyOrCsrRefused);
        if (info.Kind == "unknown") throw new ArgumentException("The file does not contain a certificate.");

        // A duplicate is detected by thumbprint, with case ignored, among trusted files only. A
        // revoked copy is caught by the validator's revoked list instead, and the user is told to
        // restore it rather than upload it again.
        if (info.Thumbprint is not null)
        {
            var existing = List(storage, ThresholdDays, includeRevoked: false)
                .FirstOrDefault(i => string.Equals(i.Thumbprint, info.Thumbprint, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
                throw new ArgumentException($"This certificate is already stored as '{existing.FileName}'.");
            if (CertificateValidator.IsRevokedThumbprint(info.Thumbprint))
                throw new ArgumentException("This certificate was revoked; restore it from the revoked/ folder on the host instead of re-uploading it.");
        }

        var target = UniquePath(storage, originalName);
        // isSecret is derived from the bytes actually written, so any key marker that survived
        // stripping still gets owner-only permissions on Unix.
        WriteAtomic(target, bytes, isSecret: CertificateFileInspector.ContainsPrivateKeyMarker(bytes));
        ReloadTrustStore();

        var imported = CertificateFileInspector.InspectFile(target, ThresholdDays);
        if (stripped)
            imported.Error = "The private key embedded in the upload was discarded; only the certificate was stored.";
        return imported;
    }

    // --- revoke / export -------------------------------------------------------------------------

    /// <summary>
    /// Revokes a certificate by MOVING it to the <c>revoked/</c> subfolder, which makes new connections
    /// using it impossible. Restoring = moving it from <c>revoked/</c> to the parent path.
    /// </summary>
    public static (CertificateFileInfo Moved, string RevokedAs) Revoke(string storage, string fileName)
    {
        EnsureWritable(storage);
        var source = ResolveExisting(storage, fileName);
        var info = CertificateFileInspector.InspectFile(source, ThresholdDays);

        var revokedDir = RevokedPath(storage);
        Directory.CreateDirectory(revokedDir);
        var target = UniquePath(revokedDir, Path.GetFileName(source));
        // The file is moved, not copied, so the live trust folder never holds it together with its
        // revoked copy. UniquePath keeps an earlier revocation of the same name from being
        // overwritten.
        File.Move(source, target);
        ReloadTrustStore(); // the moved certificate is no longer trusted

        info.Revoked = true;
        info.Status = "revoked";
        return (info, target);
    }

    /// <summary>Reads a certificate file (top level or revoked/) for download through the HUB.
    ///
    /// <para><b>Hardened</b> (path traversal / restricted download):</para>
    /// symlinks are refused, and the content is only released if it is a certificate with
    /// no private key in it. Private key material (encrypted included) must never be served.
    /// </summary>
    public static (string FileName, byte[] Data) Export(string storage, string fileName, bool revoked)
    {
        var dir = revoked ? RevokedPath(storage) : storage;
        var full = ResolveExisting(dir, fileName);
        if (!CertificateFileInspector.IsCertificateExtension(full))
            throw new ArgumentException("Only certificate files (.pem .crt .cer .der) can be downloaded through the HUB.");
        // Defense in depth (symlinks could be present in storage folder and pointing to the file system roots)
        if (new FileInfo(full).LinkTarget is not null)
            throw new ArgumentException("Symbolic links cannot be downloaded through the HUB.");
        var data = File.ReadAllBytes(full);
        // The raw bytes are checked for a key marker before parsing, so an encrypted key that the
        // inspector could not decode is still refused.
        if (CertificateFileInspector.ContainsPrivateKeyMarker(data))
            throw new ArgumentException("This file contains a private key and cannot be downloaded through the HUB.");
        var certInfo = CertificateFileInspector.InspectBytes(data, Path.GetFileName(full), ThresholdDays);
        // Requiring a SHA-256 fingerprint ensures the content really parsed as a certificate, not
        // only that its extension matched.
        if (certInfo.Kind != "certificate" || certInfo.ContainsPrivateKey || string.IsNullOrEmpty(certInfo.FingerprintSha256))
            throw new ArgumentException("Only files that parse as X.509 certificates can be downloaded through the HUB.");
        return (Path.GetFileName(full), data);
    }

    // --- settings + runtime swap -----------------------------------------------------------------

    /// <summary>Persists the client-storage settings and refreshes the in-memory trust store.
    ///
    /// <para><b>Hardened</b> (file-system jail):</para>
    /// every client certificate storage path change is validated; system folders and folders in use by
    /// the broker are rejected, and on Unix the chosen path must lie under a safe storage root.
    /// </summary>
    public static void ApplySettings(string? storagePath, bool resetPath, int? thresholdDays, bool? clientValidation, bool? chainValidation)
    {
        var cfg = Cfg;
        if (resetPath)
        {
            // A reset recreates the default folder, so a deleted default is still a usable path.
            Directory.CreateDirectory(DefaultStoragePath);
            cfg.ClientCertificateSourcePath = DefaultStoragePath;
        }
        else if (storagePath is not null)
        {
            var trimmed = storagePath.Trim();
            if (!Path.IsPathFullyQualified(trimmed)) throw new ArgumentException($"'{trimmed}' is not an absolute path.");
            var forbidden = ForbiddenStorageReason(trimmed);
            if (forbidden is not null) throw new ArgumentException(forbidden);
            if (!Directory.Exists(trimmed))
            {
                try { Directory.CreateDirectory(trimmed); }
                catch (Exception e) { throw new ArgumentException($"Cannot create '{trimmed}': {e.Message}"); }
            }
            cfg.ClientCertificateSourcePath = trimmed;
        }

        if (thresholdDays.HasValue)
        {
            // The threshold must be between 1 and 365 days. Outside ApplySettings, a missing or
            // non-positive stored value falls back to 30.
            if (thresholdDays.Value is < 1 or > 365) throw new ArgumentException("Expiry threshold must be between 1 and 365 days.");
            cfg.CertificateExpiryThresholdDays = thresholdDays.Value;
        }
        if (clientValidation.HasValue) cfg.ClientCertificationValidation = clientValidation.Value;
        if (chainValidation.HasValue) cfg.CheckCertificateChainValidation = chainValidation.Value;

        PersistConfig(cfg);
        // The new storage path is reloaded only after it has been persisted, so the trust store
        // and the configuration stay in step.
        ReloadTrustStore();
    }

    /// <summary>Persists the settings through the override when set, otherwise into the broker configuration file.</summary>
    internal static void PersistConfig(MqttServiceConfiguration cfg)
    {
        if (PersistConfigOverride is not null) { PersistConfigOverride(cfg); return; }
        Station.StationRuntime.CreateOrUpdateConfig(cfg, Station.StationRuntime.ConfigPathBroker, true);
    }

    /// <summary>
    /// Reloads the client trust store from the current path (e.g. after an external change).
    /// </summary>
    public static void ReloadTrustStore()
    {
        var storage = EffectiveStoragePath;
        // When the folder is missing, null is passed in place of a path.
        CertificateValidator.ReloadClientTrustStore(
            Directory.Exists(storage) ? storage : null,
            MQTT.Config.MQTTConfig?.ClientCertificateRevocationListPath);
    }

    // --- broker identity + CA management ---------------------------------------------------------

    /// <summary>The live server identity certificate (hot-swap holder first, then the configured path). Null if unavailable.</summary>
    public static X509Certificate2? ReadServerCertificate()
    {
        var live = ServerCertificateHolder.Current?.Certificate;
        if (live is not null) return live;
        var path = MQTT.Config.MQTTConfig?.ServerCertificatePath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try { return CertificateFileInspector.LoadCertificates(path, MQTT.Config.MQTTConfig?.ServerCertificatePassword).FirstOrDefault(); }
        catch { return null; }
    }

    /// <summary>The configured client-trust-root CA (live store first, then the configured path).</summary>
    public static X509Certificate2? ReadRootCa()
    {
        var live = CertificateValidator.RootCACertificate;
        if (live is not null) return live;
        var path = MQTT.Config.MQTTConfig?.RootCACertificatePath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try { return CertificateFileInspector.LoadCertificates(path, null).FirstOrDefault(); }
        catch { return null; }
    }

    public sealed class ReplaceResult
    {
        /// <summary>The identity was swapped into a live MQTTS listener (no broker restart needed).</summary>
        public bool HotSwapped { get; set; }
        /// <summary>Configuration was updated but a broker restart is needed for it to take effect.</summary>
        public bool RestartRequired { get; set; }
        public CertificateFileInfo Info { get; set; } = new();
        public string Path { get; set; } = "";
    }

    /// <summary>
    /// Replaces the broker's server identity certificate and private key atomically.
    /// Written as a PKCS#12 file when the current identity file is not PEM (or a missing target is
    /// <c>.pfx</c>/<c>.p12</c>); otherwise as PEM, either in one file or split into certificate and key files.
    /// </summary>
    /// <remarks>
    /// The old identity files are backed up (<c>.bak-&lt;timestamp&gt;</c>) and replaced atomically.
    /// The new material is loaded once from a private temp directory before the swap.
    /// </remarks>
    public static ReplaceResult ReplaceServerCertificate(byte[] certData, string certFileName, byte[]? keyData, string? uploadPassword)
    {
        // Both uploads are limited to 10 MiB (10 * 1024 * 1024 bytes); the message shows this as
        // "10 MB".
        if (certData.Length > MaxUploadBytes || (keyData?.Length ?? 0) > MaxUploadBytes)
            throw new ArgumentException($"The uploaded file exceeds the {MaxUploadBytes / (1024 * 1024)} MB limit.");

        using var identity = LoadIdentity(certData, certFileName, keyData, uploadPassword);

        // Intermediates accompanying the leaf (chain bundle or certificates inside the pfx), so clients
        // can build the chain to the issuing CA.
        var extraChain = ExtraChain(certData, uploadPassword, identity);

        var cfg = Cfg;
        // An empty configured password is treated as no password, so the key is written
        // unencrypted and not under "".
        var password = string.IsNullOrEmpty(cfg.ServerCertificatePassword) ? null : cfg.ServerCertificatePassword;
        var certTarget = cfg.ServerCertificatePath;
        var keyTarget = cfg.ServerCertificateKeyPath;
        var hadIdentity = HasValue(certTarget);

        // No identity configured yet → install one under <storage>/broker/server.pem (PEM leaf + key in one file).
        if (!hadIdentity)
        {
            var brokerDir = Path.Combine(EffectiveStoragePath, BrokerSubfolder);
            Directory.CreateDirectory(brokerDir);
            certTarget = Path.Combine(brokerDir, "server.pem");
            keyTarget = null;
        }

        // Write a pfx when the existing identity file is not PEM, or when a missing target has a .pfx/.p12 extension.
        var writePkcs12 =
            (hadIdentity && File.Exists(certTarget) && !ServerCertificateLoader.LooksLikePem(certTarget!)) ||
            (hadIdentity && !File.Exists(certTarget) && Path.GetExtension(certTarget)!.ToLowerInvariant() is ".pfx" or ".p12");

        var writes = new List<(string Path, byte[] Content)>();
        if (writePkcs12)
        {
            var pfx = new X509Certificate2Collection { identity };
            pfx.AddRange(extraChain.ToArray());
            writes.Add((certTarget!, pfx.Export(X509ContentType.Pfx, password)!));
        }
        else
        {
            // PEM: leaf followed by the chain, with the key either appended or written to the separate key file.
            var chain = new System.Text.StringBuilder(identity.ExportCertificatePem()).Append('\n');
            foreach (var ca in extraChain) chain.Append(ca.ExportCertificatePem()).Append('\n');
            var keyPem = ExportPrivateKeyPem(identity, password);
            // The key goes to its own file only when a separate key path is configured and differs
            // from the certificate path; otherwise leaf, chain and key share one file.
            if (HasValue(keyTarget) && !PathsEqual(keyTarget, certTarget))
            {
                writes.Add((certTarget!, System.Text.Encoding.ASCII.GetBytes(chain.ToString())));
                writes.Add((keyTarget!, System.Text.Encoding.ASCII.GetBytes(keyPem)));
            }
            else
                writes.Add((certTarget!, System.Text.Encoding.ASCII.GetBytes(chain.Append(keyPem).ToString())));
        }

        // Load the new files once from a PRIVATE temp directory before touching the live files.
        var scratch = Directory.CreateTempSubdirectory("cf-servercert-");
        try
        {
            var certProbe = Path.Combine(scratch.FullName, "cert" + Path.GetExtension(certTarget));
            File.WriteAllBytes(certProbe, writes[0].Content);
            string? keyProbe = null;
            if (writes.Count > 1) { keyProbe = Path.Combine(scratch.FullName, "key.pem"); File.WriteAllBytes(keyProbe, writes[1].Content); }
            ServerCertificateLoader.Load(certProbe, keyProbe, password).Certificate.Dispose();
        }
        finally { try { scratch.Delete(true); } catch { } }

        // All files in one replacement share a single UTC timestamp, so the certificate backup and
        // the key backup can be matched as a pair.
        var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        foreach (var w in writes)
        {
            if (File.Exists(w.Path)) File.Copy(w.Path, $"{w.Path}.bak-{stamp}", true);
            // The certificate is written first and the key second. If the second write fails, the
            // key backup is still there to restore from.
            WriteAtomic(w.Path, w.Content, isSecret: true);
        }

        var result = new ReplaceResult { Path = certTarget! };
        var holder = ServerCertificateHolder.Current;
        // A hot swap happens only when an identity already existed and a live holder is present. A
        // new identity is recorded in the configuration and needs a restart.
        if (hadIdentity && holder is not null)
        {
            var loaded = ServerCertificateLoader.Load(certTarget!, keyTarget, password);
            // When TryReplace refuses the swap, the loaded certificate is disposed here because
            // the holder did not take ownership of it.
            if (!holder.TryReplace(loaded)) loaded.Certificate.Dispose(); // listener torn down mid-swap
            result.HotSwapped = true;
        }
        else
        {
            // An existing certificate path is never rewritten, so only a first-time install
            // persists the new location.
            if (!HasValue(cfg.ServerCertificatePath))
            {
                cfg.ServerCertificatePath = certTarget;
                cfg.ServerCertificateKeyPath = null;
                PersistConfig(cfg);
            }
            result.RestartRequired = true;
        }

        var info = new CertificateFileInfo { FileName = Path.GetFileName(certTarget!) };
        CertificateFileInspector.Fill(info, identity, ThresholdDays);
        result.Info = info;
        return result;
    }

    /// <summary>
    /// Replaces the root CA used to validate client certificates. The old file is backed up, the new one
    /// is written as PEM and loaded into the validator right away.
    /// </summary>
    public static ReplaceResult ReplaceRootCa(byte[] data, string fileName)
    {
        if (data.Length > MaxUploadBytes)
            throw new ArgumentException($"The uploaded file exceeds the {MaxUploadBytes / (1024 * 1024)} MB limit.");

        X509Certificate2 rootCa;
        try
        {
            // Both PEM text and raw DER are accepted. Only the first certificate is kept and
            // stored as a single PEM block.
            rootCa = PemEncoding.TryFindUtf8(data, out _)
                ? X509Certificate2.CreateFromPem(System.Text.Encoding.UTF8.GetString(data))
                : X509CertificateLoader.LoadCertificate(data);
        }
        catch (Exception e)
        {
            throw new ArgumentException($"Not a valid X.509 certificate: {e.Message}");
        }

        var cfg = Cfg;
        var target = cfg.RootCACertificatePath;
        var configured = HasValue(target);
        if (!configured)
        {
            var brokerDir = Path.Combine(EffectiveStoragePath, BrokerSubfolder);
            Directory.CreateDirectory(brokerDir);
            target = Path.Combine(brokerDir, "rootCA.pem");
        }

        // The old root file is backed up before it is overwritten, so a bad root can be rolled
        // back by hand.
        if (File.Exists(target))
            File.Copy(target, $"{target}.bak-{DateTime.UtcNow.ToString("yyyyMMddHHmmss")}", true);
        WriteAtomic(target!, System.Text.Encoding.ASCII.GetBytes(rootCa.ExportCertificatePem() + "\n"), isSecret: false);

        if (!configured)
        {
            cfg.RootCACertificatePath = target;
            PersistConfig(cfg);
        }
        CertificateValidator.LoadRootCACertificate(target);

        var info = new CertificateFileInfo { FileName = Path.GetFileName(target!) };
        CertificateFileInspector.Fill(info, rootCa, ThresholdDays);
        return new ReplaceResult { Info = info, HotSwapped = true, Path = target! };
    }

    /// <summary>Intermediate-chain certificates carried with an uploaded identity (chain bundle or pfx extras).</summary>
    private static List<X509Certificate2> ExtraChain(byte[] certData, string? password, X509Certificate2 leaf)
    {
        try
        {
            var all = new X509Certificate2Collection();
            if (PemEncoding.TryFindUtf8(certData, out _)) all.ImportFromPem(System.Text.Encoding.UTF8.GetString(certData));
            else all = X509CertificateLoader.LoadPkcs12Collection(certData, password, X509KeyStorageFlags.DefaultKeySet);
            // The leaf is removed by thumbprint, so a bundle that repeats the leaf does not write
            // it twice.
            return all.Where(c => !string.Equals(c.Thumbprint, leaf.Thumbprint, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        catch { return []; } // no extra chain could be read
    }

    /// <summary>Exports the identity's private key as PKCS#8 PEM, encrypted when a password is set.</summary>
    private static string ExportPrivateKeyPem(X509Certificate2 cert, string? password)
    {
        using AsymmetricAlgorithm key = cert.GetRSAPrivateKey() as AsymmetricAlgorithm
            ?? cert.GetECDsaPrivateKey()
            ?? throw new ArgumentException("Unsupported private key algorithm (RSA or ECDSA required).");
        return password is null
            ? key.ExportPkcs8PrivateKeyPem() + "\n"
            : key.ExportEncryptedPkcs8PrivateKeyPem(password,
                new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000)) + "\n";
    }

    /// <summary>
    /// Loads an uploaded certificate + key. PKCS#12 when no PEM is involved; otherwise a PEM
    /// combination of the certificate file and the key material (second file or embedded in the cert PEM).
    /// </summary>
    private static X509Certificate2 LoadIdentity(byte[] certData, string certFileName, byte[]? keyData, string? password)
    {
        try
        {
            if (!PemEncoding.TryFindUtf8(certData, out _))
            {
                var coll = X509CertificateLoader.LoadPkcs12Collection(certData, password,
                    // Exportable, so the key can be written back to disk
                    X509KeyStorageFlags.Exportable);
                return coll.FirstOrDefault(c => c.HasPrivateKey)
                    ?? throw new ArgumentException("The PKCS#12 file has no private key.");
            }
            var certPem = System.Text.Encoding.UTF8.GetString(certData);
            var keyPem = keyData is not null ? System.Text.Encoding.UTF8.GetString(keyData) : certPem;
            // When no separate key file is given, the key is looked for inside the certificate PEM
            // itself.
            if (!keyPem.Contains("PRIVATE KEY-----"))
                throw new ArgumentException("A private key is required: upload a .pfx/.p12, a PEM with the key embedded, or add a .key file.");
            var withoutKey = keyPem.Contains("ENCRYPTED PRIVATE KEY")
                ? X509Certificate2.CreateFromEncryptedPem(certPem, keyPem, password ?? "")
                : X509Certificate2.CreateFromPem(certPem, keyPem);
            // The PKCS#12 round-trip turns the PEM-loaded identity into a regular, exportable one.
            return X509CertificateLoader.LoadPkcs12(
                withoutKey.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
        }
        catch (ArgumentException) { throw; }
        catch (CryptographicException e)
        {
            throw new ArgumentException($"Could not load '{certFileName}' as a server identity (wrong passphrase, or key does not match the certificate): {e.Message}");
        }
    }

    private static void EnsureWritable(string storage)
    {
        var status = CheckPath(storage);
        if (!status.Ok || !status.Writable)
            throw new ArgumentException(status.Error ?? $"Storage path '{storage}' is not writable.");
    }

    // ---- paths / validation --------------------------------------------------------------------

    internal static string SanitizeFileName(string? fileName)
    {
        var trimmed = Path.GetFileName((fileName ?? "").Replace('\\', '/'));
        foreach (var c in Path.GetInvalidFileNameChars()) trimmed = trimmed.Replace(c, '_');
        // Leading dots are stripped, so the result can be neither a hidden file nor "." or "..".
        // The length limit is 200 characters.
        trimmed = trimmed.Trim().TrimStart('.');
        if (string.IsNullOrWhiteSpace(trimmed) || trimmed.Length > 200)
            throw new ArgumentException("Invalid file name.");
        return trimmed;
    }

    /// <summary>
    /// Resolves an existing file by name.
    /// Refuses path separators/traversal in the name and any target that is not directly inside
    /// <paramref name="dir"/>.
    /// </summary>
    private static string ResolveExisting(string dir, string fileName)
    {
        var name = SanitizeFileName(fileName);
        // SanitizeFileName strips directory parts and replaces invalid characters, so any name it
        // changes held a separator, traversal, an invalid character or a leading dot. Rejecting
        // every changed name, rather than using the cleaned one, keeps a download or revoke from
        // acting on a different file than the one asked for.
        if (!string.Equals(name, fileName, StringComparison.Ordinal))
            throw new ArgumentException("Invalid file name."); // no separators/traversal in the name at all
        var candidate = Path.GetFullPath(Path.Combine(dir, name));
        // Second check after canonicalisation: the resolved candidate must sit directly in dir,
        // not below it or beside it. The trailing separator is trimmed so that "/data/certs/" and
        // "/data/certs" compare equal.
        if (!string.Equals(Path.GetDirectoryName(candidate), Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar), PathComparison))
            throw new ArgumentException("Invalid file name.");
        if (!File.Exists(candidate))
            throw new ArgumentException($"'{name}' was not found in the storage path.");
        return candidate;
    }

    private static string UniquePath(string dir, string fileName)
    {
        var candidate = Path.Combine(dir, fileName);
        if (!File.Exists(candidate)) return candidate;
        var (ext, stem) = (Path.GetExtension(fileName), Path.GetFileNameWithoutExtension(fileName));
        // Counts up until a free name is found: for "a.pem" it tries "a-1.pem", then "a-2.pem",
        // and so on.
        for (var i = 1; ; i++)
        {
            candidate = Path.Combine(dir, $"{stem}-{i}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Writes through a temp file and an atomic rename, so readers never observe a half-written file;
    /// secret files get owner-only permissions on Unix.
    /// </summary>
    private static void WriteAtomic(string path, byte[] data, bool isSecret)
    {
        var dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);
        // The temp file sits in the same folder as the target so the final rename stays on one
        // volume and remains atomic. The leading dot and the Guid keep it unique and out of normal
        // listings.
        var temp = Path.Combine(dir, "." + Path.GetFileName(path) + ".tmp-" + Guid.NewGuid().ToString("N"));
        var opts = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
        // On Unix, owner-only mode is applied at creation, so a secret file is never readable by
        // others, not even briefly.
        if (isSecret && !OperatingSystem.IsWindows()) opts.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(temp, opts))
            stream.Write(data);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Non-null if <paramref name="path"/> may not be used as the certificate storage path. Refuses
    /// the filesystem root, system folders, the broker's config folder, the folder holding the server
    /// identity and, on Unix, anything outside the safe storage roots.
    /// </summary>
    internal static string? ForbiddenStorageReason(string path)
    {
        string full;
        try { full = Path.GetFullPath(path); }
        catch { return $"'{path}' is not a valid path."; }

        // Symlinks must not smuggle a restricted path under a "safe" name (and vice versa).
        var real = ResolveRealPath(full);

        // The broker's config root itself is refused; a folder strictly below it skips the system-folder check.
        var configRoot = ConfigRootForStorage();
        // The config root is compared after trimming separators, because ConfigRootForStorage
        // returns it without a trailing separator.
        if (configRoot is not null &&
            string.Equals(real.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), configRoot, PathComparison))
            return $"'{path}' is the broker's config folder and cannot be used as the certificate storage path; " +
                $"use a subfolder such as '{Path.Combine(configRoot, "certs")}'.";

        // Only a folder strictly below the config root skips the system-folder list; the root
        // itself was already refused above. This lets a config root that lives under a system
        // folder such as /etc still hold a certs subfolder.
        var underConfigRoot = configRoot is not null &&
            IsStrictlyUnder(real.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), configRoot);

        // Both the path as typed and its symlink-resolved form are checked, so a link with a
        // harmless name that points into a system folder is refused, and so is a system path
        // reached through a link. When the two are equal the check runs only once.
        foreach (var candidate in real == full ? new[] { full } : new[] { full, real })
        {
            var reason = ForbiddenReasonFor(path, candidate.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), underConfigRoot);
            if (reason is not null) return reason;
        }

        // On Unix the resolved path must also be one of the safe roots or lie below one. The roots
        // come from SafeStorageRoots, which can be widened through the environment variable named
        // in the message.
        if (!OperatingSystem.IsWindows() &&
            !SafeStorageRoots().Any(r => IsSameOrUnder(real.TrimEnd('/'), r)))
            return $"'{path}' is outside the allowed certificate storage roots ({string.Join(", ", SafeStorageRoots())}). " +
                $"Set {SafeRootsEnv} to allow another root.";

        return null;
    }

    /// <summary>Unix only: roots a certificate storage may live under — well-known data roots, the default
    /// storage's parent, the data and config paths, plus the roots listed in the opt-in environment variable.</summary>
    internal static IReadOnlyList<string> SafeStorageRoots()
    {
        var roots = new List<string>(UnixSafeRoots);
        // Each extra root is stored symlink-resolved, matching the resolved path it is compared
        // against. A root that cannot be resolved is skipped.
        void AddRoot(string? p) { if (string.IsNullOrWhiteSpace(p)) return; try { roots.Add(ResolveRealPath(Path.GetFullPath(p)).TrimEnd('/')); } catch { } }
        AddRoot(Path.GetDirectoryName(DefaultStoragePath)); // <data>/certs → <data>
        AddRoot(Environment.GetEnvironmentVariable("CALROREL_DATA_PATH"));
        AddRoot(Environment.GetEnvironmentVariable("CONFIG_PATH"));
        foreach (var extra in (Environment.GetEnvironmentVariable(SafeRootsEnv) ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            AddRoot(extra);
        return roots.Distinct().ToList();
    }

    /// <summary>
    /// The broker's config root (from <c>CONFIG_PATH</c>, symlinks resolved). Null when the path is not set,
    /// cannot be resolved, or is a filesystem or system root.
    /// </summary>
    internal static string? ConfigRootForStorage()
    {
        var configPath = Environment.GetEnvironmentVariable("CONFIG_PATH");
        if (string.IsNullOrWhiteSpace(configPath)) return null;
        string real;
        try { real = ResolveRealPath(Path.GetFullPath(configPath)).TrimEnd('/', '\\'); } catch { return null; }
        var rootOfDrive = (Path.GetPathRoot(real) ?? "").TrimEnd('/', '\\');
        // Returning null for a drive root or a system root keeps such a CONFIG_PATH from granting
        // the config-root exemption.
        if (real.Length == 0 || string.Equals(real, rootOfDrive, PathComparison)) return null;
        if (UnixForbiddenRoots.Any(f => string.Equals(real, f, PathComparison))) return null;
        return real;
    }

    private static bool IsStrictlyUnder(string full, string root) =>
        full.StartsWith(root.TrimEnd('/', '\\') + Path.DirectorySeparatorChar, PathComparison);

    private static bool IsSameOrUnder(string full, string root)
    {
        var r = root.TrimEnd('/', '\\');
        return string.Equals(full, r, PathComparison) || full.StartsWith(r + Path.DirectorySeparatorChar, PathComparison);
    }

    /// <summary>Fully resolves symlinks/junctions in an absolute path (both at the top level and nested symlinks in the middle of the path).</summary>
    internal static string ResolveRealPath(string fullPath)
    {
        var root = Path.GetPathRoot(fullPath) ?? "";
        var current = root;
        // Both separators are split on so that mixed-slash input walks the same segments on every
        // platform.
        var segments = fullPath[root.Length..].Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < segments.Length; i++)
        {
            var next = Path.Combine(current, segments[i]);
            FileSystemInfo? entry = Directory.Exists(next) ? new DirectoryInfo(next)
                : File.Exists(next) ? new FileInfo(next) : null;
            // Once a segment does not exist, nothing further down can be a link, so the remaining
            // segments are appended as they are. This lets a storage path that is not created yet
            // still be validated.
            if (entry is null) // nothing resolvable further down: re-attach the rest as-is
                return Path.Combine([next, .. segments.Skip(i + 1)]);
            if (entry.LinkTarget is not null)
            {
                // The resolved target may itself contain links in its own parent folders, so it is
                // resolved again recursively. When the link cannot be followed, the unresolved
                // segment is kept.
                var resolved = entry.ResolveLinkTarget(returnFinalTarget: true);
                next = resolved is not null ? ResolveRealPath(resolved.FullName) : next;
            }
            current = next;
        }
        return current;
    }

    /// <summary>Non-null path-specific reason when <paramref name="full"/> is the filesystem root, inside a system folder or the folder holding the broker's server certificate/key.</summary>
    private static string? ForbiddenReasonFor(string path, string full, bool skipSystemFolders = false)
    {
        var root = (Path.GetPathRoot(full) ?? "").TrimEnd('/', '\\');
        if (full.Length == 0 || string.Equals(full, root, PathComparison))
            return "The filesystem root cannot be used as the certificate storage path.";

        var forbiddenExact = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            foreach (var folder in new[]
            {
                Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
                Environment.SpecialFolder.SystemX86, Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
            })
                if (Environment.GetFolderPath(folder) is { Length: > 0 } p) forbiddenExact.Add(p);
        }
        else
            forbiddenExact.AddRange(UnixForbiddenRoots);

        // A folder below the broker's config root is allowed even if that root lies inside a system folder.
        if (skipSystemFolders) forbiddenExact.Clear();

        foreach (var forbidden in forbiddenExact)
        {
            var f = forbidden.TrimEnd('/', '\\');
            if (!string.Equals(full, f, PathComparison)
                && !full.StartsWith(f + Path.DirectorySeparatorChar, PathComparison))
                continue;
            return $"'{path}' is inside the system folder '{forbidden}' and cannot be used as the certificate storage path.";
        }

        foreach (var heldPath in new[] { MQTT.Config.MQTTConfig?.ServerCertificateKeyPath, MQTT.Config.MQTTConfig?.ServerCertificatePath })
        {
            if (!HasValue(heldPath)) continue;
            // Same folder as the broker's own server certificate/key, compared with the platform's casing rules.
            var heldDir = Path.GetDirectoryName(Path.GetFullPath(heldPath!))?.TrimEnd('/', '\\');
            if (heldDir is not null && string.Equals(full, heldDir, PathComparison))
                return $"'{path}' holds the broker's server certificate/key and cannot be used as the certificate storage path.";
        }

        return null;
    }

    /// <summary>
    /// Windows and macOS file systems ignore case by default, so comparisons there ignore case;
    /// Linux compares exactly.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static bool PathsEqual(string? a, string? b)
    {
        // Any path that cannot be resolved, null included, counts as unequal and is not thrown.
        try { return string.Equals(Path.GetFullPath(a!).TrimEnd('/', '\\'), Path.GetFullPath(b!).TrimEnd('/', '\\'), PathComparison); }
        catch { return false; }
    }

    private static bool HasValue(string? v) => !string.IsNullOrWhiteSpace(v);
}

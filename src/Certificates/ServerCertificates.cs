using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Serilog;

namespace TalroTix.Certificates;

/// <summary>A server identity loaded from disk: the certificate with its private key, and the chain
/// certificates that came with it.</summary>
public sealed class LoadedServerCertificate
{
    public LoadedServerCertificate(X509Certificate2 certificate, X509Certificate2Collection chain)
    {
        Certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
        Chain = chain ?? new X509Certificate2Collection();
    }

    public X509Certificate2 Certificate { get; }
    public X509Certificate2Collection Chain { get; }
}

/// <summary>
/// Loads the server identity from a PEM file (certificate, chain and key, or the key in a separate
/// file, optionally encrypted with the password) or from a PKCS#12 file.
/// </summary>
public static class ServerCertificateLoader
{
    public static LoadedServerCertificate Load(string certificatePath, string? keyPath, string? password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(certificatePath);
        var keyFile = string.IsNullOrWhiteSpace(keyPath) ? null : keyPath;

        X509Certificate2 certificate;
        var chain = new X509Certificate2Collection();
        if (LooksLikePem(certificatePath))
        {
            using var pem = string.IsNullOrEmpty(password)
                ? X509Certificate2.CreateFromPemFile(certificatePath, keyFile)
                : X509Certificate2.CreateFromEncryptedPemFile(certificatePath, password, keyFile);
            // Re-imported from PKCS#12 so the key is usable by SslStream on every platform.
            certificate = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
            foreach (var extra in CertificateFileInspector.LoadCertificates(certificatePath))
            {
                if (string.Equals(extra.Thumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    extra.Dispose();
                else
                    chain.Add(extra);
            }
        }
        else
        {
            var all = X509CertificateLoader.LoadPkcs12CollectionFromFile(certificatePath, password, X509KeyStorageFlags.DefaultKeySet);
            certificate = all.FirstOrDefault(c => c.HasPrivateKey)
                          ?? throw new InvalidOperationException($"'{certificatePath}' holds no certificate with a private key.");
            foreach (var extra in all)
                if (!ReferenceEquals(extra, certificate))
                    chain.Add(extra);
        }

        if (!certificate.HasPrivateKey)
        {
            certificate.Dispose();
            throw new InvalidOperationException($"The server certificate '{certificatePath}' has no private key.");
        }
        return new LoadedServerCertificate(certificate, chain);
    }

    /// <summary>SHA-256 over the certificate file and, when separate, the key file.</summary>
    public static byte[] ComputeSourceHash(string certificatePath, string? keyPath)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(File.ReadAllBytes(certificatePath));
        if (!string.IsNullOrWhiteSpace(keyPath) &&
            !string.Equals(Path.GetFullPath(keyPath), Path.GetFullPath(certificatePath), StringComparison.Ordinal))
        {
            hash.AppendData(File.ReadAllBytes(keyPath));
        }
        return hash.GetHashAndReset();
    }

    /// <summary>True when the file holds PEM text (a "-----BEGIN" block).</summary>
    public static bool LooksLikePem(string path)
    {
        var data = File.ReadAllBytes(path);
        return PemEncoding.TryFindUtf8(data, out _);
    }
}

/// <summary>
/// The live server certificate the TLS listeners hand out. <see cref="TryReplace"/> swaps it for
/// new handshakes; handshakes in progress keep the one they took.
/// </summary>
public sealed class ServerCertificateHolder
{
    private volatile LoadedServerCertificate _current;

    public ServerCertificateHolder(LoadedServerCertificate loaded)
    {
        _current = loaded ?? throw new ArgumentNullException(nameof(loaded));
    }

    /// <summary>The holder the listeners use, for code that has no reference to it.</summary>
    public static ServerCertificateHolder? Current { get; set; }

    public X509Certificate2 Certificate => _current.Certificate;
    public X509Certificate2Collection Chain => _current.Chain;
    public string Thumbprint => _current.Certificate.Thumbprint;

    /// <summary>
    /// Takes the new certificate unless it cannot serve (no private key, or outside its validity
    /// period); a declined certificate stays owned by the caller.
    /// </summary>
    public bool TryReplace(LoadedServerCertificate loaded)
    {
        if (loaded?.Certificate is not { } certificate)
            return false;
        var now = DateTime.Now;
        if (!certificate.HasPrivateKey || certificate.NotBefore > now || certificate.NotAfter < now)
        {
            Log.Warning("TLS server certificate {Thumbprint} declined: {Reason}", certificate.Thumbprint,
                certificate.HasPrivateKey ? "outside its validity period" : "no private key");
            return false;
        }
        _current = loaded;
        return true;
    }
}

/// <summary>Wires the server certificate and the client-certificate check into a Kestrel TLS listener.</summary>
public static class KestrelHttpsTlsConfigurator
{
    public static void Configure(
        HttpsConnectionAdapterOptions https,
        ServerCertificateHolder holder,
        bool clientCertificateValidation,
        bool checkCertificateRevocation,
        Func<X509Certificate2, X509Chain?, SslPolicyErrors, bool> clientCertificateCallback)
    {
        ArgumentNullException.ThrowIfNull(https);
        ArgumentNullException.ThrowIfNull(holder);

        // Read per handshake, so a reloaded certificate is used by the next connection.
        https.ServerCertificateSelector = (_, _) => holder.Certificate;
        https.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;

        if (clientCertificateValidation)
        {
            https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
            https.CheckCertificateRevocation = checkCertificateRevocation;
            https.ClientCertificateValidation = clientCertificateCallback;
        }
        else
        {
            https.ClientCertificateMode = ClientCertificateMode.NoCertificate;
        }
    }
}

/// <summary>What a client-certificate check requires; built per handshake.</summary>
public sealed class CertificateValidationOptions
{
    public bool ClientCheck { get; private set; }
    public bool ChainValidation { get; private set; }
    public string? OfflineRevocationListPath { get; private set; }

    public CertificateValidationOptions WithClientCheck(bool enabled)
    {
        ClientCheck = enabled;
        return this;
    }

    public CertificateValidationOptions WithChainValidation(bool enabled)
    {
        ChainValidation = enabled;
        return this;
    }

    public CertificateValidationOptions WithOfflineRevocationList(string? path)
    {
        OfflineRevocationListPath = path;
        return this;
    }
}

/// <summary>
/// Client-certificate trust: the trusted store (certificates accepted as they are), the revoked
/// certificates (the revocation-list folder and the store's revoked/ folder) and the root CA that
/// client chains may build to. A missing folder or an unset path loads an empty set.
/// </summary>
public static class CertificateValidator
{
    private static readonly object Gate = new();
    private static Dictionary<string, X509Certificate2> _trusted = new(StringComparer.OrdinalIgnoreCase);
    private static HashSet<string> _revokedInStore = new(StringComparer.OrdinalIgnoreCase);
    private static HashSet<string> _untrusted = new(StringComparer.OrdinalIgnoreCase);
    private static string? _untrustedPath;

    public static X509Certificate2? RootCACertificate { get; private set; }

    public static void LoadTrustedCertificates(string? directory)
    {
        var trusted = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
        foreach (var cert in LoadFolder(directory))
            trusted[cert.Thumbprint] = cert;
        var revoked = string.IsNullOrWhiteSpace(directory)
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : LoadFolder(BrokerCertificateStore.RevokedPath(directory)).Select(c => c.Thumbprint).ToHashSet(StringComparer.OrdinalIgnoreCase);
        lock (Gate)
        {
            _trusted = trusted;
            _revokedInStore = revoked;
        }
    }

    public static void LoadUntrustedCertificates(string? directory)
    {
        var untrusted = LoadFolder(directory).Select(c => c.Thumbprint).ToHashSet(StringComparer.OrdinalIgnoreCase);
        lock (Gate)
        {
            _untrusted = untrusted;
            _untrustedPath = directory;
        }
    }

    public static void LoadRootCACertificate(string? path)
    {
        X509Certificate2? root = null;
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            try
            {
                root = CertificateFileInspector.LoadCertificates(path).FirstOrDefault();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not load the root CA certificate from {Path}", path);
            }
        }
        RootCACertificate = root;
    }

    public static void ReloadClientTrustStore(string? trustedDirectory, string? revocationListDirectory)
    {
        LoadTrustedCertificates(trustedDirectory);
        LoadUntrustedCertificates(revocationListDirectory);
    }

    public static bool IsRevokedThumbprint(string? thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
            return false;
        lock (Gate)
            return _untrusted.Contains(thumbprint) || _revokedInStore.Contains(thumbprint);
    }

    /// <summary>
    /// Accepts a client certificate that is within its validity period, not revoked, and either in
    /// the trusted store or (with chain validation) chained to the root CA.
    /// </summary>
    public static Task<bool> ValidateClientCertificateAsync(X509Certificate2? certificate, CertificateValidationOptions options)
    {
        options ??= new CertificateValidationOptions();
        if (!options.ClientCheck)
            return Task.FromResult(true);
        if (certificate == null)
            return Task.FromResult(false);

        var now = DateTime.Now;
        if (certificate.NotBefore > now || certificate.NotAfter < now)
        {
            Log.Warning("Client certificate {Thumbprint} is outside its validity period", certificate.Thumbprint);
            return Task.FromResult(false);
        }

        if (!string.IsNullOrWhiteSpace(options.OfflineRevocationListPath) &&
            !string.Equals(options.OfflineRevocationListPath, _untrustedPath, StringComparison.Ordinal))
        {
            LoadUntrustedCertificates(options.OfflineRevocationListPath);
        }
        if (IsRevokedThumbprint(certificate.Thumbprint))
        {
            Log.Warning("Client certificate {Thumbprint} is revoked", certificate.Thumbprint);
            return Task.FromResult(false);
        }

        lock (Gate)
        {
            if (_trusted.ContainsKey(certificate.Thumbprint))
                return Task.FromResult(true);
        }

        if (options.ChainValidation && RootCACertificate is { } root)
            return Task.FromResult(ChainsTo(certificate, root));

        Log.Warning("Client certificate {Thumbprint} is neither trusted nor chained to the root CA", certificate.Thumbprint);
        return Task.FromResult(false);
    }

    private static bool ChainsTo(X509Certificate2 certificate, X509Certificate2 root)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(root);
        // Revocation is decided by the offline revocation list above.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (!chain.Build(certificate))
            return false;
        var top = chain.ChainElements[^1].Certificate;
        return string.Equals(top.Thumbprint, root.Thumbprint, StringComparison.OrdinalIgnoreCase);
    }

    private static List<X509Certificate2> LoadFolder(string? directory)
    {
        var result = new List<X509Certificate2>();
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return result;
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            if (!CertificateFileInspector.IsCertificateExtension(file))
                continue;
            try
            {
                result.AddRange(CertificateFileInspector.LoadCertificates(file));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Skipping unreadable certificate file {File}", file);
            }
        }
        return result;
    }
}

/*
 * Turns certificate assets (certificates, CSRs, private keys) held in files or byte arrays into a
 * flat CertificateFileInfo record. InspectFile reads the file and hands the bytes to InspectBytes,
 * which tests PEM first, then PKCS#12, then .key/.csr by extension, and otherwise parses the bytes
 * as a DER certificate. Every parsed certificate goes through Fill, which gathers names, key,
 * fingerprints and SANs and sets Status through ComputeStatus. InspectBytes records parse failures
 * in Error instead of throwing. LoadCertificates returns the certificate objects themselves and
 * lets its failures propagate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TalroTix.Certificates;

/// <summary>What the file on disk is as a certificate asset: certificate, CSR, key or unknown.</summary>
public sealed class CertificateFileInfo
{
    public string FileName { get; set; } = "";
    /// <summary>
    /// The "unknown" default is what the catch block in InspectBytes tests to decide whether to
    /// fall back to a kind taken from the file extension.
    /// </summary>
    public string Kind { get; set; } = "unknown"; // certificate | csr | key | unknown
    public string Format { get; set; } = "";      // pem | der | pkcs12
    public string? CommonName { get; set; }
    public string? Subject { get; set; }
    public string? Issuer { get; set; }
    public string? IssuerCommonName { get; set; }
    public string? Algorithm { get; set; }
    public string? SignatureAlgorithm { get; set; }
    public string? SerialNumber { get; set; }
    public List<string> SubjectAltNames { get; set; } = new();
    public DateTime? NotBefore { get; set; }
    public DateTime? NotAfter { get; set; }
    /// <summary>
    /// Whole days left until NotAfter, rounded down, so 2.9 days left gives 2 and half a day past
    /// expiry gives -1.
    /// </summary>
    public int? DaysUntilExpiry { get; set; }
    public string? Thumbprint { get; set; }
    public string? FingerprintSha256 { get; set; }
    public bool IsCa { get; set; }
    public bool SelfSigned { get; set; }
    /// <summary>valid | expiring | expired | notYetValid | n/a | unreadable</summary>
    public string Status { get; set; } = "n/a";
    /// <summary>
    /// InspectBytes sets this to the byte count, and InspectFile then overwrites it and ModifiedAt
    /// with file-system values, so in-memory inspection leaves ModifiedAt at its default.
    /// </summary>
    public long SizeBytes { get; set; }
    public DateTime ModifiedAt { get; set; }
    public bool Revoked { get; set; }
    public bool ContainsPrivateKey { get; set; }
    public string? Error { get; set; }
}

/// <summary>Shared classification/parsing of certificate assets.</summary>
public static class CertificateFileInspector
{
    public static readonly string[] CertificateExtensions = { ".pem", ".crt", ".cer", ".der" };
    public static readonly string[] Pkcs12Extensions = { ".p12", ".pfx" };
    /// <summary>
    /// Holds the certificate and PKCS#12 extensions plus .key and .csr, all lower case, which is
    /// why the checks below lower-case the extension first.
    /// </summary>
    public static readonly string[] SupportedExtensions =
        CertificateExtensions.Concat(Pkcs12Extensions).Concat(new[] { ".key", ".csr" }).ToArray();

    public static bool IsCertificateExtension(string fileName) =>
        CertificateExtensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());

    /// <summary>
    /// The ordinal match on the marker's tail catches any PEM private key label, including RSA, EC,
    /// ENCRYPTED and plain PKCS#8.
    /// </summary>
    public static bool ContainsPrivateKeyMarker(string text) => text.Contains("PRIVATE KEY-----", StringComparison.Ordinal);
    /// <summary>
    /// ASCII decoding turns non-ASCII bytes into '?', which cannot hide the marker because the
    /// marker is itself ASCII.
    /// </summary>
    public static bool ContainsPrivateKeyMarker(byte[] data) => ContainsPrivateKeyMarker(Encoding.ASCII.GetString(data));

    /// <summary>Public PEM material only (certificate blocks).</summary>
    public static byte[] CertificatesOnlyPem(byte[] pem)
    {
        // ImportFromPem skips PEM blocks that are not certificates, so keys in the input are left
        // out and each certificate is re-exported with a newline separator.
        var collection = new X509Certificate2Collection();
        collection.ImportFromPem(Encoding.UTF8.GetString(pem).AsSpan());
        var sb = new StringBuilder();
        foreach (var cert in collection) sb.Append(cert.ExportCertificatePem()).Append('\n');
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    public static bool IsSupportedExtension(string fileName) =>
        SupportedExtensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());

    public static CertificateFileInfo InspectFile(string path, int thresholdDays, DateTime? nowUtc = null)
    {
        var fileInfo = new FileInfo(path);
        // No password is passed, so a protected PKCS#12 file comes back with the passphrase error
        // rather than certificate details.
        var result = InspectBytes(File.ReadAllBytes(path), fileInfo.Name, thresholdDays, null, nowUtc);
        result.SizeBytes = fileInfo.Length;
        result.ModifiedAt = fileInfo.LastWriteTimeUtc;
        return result;
    }

    /// <summary>
    /// Classifies a certificate asset from raw bytes (PEM, DER, PKCS#12 or key/CSR material). For PKCS#12 a
    /// password may be supplied so the inner certificate gets parsed as well.
    /// </summary>
    public static CertificateFileInfo InspectBytes(byte[] data, string fileName, int thresholdDays, string? password = null,
        DateTime? nowUtc = null)
    {
        var info = new CertificateFileInfo { FileName = fileName, SizeBytes = data.Length };
        var extension = Path.GetExtension(fileName).ToLowerInvariant();

        try
        {
            // PEM detection comes before any extension check, so a PEM-encoded .der or .p12 file
            // is still handled as PEM.
            if (PemEncoding.TryFindUtf8(data, out _))
            {
                info.Format = "pem";
                var text = Encoding.UTF8.GetString(data);
                info.ContainsPrivateKey = ContainsPrivateKeyMarker(text);
                // The certificate test runs before the CSR and key tests, so a combined
                // certificate-plus-key PEM is reported as a certificate with ContainsPrivateKey
                // set, and only the first certificate in it is described.
                if (text.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal))
                {
                    var collection = new X509Certificate2Collection();
                    collection.ImportFromPem(text.AsSpan());
                    if (collection.Count == 0) throw new CryptographicException("No certificate found in PEM.");
                    Fill(info, collection[0], thresholdDays, nowUtc);
                }
                else if (text.Contains("CERTIFICATE REQUEST-----", StringComparison.Ordinal))
                {
                    info.Kind = "csr";
                    FillCsr(info, text);
                }
                else if (text.Contains("PRIVATE KEY-----", StringComparison.Ordinal))
                {
                    info.Kind = "key";
                    // Algorithm is guessed from the label alone, so an unencrypted PKCS#8 "BEGIN
                    // PRIVATE KEY" block leaves it null.
                    info.Algorithm = text.Contains("BEGIN RSA PRIVATE KEY") ? "RSA"
                        : text.Contains("BEGIN EC PRIVATE KEY") ? "ECDSA"
                        : text.Contains("ENCRYPTED PRIVATE KEY") ? "Encrypted" : null;
                }
                return info;
            }

            // Content sniffing catches PFX data whose name lacks a .p12 or .pfx extension.
            if (Pkcs12Extensions.Contains(extension) || X509Certificate2.GetCertContentType(data) == X509ContentType.Pfx)
            {
                info.Format = "pkcs12";
                var collection = X509CertificateLoader.LoadPkcs12Collection(data, password, Pkcs12KeyFlags());
                // Prefers the entry holding a private key, and falls back to the first entry when
                // none has one.
                var cert = collection.FirstOrDefault(c => c.HasPrivateKey) ?? collection.FirstOrDefault()
                    ?? throw new CryptographicException("PKCS#12 contains no certificate.");
                Fill(info, cert, thresholdDays, nowUtc);
                return info;
            }

            // Non-PEM keys and CSRs are only labelled by extension; their contents are not parsed.
            if (extension == ".key")
            {
                info.Kind = "key";
                info.Format = "der";
                return info;
            }
            if (extension == ".csr")
            {
                info.Kind = "csr";
                info.Format = "der";
                return info;
            }

            // Anything not recognised above is tried as a single DER certificate, and a failure
            // lands in the catch block.
            info.Format = "der";
            Fill(info, X509CertificateLoader.LoadCertificate(data), thresholdDays, nowUtc);
        }
        catch (Exception ex)
        {
            // A kind still unknown after a failure is taken from the extension, so an unparsable
            // .pem or .der file counts as a certificate and gets Status "unreadable", while keys
            // and CSRs get "n/a".
            info.Kind = info.Kind == "unknown" ? (extension == ".key" ? "key" : extension == ".csr" ? "csr" : "certificate") : info.Kind;
            info.Status = info.Kind == "certificate" ? "unreadable" : "n/a";
            // For PKCS#12 without a password the original exception message is replaced by the
            // passphrase message, whatever the actual cause was.
            info.Error = info.Format == "pkcs12" && password == null
                ? "PKCS#12 file is password protected; it cannot be parsed without its passphrase."
                : ex.Message;
        }
        return info;
    }

    /// <summary>
    /// On Windows EphemeralKeySet keeps imported private keys in memory only; other platforms use
    /// DefaultKeySet.
    /// </summary>
    private static X509KeyStorageFlags Pkcs12KeyFlags() =>
        OperatingSystem.IsWindows()
            ? X509KeyStorageFlags.EphemeralKeySet
            : X509KeyStorageFlags.DefaultKeySet;

    /// <summary>Fills metadata from a parsed certificate (shared by file and live-certificate inspection).</summary>
    public static void Fill(CertificateFileInfo info, X509Certificate2 cert, int thresholdDays, DateTime? nowUtc = null)
    {
        // Callers can pin the reference time through nowUtc; it defaults to the current UTC time.
        var now = nowUtc ?? DateTime.UtcNow;
        info.Kind = "certificate";
        info.Subject = cert.Subject;
        info.CommonName = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        info.Issuer = cert.Issuer;
        info.IssuerCommonName = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
        info.Algorithm = DescribeKey(cert);
        info.SignatureAlgorithm = cert.SignatureAlgorithm.FriendlyName ?? cert.SignatureAlgorithm.Value;
        info.SerialNumber = cert.SerialNumber;
        info.NotBefore = cert.NotBefore.ToUniversalTime();
        info.NotAfter = cert.NotAfter.ToUniversalTime();
        info.Thumbprint = cert.Thumbprint;
        info.FingerprintSha256 = Sha256Fingerprint(cert);
        // Self-signed here means the raw subject and issuer names are byte-for-byte equal; the
        // signature is not verified.
        info.SelfSigned = cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData);
        info.IsCa = cert.Extensions.OfType<X509BasicConstraintsExtension>().Any(b => b.CertificateAuthority);
        // Only DNS and IP entries are collected, prefixed "DNS:" and "IP:". The list is appended
        // to, so calling Fill twice on one info duplicates entries.
        foreach (var san in cert.Extensions.OfType<X509SubjectAlternativeNameExtension>())
        {
            info.SubjectAltNames.AddRange(san.EnumerateDnsNames().Select(d => "DNS:" + d));
            info.SubjectAltNames.AddRange(san.EnumerateIPAddresses().Select(ip => "IP:" + ip));
        }
        // Example: NotAfter 10.5 days after now gives 10; NotAfter 3 hours ago gives -1.
        info.DaysUntilExpiry = (int)Math.Floor((info.NotAfter.Value - now).TotalDays);
        info.Status = ComputeStatus(info.NotBefore.Value, info.NotAfter.Value, thresholdDays, now);
    }

    public static string ComputeStatus(DateTime notBeforeUtc, DateTime notAfterUtc, int thresholdDays, DateTime nowUtc)
    {
        // Expiry is checked first and equality counts as expired. A negative threshold is treated
        // as 0. With threshold 30, exactly 30 days left gives "expiring", while 30 days and 1 hour
        // gives "valid".
        if (notAfterUtc <= nowUtc) return "expired";
        if (notBeforeUtc > nowUtc) return "notYetValid";
        return (notAfterUtc - nowUtc) <= TimeSpan.FromDays(Math.Max(0, thresholdDays)) ? "expiring" : "valid";
    }

    /// <summary>
    /// Produces 32 uppercase hex pairs joined by colons, computed over the DER encoding.
    /// </summary>
    public static string Sha256Fingerprint(X509Certificate2 cert) =>
        string.Join(":", SHA256.HashData(cert.RawData).Select(b => b.ToString("X2")));

    private static string DescribeKey(X509Certificate2 cert)
    {
        try
        {
            // RSA, ECDSA and DSA are tried in that order, and each key object is disposed by its
            // using declaration.
            using var rsa = cert.GetRSAPublicKey();
            if (rsa != null) return $"RSA {rsa.KeySize}";
            using var ecdsa = cert.GetECDsaPublicKey();
            // Sizes 256, 384 and 521 are mapped to the NIST curve names; other sizes print as a
            // plain bit count.
            if (ecdsa != null)
                return ecdsa.KeySize switch
                {
                    256 => "ECDSA P-256",
                    384 => "ECDSA P-384",
                    521 => "ECDSA P-521",
                    _ => $"ECDSA {ecdsa.KeySize}"
                };
            using var dsa = cert.GetDSAPublicKey();
            if (dsa != null) return $"DSA {dsa.KeySize}";
        }
        catch { /* fall through to the key algorithm OID */ }
        // Reached when no key type matched or a getter threw; shows the OID friendly name or, if
        // there is none, its dotted value.
        return cert.PublicKey.Oid.FriendlyName ?? cert.PublicKey.Oid.Value;
    }

    private static void FillCsr(CertificateFileInfo info, string pem)
    {
        try
        {
            // The SHA-256 argument only matters if the loaded request were later signed; here only
            // the subject and public key are read.
            var request = CertificateRequest.LoadSigningRequestPem(
                pem, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
            info.Subject = request.SubjectName.Name;
            var common = request.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true)
                .FirstOrDefault(r => r.GetSingleElementType().Value == "2.5.4.3");
            info.CommonName = common?.GetSingleElementValue();
            info.Algorithm = request.PublicKey.Oid.FriendlyName;
        }
        catch (Exception ex)
        {
            // A parse failure keeps Kind "csr" and lets InspectBytes return normally with this
            // message in Error.
            info.Error = "CSR could not be parsed: " + ex.Message;
        }
    }

    /// <summary>Loads every X509 certificate from a PEM/DER/PKCS#12 file.</summary>
    public static List<X509Certificate2> LoadCertificates(string path, string? password = null)
    {
        var result = new List<X509Certificate2>();
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Keys and CSRs return an empty list without the file being read.
        if (extension is ".key" or ".csr") return result; // no loadable certificate in keys and CSRs
        var data = File.ReadAllBytes(path);

        // Every certificate block is imported, so the list may hold a chain or be empty when the
        // PEM has no certificates.
        if (PemEncoding.TryFindUtf8(data, out _))
        {
            var collection = new X509Certificate2Collection();
            collection.ImportFromPem(Encoding.UTF8.GetString(data).AsSpan());
            result.AddRange(collection);
            return result;
        }
        // Unlike InspectBytes, PKCS#12 is recognised here only by extension and always loads with
        // DefaultKeySet. A wrong password throws to the caller.
        if (Pkcs12Extensions.Contains(extension))
        {
            result.AddRange(X509CertificateLoader.LoadPkcs12Collection(data, password, X509KeyStorageFlags.DefaultKeySet));
            return result;
        }
        // Any other content must be one DER certificate, or the loader throws.
        result.Add(X509CertificateLoader.LoadCertificate(data));
        return result;
    }
}

using System;
using System.Collections.Generic;

namespace TalroTix.Routes.Base.Certificates
{
    /// <summary>A server's trust store or a device's certificate store.</summary>
    public enum CertStoreKind { TrustStore, DeviceStore }

    /// <summary>A concrete store ON a server.</summary>
    public enum CertStoreId { Source, Destination, Device }

    public static class CertStoreIds
    {
        // Identifiers travel in request paths (/certificates/source/...).
        public static string ToWire(CertStoreId id) => id.ToString().ToLowerInvariant();
        public static bool TryParse(string value, out CertStoreId id) =>
            Enum.TryParse(value, ignoreCase: true, out id); // Case-insensitive.
    }

    public sealed class CertStoreInfo
    {
        public CertStoreId Id { get; set; }
        public string DisplayName { get; set; } = "";
        public bool ReadOnly { get; set; }
        // For the UI header ("device store - C:\...").
        public string Path { get; set; } = "";
    }

    public sealed class CertificateInfo
    {
        /// <summary>
        /// The thumbprint is stored as text, so comparisons depend on the uppercase form being
        /// kept.
        /// </summary>
        public string Thumbprint { get; set; } = "";          // Uppercase hex SHA-1.
        public string Subject { get; set; } = "";              // Full DN.
        public string Issuer { get; set; } = "";
        public string CommonName { get; set; } = "";           // CN of the subject DN - the honest display name.
        public List<string> SanUris { get; set; } = new();     // URI SAN entries only - the device's stable identity.
        /// <summary>
        /// NotBefore and NotAfter hold local time, so comparing them with UTC values would be off
        /// by the local offset.
        /// </summary>
        public DateTime NotBefore { get; set; }                // Local time.
        public DateTime NotAfter { get; set; }                 // Local time.
        public bool IsExpired { get; set; }
        public bool SelfSigned { get; set; }
        public string? Warning { get; set; }                   // "Neither CN nor URI equals the device's string id..." etc.
        public string Store { get; set; } = "";                // Which store it sits in.
        /// <summary>
        /// The file name is what export and delete go by, so it must be unique within a store.
        /// </summary>
        public string FileName { get; set; } = "";             // The PEM file name (no path) - keys export/delete.
    }

    /// <summary>A certificate encoded for the browser: base64 of the DER (no PEM armour), plus
    /// a filename to save it under.</summary>
    public sealed class CertExport
    {
        public string Format { get; set; } = "";
        /// <summary>
        /// The data is raw DER in base64, so a consumer expecting PEM would need to add the armour
        /// lines itself.
        /// </summary>
        public string Base64 { get; set; } = "";
        public string FileName { get; set; } = "";
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using TalroTix.Routes.Base.Certificates;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Given the OPC UA Application's <c>pkiDir</c> config value, builds the
    /// list of on-disk certificate stores it actually uses. Pure path math —
    /// no OPC UA SDK calls.
    /// </summary>
    internal static class OpcUaCertificateStores
    {
        public static IReadOnlyList<CertStoreInfo> Build(string pkiDir)
        {
            var basePath = ResolveAbsolutePkiBase(pkiDir);
            // An unresolvable folder yields an empty list rather than four stores with relative
            // paths; the null from Resolve has already been folded to "" by
            // ResolveAbsolutePkiBase.
            if (string.IsNullOrEmpty(basePath)) return Array.Empty<CertStoreInfo>();

            // All four stores sit as fixed subfolders of one base, e.g. base "/data/pki" gives
            // "/data/pki/own", "/data/pki/trusted", "/data/pki/issuer" and "/data/pki/rejected".
            // Only the rejected store is flagged read-only.
            return new List<CertStoreInfo>
            {
                new() { Id=CertStoreId.Own,      DisplayName="Own",                Path=Path.Combine(basePath,"own") },
                new() { Id=CertStoreId.Trusted,  DisplayName="Trusted peers",       Path=Path.Combine(basePath,"trusted") },
                new() { Id=CertStoreId.Issuer,   DisplayName="Trusted issuers (CA)",Path=Path.Combine(basePath,"issuer") },
                new() { Id=CertStoreId.Rejected, DisplayName="Rejected", Path=Path.Combine(basePath,"rejected"), ReadOnly=true }
            };
        }

        /// <summary>Resolves the absolute PKI base directory, or an empty string when none.</summary>
        private static string ResolveAbsolutePkiBase(string? pkiDir) =>
            OpcUaPkiPath.Resolve(pkiDir)?.AbsolutePath ?? "";
    }
}

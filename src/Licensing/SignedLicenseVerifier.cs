/*
 * Checks licence text for the compact JWS shape and verifies its signature. Verify first runs the
 * shape check, then reads alg and kid from the header, accepts only ES256, and picks the public
 * key by kid. It checks the ECDSA signature over the first two segments, and only after that
 * deserializes the payload into SignedLicensePayload and its nested claim classes. Every failure
 * comes back as a SignedLicenseVerification with Ok false and an error text, not as an exception.
 * Once the header has been read, the kid is returned as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalroTix.Licensing;

/// <summary>The claims of a signed licence (compact JWS payload).</summary>
public sealed class SignedLicensePayload
{
    /// <summary>
    /// System.Text.Json binds each property to the exact name given here; without options, names
    /// are matched case-sensitively, so a claim spelled differently is left at its default.
    /// </summary>
    [JsonPropertyName("lid")] public string? Lid { get; set; }
    [JsonPropertyName("ver")] public int Ver { get; set; }
    [JsonPropertyName("iat")] public long Iat { get; set; }
    [JsonPropertyName("nbf")] public long Nbf { get; set; }
    [JsonPropertyName("exp")] public long Exp { get; set; }
    [JsonPropertyName("plan")] public string? Plan { get; set; }
    [JsonPropertyName("product")] public string? Product { get; set; }
    [JsonPropertyName("isTrial")] public bool IsTrial { get; set; }
    [JsonPropertyName("authority")] public SignedLicenseAuthority? Authority { get; set; }
    [JsonPropertyName("licensedTo")] public string? LicensedTo { get; set; }
    [JsonPropertyName("support")] public string? Support { get; set; }
    [JsonPropertyName("org")] public SignedLicenseOrg? Org { get; set; }
    [JsonPropertyName("offline")] public SignedLicenseOffline? Offline { get; set; }
    [JsonPropertyName("binding")] public SignedLicenseBinding? Binding { get; set; }
    [JsonPropertyName("entitlements")] public SignedLicenseEntitlements? Entitlements { get; set; }
    [JsonPropertyName("meta")] public Dictionary<string, object?>? Meta { get; set; }
}

public sealed class SignedLicenseOrg
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
}

public sealed class SignedLicenseAuthority
{
    [JsonPropertyName("mode")] public string? Mode { get; set; }
}

public sealed class SignedLicenseOffline
{
    [JsonPropertyName("allowed")] public bool Allowed { get; set; }
    [JsonPropertyName("graceDays")] public int GraceDays { get; set; }
}

public sealed class SignedLicenseBinding
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("fingerprint")] public string? Fingerprint { get; set; }
    [JsonPropertyName("maxSeats")] public int? MaxSeats { get; set; }
    [JsonPropertyName("leaseTtlSeconds")] public long? LeaseTtlSeconds { get; set; }
}

public sealed class SignedLicenseEntitlements
{
    [JsonPropertyName("features")] public Dictionary<string, bool>? Features { get; set; }
    [JsonPropertyName("limits")] public Dictionary<string, long>? Limits { get; set; }
    [JsonPropertyName("routes")] public SignedLicenseRoutes? Routes { get; set; }
}

public sealed class SignedLicenseRoutes
{
    [JsonPropertyName("mode")] public string? Mode { get; set; }
    [JsonPropertyName("allowed")] public List<string>? Allowed { get; set; }
}

/// <summary>Outcome of verifying a signed licence: the payload when the signature verified, else the error.</summary>
public sealed record SignedLicenseVerification(bool Ok, SignedLicensePayload? Payload, string? Error, string? Kid);

/// <summary>
/// Verifies signed licences (compact JWS, ES256) against the licence-signing public keys this build holds,
/// selected by the header's <c>kid</c>. This build holds none, so every token is refused as signed by an
/// unknown key.
/// </summary>
public static class SignedLicenseVerifier
{
    /// <summary>Public keys (SubjectPublicKeyInfo, DER) by kid.</summary>
    private static readonly IReadOnlyDictionary<string, byte[]> TrustedKeys = new Dictionary<string, byte[]>(StringComparer.Ordinal);

    /// <summary>Three base64url segments separated by dots, the first decoding to a JSON header.</summary>
    public static bool LooksLikeSignedLicense(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var parts = text.Trim().Split('.');
        // This rejects '=' padding, inner whitespace and empty segments, so a token with an empty
        // payload segment fails here.
        if (parts.Length != 3 || parts.Any(p => p.Length == 0 || !p.All(IsBase64UrlChar)))
            return false;

        try
        {
            // A segment whose length modulo 4 is 1 cannot be padded into valid base64, so the
            // decode throws; that exception lands in the catch, which returns false.
            using var header = JsonDocument.Parse(Base64UrlDecode(parts[0]));
            return header.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static SignedLicenseVerification Verify(string compactJws)
    {
        if (!LooksLikeSignedLicense(compactJws))
            return new SignedLicenseVerification(false, null, "not a compact JWS", null);

        // The text is trimmed and split again exactly as the shape check did, so parts matches
        // what was validated.
        var parts = compactJws.Trim().Split('.');
        string? alg, kid;
        try
        {
            using var header = JsonDocument.Parse(Base64UrlDecode(parts[0]));
            // If alg or kid is present but not a JSON string, GetString throws, and the catch
            // below reports an unreadable header.
            alg = header.RootElement.TryGetProperty("alg", out var a) ? a.GetString() : null;
            kid = header.RootElement.TryGetProperty("kid", out var k) ? k.GetString() : null;
        }
        catch (Exception ex)
        {
            return new SignedLicenseVerification(false, null, "unreadable JWS header: " + ex.Message, null);
        }

        if (!string.Equals(alg, "ES256", StringComparison.Ordinal))
            return new SignedLicenseVerification(false, null, $"unsupported signature algorithm '{alg}'", kid);

        // The kid lookup is ordinal and case-sensitive; a missing kid is reported as "none".
        if (string.IsNullOrEmpty(kid) || !TrustedKeys.TryGetValue(kid, out var spki))
            return new SignedLicenseVerification(false, null, $"signed by an unknown key (kid={kid ?? "none"})", kid);

        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out _);
            // The signing input is the header and payload segments exactly as received, joined by
            // a dot, not re-encoded, so any change to either segment breaks the signature.
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            // This VerifyData overload expects the signature as the raw r||s concatenation, which
            // is the form JWS ES256 uses; a DER-encoded signature does not verify.
            if (!key.VerifyData(signed, Base64UrlDecode(parts[2]), HashAlgorithmName.SHA256))
                return new SignedLicenseVerification(false, null, "signature does not verify", kid);

            // A payload that is the JSON literal null deserializes to null and is reported as an
            // empty payload; malformed JSON throws and ends in the catch.
            var payload = JsonSerializer.Deserialize<SignedLicensePayload>(Base64UrlDecode(parts[1]));
            return payload is null
                ? new SignedLicenseVerification(false, null, "empty payload", kid)
                : new SignedLicenseVerification(true, payload, null, kid);
        }
        catch (Exception ex)
        {
            return new SignedLicenseVerification(false, null, "verification failed: " + ex.Message, kid);
        }
    }

    private static bool IsBase64UrlChar(char c)
        => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_';

    private static byte[] Base64UrlDecode(string segment)
    {
        var s = segment.Replace('-', '+').Replace('_', '/');
        // This restores standard base64 and pads to a multiple of 4: a 22-character segment gives
        // (4 - 22 % 4) % 4 = 2, so two '=' are added to reach 24; a 24-character segment gives 0
        // and is left as it is.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}

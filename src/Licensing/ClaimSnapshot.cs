using System;

namespace TalroTix.Licensing;

/// <summary>
/// A copy of the claim that holds no references, so it can be read and compared freely.
/// </summary>
internal sealed record ClaimSnapshot(
    string Status,
    string? UserCode,
    string? VerificationUriComplete,
    DateTime? ExpiresAtUtc,
    string? Error = null)
{
    /// <summary>
    /// Shared instances for the two states that carry no code or expiry; records compare by value,
    /// so a fresh equal instance also matches them.
    /// </summary>
    public static readonly ClaimSnapshot None = new("none", null, null, null);
    public static readonly ClaimSnapshot Offline = new("offline", null, null, null);
}

/// <summary>
/// TokenStaged reports whether an enrollment token is waiting; Error is set when staging failed.
/// </summary>
internal readonly record struct EnrollmentProgress(bool TokenStaged, string? Error);

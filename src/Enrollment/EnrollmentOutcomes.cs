/*
 * Enumerates enrollment results: claim-poll and trial-collect outcomes, the chosen enrollment
 * action, its cause, and report outcomes.
 */
namespace TalroTix.Enrollment;

internal enum ClaimPollOutcome
{
    Pending,
    SlowDown,
    Expired,
    Denied,
    Approved,
    Unreachable,
}

public enum EnrollmentAction
{
    UseCredential,
    Enroll,
    RunUnbound,
    EnrollWithLease,
}

public enum EnrollmentCause
{
    NoCredentialSupplied,
    AuthorityUnreachable,
    SeatPoolFull,
    LicenceUnclaimed,
    InstanceMismatch,
    PlatformUnreachable,
    PlatformUnreachableForToken,
}

/// <summary>
/// CredentialRevoked keeps a revoked credential apart from a plain send failure.
/// </summary>
public enum ReportOutcome
{
    Sent,
    Failed,
    CredentialRevoked,
}

internal enum TrialCollectOutcome
{
    Found,
    Pending,
    SlowDown,
    None,
}

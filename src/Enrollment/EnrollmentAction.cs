namespace TalroTix.Enrollment;

/// <summary>
/// What a leaser boundary should do in response to an <see cref="EnrollmentResponse"/>,
/// disposed in this order (first match wins):
/// </summary>
public enum EnrollmentAction
{
    /// <summary><see cref="EnrollmentStatus.Granted"/>: persist the credential, refresh at the server cadence.</summary>
    UseCredential,

    /// <summary>The server named a cooperative instance whose live credential THIS instance does not hold:
    /// send an enroll (a claim) at once, no backoff. May follow an in-process refresh that found the server
    /// LOST the credential mid-flight; gating that refresh's failure alone – an authenticity failure now
    /// enters backoff – would strand a node whose server restarted.</summary>
    Enroll,

    /// <summary>An authority is unreachable and no grace lease was honoured this cycle:
    /// announced ONCE, normal cadence, run unbound.</summary>
    RunUnbound,

    /// <summary>An authority is unreachable and no grace lease was honoured: a normal renewal
    /// cycle would ask for a fresh lease anyway (dormant <c>EnrollWithLease</c> marker, never
    /// produced while grace is not honoured).</summary>
    EnrollWithLease
}

namespace TalroTix.Enrollment;

/// <summary>
/// Why a cooperative leaser has no usable licence. Locally chosen, never wire data: only
/// <see cref="EnrollmentResponse.Status"/> and <see cref="EnrollmentResponse.Message"/> cross
/// the wire. A leaser reports any non-Granted outcome; this refines WHAT it reports, so the
/// operator reaches a cause in one read and a server credential state never shows up blank.
/// Both cooperative boundaries (cache and federation) are covered; the direct boundary has its
/// own enum because the license server answers the same failures by its own vocabulary
/// (NotLicensed, QuotaExceeded, Rejected), which value for value agree with this one.
/// </summary>
public enum EnrollmentCause
{
    /// <summary>No credential was supplied at all: enrollment is missing from the file.</summary>
    NoCredentialSupplied,

    /// <summary>The authority could not be reached (transport failure, timeout, no configured
    /// authority): run unbound while the grace lease carries.</summary>
    AuthorityUnreachable,

    /// <summary>The slot is held by a DIFFERENT instance, or the server's seat pool is full
    /// (DRAIN-024 pool: a pinned (issue-time) seat count, default one; a multi-seat licence
    /// admits its pool before turning nodes away).</summary>
    SeatPoolFull,

    /// <summary>Cooperative: the owner never claimed this slot, typically because the
    /// producing instance was not enrolled when it started (DRAIN-015).</summary>
    LicenceUnclaimed,

    /// <summary>Cooperative: this instance holds a credential on the slot, but it is not the one the
    /// authority has attached. Every serving member of a slot carries the same seat token, so a
    /// mismatch is a genuine conflict (one of the members failed over to a different licence), not
    /// the other member having enrolled first.</summary>
    InstanceMismatch,

    /// <summary>Direct: the server could not reach ITS authority (DRAIN-021). Carries no lease;
    /// the direct node runs unbound while its own grace lease holds.</summary>
    PlatformUnreachable,

    /// <summary>Direct: the stored install token failed to decrypt where the node stores it
    /// (LOT2025). Separate from transport for the same reason the cooperative outcome is:
    /// the deployment fix differs (preserve SupportDir / reclaim), and the authority operator
    /// needs the relay line, not the device line, to recognise it as ours.</summary>
    PlatformUnreachableForToken
}

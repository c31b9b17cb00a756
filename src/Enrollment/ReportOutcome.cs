namespace TalroTix.Enrollment;

/// <summary>
/// The single disposition rule for an outgoing report (DRAIN-012/B8): <see cref="Failed"/>
/// enters backoff or requests a fresh summary on success, <see cref="Sent"/> follows routine
/// cadence, and <see cref="CredentialRevoked"/> gates everything.
/// </summary>
public enum ReportOutcome
{
    /// <summary>Transport succeeded and the report was not rejected.</summary>
    Sent,

    /// <summary>Transport failure, or the credential in hand is no longer any summary key.</summary>
    Failed,

    /// <summary>The server rejected the report by identity (<c>SummaryResponse.EnrollmentRequired</c>).</summary>
    CredentialRevoked
}

namespace TalroTix.Capabilities;

/// <summary>
/// The ADR-021 two-tier tool-result format. <c>Concise</c> is the default: agent-legible
/// projections with opaque handles, no raw wire fields. <c>Detailed</c> adds the raw wire fields
/// and the originating route/command. AI-egress minimization (P3, no third party): the broker
/// returns the minimum the requester needs for a task; raw wire fields are an explicit opt-in.
/// </summary>
public enum ResponseFormat
{
    /// <summary>
    /// Concise is 0 so a default-initialised or omitted value gives the minimal projection, keeping
    /// raw wire fields opt-in.
    /// </summary>
    Concise = 0,
    Detailed = 1
}

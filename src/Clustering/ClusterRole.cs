namespace TalroTix.Clustering;

/// <summary>
/// Consensus role of the mesh. There is no sentinel node: every member
/// is capable of campaigning, and an election produces exactly one leader among
/// the INITIALIZED electorate.
/// </summary>
public enum ClusterRole
{
    /// <summary>Clustering disabled; no consensus layer is running.</summary>
    Standalone = 0,
    /// <summary>Following the elected leader.</summary>
    Follower = 1,
    /// <summary>Campaigning for election.</summary>
    Candidate = 2,
    /// <summary>Holds an unexpired lease; zero or one member at a time.</summary>
    Leader = 3
}

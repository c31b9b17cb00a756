namespace TalroTix.LOT;

/// <summary>
/// Authored placement policy for any single-owner entity (proposal section 6;
/// project authoring, not hand-edited topology). Unplaced entities use the built-in
/// class default; authored policy may override.
/// </summary>
public enum LotPlacement
{
    /// <summary>Activate only where the owner has ingress/loaded transport or required keys.</summary>
    Ingress,
    /// <summary>Always activate where owner.</summary>
    Owner,
    /// <summary>Full mirror fan-out everywhere (rules, REST actions, agents).</summary>
    EveryNode
}

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Identifies an entity by kind and name.
/// </summary>
public readonly record struct LotEntityKey(string Kind, string Name);

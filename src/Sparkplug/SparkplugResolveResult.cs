namespace TalroTix.Sparkplug;

/// <summary>Metrics of a data frame after alias resolution.</summary>
public sealed class SparkplugResolveResult
{
  /// <summary>True when at least one metric carried no name and its alias could not be mapped.</summary>
  public bool AliasMapUnavailable { get; init; }
  /// <summary>
  /// Same count and order as the input frame's metrics; unresolved entries are kept with a null
  /// Name.
  /// </summary>
  public System.Collections.Generic.IReadOnlyList<SparkplugMetric> Metrics { get; init; } = [];
}

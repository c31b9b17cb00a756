/*
 * Holds a decoded Sparkplug payload: an optional timestamp and sequence number plus a list of
 * metrics, each with an optional name or alias, a data-type code, a null flag and a value.
 */
namespace TalroTix.Sparkplug;

/// <summary>Decoded Sparkplug metric: value is a primitive or SparkplugDataSet/SparkplugTemplate</summary>
public sealed record SparkplugMetric
{
  public string?    Name      { get; init; }
  /// <summary>
  /// A data frame may carry only the alias; SparkplugStateStore.ResolveData fills in Name from the
  /// alias map recorded at birth.
  /// </summary>
  public ulong?     Alias     { get; init; }
  public uint       DataType  { get; init; }
  public ulong?     Timestamp { get; init; }
  public bool       IsNull    { get; init; }
  public object?    Value     { get; init; }
}
/// <summary>Decoded Sparkplug payload header + metrics</summary>
public sealed class SparkplugPayload
{
  public ulong?                            Timestamp { get; init; }
  public System.Collections.Generic.IReadOnlyList<SparkplugMetric> Metrics   { get; init; } = [];
  public ulong?                            Seq       { get; init; }
}

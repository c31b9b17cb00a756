using System.Collections.Concurrent;

namespace TalroTix.Sparkplug;

/// <summary>
/// Per-identity alias catalogue. Sparkplug lets a DBIRTH declare metrics by name and bind a numeric
/// alias to each; later terse DDATA frames then reference the metric by alias alone. This store
/// records the name-&gt;alias and alias-&gt;data-type maps from each identity&apos;s last DBIRTH so those
/// later frames can be resolved correctly.
/// </summary>
public sealed class SparkplugStateStore
{
  private readonly ConcurrentDictionary<SparkplugIdentity, BirthCatalogue> _births = new();
  private readonly ConcurrentDictionary<SparkplugIdentity, bool> _online = new();
  private readonly ConcurrentDictionary<SparkplugIdentity, string> _bdSeq = new();

  private sealed class BirthCatalogue
  {
    public Dictionary<ulong, string> NamesByAlias { get; } = new();
    public Dictionary<ulong, uint> TypesByAlias { get; } = new();
    public Dictionary<string, uint> TypesByName { get; } = new();
  }

  public void RecordBirth(SparkplugIdentity id, SparkplugPayload birth)
  {
    // A fresh catalogue replaces the old one wholesale, so aliases dropped from a later DBIRTH
    // stop resolving.
    var catalogue = new BirthCatalogue();
    foreach (var metric in birth.Metrics)
    {
      var hasName = !string.IsNullOrEmpty(metric.Name);
      // An alias without a name still records its type, so TryGetBirthDataType can answer for
      // alias-only metrics.
      if (metric.Alias is ulong alias)
      {
        if (hasName)
        {
          catalogue.NamesByAlias[alias] = metric.Name!;
        }
        // Unknown types are left out, so a lookup falls through to a by-name entry instead of
        // returning Unknown.
        if (metric.DataType != (uint)Org.Eclipse.Tahu.Protobuf.DataType.Unknown)
        {
          catalogue.TypesByAlias[alias] = metric.DataType;
        }
      }
      if (hasName && metric.DataType != (uint)Org.Eclipse.Tahu.Protobuf.DataType.Unknown)
      {
        catalogue.TypesByName[metric.Name!] = metric.DataType;
      }
    }
    _births[id] = catalogue;
    _online[id] = true;
    // The bdSeq of an NBIRTH tells the NDEATH of its session from that of an earlier one.
    if (BdSeq(birth) is string bdSeq) _bdSeq[id] = bdSeq; else _bdSeq.TryRemove(id, out _);
  }

  /// <summary>The scalar data type a DBIRTH declared for a named or aliased metric, if any.</summary>
  public bool TryGetBirthDataType(SparkplugIdentity id, string? name, ulong? alias, out uint dataType)
  {
    dataType = (uint)Org.Eclipse.Tahu.Protobuf.DataType.Unknown;
    if (!_births.TryGetValue(id, out var catalogue)) return false;
    // A type found by alias takes precedence over one found by name.
    if (alias is ulong a && catalogue.TypesByAlias.TryGetValue(a, out var byAlias))
    {
      dataType = byAlias;
      return true;
    }
    return !string.IsNullOrEmpty(name)
        && catalogue.TypesByName.TryGetValue(name!, out dataType);
  }

  public SparkplugResolveResult ResolveData(SparkplugIdentity id, SparkplugPayload data)
  {
    // A missing catalogue is allowed; alias-only metrics are then kept unnamed and the result is
    // flagged.
    _ = _births.TryGetValue(id, out var catalogue);
    var resolved = new List<SparkplugMetric>(data.Metrics.Count);
    var unresolved = false;

    foreach (var metric in data.Metrics)
    {
      // A name carried in the frame wins over any alias mapping and is passed through unchanged.
      if (!string.IsNullOrEmpty(metric.Name))
      {
        resolved.Add(metric);
        continue;
      }

      if (metric.Alias is ulong alias
          && catalogue != null
          && catalogue.NamesByAlias.TryGetValue(alias, out var name))
      {
        resolved.Add(metric with { Name = name });
        continue;
      }

      // The metric stays in the output unnamed so counts and order match the incoming frame.
      unresolved = true;
      resolved.Add(metric);
    }

    return new SparkplugResolveResult
    {
      Metrics = resolved,
      AliasMapUnavailable = unresolved
    };
  }

  /// <summary>
  /// Leaves the birth catalogue in place; only the online flag changes.
  /// </summary>
  public void SetOffline(SparkplugIdentity id) => _online[id] = false;

  /// <summary>True for a death whose bdSeq is not the one the identity's last birth carried.</summary>
  public bool IsStaleDeath(SparkplugIdentity id, SparkplugPayload death)
    => BdSeq(death) is string bdSeq && _bdSeq.TryGetValue(id, out var born) && bdSeq != born;

  private static string? BdSeq(SparkplugPayload payload)
    => payload.Metrics.FirstOrDefault(m => m.Name == SparkplugEdgePayloads.BdSeqMetricName)?.Value?.ToString();

  /// <summary>
  /// Identities never born or never recorded count as offline.
  /// </summary>
  public bool IsOnline(SparkplugIdentity id) => _online.TryGetValue(id, out var online) && online;
}

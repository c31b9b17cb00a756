namespace TalroTix.Sparkplug;

/// <summary>
/// Source-of-truth Sparkplug B topic. Payload type is fully determined by the message-type
/// segment (no book-keeping needed). Holds every segment of the inbound topic.
/// </summary>
public readonly record struct SparkplugTopic(
  string Namespace,    // always "spBv1.0" for valid frames
  string GroupId,
  string MessageType,  // NBIRTH | NDATA | NDEATH | NCMD | DBIRTH | DDATA | DDEATH | DCMD | STATE
  string EdgeNodeId,
  string? DeviceId)
{
  /// <summary>The write-once decoded root. Kept in step with <see cref="DecodedMetricTopic"/> and <see cref="DecodedStatusTopic"/>.</summary>
  public const string DecodedRoot = "sparkplug/decoded";

  /// <summary>Topic a synthesised copy of a metric is published to. Deliberately not the raw <c>spBv1.0/#</c> representation.</summary>
  public string DecodedMetricTopic(string metricName)
    => $"{DecodedIdentityRoot()}/{metricName}";

  /// <summary>Topic the decoded online/offline status is published to, alongside the synthesised metric topics.</summary>
  public string DecodedStatusTopic()
    => $"{DecodedIdentityRoot()}/$status";

  /// <summary>
  /// Node-level identities get no device segment, so node and device metrics sit at different
  /// depths.
  /// </summary>
  private string DecodedIdentityRoot()
    => DeviceId is null
      ? $"{DecodedRoot}/{GroupId}/{EdgeNodeId}"
      : $"{DecodedRoot}/{GroupId}/{EdgeNodeId}/{DeviceId}";

  /// <summary>
  /// Parse a topic string. Returns true only when the message looks like a Sparkplug frame
  /// — caller should fall through to the safe framing otherwise.
  /// </summary>
  public static bool TryParse(string topic, out SparkplugTopic result)
  {
    result = default;
    if (string.IsNullOrEmpty(topic)) return false;

    var parts = topic.Split('/');
    // Accepts 4 segments for node messages or 5 for device messages; STATE topics have 3 and are
    // rejected here.
    if (parts.Length < 4 || parts.Length > 5) return false;
    if (parts[0] != "spBv1.0") return false;
    if (parts[1].Length == 0) return false;       // group_id
    if (parts[3].Length == 0) return false;       // edge_node_id
    if (parts.Length == 5 && parts[4].Length == 0) return false;  // device_id

    // The message type is not checked against the known set; any non-empty or even empty segment
    // is accepted.
    var msgType = parts[2];
    var device  = parts.Length == 5 ? parts[4] : null;

    result = new SparkplugTopic(
      Namespace: parts[0],
      GroupId: parts[1],
      MessageType: msgType,
      EdgeNodeId: parts[3],
      DeviceId: device);
    return true;
  }
}

public static class SparkplugTopics
{
  public const string Namespace = "spBv1.0";

  public static string NodeBirth(string group, string node)            => $"{Namespace}/{group}/NBIRTH/{node}";
  public static string NodeData(string group, string node)             => $"{Namespace}/{group}/NDATA/{node}";
  public static string NodeDeath(string group, string node)            => $"{Namespace}/{group}/NDEATH/{node}";
  public static string NodeCommand(string group, string node)          => $"{Namespace}/{group}/NCMD/{node}";
  public static string DeviceBirth(string group, string node, string device)   => $"{Namespace}/{group}/DBIRTH/{node}/{device}";
  public static string DeviceData(string group, string node, string device)    => $"{Namespace}/{group}/DDATA/{node}/{device}";
  public static string DeviceDeath(string group, string node, string device)   => $"{Namespace}/{group}/DDEATH/{node}/{device}";
  public static string DeviceCommand(string group, string node, string device) => $"{Namespace}/{group}/DCMD/{node}/{device}";
  /// <summary>
  /// Namespace is written out rather than using the constant, so both must be changed together.
  /// </summary>
  public static string HostState(string host)                          => $"spBv1.0/STATE/{host}";
}

namespace TalroTix.Sparkplug;

/// <summary>Identifies an edge node, or a device beneath it when <see cref="DeviceId"/> is set.</summary>
public readonly record struct SparkplugIdentity(
  string GroupId,
  string EdgeNodeId,
  string? DeviceId);

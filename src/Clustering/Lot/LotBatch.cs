using System.Text.Json;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// One change to the cluster's LoT definitions: the entities to write and the keys to remove,
/// the request it was made under, and the committed version it was computed against.
/// </summary>
public sealed class LotBatch
{
    public LotBatch(IEnumerable<LotEntity> upserts, IEnumerable<LotEntityKey> deletes, Guid? requestId = null, long? baseVersion = null)
    {
        Upserts = upserts.ToList();
        Deletes = deletes.ToList();
        RequestId = requestId;
        BaseVersion = baseVersion;
    }

    public IReadOnlyList<LotEntity> Upserts { get; }
    public IReadOnlyList<LotEntityKey> Deletes { get; }
    /// <summary>Names the change, so a retried or deposed-leader commit is recognized later.</summary>
    public Guid? RequestId { get; }
    /// <summary>The committed version the batch was diffed from; null applies it on any version.</summary>
    public long? BaseVersion { get; }

    public bool IsEmpty => Upserts.Count == 0 && Deletes.Count == 0;

    public LotBatch WithRequestId(Guid requestId) => new(Upserts, Deletes, requestId, BaseVersion);

    public LotBatch WithBaseVersion(long baseVersion) => new(Upserts, Deletes, RequestId, baseVersion);
}

/// <summary>
/// Wraps a <see cref="LotBatch"/> in a <see cref="ClusterCommand"/> for the metadata log.
/// </summary>
public static class LotBatchCommand
{
    public const string CommandName = "cluster.lot-batch";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static ClusterCommand Wrap(LotBatch batch) => new()
    {
        Command = CommandName,
        Argument = JsonSerializer.Serialize(new Wire
        {
            RequestId = batch.RequestId,
            BaseVersion = batch.BaseVersion,
            Upserts = batch.Upserts.Select(LotEntityDto.From).ToList(),
            Deletes = batch.Deletes.Select(k => new LotEntityDto { Kind = k.Kind, Name = k.Name }).ToList(),
        }, JsonOptions),
    };

    public static bool IsLotBatch(ClusterCommand? command)
        => string.Equals(command?.Command, CommandName, StringComparison.Ordinal);

    /// <summary>null when the command carries no argument, cannot be read, or has an unreadable line.</summary>
    public static LotBatch? Unwrap(ClusterCommand? command)
    {
        if (string.IsNullOrEmpty(command?.Argument)) return null;
        try
        {
            var wire = JsonSerializer.Deserialize<Wire>(command.Argument, JsonOptions);
            if (wire == null) return null;

            var upserts = wire.Upserts.Select(d => d?.ToEntity()).ToList();
            if (upserts.Any(e => e == null)) return null;
            if (wire.Deletes.Any(d => d == null || string.IsNullOrEmpty(d.Kind) || string.IsNullOrEmpty(d.Name))) return null;

            return new LotBatch(
                upserts.Select(e => e!),
                wire.Deletes.Select(d => new LotEntityKey(d.Kind!, d.Name!)),
                wire.RequestId,
                wire.BaseVersion);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed class Wire
    {
        public Guid? RequestId { get; set; }
        public long? BaseVersion { get; set; }
        public List<LotEntityDto> Upserts { get; set; } = new();
        public List<LotEntityDto> Deletes { get; set; } = new();
    }
}

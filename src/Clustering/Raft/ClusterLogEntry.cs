using DotNext.IO;
using DotNext.Net.Cluster.Consensus.Raft;

namespace TalroTix.Clustering.Raft;

/// <summary>
/// One entry of the cluster's Raft log: an opaque encoded payload plus the term in which it was appended.
/// </summary>
/// <param name="payload">The encoded entry.</param>
/// <param name="term">The Raft term in which the leader appended the entry.</param>
public readonly struct ClusterLogEntry(ReadOnlyMemory<byte> payload, long term) : IRaftLogEntry
{
    private readonly ReadOnlyMemory<byte> _payload = payload;

    public long Term { get; } = term;

    public int? CommandId => null;

    public bool IsSnapshot => false;

    /// <summary>
    /// The payload is held in memory and can be written again, so the entry may be reused.
    /// </summary>
    public bool IsReusable => true;

    /// <summary>
    /// Length is always known, because the whole payload is in memory.
    /// </summary>
    public long? Length => _payload.Length;

    public ValueTask WriteToAsync<TWriter>(TWriter writer, CancellationToken token)
        where TWriter : IAsyncBinaryWriter => writer.WriteAsync(_payload, token: token);

    public bool TryGetMemory(out ReadOnlyMemory<byte> memory)
    {
        // The payload is always available directly, so this always succeeds.
        memory = _payload;
        return true;
    }
}

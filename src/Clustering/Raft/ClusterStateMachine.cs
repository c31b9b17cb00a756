using System.Buffers;
using System.Collections.Concurrent;
using System.Text.Json;
using DotNext.Net.Cluster.Consensus.Raft.StateMachine;
using TalroTix.Clustering.Lot;
using TalroTix.Clustering.Partitioning;
using TalroTix.Commands;
using Serilog;

namespace TalroTix.Clustering.Raft;

/// <summary>
/// Applies the committed <see cref="ClusterCommand"/>s of the Raft log, in log order, to the
/// registries they belong to: the partition map, LoT definitions, ownership, sessions, start-up
/// claims and the licence activation. Every member applies the same sequence, so every member ends
/// in the same state. The registries are in memory and rebuilt from the log at start; no snapshot
/// is taken.
/// </summary>
internal sealed class ClusterStateMachine : IStateMachine
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Callers on this node waiting for the apply result of a command they replicated.</summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<object?>> _waiting = new();

    private long _lastApplied;

    public long LastApplied => Interlocked.Read(ref _lastApplied);

    public ISnapshot? Snapshot => null;

    public ValueTask ReclaimGarbageAsync(long watermark, CancellationToken token) => ValueTask.CompletedTask;

    /// <summary>Registers a wait for the apply result of <paramref name="commandId"/>.</summary>
    public Task<object?> Expect(Guid commandId)
    {
        var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waiting[commandId] = tcs;
        return tcs.Task;
    }

    public void Forget(Guid commandId) => _waiting.TryRemove(commandId, out _);

    public static byte[] Encode(ClusterCommand command) => JsonSerializer.SerializeToUtf8Bytes(command, JsonOptions);

    public ValueTask<long> ApplyAsync(LogEntry entry, CancellationToken token)
    {
        // Configuration entries and the empty entry a new leader appends carry no command.
        if (!entry.IsConfiguration && entry.Length is not 0)
        {
            ClusterCommand? command = null;
            try
            {
                command = JsonSerializer.Deserialize<ClusterCommand>(ReadPayload(entry), JsonOptions);
            }
            catch (JsonException ex)
            {
                Log.Warning(ex, "Cluster: log entry {Index} is not a readable command; skipped.", entry.Index);
            }

            if (command != null)
            {
                object? result;
                try
                {
                    result = Dispatch(command);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Cluster: applying '{Command}' at log index {Index} failed.", command.Command, entry.Index);
                    result = new CommandResult { Success = false, Message = ex.Message };
                }

                if (_waiting.TryRemove(command.Id, out var waiter))
                    waiter.TrySetResult(result);
            }
        }

        Interlocked.Exchange(ref _lastApplied, entry.Index);
        return ValueTask.FromResult(entry.Index);
    }

    private static byte[] ReadPayload(LogEntry entry)
    {
        if (entry.TryGetPayload(out ReadOnlySequence<byte> sequence))
            return sequence.ToArray();

        var buffer = new ArrayBufferWriter<byte>();
        foreach (var segment in entry.GetPayload())
            buffer.Write(segment.Span);
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Applies one command. A refusal is a <see cref="CommandResult"/> with Success false, the
    /// same on every node; anything else is success.
    /// </summary>
    private static object? Dispatch(ClusterCommand command)
    {
        if (PartitionMapCommand.IsPartitionMap(command))
        {
            var map = PartitionMapCommand.Unwrap(command);
            if (map == null) return Refused("unreadable partition map");
            PartitionRegistry.Apply(map);
            return null;
        }

        if (LotBatchCommand.IsLotBatch(command))
        {
            var batch = LotBatchCommand.Unwrap(command);
            if (batch == null) return Refused("unreadable LoT batch");
            return LotDesiredStateRegistry.Instance.TryApply(batch, out var version, out var error)
                ? version
                : Refused(error ?? "the LoT batch was refused");
        }

        if (LotOwnershipCommand.IsLotOwnership(command))
        {
            var ownership = LotOwnershipCommand.Unwrap(command);
            if (ownership == null) return Refused("unreadable ownership map");
            return LotOwnershipRegistry.Instance.TryApply(ownership.Value.BaseVersion, ownership.Value.Map, out var version)
                ? version
                : Refused($"the ownership map was computed against v{ownership.Value.BaseVersion} but the cluster is at v{version}");
        }

        if (LotSessionCommand.IsSession(command))
        {
            var session = LotSessionCommand.Unwrap(command);
            if (session == null) return Refused("unreadable session");
            return LotSessionRegistry.Instance.TryApply(session.Value.BaseVersion, session.Value.Session, out var version)
                ? version
                : Refused($"the session was decided against v{session.Value.BaseVersion} but the cluster is at v{version}");
        }

        if (LotStartedCommand.IsLotStarted(command))
        {
            var claim = LotStartedCommand.Unwrap(command);
            if (claim == null) return Refused("unreadable start-up claim");
            return LotStartedRegistry.Instance.TryClaim(claim)
                ? LotStartedRegistry.Instance.Version
                : Refused($"'{claim.Name}' is already claimed for this session");
        }

        if (LicenseActivationCommand.IsLicenseActivation(command))
        {
            var activation = LicenseActivationCommand.Unwrap(command);
            if (activation == null) return Refused("unreadable licence activation");
            LicenseActivationRegistry.Apply(activation.ClusterActivationId, activation.Lid);
            return null;
        }

        Log.Debug("Cluster: no store handles committed command '{Command}'; skipped.", command.Command);
        return null;
    }

    private static CommandResult Refused(string message) => new() { Success = false, Message = message };
}

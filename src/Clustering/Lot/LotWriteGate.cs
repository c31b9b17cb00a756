using System;
using System.Collections.Generic;
using System.Threading;
using TalroTix.Commands;
using TalroTix.Things;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Replaceable gate on LoT definition writes. v0.8.2 ships a passthrough
/// <see cref="PassthroughLotWriteGate"/>; a later sub-release installs the clustered gate,
/// which routes the write through the leader and commits a versioned registry bump before
/// returning. Call sites (console, API, web) route through <see cref="LotWriteGate.Run"/> and
/// never call <see cref="ILotWriteGate.Execute"/> directly.
/// </summary>
public interface ILotWriteGate
{
    /// <summary>
    /// Executes a LoT definition write. The passthrough runs <paramref name="run"/> directly;
    /// the clustered gate lets the leader-side caller's <paramref name="run"/> execute on the
    /// leader, then publishes the new registry version.
    /// </summary>
    CommandResult Execute(CommandSpec spec, string? argument, string? user, Func<CommandResult> run);
}

/// <summary>
/// Default gate: runs the write immediately (single-node today). A clustered gate replaces
/// <see cref="LotWriteGate.Current"/>; no call site changes.
/// </summary>
public sealed class PassthroughLotWriteGate : ILotWriteGate
{
    public CommandResult Execute(CommandSpec spec, string? argument, string? user, Func<CommandResult> run) => run();
}

/// <summary>
/// Classifies LoT write commands and routes them through the installed <see cref="ILotWriteGate"/>.
/// Built-in routing commands (ROUTE / LOCALROUTE / REMOTEROUTE) are deliberately absent from
/// <see cref="DefinitionWrites"/> — they are managed service instances, not lot definitions.
/// </summary>
public static class LotWriteGate
{
    private static ILotWriteGate _current = new PassthroughLotWriteGate();

    /// <summary>
    /// The installed gate. Swapped once during single-threaded startup and by tests — always go
    /// through <see cref="Volatile"/> reads so every thread sees a fully-constructed gate
    /// rather than a reference whose publication order the runtime does not promise.
    /// </summary>
    public static ILotWriteGate Current
    {
        get => Volatile.Read(ref _current);
        // Assigning null installs a fresh passthrough, so Current is never null.
        set => Volatile.Write(ref _current, value ?? new PassthroughLotWriteGate());
    }

    /// <summary>Command names that mutate cluster-shared LoT definitions.</summary>
    public static bool IsLotDefinitionWrite(string? commandName) =>
        commandName is not null && DefinitionWrites.Contains(commandName);

    internal static readonly HashSet<string> DefinitionWrites = new(StringComparer.OrdinalIgnoreCase)
    {
        "AddAction", "RemoveAction", "RemoveAllActions", "DisableAction", "EnableAction",
        "AddModel", "RemoveModel", "RemoveAllModels",
        "AddRoute", "RemoveRoute", "RemoveAllRoutes", "DisableRoute", "EnableRoute",
        "AddRule", "RemoveRule", "RemoveAllProjectRules", "RestoreRules",
        "AddPython", "RemovePythonCode", "RemoveAllPythonScripts",
        "AddPanel", "RemovePanel", "AddTheme", "RemoveTheme", "RemoveAllThemes",
        "AddVisuFile", "UpdateVisuState",
        "AddThing", "RemoveThing",
        "LoadFolder", "AddProject", "RemoveProject", "LoadProject", "UnloadProject", "DuplicateProject", "ProjectCheckout", "ProjectPull",
    };

    /// <summary>
    /// Single LoT-write call site: skips the gate for dry-run AddThing (validate only), and routes
    /// everything else through <see cref="Current"/>. Non-definition commands keep the per-command
    /// <see cref="LotWriteSerializer"/> lock and run directly.
    /// </summary>
    public static CommandResult Run(CommandSpec spec, string? argument, string? user, Func<CommandResult> run)
    {
        // Dry runs skip both the lock and the gate, so validation never waits behind a write or
        // creates a version.
        if (IsDryRun(spec, argument))
        {
            return run(); // validation-only: no mutation, no cluster version bump
        }

        // Non-mutating commands skip the lock even when their name is on the list.
        Func<CommandResult> serialized = spec.MutatesState && LotWriteSerializer.IsSerialized(spec.CommandName)
            ? () => LotWriteSerializer.Run(run)
            : run;

        // Local-only writes such as AddAgent stop here: locked, but never sent to the gate or the
        // cluster.
        if (!spec.MutatesState || !IsLotDefinitionWrite(spec.CommandName))
        {
            return serialized();
        }

        // Serialise first so the clustered followers forward from behind any local write in
        // progress, then hand the already-serialised run to the gate, so two writes on one node
        // cannot interleave.
        return Current.Execute(spec, argument, user, serialized);
    }

    private static bool IsDryRun(CommandSpec spec, string? argument) =>
        string.Equals(spec.CommandName, "AddThing", StringComparison.OrdinalIgnoreCase)
        && ThingCommands.IsDryRun(argument);
}

/// <summary>Process-wide lock object for LoT writes.</summary>
public static class LotWriteLock
{
    public static readonly object Gate = new();
}

/// <summary>
/// Serialises the mutate-then-publish-to-cluster step on its own <see cref="Gate"/>.
/// Runtime-behaviour commands (READTAG, WRITETAG, READMEMORY, GETVARS, SQL, USERADD, CONFIG …)
/// are intentionally absent from <see cref="LocalOnlyWrites"/> — they stay un-gated because
/// serialising the event loop would cost real throughput.
/// </summary>
public static class LotWriteSerializer
{
    private static readonly object Gate = new();

    /// <summary>True when the current thread already holds <see cref="Gate"/> (re-entrancy probe).</summary>
    public static bool IsHeldByCurrentThread => Monitor.IsEntered(Gate);

    /// <summary>True when <paramref name="commandName"/> mutates LoT definitions that feed a cluster bump.</summary>
    public static bool IsSerialized(string? commandName)
    {
        if (commandName is null)
        {
            return false;
        }
        // Every definition write is serialised, plus the local-only list, so the two lists
        // together decide who takes the lock.
        return LotWriteGate.IsLotDefinitionWrite(commandName) || LocalOnlyWrites.Contains(commandName);
    }

    internal static readonly HashSet<string> LocalOnlyWrites = new(StringComparer.OrdinalIgnoreCase)
    {
        "AddAgent", "RemoveAgent", "DisableAgent", "EnableAgent", "RefreshVisu",
    };

    /// <summary>
    /// Runs <paramref name="write"/> under <see cref="Gate"/> so concurrent writers cannot
    /// interleave their journal append, apply, and persist steps. The lock is taken around the
    /// forward as well (see <see cref="LotWriteGate.Run"/>): a follower's write is serialised
    /// against the writes it is about to forward to.
    /// </summary>
    public static T Run<T>(Func<T> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        // Monitor locks are re-entrant, so a write that nests another serialised write on the same
        // thread does not deadlock.
        lock (Gate)
        {
            return write();
        }
    }
}

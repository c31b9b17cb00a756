using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Projects;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Single implicit write regime for clustered nodes: the public spec, its admitting
/// principal, and the effective argument are carried through to the executor without
/// reparsing CLI text.
///
/// Engaged only on the CLI parse path that reaches ICommandGate.Execute
/// (ParseType.Unknown). Structured .lot auto-enqueue sites bypass this gate.
/// </summary>
public interface ILotWriteGate
{
    /// <summary>
    /// Runs <paramref name="run"/> for the admitted <paramref name="spec"/> with its
    /// effective <paramref name="argument"/> under <paramref name="user"/> and returns the
    /// command result.
    /// </summary>
    CommandResult Execute(CommandSpec spec, string? argument, string? user, Func<CommandResult> run);
}

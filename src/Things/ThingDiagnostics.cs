using TalroTix.Commands;
using TalroTix.Rules;

namespace TalroTix.Things;

/// <summary>
/// Request to preflight the creation of one complete Thing Lot.
/// </summary>
/// <param name="Plans">One plan per requested unit.</param>
/// <param name="User">Principal whose ordinary ACLs are the update authority.</param>
/// <param name="ClientId">Requesting client.</param>
/// <param name="Surface">Command surface the request arrives through.</param>
public sealed record ThingPreflightRequest(
    IReadOnlyList<ThingPlan> Plans,
    string User,
    string ClientId,
    CommandSurfaces Surface)
{
    /// <summary>
    /// Existing named Lots this create intentionally overwrites.
    /// </summary>
    public IReadOnlySet<string> CreateLotTargets { get; init; }
}

/// <summary>
/// The executable command surface a command description may document.
/// </summary>
public sealed record ThingCommandInfo(
    string Token,
    OperationType Permission,
    CommandSurfaces Surfaces,
    string? ExclusionReason);

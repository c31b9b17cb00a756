using TalroTix.LOT;

namespace TalroTix.Routes;

/// <summary>
/// One decision about what a settings save needs from the running broker.
/// </summary>
/// <param name="Action">What the running broker has to do.</param>
/// <param name="Fresh">The route provider to apply, when there is one.</param>
/// <param name="Settings">Settings this dispatch applies.</param>
internal sealed record SettingReloadPlan(
    SettingReloadAction Action,
    RouteProvider? Fresh,
    IReadOnlyList<string> Settings)
{
    /// <summary>
    /// Shared empty plan with no action, no provider and no settings; callers can use it instead of
    /// building a fresh empty one.
    /// </summary>
    public static readonly SettingReloadPlan Nothing = new(
        SettingReloadAction.None, null, Array.Empty<string>());
}

namespace TalroTix.Capabilities;

/// <summary>
/// The Core-side view of an action's last failure vocabulary:
/// the generic state Core's errors tier returns when an action's <c>allabouterrors</c>
/// pseudo-property published. Core owns no domain type for it (the action holds it as
/// <c>object</c>), so the agent error tier carries it opaquely, unwrapping to the wire shape
/// the lens returns whole; the composition root's executor produces it
/// (<c>BrokerCommandExecutor</c>), keeping Core ignorant of LOT.
/// </summary>
public interface IActionErrorSource
{
    /// <summary>
    /// The action's retained failure state, or <c>null</c> when it never failed (or the
    /// property never published). Throws the command surface's <c>CommandFailure</c> when
    /// <paramref name="actionName"/> is unknown.
    /// </summary>
    object GetAllErrors(string actionName);
}

namespace TalroTix.Licensing;

/// <summary>
/// Where the broker stands in its activation lifecycle (see <see cref="BrokerActivation.Evaluate"/>): a licence in
/// force or a past licence (Licensed), registered with the platform (Free), inside the first-start window
/// (Unactivated), or past it unregistered (Blocked).
/// </summary>
public enum ActivationState
{
    Licensed,
    Free,
    Unactivated,
    Blocked
}

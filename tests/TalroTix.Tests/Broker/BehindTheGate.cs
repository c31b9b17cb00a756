using TalroTix.Licensing;

namespace TalroTix.Tests.Broker;

/// <summary>
/// Keeps the shared in-process broker behind the activation gate for the length of a test. LicenseManager.ResetForTests
/// alone lasts only until the next PublishLicenseStatus (SendInformation runs it every few seconds), which re-evaluates
/// the fresh install as Blocked; the code's own hook BrokerActivation.RecordSeedForTests gives the loaded record the
/// first-start window (Unactivated, not blocked), as an upgraded install has.
/// </summary>
internal static class BehindTheGate
{
    public static void Enter()
    {
        BrokerActivation.RecordSeedForTests = r => r.UpgradeGrace = true;
        if (LicenseManager.IsMqttBlocked || LicenseManager.CurrentActivationState == ActivationState.Blocked)
            LicenseManager.ResetForTests();
    }
}

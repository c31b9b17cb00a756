/*
 * Holds the broker's activation history, with each property mapped to a fixed JSON key by
 * Newtonsoft attributes.
 */
using Newtonsoft.Json;

namespace TalroTix.Licensing;

/// <summary>The broker's stored activation history.</summary>
internal sealed class ActivationRecord
{
    [JsonProperty("firstStartedAt")]
    public DateTime FirstStartedAtUtc { get; set; }

    [JsonProperty("everLicensed")]
    public bool EverLicensed { get; set; }

    [JsonProperty("licensedAt")]
    public DateTime? LicensedAtUtc { get; set; }

    /// <summary>
    /// WatchRunningBrokerAsync treats this or EverLicensed as activated, preferring the Free label
    /// when this is set.
    /// </summary>
    [JsonProperty("everEnrolled")]
    public bool EverEnrolled { get; set; }

    [JsonProperty("enrolledAt")]
    public DateTime? EnrolledAtUtc { get; set; }

    [JsonProperty("upgradeGrace")]
    public bool UpgradeGrace { get; set; }

    [JsonProperty("installId")]
    public string? InstallId { get; set; }

    [JsonProperty("mac")]
    public string? Mac { get; set; }
}

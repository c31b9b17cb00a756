/*
 * Runs all broker config writes made here under one shared lock, so read-modify-write patches and
 * full replacements don't interleave. Patch reads the persisted config, applies the caller's
 * change and writes it back, while Replace writes a whole object as given. UnderLock lets other
 * code run its work under the same lock.
 */
using TalroTix.Station;

namespace TalroTix.MQTT;

internal static class BrokerConfigWriter
{
    private static readonly object Gate = new();

    internal static T UnderLock<T>(Func<T> work)
    {
        lock (Gate) return work();
    }

    internal static void UnderLock(Action work)
    {
        lock (Gate) work();
    }

    internal static string? Patch(string configPath, Action<MqttServiceConfiguration> patch, bool withBackup = true,
        MqttServiceConfiguration? fallback = null)
    {
        ArgumentNullException.ThrowIfNull(patch);

        lock (Gate)
        {
            var read = ConfigNewHandler.ReadPersistedDetailed(configPath);
            MqttServiceConfiguration current;

            // Ok edits the stored config. Missing starts from a copy of fallback, or a new
            // default, so the patch never changes the caller's fallback object. Any other status
            // returns null without writing.
            switch (read.Status)
            {
                case ConfigNewHandler.PersistedConfigStatus.Ok:
                    current = read.Config!;
                    break;
                case ConfigNewHandler.PersistedConfigStatus.Missing:
                    current = Clone(fallback ?? new MqttServiceConfiguration());
                    break;
                default:
                    Serilog.Log.Error(
                        "Broker config at {Path} (or its .bak) exists but could not be read; refusing to write so a recoverable file is not clobbered", configPath);
                    return null;
            }

            patch(current);
            return StationRuntime.CreateOrUpdateConfig(current, configPath, withBackup, false);
        }
    }

    internal static string? Replace(string configPath, object fullConfig, bool withBackup)
    {
        lock (Gate)
            return StationRuntime.CreateOrUpdateConfig(fullConfig, configPath, withBackup, false);
    }

    /// <summary>
    /// This makes a deep copy by a JSON round trip, and a null deserialization result falls back to
    /// a fresh default.
    /// </summary>
    private static MqttServiceConfiguration Clone(MqttServiceConfiguration source)
    {
        string json = Newtonsoft.Json.JsonConvert.SerializeObject(source);
        return Newtonsoft.Json.JsonConvert.DeserializeObject<MqttServiceConfiguration>(json) ?? new MqttServiceConfiguration();
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Helpers;
using TalroTix.Station;

namespace TalroTix.MQTT
{
    /// <summary>
    /// Applies the retained <c>$SYS/Config/New</c> payload. A sender may send the whole configuration or
    /// just one field (see <see cref="ConfigPayloadMerge"/>).
    /// </summary>
    /// <remarks>
    /// <para>
    /// A sender may omit a field, and what gets persisted is built from the full current configuration
    /// rather than from whatever arrived.
    /// </para>
    /// <para>
    /// After the merge the result is re-validated as a whole (<c>Validate</c> plus the configuration's own
    /// creation-error list) before anything is persisted.
    /// </para>
    /// <para>
    /// The outcome is returned rather than logged and published here: the caller owns both, and keeping
    /// this type free of them lets it be exercised without a running broker.
    /// </para>
    /// </remarks>
    internal static class ConfigNewHandler
    {
        /// <summary>
        /// The outcome of applying a payload. <see cref="LoggablePayload"/> is the payload with secrets
        /// masked - the only form that may reach the log.
        /// </summary>
        internal sealed record Outcome(
            bool Success,
            string Action,
            string Description,
            string ConfigData,
            string? LoggablePayload);

        /// <summary>
        /// Serializes every Apply call in the process, so one payload's read of the stored file
        /// can't see another payload's half-finished save; it does not guard against writers
        /// outside this class.
        /// </summary>
        private static readonly object Gate = new();

        /// <summary>
        /// Merges <paramref name="payload"/> onto the persisted configuration (falling back to
        /// <paramref name="live"/>) and - only when the result is complete and valid - persists it.
        /// </summary>
        internal static Outcome Apply(string? payload, string configPath, MqttServiceConfiguration live)
        {
            // Read-merge-write below; the lock keeps one payload's save from interleaving with another's
            // read of the file.
            lock (Gate)
            {
                return ApplyLocked(payload, configPath, live);
            }
        }

        private static Outcome ApplyLocked(string? payload, string configPath, MqttServiceConfiguration live)
        {
            // Masked before anything else so that even a payload that fails to parse still has a
            // loggable form; a null payload becomes an empty string here and in the merge.
            string? loggable = MqttService.MaskConfigSecretsInJson(payload ?? string.Empty);

            // Merge over the persisted configuration, not over what is running in memory: a field the
            // sender omits has to keep whatever is on disk.
            MqttServiceConfiguration current = ReadPersisted(configPath) ?? live ?? new MqttServiceConfiguration();
            // A null or empty payload reaches the merge as an empty string and comes back as a
            // JSON parse error, not as an empty patch.
            ConfigPayloadMerge.Result merge = ConfigPayloadMerge.MergeOntoCurrent(payload ?? string.Empty, current);
            if (!merge.Ok)
            {
                // No merged configuration exists yet, so ConfigData is empty rather than a summary
                // of the active settings.
                return new Outcome(false, "ConfigValidation",
                    "Bad Config: " + string.Join("; ", merge.Errors) + IgnoredNote(merge), "", loggable);
            }

            MqttServiceConfiguration configuration = merge.Config!;
            // Runs after the merge so that a secret the sender sent back in masked form is
            // replaced by the value from the configuration the merge started from, rather than
            // being saved as the mask.
            MqttService.RestoreMaskedConfigSecrets(configuration, current);

            // Only listener and login settings go into ConfigData, so this summary never carries a
            // secret and can be returned even when validation fails.
            string activeConfigJson = JsonConvert.SerializeObject(new
            {
                configuration.AnonymousLogin,
                configuration.FullDebugLog,
                configuration.Port,
                configuration.TlsPort,
                configuration.WebsocketPort,
                configuration.WebsocketPortTls,
                configuration.BindIPForMQTT,
                configuration.BindIPForMQTTwithTls,
                configuration.BindIpForWebSockets,
                configuration.BindIpForWebSocketsTls
            });

            // The whole-object floor first, then each section the payload touched validating itself.
            var errors = new List<string>(configuration.GetConfigCreationErrors());
            // A section is checked only when the payload named it at the top level, so a stored
            // section that is already invalid does not block an unrelated one-field update.
            if (merge.TouchedFields.Contains("Cluster") && configuration.Cluster != null)
            {
                errors.AddRange(configuration.Cluster.Validate());
            }
            if (merge.TouchedFields.Contains("Mcp") && configuration.Mcp != null)
            {
                errors.AddRange(configuration.Mcp.Validate());
            }
            if (merge.TouchedFields.Contains("Oidc") && configuration.Oidc != null)
            {
                // The flag is true only when enrollment is enabled and no BoundOrg is set; what
                // Oidc.Validate does with it is decided there.
                errors.AddRange(configuration.Oidc.Validate(
                    configuration.Enrollment is { Enabled: true } && string.IsNullOrWhiteSpace(configuration.Oidc.BoundOrg)));
            }

            // Any error at all stops the save, so the stored file is never replaced by a
            // configuration that failed a check.
            if (errors.Count > 0)
            {
                return new Outcome(false, "ConfigValidation",
                    "Bad Config: " + string.Join("; ", errors) + IgnoredNote(merge), activeConfigJson, loggable);
            }

            try
            {
                // A null return is treated as a failed write, and the message tells the caller the
                // stored configuration was not changed.
                if (StationRuntime.CreateOrUpdateConfig(configuration, configPath, apply: true) == null)
                {
                    return new Outcome(false, "CreateOrUpdateConfig",
                        "Config could not be written; the stored configuration was left as it was",
                        activeConfigJson, loggable);
                }
            }
            catch (Exception exception)
            {
                // A thrown exception is reported through exception.Message only, so the caller's
                // log never sees the configuration values.
                return new Outcome(false, "CreateOrUpdateConfig",
                    "Config could not be written: " + exception.Message, activeConfigJson, loggable);
            }

            return new Outcome(true, "CreateOrUpdateConfig",
                "Config successfully created/updated" + IgnoredNote(merge), activeConfigJson, loggable);
        }

        /// <summary>
        /// Unknown properties are recorded rather than silently dropped so a payload that carried a field
        /// the configuration does not know is still visible in the result.
        /// </summary>
        private static string IgnoredNote(ConfigPayloadMerge.Result merge)
            => merge.IgnoredFields.Count == 0
                ? ""
                : " (ignored unknown fields: " + string.Join(", ", merge.IgnoredFields) + ")";

        /// <summary>
        /// Reads the stored configuration, falling back to its <c>.bak</c> backup; null when neither can be read.
        /// </summary>
        internal static MqttServiceConfiguration? ReadPersisted(string configPath)
        {
            // The backup sits beside the file with the same base name and a .bak extension; for
            // example "cfg/station.json" gives "cfg/station.bak".
            string? backupPath = Path.Combine(
                Path.GetDirectoryName(configPath) ?? "",
                Path.GetFileNameWithoutExtension(configPath) + ".bak");

            // The main file is tried first, then the backup. A missing, unreadable or empty
            // candidate moves on to the next one, and if both fail the method returns null.
            foreach (string candidate in new[] { configPath, backupPath })
            {
                try
                {
                    if (!File.Exists(candidate))
                    {
                        continue;
                    }

                    AssetRuntimeConfiguration? assetRuntime = StationRuntime.ReadFromJsonFile<AssetRuntimeConfiguration>(candidate);
                    if (assetRuntime?.config == null)
                    {
                        continue;
                    }

                    MqttServiceConfiguration? parsed = JsonConvert
                        .DeserializeObject<MqttServiceConfiguration>(assetRuntime.config.ToString());
                    if (parsed == null)
                    {
                        continue;
                    }

                    // The warning is logged only when the backup was used, because the merge then
                    // runs over settings that may be older than the main file.
                    if (candidate != configPath)
                    {
                        Serilog.Log.Warning("Config/New: {Path} could not be read; merging onto its backup", configPath);
                    }

                    return parsed;
                }
                catch (Exception exception)
                {
                    // The candidate is logged and the loop goes on to the next one, so an
                    // exception here never reaches Apply.
                    Serilog.Log.Warning(exception, "Config/New: stored configuration {Path} could not be read", candidate);
                }
            }

            return null;
        }
    }
}

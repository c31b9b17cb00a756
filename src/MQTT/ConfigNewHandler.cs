using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Serilog;
using TalroTix.Enrollment;
using TalroTix.Helpers;
using TalroTix.Station;

namespace TalroTix.MQTT;

/// <summary>
/// <c>Config/New</c> patches the stored broker configuration.
///
/// The payload is merged onto the configuration already on disk, so a caller
/// only sends the fields it wants to change and everything else is preserved.
///
/// <c>AnonymousLogin</c> is also applied to the running node; a peer that
/// holds the same stored file picks the value up when it restarts. Every other
/// field waits for a restart.
/// </summary>
internal static class ConfigNewHandler
{
    internal sealed record Outcome(bool Success, string Action, string Description, string ConfigData,
        string LoggablePayload, bool LiveConfigChanged = false);

    internal static Outcome Apply(string payload, string configPath, MqttServiceConfiguration? live)
    {
        // The whole read, merge, validate and write runs under the writer's lock, so two
        // concurrent requests cannot each merge onto the same old file and lose one another's
        // changes.
        return BrokerConfigWriter.UnderLock(() => ApplyLocked(payload, configPath, live));
    }

    private static Outcome ApplyLocked(string payload, string configPath, MqttServiceConfiguration? live)
    {
        // The masked copy is what every outcome carries for logging, including failures, so the
        // raw payload with its secrets is never the loggable form.
        string masked = MqttService.MaskConfigSecretsInJson(payload ?? string.Empty);

        // Read with a status rather than a plain null, because a missing file may be written fresh
        // but an unreadable one must not be.
        PersistedConfigRead persisted = ReadPersistedDetailed(configPath);
        if (persisted.Status == PersistedConfigStatus.Unreadable)
        {
            // Say so and stop, rather than writing the merge onto defaults and
            // clobbering a file someone could still recover from the backup.
            Log.Error("Config/New: {Path} (or its .bak) exists but could not be read; " +
                      "refusing to write so a recoverable file is not clobbered", configPath);
            return new Outcome(false, "CreateOrUpdateConfig",
                "Config could not be read from disk; the stored configuration was left as it was",
                "", masked);
        }

        // Merge onto what is on disk, so a caller that sends a partial object
        // changes those fields and leaves the rest untouched. When nothing is
        // stored yet, the running configuration is the fallback.
        MqttServiceConfiguration current = persisted.Config ?? live ?? new MqttServiceConfiguration();

        // Merge failures (bad JSON, a non-object, a null listener field, an unconvertible value)
        // stop here, before any subsystem validation or write.
        ConfigPayloadMerge.Result merged = ConfigPayloadMerge.MergeOntoCurrent(payload ?? string.Empty, current);
        if (!merged.Ok)
        {
            return new Outcome(false, "ConfigValidation",
                "Bad Config: " + string.Join("; ", merged.Errors) + IgnoredNote(merged),
                "", masked);
        }

        // Ok guarantees Config is non-null, so the null-forgiving operator holds.
        MqttServiceConfiguration next = merged.Config!;

        // Fields that came back masked ("***hidden***") mean "unchanged" and
        // must never overwrite the real secret with the mask.
        MqttService.RestoreMaskedConfigSecrets(next, current);

        // Only the listener and login fields are echoed back as the change summary; secrets and
        // nested sections stay out of it.
        string changes = JsonConvert.SerializeObject(new
        {
            next.AnonymousLogin,
            next.FullDebugLog,
            next.Port,
            next.TlsPort,
            next.WebsocketPort,
            next.WebsocketPortTls,
            next.BindIPForMQTT,
            next.BindIPForMQTTwithTls,
            next.BindIpForWebSockets,
            next.BindIpForWebSocketsTls
        });

        // Subsystem rules only run for the sections the payload touched.
        var validationErrors = new List<string>(next.GetConfigCreationErrors());
        // Sections the payload did not touch are not re-validated, so an already stored section
        // that fails current rules does not block an unrelated change.
        if (merged.TouchedFields.Contains("Cluster") && next.Cluster is not null)
            validationErrors.AddRange(next.Cluster.Validate());
        if (merged.TouchedFields.Contains("Mcp") && next.Mcp is not null)
            validationErrors.AddRange(next.Mcp.Validate());
        if (merged.TouchedFields.Contains("LotRuntime") && next.LotRuntime is not null)
            validationErrors.AddRange(next.LotRuntime.Validate());
        if (merged.TouchedFields.Contains("Oidc") && next.Oidc is not null)
            validationErrors.AddRange(
                next.Oidc.Validate(next.Enrollment is { Enabled: true } && string.IsNullOrWhiteSpace(next.Oidc.BoundOrg)));

        if (validationErrors.Count > 0)
        {
            return new Outcome(false, "ConfigValidation",
                "Bad Config: " + string.Join("; ", validationErrors) + IgnoredNote(merged),
                changes, masked);
        }

        try
        {
            // A null result from Replace means nothing was written; it is reported the same way as
            // a thrown failure, and the live node is left untouched in both cases.
            if (BrokerConfigWriter.Replace(configPath, next, true) is null)
            {
                return new Outcome(false, "CreateOrUpdateConfig",
                    "Config could not be written; the stored configuration was left as it was",
                    changes, masked);
            }
        }
        catch (Exception ex)
        {
            return new Outcome(false, "CreateOrUpdateConfig",
                "Config could not be written: " + ex.Message,
                changes, masked);
        }

        string liveNote = "";
        bool liveChanged = false;
        // Hot-apply runs only after a successful write, so the running node never holds a value
        // that is not also stored.
        if (live is not null && merged.TouchedFields.Contains(nameof(MqttServiceConfiguration.AnonymousLogin)))
        {
            live.AnonymousLogin = next.AnonymousLogin;
            // Hardening runs after the assignment and may turn anonymous login back off while OIDC
            // is active, which is why the note compares live and stored afterwards.
            live.HardenForOidc();
            liveChanged = true;
            liveNote = BuildAnonymousHotApplyNote(live, next, merged.TouchedFields);
        }

        return new Outcome(true, "CreateOrUpdateConfig",
            "Config successfully created/updated" + IgnoredNote(merged) + liveNote,
            changes, masked, liveChanged);
    }

    /// <summary>
    /// Tell the caller which requested changes actually applied to the running
    /// node and which are still waiting for a restart. A silent success would
    /// hide the restart requirement, and a restart requirement would hide a
    /// change that took effect immediately.
    /// </summary>
    private static string BuildAnonymousHotApplyNote(MqttServiceConfiguration live,
        MqttServiceConfiguration stored, IReadOnlySet<string> touched)
    {
        var parts = new List<string>();

        // Equal values mean hardening let the requested value through; a difference means
        // hardening overrode it on this node.
        if (live.AnonymousLogin == stored.AnonymousLogin)
            parts.Add("AnonymousLogin applied to the running broker on this node");
        else
            parts.Add(
                "AnonymousLogin left off on the running broker on this node because OIDC is enabled; " +
                "the stored value takes effect after a restart when OIDC is off");

        // The change applies to new connects only; existing anonymous
        // sessions are not disconnected.
        parts.Add("existing anonymous clients stay connected until they reconnect");

        // OIDC is enabled in the stored file but not yet on the running node.
        if (touched.Contains(nameof(MqttServiceConfiguration.Oidc))
            && stored.Oidc is { Enabled: true }
            && (live.Oidc is not { Enabled: true })
            && live.AnonymousLogin)
        {
            parts.Add("OIDC changes still need a restart, so live anonymous login may stay on until then");
        }

        // Every other touched top-level field still waits for a restart; ordinal ordering keeps
        // the message stable between calls.
        var pending = touched
            .Where(f => f != nameof(MqttServiceConfiguration.AnonymousLogin))
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();
        // Zero pending fields adds nothing, one uses the singular form and several are joined with
        // commas.
        if (pending.Count == 1)
            parts.Add(pending[0] + " still needs a restart");
        else if (pending.Count > 1)
            parts.Add(string.Join(", ", pending) + " still need a restart");

        return " (" + string.Join("; ", parts) + ")";
    }

    private static string IgnoredNote(ConfigPayloadMerge.Result merge)
    {
        return merge.IgnoredFields.Count == 0
            ? ""
            : " (ignored unknown fields: " + string.Join(", ", merge.IgnoredFields) + ")";
    }

    /// <summary>
    /// The current stored configuration, without changing anything on disk.
    /// Returns <c>null</c> when no configuration can be read.
    /// </summary>
    internal static MqttServiceConfiguration? ReadPersisted(string configPath)
    {
        PersistedConfigRead read = ReadPersistedDetailed(configPath);
        return read.Status == PersistedConfigStatus.Ok ? read.Config : null;
    }

    /// <summary>
    /// Whether the stored configuration could be read, and what it contains.
    ///
    /// A read that returns a fresh default configuration looks exactly like a
    /// well-formed one, and <c>merge onto defaults and overwrite</c> then
    /// clobbers a file that someone could still recover from the backup.
    /// <see cref="PersistedConfigStatus.Unreadable"/> is the state that
    /// must never silently become a write.
    /// </summary>
    internal enum PersistedConfigStatus
    {
        /// <summary>A configuration was read from the file or its backup.</summary>
        Ok,

        /// <summary>No configuration exists yet, so a fresh default write is
        /// correct rather than destructive.</summary>
        Missing,

        /// <summary>A file exists but neither it nor the backup could be read
        /// as a configuration. Refuse to write.</summary>
        Unreadable
    }

    internal readonly record struct PersistedConfigRead(
        PersistedConfigStatus Status, MqttServiceConfiguration? Config);

    internal static PersistedConfigRead ReadPersistedDetailed(string configPath)
    {
        // The backup shares the directory and base name but takes a .bak extension, so
        // "a/broker.json" gives "a/broker.bak".
        string backupPath = Path.Combine(
            Path.GetDirectoryName(configPath) ?? "",
            Path.GetFileNameWithoutExtension(configPath) + ".bak");

        bool sawFile = false;

        // The main file is tried first; the backup is used only when the main file is absent or
        // cannot be read.
        foreach (string path in new[] { configPath, backupPath })
        {
            try
            {
                if (!File.Exists(path))
                    continue;

                // Set before parsing, so a file that exists but fails to parse still counts as
                // seen and ends as Unreadable rather than Missing.
                sawFile = true;

                var cfg = StationRuntime.ReadFromJsonFile<AssetRuntimeConfiguration>(path);
                // A wrapper with no config section is treated like an unreadable file and falls
                // through to the backup.
                if (cfg?.config is null)
                    continue;

                var persisted = JsonConvert.DeserializeObject<MqttServiceConfiguration>(
                    cfg.config.ToString());
                if (persisted is null)
                    continue;

                if (path != configPath)
                    Log.Warning("Config/New: {Path} could not be read; merging onto its backup", configPath);

                return new PersistedConfigRead(PersistedConfigStatus.Ok, persisted);
            }
            catch (Exception ex)
            {
                // Any read or parse failure is logged and the loop moves on, so an exception never
                // escapes to the caller.
                Log.Warning(ex, "Config/New: stored configuration {Path} could not be read", path);
            }
        }

        // Only when neither path exists is it Missing; any existing but unusable file gives
        // Unreadable.
        if (!sawFile)
            return new PersistedConfigRead(PersistedConfigStatus.Missing, null);

        return new PersistedConfigRead(PersistedConfigStatus.Unreadable, null);
    }
}

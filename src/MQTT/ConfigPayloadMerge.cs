using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.MQTT;

/// <summary>
/// Applies a partial <c>Config/New</c> payload onto the broker configuration
/// currently on disk.
///
/// Merged rather than replaced, so a partial payload changes only the fields
/// it names and leaves the rest untouched. Field names match
/// case-insensitively; names the configuration does not know are reported as
/// ignored. Nested objects merge by their <c>MqttServiceConfiguration</c>
/// property names, and the listener fields in <see cref="RequiredFields"/>
/// must stay non-null.
/// </summary>
public static class ConfigPayloadMerge
{
    /// <summary>
    /// A top-level key echoed back by the broker's own status output. It is
    /// not a configuration field, so it is dropped silently instead of being
    /// reported as ignored.
    /// </summary>
    public const string EchoedStatusBlock = "Python";

    /// <summary>
    /// The fields of <see cref="MqttServiceConfiguration"/> that the runtime
    /// starts listeners from. A patch that sets one of them to <c>null</c> is
    /// a validation error instead of a clobbered listener setting.
    /// </summary>
    public static readonly IReadOnlyCollection<string> RequiredFields =
        new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            nameof(MqttServiceConfiguration.Port),
            nameof(MqttServiceConfiguration.TlsPort),
            nameof(MqttServiceConfiguration.WebsocketPort),
            nameof(MqttServiceConfiguration.WebsocketPortTls),
            nameof(MqttServiceConfiguration.BindIPForMQTT),
            nameof(MqttServiceConfiguration.BindIPForMQTTwithTls),
            nameof(MqttServiceConfiguration.BindIpForWebSockets),
            nameof(MqttServiceConfiguration.BindIpForWebSocketsTls)
        };

    /// <summary>
    /// Validation outcome. On success <see cref="Config"/> is the merged
    /// configuration; on failure <see cref="Config"/> is <c>null</c> and
    /// <see cref="Errors"/> says what was wrong.
    /// </summary>
    public sealed record Result(
        MqttServiceConfiguration? Config,
        IReadOnlyList<string> Errors,
        IReadOnlySet<string> TouchedFields,
        IReadOnlyList<string> IgnoredFields)
    {
        /// <summary>
        /// Both conditions are checked, so a result with a config and errors is still a failure.
        /// </summary>
        public bool Ok => Config is not null && Errors.Count == 0;
    }

    /// <summary>
    /// Merge <paramref name="payload"/> onto <paramref name="current"/>.
    ///
    /// Nested objects merge recursively; a child that is missing stays at its
    /// current value. For one of the listener fields in
    /// <see cref="RequiredFields"/>, explicit <c>null</c> is an error. For a
    /// nested object, <c>null</c> keeps the current object; for every other
    /// field, <c>null</c> means the type default.
    ///
    /// Each incoming property matches an existing property by name,
    /// case-insensitively, and keeps the spelling of the existing property.
    /// Names the current configuration does not know about are collected in
    /// <see cref="Result.IgnoredFields"/> and not written.
    /// </summary>
    public static Result MergeOntoCurrent(string payload, MqttServiceConfiguration current)
    {
        ArgumentNullException.ThrowIfNull(current);

        var errors = new List<string>();
        // Case-insensitive, so "port" and "Port" count as one touched field; the handler's
        // Contains checks depend on this.
        var touched = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var ignored = new List<string>();

        JToken parsed;
        try
        {
            // A null payload parses as empty text, which throws and is reported as invalid JSON.
            parsed = JToken.Parse(payload ?? string.Empty);
        }
        catch (JsonException ex)
        {
            errors.Add("Payload is not valid JSON: " + ex.Message);
            return new Result(null, errors, touched, ignored);
        }

        // Arrays and scalars are valid JSON but cannot name fields, so they are rejected here.
        if (parsed is not JObject patch)
        {
            errors.Add("Payload must be a JSON object of configuration fields");
            return new Result(null, errors, touched, ignored);
        }

        // The patch is applied to a JSON copy of current, so current itself is never modified and
        // stays usable for restoring masked secrets.
        var target = JObject.FromObject(current);

        // A fresh default supplies the value a field returns to when the
        // payload sets it to null.
        var defaults = JObject.FromObject(new MqttServiceConfiguration());
        ApplyPatch(target, patch, defaults, prefix: string.Empty, errors, touched, ignored);

        // Any error in the patch fails the whole merge; no partial configuration is returned.
        if (errors.Count > 0)
            return new Result(null, errors, touched, ignored);

        try
        {
            // Type mismatches such as a string for a port only surface here, when the merged JSON
            // is converted back.
            var merged = target.ToObject<MqttServiceConfiguration>();
            if (merged is null)
            {
                errors.Add("Payload did not produce a configuration");
                return new Result(null, errors, touched, ignored);
            }

            return new Result(merged, errors, touched, ignored);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException
            or InvalidCastException or System.OverflowException)
        {
            errors.Add("Invalid value: " + ex.Message);
            return new Result(null, errors, touched, ignored);
        }
    }

    private static void ApplyPatch(
        JObject target,
        JObject patch,
        JObject? defaults,
        string prefix,
        List<string> errors,
        HashSet<string> touched,
        List<string> ignored)
    {
        foreach (JProperty incoming in patch.Properties())
        {
            // The existing name is used from here on, so "PORT" is written and recorded as "Port".
            JProperty? existing = target.Properties()
                .FirstOrDefault(p => string.Equals(p.Name, incoming.Name, System.StringComparison.OrdinalIgnoreCase));

            if (existing is null)
            {
                // The broker's own status echo is dropped silently; any other
                // unknown name is reported as ignored.
                bool echoedPaths = prefix.Length == 0
                    && string.Equals(incoming.Name, EchoedStatusBlock,
                        System.StringComparison.OrdinalIgnoreCase);

                if (!echoedPaths)
                    ignored.Add(prefix.Length == 0 ? incoming.Name : prefix + "." + incoming.Name);
                continue;
            }

            bool topLevel = prefix.Length == 0;
            string fullName = topLevel ? existing.Name : prefix + "." + existing.Name;
            if (topLevel)
                touched.Add(existing.Name);

            // Defaults are looked up by the existing spelling, which the ordinal match requires; a
            // nested default object missing from defaults yields null here.
            JToken? defaultValue = defaults?.GetValue(existing.Name, System.StringComparison.Ordinal);

            if (incoming.Value.Type == JTokenType.Null)
            {
                // Null must not erase a listener setting the runtime needs.
                if (topLevel && RequiredFields.Contains(existing.Name))
                {
                    errors.Add(fullName + " cannot be null: the broker needs it to start its listeners");
                    continue;
                }

                // Null does not erase a nested object either; keep the
                // current object instead.
                if (existing.Value is JObject)
                    continue;

                // With no default for the field, it becomes an explicit JSON null.
                existing.Value = defaultValue?.DeepClone() ?? JValue.CreateNull();
                continue;
            }

            // Recursion only happens when both sides are objects; an object sent for a scalar
            // field, or a scalar for an object, replaces the value outright.
            if (incoming.Value is JObject nested && existing.Value is JObject nestedTarget)
            {
                ApplyPatch(nestedTarget, nested, defaultValue as JObject, fullName, errors, touched, ignored);
                continue;
            }

            // Cloned so the merged tree shares no tokens with the incoming patch.
            existing.Value = incoming.Value.DeepClone();
        }
    }
}

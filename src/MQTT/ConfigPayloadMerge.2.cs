using System;
using System.Collections.Generic;
using System.Linq;
using TalroTix.Enrollment;
using TalroTix.MQTT.Auth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.MQTT;

/// <summary>
/// Merges a <c>$SYS/Config/New</c> payload onto the broker's current configuration.
/// </summary>
/// <remarks>
/// <para>
/// A sender may send the whole configuration or only the part it cares about. Both shapes are honoured.
/// </para>
/// <para>
/// The merge runs over the raw JSON. A member the payload does not name is left unchanged; an object
/// member that is an object on both sides is merged member by member; any other present member replaces
/// the current value.
/// </para>
/// <para>
/// A member set to <c>null</c> falls back to its class default rather than persisting a null, unless it
/// currently holds an object, which is then left as it is. The fields listed in
/// <see cref="RequiredFields"/> reject a null instead.
/// </para>
/// </remarks>
public static class ConfigPayloadMerge
{
    /// <summary>
    /// A top-level block that is expected in a payload and is not reported as an unknown field.
    /// </summary>
    public const string EchoedStatusBlock = "Python";

    /// <summary>
    /// The members a payload cannot clear: the broker needs them to start its listeners. Updating one is
    /// still a one-member payload - what is refused is writing null into it.
    /// </summary>
    public static readonly IReadOnlyCollection<string> RequiredFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Port", "TlsPort", "WebsocketPort", "WebsocketPortTls",
        "BindIPForMQTT", "BindIPForMQTTwithTls", "BindIpForWebSockets", "BindIpForWebSocketsTls"
    };

    /// <summary>
    /// The result of a merge. <see cref="Ok"/> is false when <see cref="Config"/> is null -
    /// <see cref="Errors"/> then says why (unparseable payload, a wrong-typed member, a null required
    /// member).
    /// </summary>
    /// <param name="TouchedFields">
    /// Which top-level members the payload actually carried (<c>Cluster</c>, <c>Mcp</c>, <c>Oidc</c>...), so the
    /// handler validates exactly the section the sender meant to change.
    /// </param>
    /// <param name="IgnoredFields">
    /// Members the payload carried that <see cref="MqttServiceConfiguration"/> has no property for. They are
    /// dropped (the object cannot map them) - and reported.
    /// </param>
    public sealed record Result(
        MqttServiceConfiguration? Config,
        IReadOnlyList<string> Errors,
        IReadOnlySet<string> TouchedFields,
        IReadOnlyList<string> IgnoredFields)
    {
        /// <summary>
        /// True when the merged configuration is complete and every member matched its type.
        /// </summary>
        public bool Ok => Config != null && Errors.Count == 0;
    }

    /// <summary>
    /// Applies <paramref name="payload"/> as a field-level patch onto <paramref name="current"/>.
    /// </summary>
    public static Result MergeOntoCurrent(string? payload, MqttServiceConfiguration current)
    {
        // Only current is required; a null payload is allowed and comes back as an
        // unparseable-JSON result.
        ArgumentNullException.ThrowIfNull(current);

        var errors = new List<string>();
        var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ignored = new List<string>();

        JToken parsedPayload;
        try
        {
            parsedPayload = JToken.Parse(payload ?? string.Empty);
        }
        catch (JsonException exception)
        {
            errors.Add("Payload is not valid JSON: " + exception.Message);

            // Nothing was parsed, so TouchedFields and IgnoredFields are empty in this result.
            return new Result(null, errors, touched, ignored);
        }

        // A JSON array or scalar parses without error but cannot be a field patch, so it is
        // rejected here.
        if (parsedPayload is not JObject payloadObject)
        {
            errors.Add("Payload must be a JSON object of configuration fields");

            return new Result(null, errors, touched, ignored);
        }

        // The current configuration as JSON, with the defaults of a fresh configuration beside it.
        JObject target = JObject.FromObject(current);
        // Supplies the value a member set to null falls back to; it follows the same property
        // layout as target.
        JObject defaults = JObject.FromObject(new MqttServiceConfiguration());

        // Object members merge recursively: a partial section keeps every member it does not name.
        ApplyPatch(target, payloadObject, defaults, string.Empty, errors, touched, ignored);

        // Errors found during the patch (a null in a required field) stop the merge before
        // deserializing, so Config is null.
        if (errors.Count > 0)
        {
            return new Result(null, errors, touched, ignored);
        }

        try
        {
            // Type mismatches show up only here, because ApplyPatch copies tokens without checking
            // types; for example "Port": "abc" fails with a FormatException.
            MqttServiceConfiguration? merged = target.ToObject<MqttServiceConfiguration>();
            if (merged == null)
            {
                errors.Add("Payload did not produce a configuration");
            }

            // A null merged value is returned together with its error, so Ok is false through both
            // conditions.
            return new Result(merged, errors, touched, ignored);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or ArgumentException or
                                          InvalidCastException or OverflowException)
        {
            errors.Add("Invalid value: " + exception.Message);

            return new Result(null, errors, touched, ignored);
        }
    }

    /// <summary>
    /// Overlays <paramref name="patch"/> onto <paramref name="target"/>, recursing into members whose value
    /// on both sides is an object; everything else is a straight replace of the whole member.
    /// </summary>
    /// <param name="defaults">The corresponding members of a default <see cref="MqttServiceConfiguration"/>.</param>
    /// <param name="prefix">The dotted path of <paramref name="patch"/> within the payload, for error messages.</param>
    private static void ApplyPatch(
        JObject target, JObject patch, JObject? defaults, string prefix, List<string> errors, HashSet<string> touched, List<string> ignored)
    {
        foreach (JProperty incoming in patch.Properties())
        {
            // Case-insensitive: camelCase callers must still land on the PascalCase properties.
            JProperty? current = System.Linq.Enumerable.FirstOrDefault(target.Properties(),
                p => string.Equals(p.Name, incoming.Name, StringComparison.OrdinalIgnoreCase));

            // An unknown member is never added to target, so it cannot reach the deserialized
            // object.
            if (current == null)
            {
                // MqttServiceConfiguration has no such member, so ToObject would silently drop it.
                // Still dropped (the object cannot represent it), but reported - except the top-level
                // echoed status block, which is expected.
                bool echoedStatus = prefix.Length == 0 && string.Equals(incoming.Name, EchoedStatusBlock, StringComparison.OrdinalIgnoreCase);

                if (!echoedStatus)
                {
                    // Nested names are reported with their dotted path, for example "Cluster.Foo".
                    ignored.Add(prefix.Length == 0 ? incoming.Name : prefix + "." + incoming.Name);
                }

                continue;
            }

            // A null resets the member to its class default rather than leaving the carried-over current
            // value. Only the top-level RequiredFields members refuse null.
            string path = prefix.Length == 0 ? current.Name : prefix + "." + current.Name;
            bool topLevel = prefix.Length == 0;

            if (topLevel)
            {
                // Only top-level members are recorded, so a nested change counts as touching its
                // whole section, for example "Cluster".
                touched.Add(current.Name);
            }

            // The lookup is ordinal on the target's own name, which matches because defaults and
            // target come from the same type.
            JToken? defaultMember = defaults?.GetValue(current.Name, StringComparison.Ordinal);

            if (incoming.Value.Type == JTokenType.Null)
            {
                // A required field still has its earlier value after this error, but the result is
                // discarded because errors is not empty.
                if (topLevel && RequiredFields.Contains(current.Name))
                {
                    errors.Add(path + " cannot be null: the broker needs it to start its listeners");
                }
                else if (current.Value is not JObject)
                {
                    // A member that currently holds an object is left as it is.
                    current.Value = defaultMember?.DeepClone() ?? JValue.CreateNull();
                }

                continue;
            }

            // Recurse only when both sides are objects; an object arriving over a scalar (or the
            // reverse) replaces the whole member.
            if (incoming.Value is JObject nested && current.Value is JObject currentNested)
            {
                ApplyPatch(currentNested, nested, defaultMember as JObject, path, errors, touched, ignored);
            }
            else
            {
                // The token is cloned so target never shares a node with the payload tree.
                current.Value = incoming.Value.DeepClone();
            }
        }
    }
}

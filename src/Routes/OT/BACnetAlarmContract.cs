/*
 * Normalizes BACnet object addresses and event-state names into short uppercase forms, matches
 * route tags to an alarm address, and turns inbound acknowledgement payloads into a
 * BacnetAckRequest. TryParseAckPayload chooses a parser by the payload's shape: a colon command,
 * JSON whose operation is ACK, or any other alarm-shaped JSON. Each parser resolves an address,
 * picks a state, normalizes it with NormalizeEventStateShort, rejects composite states through
 * TryValidateAckEventState, and only then builds the request. The helpers keep no state beyond one
 * read-only set of rejected names, and failures come back as an error string rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO.BACnet;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Routes.OT;

namespace TalroTix.Routes.OT;

/// <summary>Raised when the BACnet connection is replaced while a request is queued.</summary>
public sealed class BACnetClientReplacedException : Exception
{
    /// <summary>
    /// Carries only a fixed message saying the request will run on the next poll; there are no
    /// extra fields, so callers can tell this case apart only by the exception type.
    /// </summary>
    public BACnetClientReplacedException()
        : base("BACnet connection was replaced while this request was queued; it will run on the next poll")
    {
    }
}

/// <summary>Normalized inbound BACnet acknowledgement request.</summary>
public readonly struct BacnetAckRequest
{
    public string Address { get; init; }
    /// <summary>
    /// EventState is the enum parsed from EventStateName, the normalized short name such as
    /// HIGH_LIMIT; BacnetAlarmRegistry.RemoveByAck compares the name, not the enum.
    /// </summary>
    public BacnetEventStates EventState { get; init; }
    public string EventStateName { get; init; }
    public string AckText { get; init; }
    /// <summary>
    /// Null for colon commands, and whenever bacnet_timestamp is absent or fails to parse.
    /// </summary>
    public BacnetGenericTime? EventTimestamp { get; init; }
}

/// <summary>
/// Pure helpers for BACnet alarm state, ACK parsing, and unit-testable contract logic.
/// </summary>
public static class BACnetAlarmHelper
{
    /// <summary>
    /// Callers check against this set after NormalizeEventStateShort, which turns hyphens into
    /// underscores but keeps spaces, so both the spaced and underscored return-to-normal forms are
    /// listed; "return-to-normal" becomes "RETURN_TO_NORMAL" and is caught.
    /// </summary>
    private static readonly HashSet<string> InvalidAckStateNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "OFFNORMAL_ACKNOWLEDGED",
        "OFF_NORMAL_ACKNOWLEDGED",
        "FAULT_ACKNOWLEDGED",
        "RETURN_TO_NORMAL",
        "RETURN TO NORMAL"
    };

    public static string NormalizeObjectAddress(string? address)
    {
        // Blank input gives "", which ObjectAddressesMatch never treats as a match.
        if (string.IsNullOrWhiteSpace(address))
            return "";

        try
        {
            // When the adapter's parser accepts the text, it is re-rendered in short form, so
            // every spelling the parser understands collapses to one canonical key such as "AI:7".
            var parsed = BACnetAdapter.ParseObjectId(address.Trim());
            return FormatAddressShort(parsed.Type, parsed.Instance);
        }
        catch (ArgumentException)
        {
            // Only ArgumentException falls back to the trimmed uppercase text, which still
            // compares case-insensitively; any other exception from the parser propagates.
            return address.Trim().ToUpperInvariant();
        }
    }

    public static bool ObjectAddressesMatch(string? left, string? right)
    {
        var a = NormalizeObjectAddress(left);
        var b = NormalizeObjectAddress(right);
        // The non-empty check on the left value means two blank or null addresses do not count as
        // equal.
        return !string.IsNullOrEmpty(a) && a.Equals(b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns every matching route tag whatever its EnableAlarm setting, with null topics replaced
    /// by ""; ResolveAlarmTagsForAddress is the same query restricted to alarm-enabled tags.
    /// </summary>
    public static IReadOnlyList<BacnetAlarmTagRef> ResolveTagsForAddress(string? alarmAddress, IEnumerable<OTTag> routeTags)
    {
        if (string.IsNullOrWhiteSpace(alarmAddress) || routeTags == null)
            return Array.Empty<BacnetAlarmTagRef>();

        return routeTags
            .Where(tag => ObjectAddressesMatch(alarmAddress, tag.Address))
            .Select(tag => new BacnetAlarmTagRef
            {
                Name = tag.Name,
                Topic = tag.SourceTopic ?? "",
                AlarmTopic = tag.AlarmTopic ?? ""
            })
            .ToList();
    }

    /// <summary>Route tags eligible for ACK resolution (only alarm-enabled tags can be ACKed).</summary>
    public static IReadOnlyList<BacnetAlarmTagRef> ResolveAlarmTagsForAddress(string? alarmAddress, IEnumerable<OTTag> routeTags)
    {
        if (string.IsNullOrWhiteSpace(alarmAddress) || routeTags == null)
            return Array.Empty<BacnetAlarmTagRef>();

        return routeTags
            .Where(tag => tag.EnableAlarm && ObjectAddressesMatch(alarmAddress, tag.Address))
            .Select(tag => new BacnetAlarmTagRef
            {
                Name = tag.Name,
                Topic = tag.SourceTopic ?? "",
                AlarmTopic = tag.AlarmTopic ?? ""
            })
            .ToList();
    }

    public static string FormatAddressShort(BacnetObjectTypes objectType, uint instance)
    {
        // Ten common types get fixed abbreviations, and any other type uses the adapter's own
        // formatter; for example OBJECT_MULTI_STATE_VALUE with instance 12 gives "MSV:12".
        var typeName = objectType switch
        {
            BacnetObjectTypes.OBJECT_ANALOG_INPUT => "AI",
            BacnetObjectTypes.OBJECT_ANALOG_OUTPUT => "AO",
            BacnetObjectTypes.OBJECT_ANALOG_VALUE => "AV",
            BacnetObjectTypes.OBJECT_BINARY_INPUT => "BI",
            BacnetObjectTypes.OBJECT_BINARY_OUTPUT => "BO",
            BacnetObjectTypes.OBJECT_BINARY_VALUE => "BV",
            BacnetObjectTypes.OBJECT_MULTI_STATE_INPUT => "MSI",
            BacnetObjectTypes.OBJECT_MULTI_STATE_OUTPUT => "MSO",
            BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE => "MSV",
            BacnetObjectTypes.OBJECT_DEVICE => "DEV",
            _ => BACnetAdapter.FormatObjectType(objectType)
        };

        return $"{typeName}:{instance}";
    }

    /// <summary>
    /// "EVENT_STATE_HIGH_LIMIT" and " high-limit " both become "HIGH_LIMIT". Blank input becomes
    /// "NORMAL", so a caller that must detect a missing state has to check before calling, as the
    /// ACK JSON parsers do.
    /// </summary>
    public static string NormalizeEventStateShort(string? stateName)
    {
        if (string.IsNullOrWhiteSpace(stateName))
            return "NORMAL";

        var value = stateName.Trim();
        if (value.StartsWith("EVENT_STATE_", StringComparison.OrdinalIgnoreCase))
            value = value.Substring("EVENT_STATE_".Length);

        return value.Replace('-', '_').ToUpperInvariant();
    }

    /// <summary>
    /// Every state other than NORMAL and FAULT collapses to OFFNORMAL, so EVENT_STATE_HIGH_LIMIT
    /// gives "OFFNORMAL".
    /// </summary>
    public static string DeriveFundamentalState(BacnetEventStates state) => state switch
    {
        BacnetEventStates.EVENT_STATE_NORMAL => "NORMAL",
        BacnetEventStates.EVENT_STATE_FAULT => "FAULT",
        _ => "OFFNORMAL"
    };

    public static string DeriveFundamentalState(string? stateShort)
    {
        // Normalizing first means "event_state_fault" gives "FAULT", and a blank value gives
        // "NORMAL".
        var state = NormalizeEventStateShort(stateShort);
        return state switch
        {
            "NORMAL" => "NORMAL",
            "FAULT" => "FAULT",
            _ => "OFFNORMAL"
        };
    }

    /// <summary>Transition label derived from the target state (not <c>event_state_to_ack</c>).</summary>
    public static string DeriveTransition(string? fromStateShort, string? toStateShort)
    {
        // Only the target state affects the result; "HIGH_LIMIT" to "NORMAL" and "FAULT" to
        // "NORMAL" both give "TO_NORMAL".
        var to = NormalizeEventStateShort(toStateShort);
        if (to == "NORMAL")
            return "TO_NORMAL";
        if (to == "FAULT")
            return "TO_FAULT";
        return "TO_OFFNORMAL";
    }

    /// <summary>Alarm-table acknowledge state for the BACnet stack (never transition labels like TO_NORMAL).</summary>
    public static string DeriveEventStateToAck(BacnetEventStates toState) =>
        NormalizeEventStateShort(toState.ToString());

    /// <summary>Operator command ACK — event_state is the specific alarm table state to acknowledge.</summary>
    public static string DeriveEventStateToAck(string? toStateShort) =>
        NormalizeEventStateShort(toStateShort);

    public static string FormatBacnetTimestamp(BacnetGenericTime timestamp)
    {
        // DateTime.MinValue is read as "no time" and replaced by the current UTC time, so the
        // output is always a timestamp in the same millisecond ISO form.
        if (timestamp.Time != DateTime.MinValue)
            return timestamp.Time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

        return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
    }

    public static BacnetGenericTime? ParseBacnetTimestamp(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // With AssumeUniversal and AdjustToUniversal, text without an offset is read as UTC and
        // text with an offset is shifted to UTC; text that does not parse gives null rather than
        // an error.
        if (DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed))
            return new BacnetGenericTime(parsed.ToUniversalTime(), BacnetTimestampTags.TIME_STAMP_TIME, 0);

        return null;
    }

    public static bool TryValidateAckEventState(string? eventStateName, out string? error)
    {
        // The set ignores case, and callers pass names they have already normalized, so matching
        // is otherwise exact.
        if (InvalidAckStateNames.Contains(eventStateName))
        {
            error = $"Invalid event_state '{eventStateName}' for AcknowledgeAlarm — use the specific BACnet state " +
                    "(e.g. HIGH_LIMIT, FAULT, NORMAL), not a post-acknowledgement composite state.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>Parse alarm JSON payload, alarm-shaped JSON, or `ACK:OBJECT:INSTANCE:STATE[:TEXT]`.</summary>
    public static bool TryParseAckPayload(string? payload, out BacnetAckRequest request, out string? error)
    {
        request = default;
        error = null;

        if (string.IsNullOrWhiteSpace(payload))
        {
            error = "ACK payload is empty — publish alarm JSON with ack_text or an explicit ACK command";
            return false;
        }

        var trimmed = payload.Trim();
        // Any non-JSON text containing a colon is handed to the colon parser; other text must
        // start with '{', so JSON arrays and bare strings are rejected below.
        if (trimmed.Contains(':') && !trimmed.StartsWith("{"))
            return TryParseColonAck(trimmed, out request, out error);

        if (!trimmed.StartsWith("{"))
        {
            error = "ACK payload must be alarm JSON or an ACK:OBJECT:INSTANCE:STATE[:TEXT] command";
            return false;
        }

        JObject json;
        try
        {
            json = JObject.Parse(trimmed);
        }
        catch (JsonException ex)
        {
            error = $"Invalid ACK JSON: {ex.Message}";
            return false;
        }

        // The operation is compared after uppercasing; a missing or different operation sends the
        // object to the alarm-shaped parser.
        var operation = json["operation"]?.ToString()?.ToUpperInvariant();
        if (operation == "ACK")
            return TryParseExplicitAckJson(json, out request, out error);

        return TryParseAlarmShapedAckJson(json, out request, out error);
    }

    private static bool TryParseColonAck(string command, out BacnetAckRequest request, out string? error)
    {
        request = default;
        error = null;

        var parts = command.Split(':');
        // At least four parts are needed (ACK, type, instance, state), so "ACK:AI:3" is rejected.
        if (parts.Length < 4 || !parts[0].Equals("ACK", StringComparison.OrdinalIgnoreCase))
        {
            error = $"Invalid ACK command format: {command}";
            return false;
        }

        // The address is assembled as it stands, with only the type uppercased; canonical matching
        // happens later through NormalizeObjectAddress.
        var address = $"{parts[1].ToUpperInvariant()}:{parts[2]}";
        var eventState = NormalizeEventStateShort(parts[3]);
        // Validation runs on the normalized name, so "offnormal-acknowledged" is rejected as
        // "OFFNORMAL_ACKNOWLEDGED".
        if (!TryValidateAckEventState(eventState, out error))
            return false;

        // Everything after the fourth colon is joined back together, so "ACK:AI:3:HIGH_LIMIT:see:
        // log" gives the text "see: log".
        var ackText = parts.Length >= 5
            ? string.Join(":", parts, 4, parts.Length - 4)
            : "";

        request = new BacnetAckRequest
        {
            Address = address,
            EventState = BACnetAdapter.ParseEventState(eventState),
            EventStateName = eventState,
            AckText = ackText,
            EventTimestamp = null
        };

        return true;
    }

    private static bool TryParseExplicitAckJson(JObject json, out BacnetAckRequest request, out string? error)
    {
        request = default;
        error = null;

        // The address is resolved before the state, so a payload missing both reports only the
        // address error.
        if (!TryResolveAddress(json, out var address, out error))
            return false;

        // The fields are tried in priority order. A field that is present but empty is skipped, and
        // an absent state stays "" so the error below can report it.
        var stateToken = new[] { json["event_state"]?.ToString(), json["event_state_to_ack"]?.ToString(), json["to_state_short"]?.ToString() }
            .FirstOrDefault(s => !string.IsNullOrEmpty(s));
        var eventState = string.IsNullOrEmpty(stateToken) ? "" : NormalizeEventStateShort(stateToken);
        // to_state is used only when all three direct fields are empty.
        if (string.IsNullOrEmpty(json["event_state"]?.ToString())
            && string.IsNullOrEmpty(json["event_state_to_ack"]?.ToString())
            && string.IsNullOrEmpty(json["to_state_short"]?.ToString()))
        {
            if (!string.IsNullOrEmpty(json["to_state"]?.ToString()))
                eventState = DeriveEventStateToAck(json["to_state"]?.ToString());
        }

        // This fires when none of the state fields is filled.
        if (string.IsNullOrEmpty(eventState))
        {
            error = "ACK JSON requires event_state, event_state_to_ack, or to_state";
            return false;
        }

        if (!TryValidateAckEventState(eventState, out error))
            return false;

        // Here the acknowledgement text defaults to "", unlike the alarm-shaped path, which
        // defaults to "ack".
        request = new BacnetAckRequest
        {
            Address = address,
            EventState = BACnetAdapter.ParseEventState(eventState),
            EventStateName = eventState,
            AckText = json["ack_text"]?.ToString() ?? "",
            EventTimestamp = ParseBacnetTimestamp(json["bacnet_timestamp"]?.ToString())
        };

        return true;
    }

    private static bool TryParseAlarmShapedAckJson(JObject json, out BacnetAckRequest request, out string? error)
    {
        request = default;
        error = null;

        if (!TryResolveAddress(json, out var address, out error))
            return false;

        // The ?? operator falls back only on null, so an empty event_state_to_ack does not reach
        // to_state_short; it produces "" and falls through to to_state. event_state itself is not
        // read on this path.
        var stateToken = json["event_state_to_ack"]?.ToString() ?? json["to_state_short"]?.ToString();
        var eventState = string.IsNullOrEmpty(stateToken) ? "" : NormalizeEventStateShort(stateToken);

        if (string.IsNullOrEmpty(eventState) && !string.IsNullOrEmpty(json["to_state"]?.ToString()))
            eventState = DeriveEventStateToAck(json["to_state"]?.ToString());

        if (string.IsNullOrEmpty(eventState))
        {
            error = "Alarm JSON is missing to_state / event_state_to_ack — cannot derive ACK event_state";
            return false;
        }

        if (!TryValidateAckEventState(eventState, out error))
            return false;

        // A missing ack_text becomes "ack" here, so alarm JSON republished without text still
        // carries a message.
        request = new BacnetAckRequest
        {
            Address = address,
            EventState = BACnetAdapter.ParseEventState(eventState),
            EventStateName = eventState,
            AckText = json["ack_text"]?.ToString() ?? "ack",
            EventTimestamp = ParseBacnetTimestamp(json["bacnet_timestamp"]?.ToString())
        };

        return true;
    }

    private static bool TryResolveAddress(JObject json, out string address, out string? error)
    {
        error = null;
        address = "";

        var addressToken = json["address"]?.ToString();
        // A non-blank address field wins over object_type and instance; it is trimmed but not
        // normalized here.
        if (!string.IsNullOrWhiteSpace(addressToken))
        {
            address = addressToken.Trim();
            return true;
        }

        var objectType = json["object_type"]?.ToString();
        var instance = json["instance"]?.ToString();
        if (!string.IsNullOrWhiteSpace(objectType) && !string.IsNullOrWhiteSpace(instance))
        {
            // For example object_type "AI" and instance "3" give "AI:3"; neither part is trimmed
            // or uppercased here.
            address = $"{objectType}:{instance}";
            return true;
        }

        error = "ACK payload requires address or object_type + instance";
        return false;
    }
}

/*
 * Keeps an in-memory map of active alarms for one BACnet route, keyed by normalized object address
 * and holding each alarm's JSON text. Alarm transitions add or remove entries, acknowledgements
 * remove an entry only when its stored state matches, and a retained envelope can rebuild the
 * whole map. SerializeEnvelope writes the current map back out in the same envelope shape. Every
 * access to the map goes through one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Routes.OT;

namespace TalroTix.Routes.OT;

/// <summary>
/// Name and topics of a route tag whose address matches an alarm; the resolver helpers fill null
/// topics with "".
/// </summary>
public readonly struct BacnetAlarmTagRef
{
    public string Name { get; init; }
    public string Topic { get; init; }
    public string AlarmTopic { get; init; }
}

/// <summary>
/// In-memory active alarm snapshot for a BACnet route.
/// </summary>
public sealed class BacnetAlarmRegistry
{
    public string RouteName { get; }
    public uint DeviceId { get; }
    public string AlarmTopic { get; }

    private readonly object _lock = new();
    /// <summary>
    /// Keys are addresses from NormalizeObjectAddress, compared case-insensitively, and values are
    /// the alarm JSON text exactly as received.
    /// </summary>
    private readonly Dictionary<string, string> _alarmsByAddress = new(StringComparer.OrdinalIgnoreCase);

    public BacnetAlarmRegistry(string routeName, uint deviceId, string alarmTopic)
    {
        RouteName = routeName ?? throw new ArgumentNullException(nameof(routeName));
        DeviceId = deviceId;
        AlarmTopic = alarmTopic ?? throw new ArgumentNullException(nameof(alarmTopic));
    }

    public int Count
    {
        get
        {
            lock (_lock) return _alarmsByAddress.Count;
        }
    }

    public bool UpsertFromAlarmJson(string alarmJson)
    {
        if (string.IsNullOrWhiteSpace(alarmJson))
            return false;

        JObject json;
        try
        {
            json = JObject.Parse(alarmJson);
        }
        catch (JsonException)
        {
            return false;
        }

        // Normalizing the key makes different spellings of one object address land on a single
        // entry.
        var address = BACnetAlarmHelper.NormalizeObjectAddress(json["address"]?.ToString());
        if (string.IsNullOrEmpty(address))
            return false;

        var transition = json["transition"]?.ToString()?.ToUpperInvariant();

        lock (_lock)
        {
            // TO_NORMAL removes the entry and returns true only if one existed. TO_OFFNORMAL and
            // TO_FAULT replace any stored alarm. A missing or other transition changes nothing and
            // returns false.
            if (transition == "TO_NORMAL")
                return _alarmsByAddress.Remove(address);

            if (transition == "TO_OFFNORMAL" || transition == "TO_FAULT")
            {
                _alarmsByAddress[address] = alarmJson;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Remove only when the stored alarm matches the ACK'd current BACnet state.
    /// Returns false on state mismatch so stale ACKs cannot clear a different alarm.
    /// </summary>
    public bool RemoveByAck(BacnetAckRequest ackRequest)
    {
        var address = BACnetAlarmHelper.NormalizeObjectAddress(ackRequest.Address);
        if (string.IsNullOrEmpty(address))
            return false;

        var ackState = BACnetAlarmHelper.NormalizeEventStateShort(ackRequest.EventStateName);

        lock (_lock)
        {
            if (!_alarmsByAddress.TryGetValue(address, out var storedJson))
                return false;

            try
            {
                var storedAlarm = JObject.Parse(storedJson);
                // If the stored alarm has neither field, normalization gives "NORMAL", so only a
                // NORMAL acknowledgement clears it. For example, a stored HIGH_LIMIT entry
                // acknowledged as FAULT returns false and stays.
                var storedState = BACnetAlarmHelper.NormalizeEventStateShort(
                    storedAlarm["event_state_to_ack"]?.ToString() ?? storedAlarm["to_state_short"]?.ToString());

                if (!string.Equals(storedState, ackState, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            catch (JsonException)
            {
                return false;
            }

            return _alarmsByAddress.Remove(address);
        }
    }

    public bool TryHydrateFromRetained(string? payload)
    {
        // Retained payload is authoritative; empty retained alarms clears stale process memory.
        lock (_lock)
            _alarmsByAddress.Clear();

        if (string.IsNullOrWhiteSpace(payload))
            return false;

        JObject envelope;
        try
        {
            envelope = JObject.Parse(payload);
        }
        catch (JsonException)
        {
            return false;
        }

        if (envelope["alarms"] is not JArray alarms)
            return false;

        var changed = false;
        foreach (var alarmToken in alarms)
        {
            if (alarmToken is not JObject alarmJson)
                continue;

            // Entries are applied in array order, so a later entry for the same address replaces
            // or removes an earlier one; the result is true if any entry changed the map.
            changed |= UpsertFromAlarmJson(alarmJson.ToString(Formatting.None));
        }

        return changed;
    }

    /// <summary>Serialize only alarms that are currently active.</summary>
    public string SerializeEnvelope()
    {
        List<string> alarmJson;
        // Only the copy is taken under the lock; parsing and serialization run outside it, and
        // from_time records when serialization happened.
        lock (_lock)
            alarmJson = _alarmsByAddress.Values.ToList();

        var envelope = new
        {
            route_name = RouteName,
            device_id = DeviceId,
            alarm_topic = AlarmTopic,
            active_alarms_topic = AlarmTopic + "/active",
            from_time = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            alarms_active_count = alarmJson.Count,
            alarms = alarmJson.Select(JToken.Parse).ToList()
        };

        return JsonConvert.SerializeObject(envelope, Formatting.None);
    }
}

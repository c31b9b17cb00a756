using System;
using System.Collections.Generic;
using Serilog;

namespace TalroTix.MQTT;

/// <summary>
/// Holds retained publishes aside until the hold is opened, and from then on is a
/// pass-through. On open, every held topic is published once, in the order it was
/// first held, with the latest value received for it.
/// </summary>
public sealed class RetainedPublishHold
{
    private readonly Action<string, string> _publish;
    private readonly object _gate = new();
    private readonly List<string> _order = new();
    // Null once the hold is open.
    private Dictionary<string, string> _held = new(StringComparer.Ordinal);

    public RetainedPublishHold(Action<string, string> publish)
    {
        _publish = publish ?? throw new ArgumentNullException(nameof(publish));
    }

    public bool IsOpen { get { lock (_gate) { return _held is null; } } }

    public void Publish(string topic, string payload)
    {
        lock (_gate)
        {
            if (_held is null)
            {
                _publish(topic, payload);
                return;
            }

            // A topic keeps its first-arrival position; a later value replaces the held one.
            if (!_held.ContainsKey(topic))
            {
                _order.Add(topic);
            }
            _held[topic] = payload;
        }
    }

    public void Open()
    {
        lock (_gate)
        {
            if (_held is null)
            {
                return;
            }
            Dictionary<string, string> held = _held;
            _held = null;

            foreach (var topic in _order)
            {
                try { _publish(topic, held[topic]); }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Publishing held retained topic {Topic} failed", topic);
                }
            }
            _order.Clear();
        }
    }
}

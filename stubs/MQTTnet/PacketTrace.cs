// Stand-in for the MQTTnet packet-trace members that MQTTnet 5.2 lacks: namespace
// MQTTnet.Diagnostics.PacketTracing (MqttPacketTraceOptions, MqttPacketTraceRecord,
// PacketTracedEventArgs) and, on MqttServer, PacketTracedAsync, EnablePacketTrace,
// DisablePacketTrace, DisableAllPacketTraces, GetTracedClientIds, GetDroppedPacketTraceRecordCount.
// Built only on MQTTnet's public API: MqttServer.InterceptingInboundPacketAsync /
// InterceptingOutboundPacketAsync, and MqttPacketFormatterAdapter to re-encode a traced packet.
using MQTTnet.Diagnostics.PacketInspection;
using MQTTnet.Protocol;

namespace MQTTnet.Diagnostics.PacketTracing
{
    /// <summary>How one client's packets are traced.</summary>
    public sealed class MqttPacketTraceOptions
    {
        /// <summary>Bytes of the encoded packet kept in a record (RawBytes).</summary>
        public int MaxPacketBytes { get; set; } = 256;

        /// <summary>How long the trace stays armed; null keeps it until disabled.</summary>
        public TimeSpan? Duration { get; set; }

        /// <summary>Whether records carry the (cut) encoded bytes.</summary>
        public bool IncludeRawBytes { get; set; }
    }

    /// <summary>One decoded packet to or from a traced client.</summary>
    public sealed class MqttPacketTraceRecord
    {
        public DateTime Timestamp { get; init; }
        public string ClientId { get; init; } = string.Empty;
        public MqttPacketFlowDirection Direction { get; init; }
        /// <summary>The MQTT control packet type, e.g. "PUBLISH".</summary>
        public string PacketType { get; init; } = string.Empty;
        /// <summary>Length of the encoded packet in bytes.</summary>
        public int Length { get; init; }
        /// <summary>True when RawBytes holds only the first MaxPacketBytes.</summary>
        public bool IsTruncated { get; init; }
        public string? Topic { get; init; }
        public MqttQualityOfServiceLevel? QualityOfServiceLevel { get; init; }
        public ushort? PacketIdentifier { get; init; }
        public bool? Retain { get; init; }
        public bool? Dup { get; init; }
        public byte[]? RawBytes { get; init; }
    }

    public sealed class PacketTracedEventArgs : EventArgs
    {
        public PacketTracedEventArgs(MqttPacketTraceRecord record)
        {
            Record = record ?? throw new ArgumentNullException(nameof(record));
        }

        public MqttPacketTraceRecord Record { get; }
    }

    /// <summary>
    /// The handlers of a server's PacketTracedAsync; <c>server.PacketTracedAsync += handler</c>
    /// adds one and <c>-=</c> removes it, as with an event.
    /// </summary>
    public sealed class PacketTracedHandlers
    {
        private Func<PacketTracedEventArgs, Task>? _handlers;

        public static PacketTracedHandlers operator +(PacketTracedHandlers handlers, Func<PacketTracedEventArgs, Task> handler)
        {
            lock (handlers)
                handlers._handlers += handler;
            return handlers;
        }

        public static PacketTracedHandlers operator -(PacketTracedHandlers handlers, Func<PacketTracedEventArgs, Task> handler)
        {
            lock (handlers)
                handlers._handlers -= handler;
            return handlers;
        }

        internal bool HasHandlers => _handlers != null;

        internal async Task InvokeAsync(PacketTracedEventArgs args)
        {
            var handlers = _handlers;
            if (handlers == null)
                return;
            foreach (Func<PacketTracedEventArgs, Task> handler in handlers.GetInvocationList())
                await handler(args).ConfigureAwait(false);
        }
    }
}

namespace MQTTnet.Server
{
    using System.Collections.Concurrent;
    using System.Runtime.CompilerServices;
    using MQTTnet.Diagnostics.PacketTracing;
    using MQTTnet.Formatter;
    using MQTTnet.Packets;

    /// <summary>Packet tracing on an MqttServer, per client id.</summary>
    public static class MqttServerPacketTraceExtensions
    {
        private static readonly ConditionalWeakTable<MqttServer, PacketTracer> Tracers = new();

        private static PacketTracer TracerOf(MqttServer server) => Tracers.GetValue(server, s => new PacketTracer(s));

        extension(MqttServer server)
        {
            /// <summary>Raised for every packet of a traced client, in either direction.</summary>
            public PacketTracedHandlers PacketTracedAsync
            {
                get => TracerOf(server).Handlers;
                set
                {
                    // Only the compound assignments (+= / -=) set it, with the same instance.
                    if (!ReferenceEquals(value, TracerOf(server).Handlers))
                        throw new InvalidOperationException("PacketTracedAsync supports only += and -=.");
                }
            }

            /// <summary>Arms the trace of a client; true when the client is connected now.</summary>
            public bool EnablePacketTrace(string clientId, MqttPacketTraceOptions options)
                => TracerOf(server).Enable(clientId, options);

            public void DisablePacketTrace(string clientId) => TracerOf(server).Disable(clientId);

            public void DisableAllPacketTraces() => TracerOf(server).DisableAll();

            public IReadOnlyList<string> GetTracedClientIds() => TracerOf(server).TracedClientIds();

            /// <summary>Records not delivered because a handler failed.</summary>
            public long GetDroppedPacketTraceRecordCount() => TracerOf(server).Dropped;
        }

        private sealed class PacketTracer
        {
            private readonly MqttServer _server;
            private readonly ConcurrentDictionary<string, (MqttPacketTraceOptions Options, DateTime? ExpiresUtc)> _armed = new(StringComparer.Ordinal);
            private readonly ConcurrentDictionary<string, MqttProtocolVersion> _versions = new(StringComparer.Ordinal);
            private long _dropped;

            public PacketTracedHandlers Handlers { get; } = new();
            public long Dropped => Interlocked.Read(ref _dropped);

            public PacketTracer(MqttServer server)
            {
                _server = server;
                server.InterceptingInboundPacketAsync += e => OnPacketAsync(e, MqttPacketFlowDirection.Inbound);
                server.InterceptingOutboundPacketAsync += e => OnPacketAsync(e, MqttPacketFlowDirection.Outbound);
            }

            public bool Enable(string clientId, MqttPacketTraceOptions options)
            {
                options ??= new MqttPacketTraceOptions();
                DateTime? expires = options.Duration is { } d ? DateTime.UtcNow + d : null;
                _armed[clientId ?? string.Empty] = (options, expires);
                try
                {
                    var clients = _server.GetClientsAsync().GetAwaiter().GetResult();
                    var client = clients.FirstOrDefault(c => string.Equals(c.Id, clientId, StringComparison.Ordinal));
                    if (client != null)
                        _versions[clientId!] = client.ProtocolVersion;
                    return client != null;
                }
                catch
                {
                    return false;
                }
            }

            public void Disable(string clientId) => _armed.TryRemove(clientId ?? string.Empty, out _);

            public void DisableAll() => _armed.Clear();

            public IReadOnlyList<string> TracedClientIds()
            {
                var now = DateTime.UtcNow;
                return _armed.Where(kv => kv.Value.ExpiresUtc is null || kv.Value.ExpiresUtc > now)
                    .Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
            }

            private async Task OnPacketAsync(InterceptingPacketEventArgs e, MqttPacketFlowDirection direction)
            {
                var clientId = e.ClientId ?? string.Empty;
                if (!_armed.TryGetValue(clientId, out var armed))
                    return;
                if (armed.ExpiresUtc is { } expires && expires <= DateTime.UtcNow)
                {
                    _armed.TryRemove(clientId, out _);
                    return;
                }
                if (!Handlers.HasHandlers || e.Packet is null)
                    return;

                var packet = e.Packet;
                byte[] encoded = Encode(clientId, packet);
                var options = armed.Options;
                int keep = Math.Max(0, Math.Min(options.MaxPacketBytes, encoded.Length));
                var publish = packet as MqttPublishPacket;
                var record = new MqttPacketTraceRecord
                {
                    Timestamp = DateTime.UtcNow,
                    ClientId = clientId,
                    Direction = direction,
                    PacketType = PacketTypeName(packet),
                    Length = encoded.Length,
                    IsTruncated = options.IncludeRawBytes && keep < encoded.Length,
                    Topic = publish?.Topic,
                    QualityOfServiceLevel = publish?.QualityOfServiceLevel,
                    PacketIdentifier = packet is MqttPacketWithIdentifier withId && withId.PacketIdentifier != 0 ? withId.PacketIdentifier : null,
                    Retain = publish?.Retain,
                    Dup = publish?.Dup,
                    RawBytes = options.IncludeRawBytes ? encoded.AsSpan(0, keep).ToArray() : null
                };

                try
                {
                    await Handlers.InvokeAsync(new PacketTracedEventArgs(record)).ConfigureAwait(false);
                }
                catch
                {
                    Interlocked.Increment(ref _dropped);
                }
            }

            private byte[] Encode(string clientId, MqttPacket packet)
            {
                try
                {
                    if (!_versions.TryGetValue(clientId, out var version))
                        version = MqttProtocolVersion.V311;
                    var adapter = new MqttPacketFormatterAdapter(version, new MqttBufferWriter(4096, 65535));
                    return adapter.Encode(packet).ToArray();
                }
                catch
                {
                    return Array.Empty<byte>();
                }
            }

            private static string PacketTypeName(MqttPacket packet)
            {
                var name = packet.GetType().Name;
                if (name.StartsWith("Mqtt", StringComparison.Ordinal))
                    name = name[4..];
                if (name.EndsWith("Packet", StringComparison.Ordinal))
                    name = name[..^6];
                return name.ToUpperInvariant();
            }
        }
    }
}

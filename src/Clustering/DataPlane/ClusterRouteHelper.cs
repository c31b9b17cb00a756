using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using System.Collections.Concurrent;
using Serilog;

namespace TalroTix.Clustering.DataPlane;

public static class ClusterRouteHelper
{
    /// <summary>
    /// Matched case-insensitively by IsClusterRouteTopic.
    /// </summary>
    private const string ClusterRoutePrefix = "$SYS/Calrorel/Routes/Cluster/";

    // GUID(16) + Expiration(8) + QoS(1) + Retain(1) + TopicLen(4) + PayloadLen(4)
    private const int FixedHeaderSize = 34;

    // HMAC-SHA256 trailer length.
    private const int DigestLength = 32;

    /// <summary>Cluster frames rejected because their digest verifies under no accepted
    /// secret, and frames rejected as malformed. Exposed for tests and diagnostics.</summary>
    private static long _rejectedUnauthenticated;
    private static long _rejectedMalformed;
    public static long RejectedUnauthenticated => System.Threading.Interlocked.Read(ref _rejectedUnauthenticated);
    public static long RejectedMalformed => System.Threading.Interlocked.Read(ref _rejectedMalformed);

    private static readonly ConcurrentDictionary<Guid, long> _seenMessages = new();

    /// <summary>Internal count of tracked message GUIDs (exposed for tests/diagnostics).</summary>
    public static int SeenCount => _seenMessages.Count;

    /// <summary>
    /// Runs every 30 seconds for the life of the process and purges filter entries whose expiry has
    /// passed.
    /// </summary>
    private static readonly System.Threading.Timer _cleanupTimer = new(_ => CleanupExpiredEntries(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));

    public static bool IsClusterRouteTopic(ReadOnlySpan<char> topic)
    {
        // Avoids the prefix comparison when the topic is too short to contain it.
        if (topic.Length < ClusterRoutePrefix.Length)
            return false;

        return topic.StartsWith(ClusterRoutePrefix.AsSpan(), StringComparison.OrdinalIgnoreCase);
    }

    public static byte[] Serialize(Guid messageId, long expirationTicks, byte qos, bool retain, string topic, ReadOnlySpan<byte> payload)
        => Serialize(messageId, expirationTicks, qos, retain, topic, payload, null);

    public static byte[] Serialize(Guid messageId, long expirationTicks, byte qos, bool retain, string topic, ReadOnlySpan<byte> payload, string? secret)
    {
        var topicBytes = Encoding.UTF8.GetBytes(topic);
        var topicLen = topicBytes.Length;
        var payloadLen = payload.Length;
        var bodyLength = FixedHeaderSize + topicLen + payloadLen;

        // With a secret the frame gains an HMAC-SHA256 trailer covering the whole body.
        var digested = !string.IsNullOrEmpty(secret);
        // The tag is appended after the body, not written into the header, so unsigned and signed
        // frames share one layout up to the trailer.
        var totalLength = bodyLength + (digested ? DigestLength : 0);

        // Length fields are Int32, so topic and payload together must fit the array bound.
        var result = new byte[totalLength];
        Span<byte> span = result;

        var offset = 0;

        // GUID (16 bytes)
        messageId.TryWriteBytes(span.Slice(offset, 16));
        offset += 16;

        // Expiration (8 bytes, Int64 LE)
        BinaryPrimitives.WriteInt64LittleEndian(span.Slice(offset, 8), expirationTicks);
        offset += 8;

        // QoS (1 byte)
        span[offset++] = qos;

        // Retain (1 byte, 0=false 1=true)
        span[offset++] = retain ? (byte)1 : (byte)0;

        // Topic length (4 bytes, Int32 LE)
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), topicLen);
        offset += 4;

        // Topic UTF-8 bytes
        topicBytes.AsSpan().CopyTo(span.Slice(offset, topicLen));
        offset += topicLen;

        // Payload length (4 bytes, Int32 LE)
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), payloadLen);
        offset += 4;

        // Payload bytes
        payload.CopyTo(span.Slice(offset, payloadLen));

        if (digested)
        {
            // Trailer covers everything before it, so any tampering
            // (including QoS/retain) breaks the tag.
            ClusterSecurity.ComputeTag(secret!, span.Slice(0, bodyLength), span.Slice(bodyLength, DigestLength));
        }

        return result;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out (Guid MessageId, long ExpirationTicks, byte Qos, bool Retain, string Topic, byte[] Payload) message,
        out int frameLength)
    {
        message = default;
        frameLength = 0;

        if (data.Length < FixedHeaderSize)
            return false;

        // The GUID and flag bytes are not validated here; only the two lengths decide whether the
        // frame fits.
        var offset = 26; // Skip Guid + Expiration + Qos + Retain

        // Read topic length
        var topicLen = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;

        // The check is written as a subtraction so an oversized length cannot overflow. It also
        // reserves the 4 bytes of the payload length that follow.
        if (topicLen < 0 || topicLen > data.Length - offset - 4)
            return false;

        offset += topicLen;

        // Read payload length
        var payloadLen = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;

        if (payloadLen < 0 || payloadLen > data.Length - offset)
            return false;

        // Any bytes past this point are not part of the frame; the signature check treats them as
        // the trailer.
        frameLength = offset + payloadLen;
        message = Deserialize(data.Slice(0, frameLength));
        return true;
    }

    public static (Guid MessageId, long ExpirationTicks, byte Qos, bool Retain, string Topic, byte[] Payload) Deserialize(ReadOnlySpan<byte> data)
    {
        var offset = 0;

        // Read GUID
        var messageId = new Guid(data.Slice(offset, 16));
        offset += 16;

        // Read Expiration
        var expirationTicks = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, 8));
        offset += 8;

        // Read QoS
        var qos = data[offset];
        offset++;

        // Read Retain
        var retain = data[offset] == 1;
        offset++;

        // Read topic length
        var topicLen = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;

        // Read topic
        var topic = Encoding.UTF8.GetString(data.Slice(offset, topicLen));
        offset += topicLen;

        // Read payload length
        var payloadLen = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;

        // Read payload
        var payload = new byte[payloadLen];
        data.Slice(offset, payloadLen).CopyTo(payload);

        return (messageId, expirationTicks, qos, retain, topic, payload);
    }

    public static bool ShouldProcessMessage(Guid guid, long expirationTicks)
    {
        var now = DateTime.UtcNow.Ticks;

        // Check if expired
        if (now > expirationTicks)
            return false;

        // Check if already seen
        if (_seenMessages.TryGetValue(guid, out var seenUntil))
        {
            // Check if still valid
            if (now < seenUntil)
                return false;
            else
                _seenMessages.TryRemove(guid, out _);
        }

        // Mark as seen
        _seenMessages[guid] = expirationTicks;
        return true;
    }

    public static bool TryProcessClusterRouteMessage(ReadOnlySpan<byte> clusterPayload, out (string Topic, byte[] Payload, byte Qos, bool Retain) routeData)
        => TryProcessClusterRouteMessage(clusterPayload, System.Array.Empty<string>(), out routeData);

    /// <summary>
    /// Validates and unwraps a received cluster frame. With a non-empty
    /// <paramref name="acceptedSecrets"/> list the bytes following the frame must be a
    /// tag that verifies under at least one of them; otherwise the frame is rejected
    /// as unauthenticated. With an empty list no tag is checked.
    /// </summary>
    public static bool TryProcessClusterRouteMessage(ReadOnlySpan<byte> clusterPayload, IReadOnlyList<string> acceptedSecrets, out (string Topic, byte[] Payload, byte Qos, bool Retain) routeData)
    {
        routeData = default;

        if (!TryDeserialize(clusterPayload, out var message, out var frameLength))
        {
            System.Threading.Interlocked.Increment(ref _rejectedMalformed);
            return false;
        }

        // A null or empty list skips authentication; every well-formed frame passes.
        if (acceptedSecrets != null && acceptedSecrets.Count > 0)
        {
            // The signed span is the frame; the trailer follows it.
            var signed = clusterPayload.Slice(0, frameLength);
            var tag = clusterPayload.Slice(frameLength);
            // The tag slice can be empty or any length; VerifyTag decides the outcome. Failures
            // are counted separately from malformed frames.
            if (!ClusterSecurity.VerifyTag(acceptedSecrets, signed, tag))
            {
                System.Threading.Interlocked.Increment(ref _rejectedUnauthenticated);
                return false;
            }
        }

        var (guid, expirationTicks, qos, retain, topic, payload) = message;

        // The duplicate check runs only after authentication, so rejected frames never occupy
        // filter entries.
        if (!ShouldProcessMessage(guid, expirationTicks))
            return false;

        routeData = (topic, payload, qos, retain);
        return true;
    }

    public static void CleanupExpiredEntries()
    {
        var now = DateTime.UtcNow.Ticks;
        // Enumerating a ConcurrentDictionary while removing from it is allowed and does not throw.
        // Entries added during the pass may be skipped until the next run.
        foreach (var kvp in _seenMessages)
        {
            if (kvp.Value < now)
            {
                // Safe to ignore result; ConcurrentDictionary handles concurrency
                _seenMessages.TryRemove(kvp.Key, out _);
            }
        }
    }
}

using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalroTix.Clustering.Federation;

/// <summary>
/// Versioned JSON envelope carrying every federation message between two
/// clusters. Keep field names short — these get re-published over MQTT and
/// every byte counts on high-fanout topics.
/// </summary>
public sealed class FederationEnvelope
{
    /// <summary>Wire-format version. Bumped only on breaking changes.</summary>
    [JsonPropertyName("v")]
    public int Version { get; set; } = 1;

    /// <summary>Globally-unique id for tracing. NOT used for de-duping.</summary>
    [JsonPropertyName("id")]
    public Guid MessageId { get; set; } = Guid.NewGuid();

    /// <summary>Lane this envelope travels on.</summary>
    [JsonPropertyName("lane")]
    public FederationLane Lane { get; set; }

    /// <summary>The cluster id that produced this envelope.</summary>
    [JsonPropertyName("origin")]
    public string OriginClusterId { get; set; } = string.Empty;

    /// <summary>Per-link unique name; lets the receiver discard envelopes
    /// that came in over the wrong link.</summary>
    [JsonPropertyName("link")]
    public string LinkName { get; set; } = string.Empty;

    /// <summary>Monotonic sequence assigned by the producer per
    /// (origin, lane). Receivers use this for dedup and re-pull resume.</summary>
    [JsonPropertyName("seq")]
    public long Sequence { get; set; }

    /// <summary>UTC ticks at the producer when the envelope was created.</summary>
    [JsonPropertyName("ts")]
    public long TimestampTicks { get; set; } = DateTime.UtcNow.Ticks;

    /// <summary>Absolute UTC ticks after which the receiver should drop
    /// without applying. Zero disables.</summary>
    [JsonPropertyName("exp")]
    public long ExpiryTicks { get; set; }

    /// <summary>Keyed SHA-256 tag computed by the SOURCE cluster over
    /// <c>(secret, OriginClusterId, Lane, Sequence)</c> and the envelope's content. Null / empty when the
    /// pair has no shared secret configured.</summary>
    [JsonPropertyName("hash")]
    public string? SecretHash { get; set; }

    /// <summary>Lane-specific command body. For <see cref="FederationLane.Control"/>:
    /// the LOT command letter (<c>"L"</c>, <c>"W"</c>, <c>"A"</c>, <c>"M"</c>...).</summary>
    [JsonPropertyName("cmd")]
    public string? Command { get; set; }

    /// <summary>Lane-specific argument. For LOT: the raw argument string.</summary>
    [JsonPropertyName("arg")]
    public string? Argument { get; set; }

    /// <summary>Identity of the user that triggered the command on the source.</summary>
    [JsonPropertyName("usr")]
    public string? User { get; set; }

    /// <summary>Data-lane: original topic. Unused on the Control lane.</summary>
    [JsonPropertyName("topic")]
    public string? Topic { get; set; }

    /// <summary>Data-lane: original QoS (0/1/2).</summary>
    [JsonPropertyName("qos")]
    public int Qos { get; set; }

    /// <summary>Data-lane: original retain flag.</summary>
    [JsonPropertyName("ret")]
    public bool Retain { get; set; }

    /// <summary>Data-lane: original payload bytes. Base64-encoded by
    /// System.Text.Json automatically when serialising byte[] members.</summary>
    [JsonPropertyName("pl")]
    public byte[]? Payload { get; set; }

    /// <summary>Ack-lane: the sequence number being acknowledged. The
    /// <see cref="Sequence"/> of this envelope is the ack message's own
    /// sequence on the ack lane; this field carries the value being acked.</summary>
    [JsonPropertyName("ackSeq")]
    public long AckSequence { get; set; }

    /// <summary>Ack-lane: which lane the acked envelope travelled on.</summary>
    [JsonPropertyName("ackLane")]
    public FederationLane AckLane { get; set; }

    /// <summary>True when this envelope has expired relative to <c>UtcNow</c>.</summary>
    [JsonIgnore]
    public bool IsExpired => ExpiryTicks > 0 && DateTime.UtcNow.Ticks > ExpiryTicks;

    /// <summary>Computes the canonical keyed SHA-256 tag for (secret,
    /// origin, lane, sequence) and the content of <paramref name="content"/>. Symmetric — both sides compute the SAME tag,
    /// so a leaked tag is replayable; use mTLS for hostile-network
    /// deployments.</summary>
    public static string ComputeSecretHash(string sharedSecret, string originClusterId, long sequence, FederationLane lane, FederationEnvelope content)
    {
        if (string.IsNullOrEmpty(sharedSecret)) return string.Empty;
        // Canonical pipe-delimited input. We deliberately do NOT include
        // LinkName in the hash because the source has no way to
        // know the remote's local link name — the link's identity already
        // binds the (from, to) pair via the source/target clusters'
        // FederationLinks configuration.
        var input = $"{sharedSecret}|{originClusterId}|{(int)lane}|{sequence}|" + JsonSerializer.Serialize(new object?[]
            { content.Command, content.Argument, content.User, content.Topic, content.Qos, content.Retain, content.Payload, content.AckLane });
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes);
    }

    /// <summary>Constant-time compare of the envelope's hash against the
    /// expected tag computed with <paramref name="expectedSecret"/>.</summary>
    public bool VerifySecret(string? expectedSecret)
    {
        if (string.IsNullOrEmpty(expectedSecret) && string.IsNullOrEmpty(SecretHash))
            return true; // No secret on either side — open link.
        if (string.IsNullOrEmpty(expectedSecret) || string.IsNullOrEmpty(SecretHash))
            return false;

        var seq = Lane == FederationLane.Ack ? AckSequence : Sequence;
        var computed = ComputeSecretHash(expectedSecret, OriginClusterId, seq, Lane, this);
        var a = Encoding.UTF8.GetBytes(computed);
        var b = Encoding.UTF8.GetBytes(SecretHash);
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }
}

/// <summary>
/// JSON + gzip helpers for envelopes. The federation topics are JSON
/// text — producers could use any client library — so the canonical
/// wire format is JSON, not a binary serializer.
///
/// Compression is optional: <see cref="Compress"/> only stores the gzip
/// bytes when they are smaller than the raw JSON. The wire format is
/// self-describing — <see cref="Decode"/> detects gzip by magic bytes
/// rather than relying on an out-of-band flag, so a sender flipping
/// compression on/off does not require coordinated peer upgrades.
/// </summary>
public static class FederationCodec
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Hard cap on the size a single decompression call may materialise,
    /// used to defend against gzip-bomb payloads.
    /// </summary>
    private const int MaxDecompressedBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Encodes <paramref name="envelope"/> to JSON as UTF-8 bytes. Always
    /// returns the raw JSON bytes — callers in the publish path should
    /// pipe the result through <see cref="Compress"/> before writing to
    /// MQTT.
    /// </summary>
    public static byte[] Encode(FederationEnvelope envelope)
        => JsonSerializer.SerializeToUtf8Bytes(envelope ?? throw new ArgumentNullException(nameof(envelope)), Options);

    /// <summary>
    /// Same as <see cref="Encode"/> but returns a string. Handy for
    /// diagnostic logging; the wire form is the UTF-8 bytes.
    /// </summary>
    public static string EncodeToString(FederationEnvelope envelope)
        => JsonSerializer.Serialize(envelope ?? throw new ArgumentNullException(nameof(envelope)), Options);

    /// <summary>
    /// Returns the gzip-compressed form of <paramref name="encoded"/>.
    ///
    /// <para>If the compressed bytes turn out to be bigger or equal in
    /// size than the raw JSON, the raw bytes are returned unchanged —
    /// small control envelopes (think a single LOT write) often expand
    /// under gzip's 18-byte framing overhead, so the size guard prevents
    /// us from making the wire format worse than no compression at all.</para>
    ///
    /// <para>An empty or null input is returned as-is.</para>
    /// </summary>
    public static byte[] Compress(byte[]? encoded)
    {
        if (encoded == null || encoded.Length == 0) return encoded!;
        using var ms = new MemoryStream(encoded.Length);
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
        {
            gz.Write(encoded, 0, encoded.Length);
        }
        // Use the raw form unless compression actually saves bytes.
        return ms.Length < encoded.Length ? ms.ToArray() : encoded;
    }

    /// <summary>
    /// Returns <c>true</c> when <paramref name="data"/> looks like a
    /// gzip-compressed payload (RFC 1952 magic bytes <c>0x1F 0x8B</c>).
    /// </summary>
    public static bool IsCompressed(ReadOnlySpan<byte> data)
        => data.Length >= 2 && data[0] == 0x1F && data[1] == 0x8B;

    /// <summary>
    /// Decodes envelope bytes (gzip or raw JSON, detected by magic
    /// bytes). Returns <c>null</c> when the input is malformed,
    /// oversized or fails to decompress.
    /// </summary>
    public static FederationEnvelope? Decode(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return null;
        try
        {
            if (IsCompressed(data))
            {
                var inflated = TryDecompress(data);
                if (inflated == null) return null;
                return JsonSerializer.Deserialize<FederationEnvelope>(inflated, Options);
            }
            return JsonSerializer.Deserialize<FederationEnvelope>(data, Options);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Streams a gzip member into a bounded MemoryStream, refusing to
    /// materialise more than <see cref="MaxDecompressedBytes"/> bytes.
    /// Returns <c>null</c> on any decompression error or when the cap is
    /// hit — callers should treat that as "drop this envelope".
    /// </summary>
    private static byte[]? TryDecompress(ReadOnlySpan<byte> data)
    {
        try
        {
            using var input = new MemoryStream(data.ToArray(), writable: false);
            using var gz = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();

            var bufferPool = System.Buffers.ArrayPool<byte>.Shared.Rent(16 * 1024);
            try
            {
                int read;
                while ((read = gz.Read(bufferPool, 0, bufferPool.Length)) > 0)
                {
                    output.Write(bufferPool, 0, read);
                    if (output.Length > MaxDecompressedBytes)
                        return null;
                }
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(bufferPool);
            }
            return output.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Decodes a JSON-encoded envelope string. Sibling of <see
    /// cref="Decode(ReadOnlySpan{byte})"/> for the diagnostic /test path
    /// where envelopes are passed around as text.
    /// </summary>
    public static FederationEnvelope? DecodeFromString(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try { return JsonSerializer.Deserialize<FederationEnvelope>(json, Options); }
        catch { return null; }
    }
}

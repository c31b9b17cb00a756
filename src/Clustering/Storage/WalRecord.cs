using System.Text.Json.Serialization;

namespace TalroTix.Clustering.Storage;

/// <summary>
/// One record in the MQTT WAL, serialized as a single JSON object; the binary
/// <see cref="Payload"/> rides along as base64 via System.Text.Json.
/// </summary>
public sealed class WalRecord
{
    /// <summary>
    /// The JSON property names are the on-disk format; changing any of them orphans fields in
    /// existing log files.
    /// </summary>
    [JsonPropertyName("seq")]
    public long Sequence { get; set; }

    [JsonPropertyName("epoch")]
    public long Epoch { get; set; }

    [JsonPropertyName("type")]
    public WalRecordType Type { get; set; }

    [JsonPropertyName("ts")]
    public long TimestampTicks { get; set; }

    /// <summary>Record key; the client ID for session and subscription records.</summary>
    [JsonPropertyName("key")]
    public string Key { get; set; }

    /// <summary>Subscription topic filter (subscription records only).</summary>
    [JsonPropertyName("key2")]
    public string SecondaryKey { get; set; }

    /// <summary>
    /// System.Text.Json writes a byte array as a base64 string, so payloads grow by about a third
    /// in the file.
    /// </summary>
    [JsonPropertyName("payload")]
    public byte[] Payload { get; set; }

    [JsonPropertyName("qos")]
    public int Qos { get; set; }

    [JsonPropertyName("retain")]
    public bool Retain { get; set; }

    [JsonPropertyName("meta")]
    public string Meta { get; set; }

    [JsonPropertyName("pseq")]
    public long PartitionSequence { get; set; }

    [JsonPropertyName("crc")]
    public uint Crc { get; set; }

    /// <summary>
    /// New instances default to version 1; a record read without a "v" field also ends up as 1 via
    /// this initializer.
    /// </summary>
    [JsonPropertyName("v")]
    public int Version { get; set; } = 1;
}

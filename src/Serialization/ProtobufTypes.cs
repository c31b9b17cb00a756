namespace TalroTix.Serialization
{
    /// <summary>Which payloads a model publishes: JSON on its topic, protobuf, or both
    /// (protobuf then goes to the "/protobuf" subtopic).</summary>
    public enum ModelOutputFormat
    {
        JSON,
        PROTOBUF,
        BOTH
    }

    /// <summary>
    /// The concrete .proto scalar a model field declares for its LOT type. Unspecified keeps the
    /// default of the LOT type (double, int64, string, bool, bytes).
    /// </summary>
    public enum ProtoScalar
    {
        Unspecified,
        Float,
        Fixed32,
        SFixed32,
        Fixed64,
        SFixed64
    }

    /// <summary>The protobuf wire types, with the values the key's low three bits carry.</summary>
    public enum ProtobufWireType
    {
        Varint = 0,
        Fixed64 = 1,
        LengthDelimited = 2,
        StartGroup = 3,
        EndGroup = 4,
        Fixed32 = 5
    }
}

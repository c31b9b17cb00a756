namespace TalroTix.Sparkplug
{
    /// <summary>
    /// Answers the datatype a metric was announced with in its birth certificate, by name or
    /// alias, for a metric that arrives without one (see <see cref="SparkplugCodec.TryDecode(byte[], SparkplugDataTypeLookup?, out SparkplugPayload, out string?)"/>).
    /// </summary>
    public delegate bool SparkplugDataTypeLookup(string name, ulong? alias, out uint dataType);
}

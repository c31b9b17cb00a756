namespace TalroTix.Clustering.Storage;

/// <summary>Pluggable one-line encoding for WAL records, selected by WalCount.Codec.</summary>
public interface IWalCodec
{
    /// <summary>
    /// Name is what WalCount.Codec selects by.
    /// </summary>
    string Name { get; }
    /// <summary>
    /// Each record becomes exactly one line, so the encoding must not emit line breaks.
    /// </summary>
    string Encode(WalRecord record);
    WalRecord Decode(string line);
}

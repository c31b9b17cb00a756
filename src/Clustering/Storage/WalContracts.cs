/*
 * A named WAL codec encodes each record as one text line and decodes it back; the record types
 * start at 1, with Checkpoint at 100.
 */
namespace TalroTix.Clustering.Storage;

public interface IWalCodec
{
    string Name { get; }

    string Encode(WalRecord record);

    WalRecord Decode(string line);
}

public enum WalRecordType
{
    RetainedSet = 1,
    RetainedClear = 2,
    RetainedClearAll = 3,
    SessionUpsert = 4,
    SessionDelete = 5,
    SubscriptionAdd = 6,
    SubscriptionRemove = 7,
    InflightEnqueue = 8,
    InflightAck = 9,
    Message = 10,
    Checkpoint = 100,
}

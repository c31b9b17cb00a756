using System.Text;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Bounds on one committed batch, so a single change cannot grow the metadata log entry past what
/// every member can ship and hold.
/// </summary>
public static class LotBatchLimits
{
    public const int MaxEntities = 5000;
    public const int MaxSourceBytes = 1024 * 1024;
    public const int MaxBatchBytes = 16 * 1024 * 1024;

    /// <summary>False, with the reason, when the entities break one of the limits.</summary>
    public static bool TryCheck(IEnumerable<(string Name, string Source)> entities, out string? error)
    {
        var count = 0;
        long total = 0;
        foreach (var (name, source) in entities)
        {
            count++;
            if (count > MaxEntities)
            {
                error = $"more than {MaxEntities} definitions in one change";
                return false;
            }

            var bytes = Encoding.UTF8.GetByteCount(source ?? string.Empty);
            if (bytes > MaxSourceBytes)
            {
                error = $"'{name}' is {bytes} bytes, more than the {MaxSourceBytes} allowed for one definition";
                return false;
            }

            total += bytes;
            if (total > MaxBatchBytes)
            {
                error = $"the change is more than the {MaxBatchBytes} bytes allowed in one commit";
                return false;
            }
        }

        error = null;
        return true;
    }
}

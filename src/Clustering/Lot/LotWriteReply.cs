using TalroTix.Commands;

namespace TalroTix.Clustering.Lot;

/// <summary>The leader's answer to a forwarded LoT definition write.</summary>
public sealed class LotWriteReply
{
    /// <summary>True when the leader ran (or had already run) the command.</summary>
    public bool Handled { get; set; }

    /// <summary>The leader's name, when the receiving node knows it is not the leader.</summary>
    public string? Leader { get; set; }

    /// <summary>True when no answer arrived, so the write may or may not have been applied.</summary>
    public bool Uncertain { get; set; }

    /// <summary>True when sending the same request again is worth trying.</summary>
    public bool Retryable { get; set; }

    /// <summary>The committed registry version after the write.</summary>
    public long Version { get; set; }

    /// <summary>The command's own result, when it ran.</summary>
    public CommandResult? Result { get; set; }

    /// <summary>Why the write was not handled.</summary>
    public string Error { get; set; } = string.Empty;

    /// <summary>
    /// Retryable defaults to false: a refused or invalid command would only be refused again.
    /// </summary>
    public static LotWriteReply NotHandled(string error, string? leader = null, bool retryable = false)
    {
        return new LotWriteReply { Handled = false, Error = error, Leader = leader, Retryable = retryable };
    }

    public static LotWriteReply NoAnswer(string error)
    {
        // Uncertain and Retryable together: the write may have landed, so only a retry under the
        // same id is harmless.
        return new LotWriteReply { Handled = false, Error = error, Uncertain = true, Retryable = true };
    }
}

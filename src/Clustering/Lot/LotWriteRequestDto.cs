using System;

namespace TalroTix.Clustering.Lot;

/// <summary>A LoT definition write as a follower forwards it to the leader.</summary>
public sealed class LotWriteRequestDto
{
    /// <summary>Dispatch name of the command.</summary>
    public string? Command { get; set; }

    /// <summary>Raw argument text of the command.</summary>
    public string? Argument { get; set; }

    /// <summary>The user the write runs for.</summary>
    public string? User { get; set; }

    /// <summary>Identifier of the request, used to recognise a retry.</summary>
    public Guid? RequestId { get; set; }
}

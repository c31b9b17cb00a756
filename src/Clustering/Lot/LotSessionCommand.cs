using System.Text.Json;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// A decided session, as a command the node that took the decision can hand to
/// the other nodes, together with the version it was decided on.
/// </summary>
public static class LotSessionCommand
{
    public const string CommandName = "cluster.session";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A null session still serializes; Unwrap on the receiving side then yields null for it.
    /// </summary>
    public static ClusterCommand Wrap(long baseVersion, LotSession? session) => new()
    {
        Command = CommandName,
        Argument = JsonSerializer.Serialize(new Wire { BaseVersion = baseVersion, Session = LotSessionDto.From(session) }, JsonOptions)
    };

    public static bool IsSession(ClusterCommand? command)
        => string.Equals(command?.Command, CommandName, StringComparison.Ordinal);

    public static (long BaseVersion, LotSession Session)? Unwrap(ClusterCommand command)
    {
        // Missing argument, bad JSON or a session without an Id all come back as null.
        if (string.IsNullOrEmpty(command?.Argument)) return null;

        try
        {
            var wire = JsonSerializer.Deserialize<Wire>(command.Argument, JsonOptions);
            var session = wire?.Session?.ToSession();

            return wire is null || session is null ? null : (wire.BaseVersion, session);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed class Wire
    {
        public long BaseVersion { get; set; }
        public LotSessionDto? Session { get; set; }
    }
}

namespace TalroTix.Agents.Runtime;

/// <summary>One serialized conversation: the agent and principal that own it, its session id,
/// the time it was last used and the conversation's serialized state.</summary>
public sealed class AgentMemoryRecord
{
    public string Agent { get; set; } = string.Empty;

    public string Principal { get; set; } = string.Empty;

    public string SessionId { get; set; } = string.Empty;

    public DateTime LastUsedUtc { get; set; }

    public string State { get; set; } = string.Empty;
}

/// <summary>Reads and writes the agent memory of the state file through
/// <see cref="AgentStateFile"/>: the conversation sessions and the long-term entries.</summary>
public static class AgentMemoryFile
{
    private const string What = "Agent memory";

    private static readonly object WriteLock = new();

    /// <summary>All saved conversations. The sessions and the long-term memory share one state
    /// file; each read returns only its own section.</summary>
    public static IReadOnlyList<AgentMemoryRecord> Read(string path)
    {
        // A missing or unreadable file yields an empty list rather than null.
        return AgentStateFile.Read<AgentMemoryFileData>(path, What)?.Sessions ?? new List<AgentMemoryRecord>();
    }

    public static IReadOnlyList<AgentLongTermRecord> ReadLongTerm(string path)
    {
        return AgentStateFile.Read<AgentMemoryFileData>(path, What)?.LongTerm ?? new List<AgentLongTermRecord>();
    }

    /// <remarks>Both sections live in one file: the read-modify-write cycle happens under a
    /// shared lock and the write is read-back-verified, so saving one section keeps the other.</remarks>
    public static bool Write(string path, IReadOnlyList<AgentMemoryRecord> sessions)
    {
        // Without this lock, a session write and a long-term write could each read the old file
        // and the later write would drop the other's section.
        lock (WriteLock)
        {
            var data = AgentStateFile.Read<AgentMemoryFileData>(path, What) ?? new AgentMemoryFileData();
            data.Sessions = sessions.ToList();
            // Verification compares only the two section counts read back, not the contents.
            var expected = (data.Sessions.Count, data.LongTerm.Count);
            return AgentStateFile.Write(path, data, What,
                written => (written.Sessions.Count, written.LongTerm.Count) == expected);
        }
    }

    public static bool WriteLongTerm(string path, IReadOnlyList<AgentLongTermRecord> entries)
    {
        lock (WriteLock)
        {
            var data = AgentStateFile.Read<AgentMemoryFileData>(path, What) ?? new AgentMemoryFileData();
            // Sessions read from the file are written back unchanged, so only the long-term
            // section is replaced.
            data.LongTerm = entries.ToList();
            var expected = (data.Sessions.Count, data.LongTerm.Count);
            return AgentStateFile.Write(path, data, What,
                written => (written.Sessions.Count, written.LongTerm.Count) == expected);
        }
    }

    private sealed class AgentMemoryFileData
    {
        /// <summary>The saved conversations.</summary>
        public List<AgentMemoryRecord> Sessions { get; set; } = new();

        /// <summary>The long-term entries of the individual and the named stores.</summary>
        public List<AgentLongTermRecord> LongTerm { get; set; } = new();
    }
}

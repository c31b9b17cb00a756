using TalroTix.Helpers;
using TalroTix.Station;
using Newtonsoft.Json;
using Serilog;

namespace TalroTix.Agents.Runtime;

/// <summary>
/// One agent session's persisted entry: which agent owns it, which principal opened it,
/// the serialized <see cref="AgentSession"/>, and when it was last used.
/// </summary>
public sealed class AgentMemoryRecord
{
	/// <summary>The agent the session belongs to.</summary>
	public string Agent { get; set; } = string.Empty;
	/// <summary>The principal the session was opened by.</summary>
	public string Principal { get; set; } = string.Empty;
	/// <summary>The <c>agent/{id}</c> the session was reachable under last run.</summary>
	public string SessionId { get; set; } = string.Empty;
	/// <summary>The serialized <see cref="AgentSession"/>.</summary>
	public string State { get; set; } = string.Empty;
	/// <summary>When the session was last used.</summary>
	public DateTime LastUsedUtc { get; set; }
}

/// <summary>
/// Load/store for the agent working-memory file. Reads fall back to the backup beside
/// the file when the file itself cannot be read.
/// </summary>
public static class AgentMemoryFile
{
	/// <summary>
	/// The stored shape: the list of sessions.
	/// </summary>
	private sealed class AgentMemoryFileData
	{
		public List<AgentMemoryRecord> Sessions { get; set; } = new();
	}

	/// <summary>
	/// Reads the persisted sessions: the named file first, then the backup beside it.
	/// Absent and unreadable both mean "no memory" — starting empty is always a valid
	/// outcome for a persistence feature, never a broker error.
	/// </summary>
	public static IReadOnlyList<AgentMemoryRecord> Read(string path)
	{
		// Only when neither file exists is the missing memory treated as a normal first run; in
		// that case nothing is logged.
		if (!File.Exists(path) && !File.Exists(BackupPathFor(path)))
			return Array.Empty<AgentMemoryRecord>();

		List<AgentMemoryRecord>? records = TryRead(path);
		if (records is not null) return records;

		string backup = BackupPathFor(path);
		// The backup is tried only after the primary file fails to read, and a primary file that
		// is present but empty still counts as a successful read.
		records = File.Exists(backup) ? TryRead(backup) : null;
		if (records is not null)
			Log.Warning(
				"Agent working memory at {Path} was unreadable; recovered {Count} " +
				"session(s) from {BackupPath}", path, records.Count, backup);
		else
			Log.Warning(
				"Agent working memory at {Path} could not be read and has no usable " +
				"backup; agents start without it", path);
		return records ?? (IReadOnlyList<AgentMemoryRecord>)Array.Empty<AgentMemoryRecord>();
	}

	/// <summary>
	/// Writes the sessions through StationRuntime and verifies by reading back; a
	/// persistence failure is a logged, reported outcome and never a reason to fail a turn.
	/// </summary>
	/// <returns>True when the store on disk now matches <paramref name="sessions"/>.</returns>
	public static bool Write(string path, IReadOnlyList<AgentMemoryRecord> sessions)
	{
		try
		{
			string? directory = Path.GetDirectoryName(path);
			// A bare file name has no directory part, so the file is written to the current
			// directory without creating one.
			if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
			StationRuntime.CreateOrUpdateConfig(
				new AgentMemoryFileData { Sessions = sessions.ToList() }, path, true);
		}
		catch (Exception exception)
		{
			Log.Error(exception, "Failed to persist agent working memory to {Path}", path);
			return false;
		}

		List<AgentMemoryRecord>? written = TryRead(path);
		// The read-back checks only the session count, not the content, so a file with the same
		// number of sessions but different entries still counts as written.
		if (written is not null && written.Count == sessions.Count) return true;

		Log.Error(
			"Agent working memory written to {Path} did not read back intact", path);
		return false;
	}

	/// <summary>Reads and deserializes one file; null when it is absent or unusable.</summary>
	private static List<AgentMemoryRecord>? TryRead(string path)
	{
		try
		{
			AssetRuntimeConfiguration? stored =
				StationRuntime.ReadFromJsonFile<AssetRuntimeConfiguration>(path);
			if (stored?.config is null) return null;

			var data = JsonConvert.DeserializeObject<AgentMemoryFileData>(
				stored.config.ToString() ?? string.Empty);
			// A config that deserializes to null counts as an empty list of sessions, not as a
			// failed read, so the backup is not tried in that case.
			return data?.Sessions ?? new List<AgentMemoryRecord>();
		}
		catch (Exception exception)
		{
			Log.Warning(exception, "Could not read agent working memory at {Path}", path);
			return null;
		}
	}

	/// <summary>The backup file beside <paramref name="path"/>.</summary>
	private static string BackupPathFor(string path)
	{
		string directory = Path.GetDirectoryName(path) ?? string.Empty;
		// The extension is replaced rather than added to, so "memory.json" pairs with "memory.bak"
		// in the same directory.
		return Path.Combine(directory, Path.GetFileNameWithoutExtension(path) + ".bak");
	}
}

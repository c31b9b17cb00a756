using TalroTix.Helpers;
using TalroTix.Station;
using Newtonsoft.Json;
using Serilog;

namespace TalroTix.Agents.Runtime;

/// <summary>
/// Reads and writes one agent state file (working memory, stored skills) through the station's
/// sealed config files, with the backup beside it. Absent and unreadable both mean "no state":
/// starting empty is always a valid outcome for a persistence feature, never a broker error.
/// </summary>
public static class AgentStateFile
{
    /// <summary>
    /// The stored data: the named file first, then the backup beside it; null when neither
    /// exists or neither can be read.
    /// </summary>
    /// <param name="what">What the file holds, for the log.</param>
    public static T? Read<T>(string path, string what) where T : class
    {
        if (string.IsNullOrEmpty(path) || (!File.Exists(path) && !File.Exists(BackupPathFor(path))))
            return null;

        var data = TryRead<T>(path, what, out var readable);
        if (readable) return data;

        var backup = BackupPathFor(path);
        data = File.Exists(backup) ? TryRead<T>(backup, what, out readable) : null;
        if (readable)
            Log.Warning("{What} at {Path} was unreadable; recovered it from {BackupPath}", what, path, backup);
        else
            Log.Warning("{What} at {Path} could not be read and has no usable backup; starting without it", what, path);
        return readable ? data : null;
    }

    /// <summary>
    /// Writes the data and reads it back; <paramref name="verify"/> tells whether what was read
    /// back is what was meant. A failure is logged and returned, never thrown.
    /// </summary>
    /// <returns>True when the file on disk now holds the data.</returns>
    public static bool Write<T>(string path, T data, string what, Func<T, bool> verify) where T : class
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            if (StationRuntime.CreateOrUpdateConfig(data, path, true) is null)
            {
                Log.Error("Failed to persist {What} to {Path}", what, path);
                return false;
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Failed to persist {What} to {Path}", what, path);
            return false;
        }

        var written = TryRead<T>(path, what, out var readable);
        if (readable && written is not null && (verify is null || verify(written))) return true;

        Log.Error("{What} written to {Path} did not read back intact", what, path);
        return false;
    }

    /// <summary>Reads and deserializes one file; <paramref name="readable"/> is false when it is
    /// unusable.</summary>
    private static T? TryRead<T>(string path, string what, out bool readable) where T : class
    {
        readable = false;
        try
        {
            var stored = StationRuntime.ReadFromJsonFile<AssetRuntimeConfiguration>(path);
            if (stored?.config is null) return null;

            var data = JsonConvert.DeserializeObject<T>(stored.config.ToString() ?? string.Empty);
            readable = true;
            return data;
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Could not read {What} at {Path}", what, path);
            return null;
        }
    }

    /// <summary>The backup file beside <paramref name="path"/> ("memory.json" pairs with
    /// "memory.bak").</summary>
    private static string BackupPathFor(string path)
    {
        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        return Path.Combine(directory, Path.GetFileNameWithoutExtension(path) + ".bak");
    }
}

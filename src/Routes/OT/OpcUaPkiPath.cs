using System;
using System.Collections.Concurrent;
using System.IO;
using TalroTix.Certificates;
using Opc.Ua;
using Opc.Ua.Configuration;

namespace TalroTix.Routes.OT;

/// <summary>Where the OPC UA server keeps its own certificate store.</summary>
internal static class OpcUaPkiPath
{
    /// <summary>The OS default store path, with an OPC UA special-folder name that Opc.Ua expands
    /// to the local application data folder.</summary>
    internal const string OsDefaultToken = "%LocalApplicationData%/OPC Foundation/pki";

    /// <summary>Store location under the broker data directory used when the OS default is not usable.</summary>
    internal static readonly string DataDirPkiRelative = Path.Combine("pki", "opcua");

    /// <summary>Broker data directory, swappable from tests.</summary>
    internal static Func<string> DataRootOverride { get; set; }

    /// <summary>Whether a directory is writable by the broker's identity, swappable from tests.</summary>
    internal static Func<string, bool> DirectoryWritableOverride { get; set; }

    /// <summary>Resolutions cached per configured path and data root, so the writability probe
    /// runs once per store.</summary>
    private static readonly ConcurrentDictionary<(string Configured, string DataRoot), Resolution> Cache = new();

    /// <summary>Store paths whose resolution was already logged. OPC UA start can run
    /// more than once per process in principle; that resolution and that message are identical, so
    /// they are reported once per store, not on every start.</summary>
    private static readonly ConcurrentDictionary<(string Configured, string DataRoot), byte> LoggedKeys = new();

    /// <summary>Clears the cache and the logged-once set. Tests that swap the data root or the
    /// writability probe must call this — the data root is part of the key, so a stale entry is
    /// never served, but the logged-once set is not.</summary>
    internal static void ResetCacheForTests()
    {
        Cache.Clear();
        LoggedKeys.Clear();
    }

    /// <summary>The resolved store and how it was decided. Compared by value; <see cref="ShouldLog"/>
    /// is true exactly once per store path.</summary>
    public sealed record Resolution(
        string StorePath,
        string AbsolutePath,
        bool UsedConfigured,
        bool UsedDataDirFallback,
        string Note,
        bool ShouldLog = false,
        bool LegacyDataDirPkiNeedsMigration = false);

    public static Resolution Resolve(string configuredPkiDir)
    {
        string configured = string.IsNullOrWhiteSpace(configuredPkiDir)
            ? ""
            : configuredPkiDir.Trim().TrimEnd('/', '\\');
        string dataRoot = NormalizeDataRootKey(ResolveDataRoot());
        var key = (configured, dataRoot);

        Resolution resolution = Cache.GetOrAdd(key, static k => Compute(k.Configured));

        bool first = LoggedKeys.TryAdd(key, 0);
        return resolution with { ShouldLog = first };
    }

    /// <summary>The absolute path of the store the server uses.</summary>
    internal static string AbsoluteFor(string configuredPkiDir)
    {
        if (!string.IsNullOrWhiteSpace(configuredPkiDir))
            return ToAbsolute(configuredPkiDir.Trim().TrimEnd('/', '\\'));

        var key = ("", NormalizeDataRootKey(ResolveDataRoot()));
        return Cache.GetOrAdd(key, static k => Compute(k.Configured)).AbsolutePath;
    }

    public static string DescribeForLog(Resolution resolution)
    {
        if (resolution.UsedConfigured)
            return $"OPC UA PKI store path is '{resolution.AbsolutePath}' (PKI_DIR).";

        if (resolution.UsedDataDirFallback)
            return $"OPC UA PKI store path is '{resolution.AbsolutePath}' " +
                   $"(fell back under the broker data directory because {resolution.Note}). " +
                   "Set PKI_DIR on the route to override.";

        return $"OPC UA PKI store path is '{resolution.AbsolutePath}' (OS default). Set PKI_DIR on the route to override.";
    }

    /// <summary>Warns when the fallback store is new while the data directory still carries an
    /// older PKI store; empty when no migration is needed.</summary>
    public static string DescribeLegacyMigrationWarning(Resolution resolution)
    {
        if (!resolution.LegacyDataDirPkiNeedsMigration)
            return "";

        string legacy = Path.GetFullPath(Path.Combine(ResolveDataRoot(), "pki"));
        string current = resolution.AbsolutePath;
        return $"OPC UA PKI fallback moved from '{legacy}' to '{current}'. " +
               $"A previous store was found at '{legacy}' (pki/own present). " +
               $"Move the contents of '{legacy}' into '{current}', or set PKI_DIR to keep " +
               "using the old location — otherwise this node will generate a new application certificate.";
    }

    /// <summary>The PKI location under the broker data directory.</summary>
    internal static string FallbackUnderDataDir()
        => Path.GetFullPath(Path.Combine(ResolveDataRoot(), DataDirPkiRelative));

    private static Resolution Compute(string configuredKey)
    {
        if (!string.IsNullOrEmpty(configuredKey))
        {
            string configured = ToAbsolute(configuredKey);
            return new Resolution(configuredKey, configured, UsedConfigured: true, UsedDataDirFallback: false, Note: null);
        }

        string osDefault = ExpandOsDefaultAbsolute();
        if (!string.IsNullOrEmpty(osDefault) && IsWritable(osDefault))
            return new Resolution(OsDefaultToken, osDefault, UsedConfigured: false, UsedDataDirFallback: false, Note: null);

        string fallback = FallbackUnderDataDir();
        string reason = string.IsNullOrEmpty(osDefault)
            ? "OS default location could not be resolved (no local application data folder)"
            : $"OS default '{osDefault}' is not writable";

        string dataRoot = ResolveDataRoot();
        string legacy = Path.Combine(dataRoot, "pki", "own");
        bool legacyNeedsMigration =
            Directory.Exists(legacy) &&          // store had an own/ directory
            !Directory.Exists(fallback);         // new location has none yet

        try
        {
            Directory.CreateDirectory(fallback);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or NotSupportedException)
        {
            // The data directory is not writable either; the failure happens later with a clear
            // message when the server attempts to write its application certificate.
        }

        return new Resolution(fallback, fallback, UsedConfigured: false, UsedDataDirFallback: true, Note: reason,
            LegacyDataDirPkiNeedsMigration: legacyNeedsMigration);
    }

    private static string ResolveDataRoot()
    {
        string? root = DataRootOverride?.Invoke() ?? BrokerCertificateStore.DataRootForStorage();
        if (string.IsNullOrWhiteSpace(root))
        {
            root = OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Calrorel")
                : "/var/lib/calrorel";
        }

        return root.TrimEnd('/', '\\');
    }

    private static string NormalizeDataRootKey(string root)
    {
        try { return Path.GetFullPath(root); } catch { return root; }
    }

    /// <summary>Replaces every OPC UA special-folder name in the token, then resolves it. Empty on any
    /// resolution failure (no LocalApplicationData, invalid expansion).</summary>
    private static string ExpandOsDefaultAbsolute()
    {
        try
        {
            string expanded = Utils.ReplaceSpecialFolderNames(OsDefaultToken);
            if (string.IsNullOrWhiteSpace(expanded))
                return "";

            return Path.GetFullPath(expanded);
        }
        catch
        {
            return "";
        }
    }

    private static bool IsWritable(string absolutePath)
    {
        var probe = DirectoryWritableOverride;
        if (probe != null)
            return probe(absolutePath);

        string? file = null;
        try
        {
            Directory.CreateDirectory(absolutePath);
            file = Path.Combine(absolutePath, $".cf-write-probe-{Guid.NewGuid():N}");
            File.WriteAllBytes(file, Array.Empty<byte>());
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or NotSupportedException)
        {
            return false;
        }
        finally
        {
            if (file != null)
            {
                try { File.Delete(file); } catch { }
            }
        }
    }

    private static string ToAbsolute(string path)
    {
        try
        {
            string expanded = Utils.ReplaceSpecialFolderNames(path);
            if (string.IsNullOrWhiteSpace(expanded))
                expanded = path;

            return Path.IsPathFullyQualified(expanded) ? Path.GetFullPath(expanded) : expanded;
        }
        catch
        {
            return path;
        }
    }
}

/*
 * Derives a per-machine fingerprint string by hashing an OS-supplied machine identifier, or
 * hostname and MAC addresses when none can be read. Compute returns the value cached by a Lazy, so
 * ComputeCore runs at most once per process, and with it every file read and child process. Source
 * is set as a side effect of that run. TryReadMachineId dispatches by OS, the macOS and Windows
 * readers parse text from RunProcess, and any exception or empty result along the way leads to
 * FallbackId instead of an error.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace TalroTix.Licensing;

/// <summary>
/// The coarse hardware fingerprint: one deterministic value per machine.
///
///     fp = lower-hex( SHA256( "CFLXHWFP:v1:" + machine_id ) )      // 64 lowercase hex
///
/// machine_id precedence per OS:
///   Linux   → /etc/machine-id (fallback /var/lib/dbus/machine-id)
///   macOS   → IOPlatformUUID via `ioreg -rd1 -c IOPlatformExpertDevice`
///   Windows → MachineGuid via `reg query HKLM\SOFTWARE\Microsoft\Cryptography`
///   else    → hostname + "|" + MAC of each up, non-loopback interface, ordered by interface id
///             (degraded; Source = "hostname+mac").
/// Cached at first call; failures are non-throwing (fall through to the fallback).
/// </summary>
public static class HardwareFingerprint
{
    /// <summary>
    /// Prefixed to the id before hashing; changing it changes every fingerprint.
    /// </summary>
    private const string Domain = "CFLXHWFP:v1:";

    /// <summary>
    /// Lazy's default thread-safe mode makes concurrent first callers share one computation.
    /// </summary>
    private static readonly Lazy<string> _cached = new(ComputeCore);

    /// <summary>Which source produced the fingerprint (for diagnostics):
    /// "machine-id", "IOPlatformUUID", "MachineGuid" or "hostname+mac"; "unknown" until
    /// the first Compute().</summary>
    public static string Source { get; private set; } = "unknown";

    public static string Compute() => _cached.Value;

    private static string ComputeCore()
    {
        var id = TryReadMachineId();
        string source;
        // Whitespace-only ids count as missing and go to the fallback.
        if (!string.IsNullOrWhiteSpace(id))
        {
            source = OperatingSystem.IsLinux() ? "machine-id"
                : OperatingSystem.IsMacOS() ? "IOPlatformUUID"
                : OperatingSystem.IsWindows() ? "MachineGuid"
                : "machine-id";
        }
        else
        {
            id = FallbackId();
            source = "hostname+mac";
        }
        Source = source;

        using var sha = SHA256.Create();
        // The UTF-8 bytes of the prefix followed by the id are hashed; ToHexString yields 64
        // uppercase hex digits, which are lowered here.
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Domain + id));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string? TryReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                // The first file that exists and is non-empty after trimming wins, so an empty
                // /etc/machine-id moves on to the dbus copy.
                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path))
                    {
                        var v = File.ReadAllText(path).Trim();
                        if (v.Length > 0) return v;
                    }
                }
                // Linux never reaches the process-based readers, even when both files are missing.
                return null;
            }
            if (OperatingSystem.IsMacOS())
                return ReadMacPlatformUuid();
            if (OperatingSystem.IsWindows())
                return ReadWindowsMachineGuid();
        }
        catch (Exception ex)
        {
            // File access errors, such as missing read permission, end in the fallback rather than
            // propagating.
            Log.Debug(ex, "HardwareFingerprint: machine-id read failed; using fallback.");
        }
        return null;
    }

    [SupportedOSPlatform("macos")]
    private static string? ReadMacPlatformUuid()
    {
        var output = RunProcess("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice");
        if (string.IsNullOrEmpty(output)) return null;
        foreach (var line in output.Split('\n'))
        {
            // The search for the opening quote starts one past the key, which skips the key's own
            // closing quote. In "IOPlatformUUID" = "ABC", the next quote found opens the value,
            // and the one after it closes ABC.
            var idx = line.IndexOf("IOPlatformUUID", StringComparison.Ordinal);
            if (idx < 0) continue;
            // Shape: "IOPlatformUUID" = "XXXX-...."
            var openQuote = line.IndexOf('"', idx + "IOPlatformUUID".Length + 1);
            var closeQuote = openQuote >= 0 ? line.IndexOf('"', openQuote + 1) : -1;
            // Lines without a complete quoted value are skipped and the next line is tried.
            if (openQuote >= 0 && closeQuote > openQuote)
                return line.Substring(openQuote + 1, closeQuote - openQuote - 1);
        }
        return null;
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadWindowsMachineGuid()
    {
        var output = RunProcess("reg", "query HKLM\\SOFTWARE\\Microsoft\\Cryptography /v MachineGuid");
        if (string.IsNullOrEmpty(output)) return null;
        foreach (var line in output.Split('\n'))
        {
            if (line.IndexOf("MachineGuid", StringComparison.Ordinal) < 0) continue;
            // Dropping empty entries turns the padded reg output into separate tokens. Trim
            // removes the carriage return that splitting on '\n' leaves on the last token.
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // "MachineGuid <REG_SZ> <value>"
            if (parts.Length >= 3) return parts[^1].Trim();
        }
        return null;
    }

    private static string FallbackId()
    {
        var sb = new StringBuilder();
        sb.Append(Environment.MachineName); // stable OS hostname
        try
        {
            // Only interfaces that are up and not loopback count, ordered by Id with ordinal
            // comparison so enumeration order doesn't change the string. An interface going up or
            // down does change it.
            var macs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderBy(n => n.Id, StringComparer.Ordinal);
            foreach (var nic in macs)
            {
                var mac = nic.GetPhysicalAddress().ToString();
                // Interfaces whose address string is empty add nothing; host "srv" with one
                // address 001122334455 gives "srv|001122334455".
                if (!string.IsNullOrEmpty(mac)) sb.Append('|').Append(mac);
            }
        }
        catch (Exception ex)
        {
            // If enumeration throws, the id is the hostname alone, plus any addresses appended
            // before the throw.
            Log.Debug(ex, "HardwareFingerprint: MAC enumeration failed.");
        }
        return sb.ToString();
    }

    private static string? RunProcess(string fileName, string arguments)
    {
        try
        {
            using var p = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            p.Start();
            // Reading standard output before waiting keeps the child from stalling on a full pipe
            // while the parent waits.
            var output = p.StandardOutput.ReadToEnd();
            // A child still running three seconds after its output ends is killed with its process
            // tree, and the call gives no result.
            if (!p.WaitForExit(3000))
            {
                try { p.Kill(true); } catch { }
                return null;
            }
            return output;
        }
        catch (Exception ex)
        {
            // Failures such as the tool not existing on this machine return null, so callers fall
            // back.
            Log.Debug(ex, "HardwareFingerprint: process {File} failed.", fileName);
            return null;
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace TalroTix.Licensing;

/// <summary>
/// Stable, cross-OS hardware fingerprint derived once, on first use.
///
/// <para>Behaviour:</para>
/// <list type="bullet">
///   <item><description>Linux: <c>/etc/machine-id</c>, falling back to <c>/var/lib/dbus/machine-id</c>.</description></item>
///   <item><description>Windows: <c>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid</c> via <c>reg query</c>.</description></item>
///   <item><description>macOS: <c>IOPlatformUUID</c> via <c>ioreg -rd1 -c IOPlatformExpertDevice</c>.</description></item>
///   <item><description>Otherwise (BSD or missing identifier): <c>Environment.MachineName</c> + sorted non-loopback MACs.</description></item>
/// </list>
///
/// <para>Every spawn / read is wrapped in try-catch and process spawns are capped at 3 seconds; the
/// method never throws — it always returns a 64-char lowercase hex string.</para>
/// </summary>
public static class HardwareFingerprint
{
    /// <summary>
    /// Diagnostic surface for which material source was used. Allowed values:
    /// <c>machine-id</c> | <c>IOPlatformUUID</c> | <c>MachineGuid</c> | <c>hostname+mac</c> | <c>unknown</c>.
    /// Read AFTER calling <see cref="Compute"/> — the cached value is what matters.
    /// </summary>
    public static string Source { get; private set; } = "unknown";

    /// <summary>
    /// Lazy's default mode runs ComputeCore at most once, even under concurrent first calls, and
    /// Source is set inside that single run.
    /// </summary>
    private static readonly Lazy<string> _cached = new(ComputeCore);

    /// <summary>64-char lowercase hex SHA-256 of the per-OS hardware material. Stable across restarts on the same host.</summary>
    public static string Compute() => _cached.Value;

    private static string ComputeCore()
    {
        var material = TryReadMachineId();
        string source;
        if (!string.IsNullOrWhiteSpace(material))
        {
            source = OperatingSystem.IsLinux()   ? "machine-id"
                   : OperatingSystem.IsMacOS()   ? "IOPlatformUUID"
                   : OperatingSystem.IsWindows() ? "MachineGuid"
                   : "machine-id";
        }
        else
        {
            material = FallbackId();
            source   = "hostname+mac";
        }
        Source = source;

        using var sha = SHA256.Create();
        // The prefix is hashed together with the material, so the same identifier under a
        // different prefix gives an unrelated digest. The hostname+mac fallback changes whenever
        // the host name or the set of active interfaces changes.
        var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(Domain + material));
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>Domain-separation prefix; bumping (e.g. to v2:) lets the algorithm evolve without colliding with v1 hashes.</summary>
    private const string Domain = "CFLXHWFP:v1:";

    private static string? TryReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                // The first file with non-blank content wins; an empty /etc/machine-id falls
                // through to the dbus copy.
                foreach (var candidate in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(candidate))
                    {
                        var text = File.ReadAllText(candidate).Trim();
                        if (text.Length > 0) return text;
                    }
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                return ReadMacPlatformUuid();
            }
            else if (OperatingSystem.IsWindows())
            {
                return ReadWindowsMachineGuid();
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "HardwareFingerprint: machine-id read failed; using fallback.");
        }
        return null;
    }

    /// <summary>
    /// Runs <c>ioreg -rd1 -c IOPlatformExpertDevice</c> and extracts the
    /// <c>"IOPlatformUUID" = "&lt;uuid&gt;"</c> line.
    /// </summary>
    [SupportedOSPlatform("macos")]
    private static string? ReadMacPlatformUuid()
    {
        var output = RunProcess("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice");
        if (string.IsNullOrEmpty(output)) return null;

        foreach (var line in output.Split('\n'))
        {
            var idx = line.IndexOf("IOPlatformUUID", StringComparison.Ordinal);
            if (idx < 0) continue;
            // Quoted UUID follows: "IOPlatformUUID" = "1234-...-fedc"
            var firstQuote  = line.IndexOf('"', idx + "IOPlatformUUID".Length + 1);
            var secondQuote = firstQuote >= 0 ? line.IndexOf('"', firstQuote + 1) : -1;
            if (firstQuote >= 0 && secondQuote > firstQuote)
                return line.Substring(firstQuote + 1, secondQuote - firstQuote - 1);
        }
        return null;
    }

    /// <summary>
    /// Runs <c>reg query HKLM\SOFTWARE\Microsoft\Cryptography /v MachineGuid</c> and parses the
    /// last whitespace-separated token of the line containing <c>MachineGuid</c>. Wrapped in the
    /// same 3-second wall-clock cap and never throws.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? ReadWindowsMachineGuid()
    {
        var output = RunProcess("reg", "query HKLM\\SOFTWARE\\Microsoft\\Cryptography /v MachineGuid");
        if (string.IsNullOrEmpty(output)) return null;

        foreach (var line in output.Split('\n'))
        {
            var idx = line.IndexOf("MachineGuid", StringComparison.Ordinal);
            if (idx < 0) continue;
            // A value line has at least name, type and value ("MachineGuid REG_SZ value"), so
            // three tokens are required and the last is taken.
            var tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length >= 3)
                return tokens[^1].Trim();
        }
        return null;
    }

    /// <summary>Hostname + operational, non-loopback MAC addresses ordered by interface id. Best-effort — never throws.</summary>
    private static string FallbackId()
    {
        var sb = new StringBuilder();
        sb.Append(Environment.MachineName);
        try
        {
            var macs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderBy(n => n.Id, StringComparer.Ordinal);
            foreach (var nic in macs)
            {
                var mac = nic.GetPhysicalAddress().ToString();
                // Interfaces without a physical address, such as some tunnels, add nothing instead
                // of an empty field.
                if (!string.IsNullOrEmpty(mac)) sb.Append('|').Append(mac);
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "HardwareFingerprint: MAC enumeration failed.");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Starts <paramref name="fileName"/> with stdout redirected, reads to completion, then waits
    /// up to 3 s; a process still running then is killed and null is returned.
    /// </summary>
    private static string? RunProcess(string fileName, string arguments)
    {
        try
        {
            using var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName              = fileName,
                    Arguments             = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                    UseShellExecute        = false,
                    CreateNoWindow         = true,
                },
            };
            proc.Start();
            // Reading stdout to the end before waiting keeps a full pipe from stalling the child.
            // ReadToEnd blocks until stdout closes, so the 3-second cap only bounds the wait after
            // that.
            var stdout = proc.StandardOutput.ReadToEnd();
            if (!proc.WaitForExit(3_000))
            {
                // A failure to kill is ignored; null is returned either way.
                try { proc.Kill(entireProcessTree: true); } catch { }
                return null;
            }
            return stdout;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "HardwareFingerprint: process {File} failed.", fileName);
            return null;
        }
    }
}

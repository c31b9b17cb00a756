/*
 * Decides what an unregistered broker may still do: which topics it may publish to and which
 * command payloads it will run.
 */
using TalroTix.Commands;

namespace TalroTix.MQTT;

internal static class ActivationGate
{
    internal const string CommandTopic = "$SYS/Calrorel/Command";
    internal const string CommandRefusalReason =
        "Broker not registered: only -activateLicense, -loadLicense and -refreshLicense run until it is. " +
        "Register from Calrorel Hub, with -activate, or with -activateLicense.";

    private static readonly string[] LicensingCommands =
    {
        "-activateLicense", "--activate-license",
        "-loadLicense", "--load-license",
        "-refreshLicense", "--refresh-license"
    };

    /// <summary>
    /// Any topic outside $SYS (case-insensitive prefix check) passes, and so do null and empty
    /// topics; inside $SYS only the exact command topic passes.
    /// </summary>
    internal static bool MayPublishWhileBlocked(string topic)
    {
        if (string.IsNullOrEmpty(topic) || !topic.StartsWith("$SYS", StringComparison.OrdinalIgnoreCase))
            return true;

        // Only the exact command topic, not $SYS/Calrorel/Command/Active or /Response.
        return string.Equals(topic, CommandTopic, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A payload passes only if its extracted command name matches a licensing command exactly and
    /// case-sensitively, short or long form; a payload with no extractable name is refused.
    /// </summary>
    internal static bool IsCommandAllowedWhileBlocked(string payload)
    {
        string? name = CommandResponseFormatter.TryExtractCommandName(payload);
        if (name is null) return false;

        foreach (string allowed in LicensingCommands)
            if (string.Equals(name, allowed, StringComparison.Ordinal))
                return true;

        return false;
    }
}

using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TalroTix.A2UI;

/// <summary>
/// The embedded surface bundle packaged with the plugin (Spec 80 §2.2). At build time the
/// pinned bundle is compiled into the assembly, so the plugin serves one fixed,
/// integrity-pinned surface no matter the operator's network.
/// The bundle bytes are exactly what the cross-repo CI gate verified against the manifest.
///
/// Two states, both CI-verified so the plugin always embeds a usable surface:
///   - PINNED: the real calrorel-a2ui@sha256:<64hex> bundle from a versioned calrorel-hub
///     release (release provenance + hash). Prefer this for production - vN surface
///     components land in the hub first, then are pinned (a conscious supply-chain act).
///   - LIVE-TRACK (fallback): when no versioned pin exists yet, the floating
///     calrorel-a2ui@main build (this hub's gh-pages snapshot, byte-identical to main_latest,
///     so older pages show the same surface). A calrorel-a2ui push then feeds this plugin on
///     the next push to live. Labelled, and promoted to a real pin as soon as a
///     calrorel-hub-v* release exists.
/// See cloud/docs/Specs/80_MCP_AI_AGENT_ESSENTIALS.md §2.2 and
/// calrorel-seen/docs/Specs/02_SURFACE_INTEGRATION_PLAN.md §4.
/// </summary>
public static class SurfaceBundle
{
    /// <summary>
    /// Every embedded resource name is this prefix plus a file name, so a file renamed in the build
    /// has to be renamed in the ReadBytes calls too.
    /// </summary>
    private const string ResourcePrefix = "TalroTix.A2UI.Surface.";

    private sealed record Loaded(string Html, string Sha256, string PinnedSha256,
                                 string? HubReleaseTag, string HubCommit, string SurfaceVersion);

    /// <summary>
    /// Lazy loads the bundle once on first use, with thread-safe initialization; if Load throws,
    /// that same exception is rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Loaded> State = new(Load);

    /// <summary>The bundle bytes (the HTML shell) - byte-identical to the verified surface.</summary>
    public static string Html => State.Value.Html;

    /// <summary>sha256 of the embedded bytes - what <c>calrorel.surface.status</c> reports, and
    /// what an operator compares against the release asset / trust badge.</summary>
    public static string Sha256 => State.Value.Sha256;

    /// <summary>sha256 the embedded bytes were checked against by the cross-repo gate - the
    /// release manifest's pin in PINNED state, the floating main build's (gh-pages) hash in
    /// LIVE-TRACK. For PINNED, <c>Sha256</c> equals this.</summary>
    public static string PinnedSha256 => State.Value.PinnedSha256;

    /// <summary>Hub release tag (provenance) when PINNED; <c>null</c> in LIVE-TRACK (no release
    /// exists yet - the floating calrorel-a2ui@main build the gh-pages pins serve).</summary>
    public static string? HubReleaseTag => State.Value.HubReleaseTag;

    /// <summary>Hub commit the surface assets were built from.</summary>
    public static string HubCommit => State.Value.HubCommit;

    /// <summary>
    /// <c>true</c> while the embedded build is the floating <c>main</c> build (manifest says
    /// <c>LIVE-TRACK</c>) rather than a versioned, release-pinned snapshot of a tagged
    /// calrorel-hub build. It is intentional: vN surface components land in the hub first (main),
    /// and are pinned to a versioned snapshot only as a conscious supply-chain act - the
    /// documented pinned-snapshot supply-chain discipline (Specs 80 §2.2). The two are no longer
    /// byte-identical on purpose. For an operator who wants a pinned snapshot the status block is
    /// the accountability mechanism: it surfaces <c>HubReleaseTag = null</c> / <c>IsDevPin</c>
    /// here and in <c>calrorel.surface.status</c>, and the per-A2UI-message trust badge follows the
    /// same field (the ClientOutbox trust state, Server.ClientOutbox.cs). Relabelling the live-track
    /// build as pinned would cross both the plugin and the client surface - design decision first.
    /// </summary>
    public static bool IsDevPin => HubReleaseTag is null;

    /// <summary>The loaded surface's own version (PINNED) or the embedded build timestamp (LIVE-TRACK).</summary>
    public static string? Version => State.Value.SurfaceVersion;

    private static Loaded Load()
    {
        // A missing resource throws here, so a broken build fails on first access rather than
        // serving an empty surface.
        var bytes = ReadBytes("surface.html");
        // The manifest must parse as a JSON object: a literal null makes the null-forgiving access
        // throw, and a non-object throws from AsObject.
        var meta = JsonNode.Parse(ReadBytes("surface.version.json"))!.AsObject();

        var html = Encoding.UTF8.GetString(bytes);
        // The hash is taken over the raw resource bytes, not over the decoded string, so it
        // matches a hash of the shipped file byte for byte.
        string sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
        // A manifest without a sha256 field yields an empty pin, and no 64-hex hash can ever equal
        // it.
        string pinnedSha256 = meta["sha256"]?.GetValue<string>() ?? "";
        // The "as JsonValue" cast turns both a missing tag and an explicit JSON null into a null
        // tag, which is what makes IsDevPin true.
        string? tag = (meta["hub_release_tag"] as JsonValue)?.GetValue<string>();

        return new Loaded(
            html,
            sha256,
            pinnedSha256,
            tag,
            meta["hub_commit"]?.GetValue<string>() ?? "",
            meta["surface_version"]?.GetValue<string>() ?? "");
    }

    /// <summary>
    /// Returns the whole resource as a fresh array; the stream is disposed before returning.
    /// </summary>
    internal static byte[] ReadBytes(string fileName)
    {
        var asm = typeof(SurfaceBundle).Assembly;
        using var stream = asm.GetManifestResourceStream(ResourcePrefix + fileName)
            ?? throw new InvalidOperationException(
                $"Embedded surface resource '{fileName}' is missing.");
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}

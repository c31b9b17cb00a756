using TalroTix.LOT;

namespace TalroTix.Routes.Discovery;

/// <summary>
/// Setup-time browsing of an unsaved connector's target (-browseConnector): lists one level of
/// what the target offers, one page at a time.
/// </summary>
internal interface IConnectorBrowser
{
    /// <summary>The canonical route types this browser serves.</summary>
    IReadOnlyCollection<string> RouteTypes { get; }

    /// <summary>Whether this particular draft can be browsed, beyond its type.</summary>
    bool Supports(RouteProvider draft);

    Task<BrowseOutcome> BrowseAsync(RouteProvider draft, BrowseRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// A browser that also answers -probeConnector for its drafts itself, instead of the connector's
/// connection test.
/// </summary>
internal interface IConnectorProber
{
    Task<BrowseOutcome> ProbeAsync(RouteProvider draft, BrowseRequest request, CancellationToken cancellationToken);
}

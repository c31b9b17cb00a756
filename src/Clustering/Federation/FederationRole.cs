namespace TalroTix.Clustering.Federation;

/// <summary>
/// The node's role in this unification, orthogonal to topology and clustering.
/// </summary>
public enum FederationRole
{
    /// <summary>Federation disabled; standalone or clustered exactly as before.</summary>
    None,
    /// <summary>The Hub process a supervised host's LAN clients connect to; owns the bridge to its peer broker.</summary>
    Hub,
    /// <summary>The supervised host whose embedded Hub surfaces the federated view.</summary>
    Spoke,
    /// <summary>Aggregate link role: no control lane is enabled.</summary>
    Disabled,
    /// <summary>Aggregate link role: every enabled control lane pulls.</summary>
    Pull,
    /// <summary>Aggregate link role: at least one enabled control lane pushes.</summary>
    Push
}

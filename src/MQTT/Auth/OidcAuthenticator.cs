namespace TalroTix.MQTT.Auth;

/// <summary>
/// Process-wide accessor for the OIDC token validator.
///
/// <para>The discovery endpoints ARE network I/O on first use, so this must not
/// be touched on the request hot path — it is resolved lazily per login only.</para>
/// </summary>
public static class OidcAuthenticator
{
    private static readonly Lazy<OidcTokenValidator?> LazyInstance = new(() =>
    {
        var cfg = Config.MQTTConfig?.Oidc;
        // The result is computed once per process, so config changes after first access, including
        // enabling OIDC, go unseen until restart.
        if (cfg == null || !cfg.Enabled || cfg.Issuers.Count == 0)
        {
            return null;
        }

        return new OidcTokenValidator(cfg);
    });

    public static OidcTokenValidator? Instance => LazyInstance.Value;
}

namespace TalroTix.Routes.Base.Certificates;

/// <summary>
/// Certificate management capability - routes opt in by
/// implementing it; the command glue and the apply helper drive every CRUD command
/// through this surface alone, with no per-route wiring. Stores are filesystem locations,
/// the reconnect path differs per route (MQTT CONNECT after a rebuild, OPC UA mutate plus
/// reload), and the rebuild is async - so this contract is the generic abstraction of
/// the `MqttClientRouteClient`-specific seam.
/// </summary>
public interface ICertificateManagedRoute
{
    /// <summary>Active stores (CertStoreId axis), each with its on-disk location.</summary>
    IReadOnlyList<CertStoreInfo> GetCertificateStores();

    /// <summary>
    /// Drop the transport and rebuild it so configuration (fresh trust stores, fresh own
    /// certificates, new profile) is read again; if the route was connected before the
    /// rebuild, it waits for the NEW transport to connect (bounded, cancellable) before it
    /// returns - one success answer covers rebuild + reconnect. The answer travels back
    /// through <paramref name="cancellationToken"/> exhaustion:
    /// extension asks never bound their own wait, a deadline expiring inside the transport
    /// surfaces BELOW the command surface (the scheduler's exhaustion handling adopts it), and
    /// the own-certificate hard barrier waits explicitly, no silent success.
    /// </summary>
    Task RequestReconnectAsync(
        CertificateChangeKind changeKind = CertificateChangeKind.TrustStore,
        CancellationToken cancellationToken = default);

    /// <summary>SHA-1 thumbprints (lowercase hex) of the certificates in use by the read path.</summary>
    IReadOnlyList<string> GetActiveCertificateThumbprints();
}

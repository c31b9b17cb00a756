namespace TalroTix.Routes.Base.Certificates;

/// <summary>
/// What the server reload needs when a cert-store CRUD command succeeds. A live credential
/// ≠ trust store (Refinement #4): <see cref="TrustStore"/> is SOFT, the route may renegotiate
/// in place and drops its CONNECT credential; <see cref="OwnCertificate"/> is HARD, a
/// credential of the broker's own may be in flight (a device request), so it is never lost
/// to the rebuild, the command answers after the listener reports back or after the
/// bounded wait has passed (the response tells which).
/// </summary>
public enum CertificateChangeKind { TrustStore, OwnCertificate }

namespace TalroTix.Routes.Base.Certificates;

/// <summary>
/// Named certificate stores by lowercase directory only. No default
/// store, each broker manages type-specific paths (e.g. MQTT Client has SslCertPath
/// for default certificates and CertificatePath for custom certificates).
/// </summary>
public enum CertStoreId { Own, Trusted, Rejected, Issuer }

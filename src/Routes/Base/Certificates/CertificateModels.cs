namespace TalroTix.Routes.Base.Certificates;

/// <summary>Public, display-only metadata about one cert store. Never a secret - the private
/// key never leaves via this type.</summary>
public sealed class CertStoreInfo
{
	/// <summary>
	/// Use CertStoreIds to turn this into the lowercase name that appears in a topic.
	/// </summary>
	public CertStoreId Id { get; set; }
	/// <summary>Human label shown in the UI dropdown, e.g. "CF Instance (shared identity)".</summary>
	public string DisplayName { get; set; } = "";
	/// <summary>Resolved on-disk root for this store; "" when the store has no on-disk root.</summary>
	public string Path { get; set; } = "";
	public bool ReadOnly { get; set; }
}

/// <summary>Public metadata about one cert - Thumbprint plus parsed Subject/SANs, never the
/// private key.</summary>
public sealed class CertificateInfo
{
	public string Thumbprint { get; set; } = "";
	public string Subject { get; set; } = "";
	public string Issuer { get; set; } = "";
	public string CommonName { get; set; } = "";
	/// <summary>
	/// The collection-expression default means this is never null unless a caller assigns null.
	/// </summary>
	public List<string> SanUris { get; set; } = [];
	public DateTime NotBefore { get; set; }
	public DateTime NotAfter { get; set; }
	/// <summary>
	/// This is set by whoever builds the object; it is not derived from NotAfter.
	/// </summary>
	public bool IsExpired { get; set; }
	/// <summary>True when Subject == Issuer - no separate CA was used.</summary>
	public bool SelfSigned { get; set; }
	/// <summary>Optional warning about the cert to surface in the UI.</summary>
	public string Warning { get; set; }
	/// <summary>The store this cert actually lives in.</summary>
	public string Store { get; set; } = "";
	public string FileName { get; set; } = "";
}

/// <summary>Result of exporting one cert.</summary>
public sealed class CertExport
{
	public string FileName { get; set; } = "";
	/// <summary>Base64 of the exported bytes.</summary>
	public string Base64 { get; set; } = "";
	/// <summary>"pfx" or "cer".</summary>
	public string Format { get; set; } = "";
}

namespace TalroTix.Routes.Base.Certificates;

/// <summary>The single place the cert-ops topic suffix and the
/// <see cref="CertStoreId"/> enum member are ever translated.</summary>
public static class CertStoreIds
{
	/// <summary>Lowercase enum member name, e.g. CfInstance -> "cfinstance".</summary>
	public static string ToWire(CertStoreId id) => id.ToString().ToLowerInvariant();

	/// <summary>
	/// Matching ignores case, so "CfInstance" and "cfinstance" both parse. A numeric string also
	/// parses, even one that names no defined member.
	/// </summary>
	public static bool TryParse(string value, out CertStoreId id) =>
		Enum.TryParse(value, ignoreCase: true, out id);
}

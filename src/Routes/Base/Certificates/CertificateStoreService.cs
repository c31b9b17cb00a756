using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TalroTix.Routes.Base.Certificates;

/// <summary>
/// File operations on a route's on-disk certificate stores (<see cref="CertStoreInfo.Path"/>), in the
/// directory-store layout: public certificates in "certs", private keys of the own store in "private"
/// as PKCS#12 files named like their certificate. Certificates are found by thumbprint, compared
/// without regard to case.
/// </summary>
public static class CertificateStoreService
{
	private static readonly string[] CertificateExtensions = [".der", ".cer", ".crt", ".pem"];

	public static List<CertificateInfo> List(CertStoreInfo store)
	{
		var result = new List<CertificateInfo>();
		foreach (var file in CertificateFiles(store))
		{
			var cert = TryLoad(file);
			if (cert == null)
				continue;
			using (cert)
				result.Add(Describe(cert, store, file));
		}
		return result;
	}

	public static CertificateInfo? Inspect(CertStoreInfo store, string thumbprint)
	{
		var file = FindFile(store, thumbprint);
		if (file == null)
			return null;
		using var cert = TryLoad(file);
		return cert == null ? null : Describe(cert, store, file);
	}

	/// <summary>Moves a certificate file from one store to another, e.g. rejected to trusted.</summary>
	public static CertificateInfo Move(CertStoreInfo from, CertStoreInfo to, string thumbprint)
	{
		var file = FindFile(from, thumbprint)
			?? throw new ArgumentException($"Certificate {thumbprint} not found in '{CertStoreIds.ToWire(from.Id)}'.");
		RequireWritable(to);
		var targetDir = CertsDir(to);
		Directory.CreateDirectory(targetDir);
		var target = Path.Combine(targetDir, Path.GetFileName(file));
		File.Move(file, target, overwrite: true);
		using var cert = TryLoad(target) ?? throw new InvalidOperationException($"Certificate {thumbprint} could not be read after the move.");
		return Describe(cert, to, target);
	}

	/// <summary>Deletes a certificate and, in the own store, its private key.</summary>
	public static void Delete(CertStoreInfo store, string thumbprint)
	{
		var file = FindFile(store, thumbprint)
			?? throw new ArgumentException($"Certificate {thumbprint} not found in '{CertStoreIds.ToWire(store.Id)}'.");
		var key = PrivateKeyFile(store, file);
		File.Delete(file);
		if (key != null)
			File.Delete(key);
	}

	/// <summary>
	/// "der" (the default) and "pem" give the certificate alone; "pfx" gives the own store's
	/// PKCS#12 file with its private key, as stored.
	/// </summary>
	public static CertExport Export(CertStoreInfo store, string thumbprint, string format)
	{
		var file = FindFile(store, thumbprint)
			?? throw new ArgumentException($"Certificate {thumbprint} not found in '{CertStoreIds.ToWire(store.Id)}'.");
		using var cert = TryLoad(file) ?? throw new InvalidOperationException($"Certificate {thumbprint} could not be read.");
		var name = Path.GetFileNameWithoutExtension(file);
		switch (format)
		{
			case "der":
			case "":
				return new CertExport { FileName = name + ".der", Format = "cer", Base64 = Convert.ToBase64String(cert.RawData) };
			case "pem":
				return new CertExport { FileName = name + ".pem", Format = "cer", Base64 = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(cert.ExportCertificatePem())) };
			case "pfx":
				var key = PrivateKeyFile(store, file)
					?? throw new ArgumentException($"Certificate {thumbprint} has no private key in '{CertStoreIds.ToWire(store.Id)}'.");
				return new CertExport { FileName = Path.GetFileName(key), Format = "pfx", Base64 = Convert.ToBase64String(File.ReadAllBytes(key)) };
			default:
				throw new ArgumentException($"Unknown export format '{format}'. Expected der, pem or pfx.");
		}
	}

	/// <summary>
	/// Writes a certificate given as der, pem or pfx ("" guesses from the bytes) into the store. A pfx
	/// imported into the own store keeps its private key in "private".
	/// </summary>
	public static CertificateInfo Import(CertStoreInfo store, byte[] data, string format, string? password)
	{
		RequireWritable(store);
		if (format == "")
			format = LooksLikePem(data) ? "pem" : IsPkcs12(data) ? "pfx" : "der";

		X509Certificate2 cert = format switch
		{
			"der" => X509CertificateLoader.LoadCertificate(data),
			"pem" => X509Certificate2.CreateFromPem(System.Text.Encoding.ASCII.GetString(data)),
			"pfx" => X509CertificateLoader.LoadPkcs12(data, password, X509KeyStorageFlags.Exportable),
			_ => throw new ArgumentException($"Unknown import format '{format}'. Expected der, pem or pfx.")
		};
		using (cert)
		{
			var certsDir = CertsDir(store);
			Directory.CreateDirectory(certsDir);
			var name = cert.Thumbprint.ToUpperInvariant();
			var file = Path.Combine(certsDir, name + ".der");
			File.WriteAllBytes(file, cert.RawData);

			string? warning = null;
			if (store.Id == CertStoreId.Own)
			{
				if (format == "pfx" && cert.HasPrivateKey)
				{
					var privateDir = Path.Combine(store.Path, "private");
					Directory.CreateDirectory(privateDir);
					File.WriteAllBytes(Path.Combine(privateDir, name + ".pfx"), cert.Export(X509ContentType.Pkcs12));
				}
				else
				{
					warning = "The certificate carries no private key, so the route cannot use it as its own certificate.";
				}
			}

			var info = Describe(cert, store, file);
			info.Warning = warning ?? info.Warning;
			return info;
		}
	}

	private static CertificateInfo Describe(X509Certificate2 cert, CertStoreInfo store, string file)
	{
		var now = DateTime.UtcNow;
		var info = new CertificateInfo
		{
			Thumbprint = cert.Thumbprint,
			Subject = cert.Subject,
			Issuer = cert.Issuer,
			CommonName = cert.GetNameInfo(X509NameType.SimpleName, false),
			SanUris = SanUris(cert),
			NotBefore = cert.NotBefore.ToUniversalTime(),
			NotAfter = cert.NotAfter.ToUniversalTime(),
			IsExpired = cert.NotAfter.ToUniversalTime() < now,
			SelfSigned = cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData),
			Store = CertStoreIds.ToWire(store.Id),
			FileName = Path.GetFileName(file),
		};
		if (info.IsExpired)
			info.Warning = "The certificate has expired.";
		else if (info.NotBefore > now)
			info.Warning = "The certificate is not valid yet.";
		return info;
	}

	private static List<string> SanUris(X509Certificate2 cert)
	{
		var uris = new List<string>();
		foreach (var extension in cert.Extensions)
		{
			if (extension is X509SubjectAlternativeNameExtension san)
			{
				foreach (var name in san.EnumerateDnsNames()) uris.Add("dns:" + name);
				foreach (var address in san.EnumerateIPAddresses()) uris.Add("ip:" + address);
			}
		}
		// URIs (the OPC UA application URI among them) have no accessor, so they are read from the
		// extension's text: "URL=..." on Windows, "URI:..." elsewhere.
		var text = cert.Extensions["2.5.29.17"]?.Format(false) ?? "";
		foreach (var part in text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
		{
			if (part.StartsWith("URL=", StringComparison.OrdinalIgnoreCase) || part.StartsWith("URI:", StringComparison.OrdinalIgnoreCase))
				uris.Add(part[4..]);
		}
		return uris;
	}

	private static string CertsDir(CertStoreInfo store) => Path.Combine(store.Path, "certs");

	private static IEnumerable<string> CertificateFiles(CertStoreInfo store)
	{
		var dir = CertsDir(store);
		if (string.IsNullOrEmpty(store.Path) || !Directory.Exists(dir))
			return [];
		return Directory.EnumerateFiles(dir)
			.Where(f => CertificateExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
			.OrderBy(f => f, StringComparer.Ordinal);
	}

	private static string? FindFile(CertStoreInfo store, string thumbprint)
	{
		foreach (var file in CertificateFiles(store))
		{
			using var cert = TryLoad(file);
			if (cert != null && string.Equals(cert.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
				return file;
		}
		return null;
	}

	private static string? PrivateKeyFile(CertStoreInfo store, string certFile)
	{
		var key = Path.Combine(store.Path, "private", Path.GetFileNameWithoutExtension(certFile) + ".pfx");
		return File.Exists(key) ? key : null;
	}

	private static X509Certificate2? TryLoad(string file)
	{
		try
		{
			var bytes = File.ReadAllBytes(file);
			return LooksLikePem(bytes)
				? X509Certificate2.CreateFromPem(System.Text.Encoding.ASCII.GetString(bytes))
				: X509CertificateLoader.LoadCertificate(bytes);
		}
		catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	private static bool LooksLikePem(byte[] data) =>
		System.Text.Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 64)).Contains("-----BEGIN", StringComparison.Ordinal);

	private static bool IsPkcs12(byte[] data) =>
		X509Certificate2.GetCertContentType(data) == X509ContentType.Pkcs12;

	private static void RequireWritable(CertStoreInfo store)
	{
		if (store.ReadOnly)
			throw new InvalidOperationException($"Store '{CertStoreIds.ToWire(store.Id)}' is read-only.");
	}
}

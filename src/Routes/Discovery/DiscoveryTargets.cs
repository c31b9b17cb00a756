using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace TalroTix.Routes.Discovery;

/// <summary>
/// What a discovery record may point at. Refuses link-local and cloud-metadata
/// addresses.
/// </summary>
internal static class DiscoveryTargets
{
	internal const string Refusal = "Discovery does not connect to link-local or cloud instance metadata addresses.";
	internal const int MaxResolvedNames = 8;

	private static readonly HashSet<string> MetadataHosts = new(StringComparer.OrdinalIgnoreCase)
	{
		"metadata", "metadata.google.internal", "instance-data", "instance-data.ec2.internal",
	};
	private static readonly IPAddress AwsMetadataV6 = IPAddress.Parse("fd00:ec2::254");
	private static readonly IdnMapping Idn = new();
	private static readonly Regex UrlScheme = new("^[A-Za-z][A-Za-z0-9+.\\-]*://", RegexOptions.Compiled);
	// Settings whose values are not resolved as host names.
	private static readonly HashSet<string> UnresolvedKeys = new(StringComparer.OrdinalIgnoreCase) { "AMS_NET_ID" };

	/// <summary>How a name is resolved. Replaceable in tests.</summary>
	internal static Func<string, CancellationToken, Task<IPAddress[]>> Resolver { get; set; } =
		static (host, cancellationToken) => Dns.GetHostAddressesAsync(host, cancellationToken);

	/// <summary>Everything one scan may spend on confirming its targets. Replaceable in tests.</summary>
	internal static TimeSpan ResolveBudget { get; set; } = TimeSpan.FromSeconds(3);

	public static bool IsForbiddenAddress(IPAddress address)
	{
		if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
		var bytes = address.GetAddressBytes();

		if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
			return bytes[0] == 169 && bytes[1] == 254;

		// IPv6 link-local (fe80::/10), the AWS metadata endpoint, and an IPv4 address
		// embedded in any of the encodings (::a.b.c.d, ::ffff:0:a.b.c.d, 64:ff9b::a.b.c.d, …).
		if (address.IsIPv6LinkLocal || address.Equals(AwsMetadataV6))
			return true;

		return EmbeddedIPv4(bytes).Any(IsForbiddenAddress);
	}

	internal static IEnumerable<IPAddress> EmbeddedIPv4(byte[] bytes)
	{
		if (bytes.Length != 16) yield break;

		// ::a.b.c.d, the IPv4-compatible form
		var v4 = new IPAddress(bytes[12..]);
		if (Zero(0, 12))
			yield return v4;

		// ::ffff:0:a.b.c.d, the IPv4-translated form
		if (Zero(0, 8) && bytes[8] == 0xFF && bytes[9] == 0xFF && bytes[10] == 0 && bytes[11] == 0)
			yield return v4;

		// NAT64 well-known prefix 64:ff9b::/96 and local-use prefix 64:ff9b:1::/48 route to an IPv4 host
		if (bytes[0] == 0 && bytes[1] == 0x64 && bytes[2] == 0xFF && bytes[3] == 0x9B)
		{
			if (Zero(4, 12))
				yield return v4;

			if (bytes[4] == 0 && bytes[5] == 1)
			{
				yield return v4;
				yield return new IPAddress(new[] { bytes[6], bytes[7], bytes[9], bytes[10] });
			}
		}

		// 6to4 2002:a.b.c.d::/48
		if (bytes[0] == 0x20 && bytes[1] == 0x02)
			yield return new IPAddress(bytes[2..6]);

		bool Zero(int from, int to)
		{
			for (var i = from; i < to; i++) if (bytes[i] != 0) return false;
			return true;
		}
	}

	/// <summary>
	/// Normalises a host the way connection time will see it (an encoding or cased form
	/// that changes meaning in between is how a host check is walked past). False when
	/// the name is not a valid domain at all.
	/// </summary>
	internal static bool TryNormalizeHost(string host, out string normalized)
	{
		normalized = "";
		var h = host.Trim().Normalize(NormalizationForm.FormKC).Replace('。', '.').Replace('．', '.').Replace('｡', '.');
		if (h.StartsWith('[') && h.EndsWith(']')) h = h[1..^1];
		var zone = h.IndexOf('%');
		if (zone > 0 && h.Contains(':')) h = h[..zone];
		h = h.TrimEnd('.');
		if (h.Length == 0) return true;

		if (IPAddress.TryParse(h, out var address))
		{
			normalized = address.ToString();
			return true;
		}
		try
		{
			normalized = Idn.GetAscii(h).ToLowerInvariant().TrimEnd('.');
			return true;
		}
		catch (ArgumentException)
		{
			return false;
		}
	}

	/// <summary>A host that is, or normalises to, the cloud metadata service (for example <c>169.254.169.254</c> written in hex).</summary>
	public static bool IsForbiddenHost(string host)
	{
		if (string.IsNullOrWhiteSpace(host)) return false;
		if (!TryNormalizeHost(host, out var normalized)) return true;
		if (normalized.Length == 0) return false;

		if (MetadataHosts.Contains(normalized)) return true;

		return IPAddress.TryParse(normalized, out var address) && IsForbiddenAddress(address);
	}

	/// <summary>
	/// The host components of one endpoint value. Outside a parsable URI, a host is
	/// delimited only by <c>/  ?  #  ,  ;</c> and whitespace. Only a URI's own host is
	/// taken, so NATS passwords and MQTT client IDs in the path are never read as hosts.
	/// </summary>
	internal static IEnumerable<string> HostsOf(string value)
	{
		if (string.IsNullOrWhiteSpace(value)) yield break;

		var raw = value.Trim().Normalize(NormalizationForm.FormKC);
		var scheme = UrlScheme.IsMatch(raw) ? raw.IndexOf("://", StringComparison.Ordinal) : -1;
		if (scheme > 0)
		{
			if (Uri.TryCreate(raw, UriKind.Absolute, out var uri))
			{
				yield return uri.Host;
				yield return uri.IdnHost;
				yield break;
			}
			var authority = raw[(scheme + 3)..];
			var end = authority.IndexOfAny(['/', '?', '#']);
			raw = end < 0 ? authority : authority[..end];
		}

		foreach (var part in raw.Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			var at = part.LastIndexOf('@');
			var hostPort = part[(at + 1)..];
			int closing;
			if (hostPort.StartsWith('['))
			{
				closing = hostPort.IndexOf(']');
				if (closing > 0) { yield return hostPort[..(closing + 1)]; continue; }
			}
			// host:port or host/transport, a colon-free host, or a bare IPv6 literal with no port
			var colon = hostPort.LastIndexOf(':');
			yield return colon > 0 && hostPort.IndexOf(':') == colon ? hostPort[..colon] : hostPort;
		}
	}

	/// <summary>True when any host in the value is forbidden.</summary>
	public static bool IsForbiddenTarget(string value) => HostsOf(value).Any(IsForbiddenHost);

	/// <summary>Endpoint-bearing settings: endpoint URLs and hostname keys.</summary>
	private static IEnumerable<(string key, string value)> TargetValues(LOT.RouteProvider draft)
	{
		foreach (var config in draft.Configs)
		{
			if (config.Settings is null) continue;
			foreach (var (key, value) in config.Settings)
			{
				if (string.IsNullOrWhiteSpace(value)) continue;
				if (!UrlScheme.IsMatch(value.Trim()) && !DiscoveryEndpoint.HostKeys.Contains(key, StringComparer.OrdinalIgnoreCase)) continue;
				yield return (key, value);
			}
		}
	}

	/// <summary>True when any endpoint-valued instance setting points at a forbidden target.</summary>
	public static bool AnyForbidden(LOT.RouteProvider draft) => TargetValues(draft).Any(t => IsForbiddenTarget(t.value));

	/// <summary>
	/// Resolves every name in the draft's targets the way connection time will, with a
	/// bounded budget. A name that does not answer in time is refused, as are more names
	/// than one project plausibly uses: discovery runs to install providers, so a target
	/// that can wedge it is worse than one it cannot check.
	/// </summary>
	public static string? ResolveRefusal(LOT.RouteProvider draft)
	{
		var names = TargetValues(draft).Where(t => !UnresolvedKeys.Contains(t.key))
		                               .SelectMany(t => HostsOf(t.value))
		                               .Select(h => TryNormalizeHost(h, out var n) ? n : "")
		                               .Where(n => n.Length > 0 && !IPAddress.TryParse(n, out _))
		                               .Distinct(StringComparer.OrdinalIgnoreCase)
		                               .ToList();
		if (names.Count == 0) return null;
		if (names.Count > MaxResolvedNames)
			return $"Discovery checks at most {MaxResolvedNames} host names per connector; this one has {names.Count}.";

		using var cts = new CancellationTokenSource(ResolveBudget);
		var pending = names.Select(async name =>
		{
			try { return (name, addresses: await Resolver(name, cts.Token).ConfigureAwait(false) ?? []); }
			catch (Exception) when (!cts.IsCancellationRequested) { return (name, addresses: Array.Empty<IPAddress>()); }
		}).ToList();

		var refusal = $"Host names could not be resolved within {ResolveBudget.TotalSeconds:0.#} s, and discovery " +
		              "refuses names it cannot check in time (for example slow mDNS or split DNS). " +
		              "Use an IP address or a name this broker resolves quickly.";
		try { if (!Task.WhenAll(pending).Wait(ResolveBudget + TimeSpan.FromMilliseconds(250))) return refusal; }
		catch (Exception) { return refusal; }

		if (pending.Any(t => t.Result.addresses.Any(IsForbiddenAddress))) return Refusal;
		var failing = pending.FirstOrDefault(t => t.Result.addresses.Length == 0);
		return failing is null ? null : $"Host name {failing.Result.name} could not be resolved from this broker.";
	}

	/// <summary>
	/// An <see cref="HttpMessageHandler"/> that redirects nowhere and connects to
	/// nothing forbidden, with the DNS answer pinned so a second lookup cannot turn a
	/// public name into a link-local one. The one expression of both rules.
	/// </summary>
	public static SocketsHttpHandler CreateHttpHandler(bool ignoreCertificateErrors = false, X509Certificate2? clientCertificate = null)
	{
		var handler = new SocketsHttpHandler
		{
			AllowAutoRedirect = false,
			UseProxy = false,
			ConnectCallback = ConnectAsync,
		};
		if (ignoreCertificateErrors)
			handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
		if (clientCertificate is not null)
			handler.SslOptions.ClientCertificates = [clientCertificate];
		return handler;
	}

	internal static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
	{
		// Normalise exactly as the link checks did: an encoding or cased form that changes
		// meaning between the two would let an address past this gate by another spelling.
		var host = context.DnsEndPoint.Host;
		if (IsForbiddenHost(host) || !TryNormalizeHost(host, out var normalized)) throw new HttpRequestException(Refusal);

		var addresses = IPAddress.TryParse(normalized, out var literal)
			? [literal]
			: await Resolver(normalized, cancellationToken).ConfigureAwait(false);
		if (addresses.Length == 0) throw new HttpRequestException($"No address found for {normalized}.");
		if (addresses.Any(IsForbiddenAddress)) throw new HttpRequestException(Refusal);

		var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
		try
		{
			await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, cancellationToken).ConfigureAwait(false);
			return new NetworkStream(socket, ownsSocket: true);
		}
		catch
		{
			socket.Dispose();
			throw;
		}
	}
}

/*
 * Decodes a certificate-management command, finds the named monitored route that supports
 * certificate management, and runs one store operation on that route's certificate stores through
 * CertificateStoreService. RouteCertificates parses the argument, checks the route and its stores,
 * then dispatches on the normalized op. Helpers that throw ArgumentException rely on its catch to
 * turn the throw into a failure result. Operations that change the trusted, issuer or own store
 * ask the route to reconnect without waiting, then publish a fresh certificate summary. Every
 * result, success or failure, is a JSON envelope echoing requestId, op and route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using TalroTix.Commands;
using TalroTix.Routes.Base.Certificates;

namespace TalroTix.Routes;

/// <summary>
/// Generic certificate management for a route that supports it. The route
/// performs the operation; for trust/issuer/own changes it is asked to
/// reconnect or reload.
///
/// Command argument (base64(UTF8(JSON)) or bare JSON):
///   { "requestId": "...", "op": "stores|list|inspect|trust|delete|export|import",
///     "route": "&lt;route-name&gt;", "store": "own|trusted|rejected|issuer",
///     "thumbprint": "...", "format": "der|pem|pfx",
///     "dataB64": "&lt;base64 cert bytes&gt;", "password": "&lt;for keys import&gt;" }
///
/// The command result message carries:
///   { "requestId": "...", "op": "...", "success": true|false, "route": "...",
///     "message": "...", "data": &lt;result&gt; }
/// </summary>
public static class CertificateHandler
{
	// The argument may carry this prefix before base64(JSON); bare JSON is
	// also accepted.
	private const string Cert64Prefix = "cert64:";

	/// <summary>
	/// Entry point with the raw command argument. Dispatches to the route and
	/// returns the command result.
	/// </summary>
	public static CommandResult RouteCertificates(string argument)
	{
		// These are declared before the try so the catch can echo whatever was parsed before a
		// failure; values not yet read stay empty strings.
		var requestId = "";
		var op = "";
		var route = "";
		try
		{
			var json = DecodeArgument(argument);
			var req = JObject.Parse(json);
			requestId = (string)req["requestId"] ?? "";
			// The op is trimmed and lower-cased, so " List " dispatches as list; the route name is
			// used exactly as given.
			op    = ((string)req["op"] ?? "").Trim().ToLowerInvariant();
			route = (string)req["route"] ?? "";

			if (string.IsNullOrWhiteSpace(route))
				return Fail(requestId, op, route, "Route name is required.");

			if (!TryGetCertRoute(route, out var certRoute))
				return Fail(requestId, op, route,
					$"Route '{route}' not found or does not support certificate management.");

			var stores = certRoute.GetCertificateStores();
			// This check runs before dispatch, so even the stores op fails on a route that reports
			// no stores.
			if (stores.Count == 0)
				return Fail(requestId, op, route,
					$"Route '{route}' has no managed certificate store. Set PKI_DIR on the route.");

			// An unrecognized op falls to the default arm. An exception thrown by any handler or
			// helper below is caught and reported with its message.
			return op switch
			{
				"stores"  => Ok(requestId, op, route, StoresToData(stores)),
				"list"    => HandleList(requestId, op, route, stores, req),
				"inspect" => HandleInspect(requestId, op, route, stores, req),
				"trust"   => HandleTrust(requestId, op, route, certRoute, stores, req),
				"delete"  => HandleDelete(requestId, op, route, certRoute, stores, req),
				"export"  => HandleExport(requestId, op, route, stores, req),
				"import"  => HandleImport(requestId, op, route, certRoute, stores, req),
				_         => Fail(requestId, op, route, $"Unknown certificate op '{op}'. Expected stores/list/inspect/trust/delete/export/import.")
			};
		}
		catch (Exception ex)
		{
			return Fail(requestId, op, route, $"Certificate command error: {ex.Message}");
		}
	}

	// --- Operations ------------------------------------------------------

	private static CommandResult HandleList(string requestId, string op, string route,
		IReadOnlyList<CertStoreInfo> stores, JObject req)
	{
		var store = RequireStore(stores, req);
		return Ok(requestId, op, route, CertificateStoreService.List(store));
	}

	private static CommandResult HandleInspect(string requestId, string op, string route,
		IReadOnlyList<CertStoreInfo> stores, JObject req)
	{
		var store = RequireStore(stores, req);
		var thumbprint = RequireThumbprint(req);
		var info = CertificateStoreService.Inspect(store, thumbprint);
		return info is null
			? Fail(requestId, op, route, $"Certificate {thumbprint} not found in '{CertStoreIds.ToWire(store.Id)}'.")
			: Ok(requestId, op, route, info);
	}

	private static CommandResult HandleTrust(string requestId, string op, string route,
		ICertificateManagedRoute certRoute, IReadOnlyList<CertStoreInfo> stores, JObject req)
	{
		// Trust ignores the request's store field and always moves the certificate from the
		// rejected store into the trusted store. If either store is missing, RequireStoreById
		// throws and the caller reports the error.
		var from = RequireStoreById(stores, CertStoreId.Rejected);
		var to   = RequireStoreById(stores, CertStoreId.Trusted);
		var thumbprint = RequireThumbprint(req);

		var moved = CertificateStoreService.Move(from, to, thumbprint);
		// The reconnect is requested after the move, then the summary is published. The reconnect
		// is not awaited, so the reply is built while it runs.
		RequestCertificateChange(certRoute, CertificateChangeKind.TrustStore);
		RouteCertificatePublisher.PublishSummary(route, certRoute);

		return Ok(requestId, op, route, moved, "Certificate trusted; route reconnecting to apply.");
	}

	private static CommandResult HandleDelete(string requestId, string op, string route,
		ICertificateManagedRoute certRoute, IReadOnlyList<CertStoreInfo> stores, JObject req)
	{
		var store = RequireStore(stores, req);
		var thumbprint = RequireThumbprint(req);

		CertificateStoreService.Delete(store, thumbprint);
		// Deleting from trusted or issuer requests a trust-store change, and deleting from own
		// requests an own-certificate change. Deleting from rejected requests no change but still
		// publishes the summary.
		if (store.Id == CertStoreId.Trusted || store.Id == CertStoreId.Issuer)
			RequestCertificateChange(certRoute, CertificateChangeKind.TrustStore);
		else if (store.Id == CertStoreId.Own)
			RequestCertificateChange(certRoute, CertificateChangeKind.OwnCertificate);
		RouteCertificatePublisher.PublishSummary(route, certRoute);

		return Ok(requestId, op, route, new { thumbprint, store = CertStoreIds.ToWire(store.Id) },
			"Certificate deleted.");
	}

	private static CommandResult HandleExport(string requestId, string op, string route,
		IReadOnlyList<CertStoreInfo> stores, JObject req)
	{
		var store = RequireStore(stores, req);
		var thumbprint = RequireThumbprint(req);
		// When format is absent, export uses der.
		var format = ((string)req["format"] ?? "der").Trim().ToLowerInvariant();

		var exported = CertificateStoreService.Export(store, thumbprint, format);
		return Ok(requestId, op, route, exported);
	}

	private static CommandResult HandleImport(string requestId, string op, string route,
		ICertificateManagedRoute certRoute, IReadOnlyList<CertStoreInfo> stores, JObject req)
	{
		var store = RequireStore(stores, req);
		// Unlike export, an absent format is passed to the service as an empty string.
		var format = ((string)req["format"] ?? "").Trim().ToLowerInvariant();
		var dataB64 = (string)req["dataB64"] ?? "";
		if (string.IsNullOrWhiteSpace(dataB64))
			return Fail(requestId, op, route, "dataB64 (base64 certificate bytes) is required for import.");

		byte[] data;
		try
		{
			// Spaces are turned back into '+' before decoding, so base64 whose plus signs became
			// spaces still decodes. Any decoding error becomes a failure result here instead of
			// reaching the outer catch.
			data = Convert.FromBase64String(dataB64.Replace(' ', '+'));
		}
		catch
		{
			return Fail(requestId, op, route, "dataB64 is not valid base64.");
		}

		// This is null when the request has no password.
		var password = (string)req["password"];
		var imported = CertificateStoreService.Import(store, data, format, password);
		// The same store-to-change mapping as delete, applied only after Import has returned.
		if (store.Id == CertStoreId.Trusted || store.Id == CertStoreId.Issuer)
			RequestCertificateChange(certRoute, CertificateChangeKind.TrustStore);
		else if (store.Id == CertStoreId.Own)
			RequestCertificateChange(certRoute, CertificateChangeKind.OwnCertificate);
		RouteCertificatePublisher.PublishSummary(route, certRoute);

		var message = "Certificate imported.";
		// For example, an import into own with warning W yields "Certificate imported. W Route
		// reloading to apply the new application-instance certificate."
		if (!string.IsNullOrEmpty(imported.Warning))
			message += " " + imported.Warning;
		if (store.Id == CertStoreId.Own)
			message += " Route reloading to apply the new application-instance certificate.";
		else if (store.Id == CertStoreId.Trusted || store.Id == CertStoreId.Issuer)
			message += " Route reconnecting to apply.";

		return Ok(requestId, op, route, imported, message);
	}

	private static void RequestCertificateChange(ICertificateManagedRoute certRoute, CertificateChangeKind changeKind)
	{
		// The returned task is discarded and runs with CancellationToken.None, so the caller
		// continues at once. An error in the reconnect does not reach this command's result.
		_ = certRoute.RequestReconnectAsync(changeKind, CancellationToken.None);
	}

	// --- Plumbing --------------------------------------------------------

	private static bool TryGetCertRoute(string routeName, out ICertificateManagedRoute certRoute)
	{
		certRoute = null;
		// Route names match case-insensitively, and the first match in enumeration order wins.
		// With no match, FirstOrDefault yields a default pair whose Value fails the type test. A
		// route that exists but lacks the interface also returns false.
		var hit = RouteHandler.MonitoredRoutes
			.FirstOrDefault(kv => kv.Key.Equals(routeName, StringComparison.OrdinalIgnoreCase));
		if (hit.Value is ICertificateManagedRoute crt)
		{
			certRoute = crt;
			return true;
		}
		return false;
	}

	private static CertStoreInfo RequireStore(IReadOnlyList<CertStoreInfo> stores, JObject req)
	{
		var wire = (string)req["store"] ?? "";
		// CertStoreIds parses the store wire text. Unknown or missing text throws, and
		// RouteCertificates turns that into a failure result.
		if (!CertStoreIds.TryParse(wire, out var id))
			throw new ArgumentException($"Invalid or missing 'store' (got '{wire}'). Expected own/trusted/rejected/issuer.");
		return RequireStoreById(stores, id);
	}

	private static CertStoreInfo RequireStoreById(IReadOnlyList<CertStoreInfo> stores, CertStoreId id)
	{
		// Only stores the route reported are accepted, so a valid id that this route lacks throws.
		var s = stores.FirstOrDefault(x => x.Id == id);
		if (s is null)
			throw new ArgumentException($"Store '{CertStoreIds.ToWire(id)}' is not available on this route.");
		return s;
	}

	private static string RequireThumbprint(JObject req)
	{
		// The thumbprint is only trimmed before it reaches the service.
		var tp = ((string)req["thumbprint"] ?? "").Trim();
		if (string.IsNullOrWhiteSpace(tp))
			throw new ArgumentException("'thumbprint' is required.");
		return tp;
	}

	private static string DecodeArgument(string argument)
	{
		if (string.IsNullOrWhiteSpace(argument))
			throw new ArgumentException("Empty certificate command payload.");

		var raw = argument.Trim();
		// The prefix is matched case-insensitively, and whatever follows it must be base64.
		// Without the prefix, text starting with '{' is taken as bare JSON, and anything else is
		// decoded as base64.
		if (raw.StartsWith(Cert64Prefix, StringComparison.OrdinalIgnoreCase))
			raw = raw.Substring(Cert64Prefix.Length);
		else if (raw.StartsWith("{"))
			return raw; // bare JSON

		// This is the same space-to-plus restoration used for import data.
		raw = raw.Replace(' ', '+');
		var bytes = Convert.FromBase64String(raw);
		// The decoded bytes are read as UTF-8 JSON text. A base64 error throws here, and the
		// caller reports it.
		return System.Text.Encoding.UTF8.GetString(bytes);
	}

	/// <summary>
	/// Projects each store to its wire id, display name, read-only flag and path for the stores op.
	/// </summary>
	private static object StoresToData(IReadOnlyList<CertStoreInfo> stores)
		=> stores.Select(s => new
		{
			id = CertStoreIds.ToWire(s.Id),
			name = s.DisplayName,
			readOnly = s.ReadOnly,
			path = s.Path
		}).ToList();

	/// <summary>
	/// The CommandResult's Message holds the whole JSON envelope, not just the human-readable
	/// message. Data is serialized with the camel-case settings, so its property names come out
	/// camel-cased.
	/// </summary>
	private static CommandResult Ok(string requestId, string op, string route, object data,
		string message = "")
		=> new()
		{
			Success = true,
			Message = JsonConvert.SerializeObject(new
			{
				requestId = requestId,
				op = op,
				success = true,
				route = route,
				message = message,
				data = data
			}, Formatting.None, JsonSettings)
		};

	/// <summary>
	/// This builds the same envelope as Ok but with no data property.
	/// </summary>
	private static CommandResult Fail(string requestId, string op, string route, string message)
		=> new()
		{
			Success = false,
			Message = JsonConvert.SerializeObject(new
			{
				requestId = requestId,
				op = op,
				success = false,
				route = route,
				message = message
			}, Formatting.None, JsonSettings)
		};

	/// <summary>
	/// This is the only static field; the type initializer sets it before Ok or Fail first runs.
	/// </summary>
	private static readonly JsonSerializerSettings JsonSettings = new()
	{
		ContractResolver = new CamelCasePropertyNamesContractResolver()
	};
}

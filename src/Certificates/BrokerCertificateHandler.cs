/*
 * Decodes a certificate command argument (either "cert64:"-prefixed base64 JSON or raw JSON),
 * dispatches on its op field to the certificate store, and wraps every outcome in a JSON envelope.
 * Import, revoke, setSettings, replaceServer and replaceRootCa run through Audited, which records
 * success or failure for the requesting user and rethrows on failure. Each of these then publishes
 * a fresh summary. List publishes only when storage availability flipped. An ArgumentException
 * message reaches the caller as is, while any other exception gets a generic prefix. Replies use
 * the publisher's camel-case JSON settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TalroTix.Commands;
using TalroTix.MQTT;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Certificates
{
    /// <summary>
    /// Handles the broker certificates built-in command, the single structured entry point
    /// for server/client certificate management.
    ///
    /// The payload is the JSON request, base64-encoded with a "cert64:" prefix (raw JSON is
    /// accepted too); the JSON reply carries the operation result
    /// ({requestId, op, success, message, data}).
    ///
    /// Every mutation (import/revoke/replace/set) is audit-logged with the requesting user.
    /// </summary>
    public static class BrokerCertificateHandler
    {
        /// <summary>
        /// Matched case-insensitively in DecodeArgument, so "CERT64:" is stripped too.
        /// </summary>
        private const string Cert64Prefix = "cert64:";

        /// <summary>
        /// Entry point for the broker certificates built-in. The argument is the
        /// base64-encoded JSON request {requestId, op, ...}. Always returns a JSON
        /// {requestId, op, success, message, data?} envelope.
        /// </summary>
        public static CommandResult BrokerCertificates(string argument)
        {
            // Declared before the try so both catch blocks can echo whatever was parsed; if
            // decoding or parsing fails, the reply carries empty strings.
            var requestId = "";
            var op = "";
            try
            {
                var req = JObject.Parse(DecodeArgument(argument));
                requestId = (string)req["requestId"] ?? "";
                // The trimmed op keeps its casing for the echoed reply; only the switch compares
                // it lowercased, so "setSettings" and "SETSETTINGS" both match.
                op = ((string)req["op"] ?? "").Trim();
                var storage = BrokerCertificateStore.EffectiveStoragePath;

                switch (op.ToLowerInvariant())
                {
                    case "overview":
                        return Ok(requestId, op, BuildOverview());

                    case "list":
                    {
                        // List degrades to an empty file list when the path check fails, instead
                        // of failing the request, and still returns the path status.
                        var path = BrokerCertificateStore.CheckPath(storage);
                        // Publishes only if the path's availability differs from the last
                        // published state.
                        BrokerCertificatePublisher.PublishIfPathStateChanged(path.Ok);
                        var files = path.Ok
                            ? BrokerCertificateStore.List(storage, BrokerCertificateStore.ThresholdDays, true)
                            : new List<CertificateFileInfo>();
                        return Ok(requestId, op, new
                        {
                            path,
                            expiryThresholdDays = BrokerCertificateStore.ThresholdDays,
                            files
                        });
                    }

                    case "import":
                    {
                        var fileName = Require(req, "fileName");
                        // A bad base64 value becomes an ArgumentException, so its message is
                        // returned verbatim.
                        var data = DecodeB64(Require(req, "dataB64"));
                        // With no successDetails, the audit record keeps "file=..." for both
                        // outcomes. The password is optional and may be null.
                        var info = Audited("ImportCertificate", $"file={fileName}", () =>
                            BrokerCertificateStore.Import(storage, fileName, data, (string)req["password"]));
                        // Notify connected CLI/API clients about the certificate change.
                        BrokerCertificatePublisher.Publish();
                        return Ok(requestId, op, info, $"Certificate '{info.FileName}' added to {storage} and trusted.");
                    }

                    case "revoke":
                    {
                        var fileName = Require(req, "fileName");
                        // The success detail is built from the result (thumbprint, CN,
                        // destination). A failure record uses the plain details plus the error
                        // text.
                        var (info, movedTo) = Audited("RevokeCertificate", $"file={fileName}",
                            () => BrokerCertificateStore.Revoke(storage, fileName),
                            r => $"file={fileName} thumbprint={r.Moved.Thumbprint} cn={r.Moved.CommonName} movedTo={r.RevokedAs}");
                        BrokerCertificatePublisher.Publish();
                        return Ok(requestId, op, new { revoked = info, movedTo },
                            "Certificate revoked and moved to " + movedTo + ". New connections using it are rejected.");
                    }

                    case "export":
                    {
                        // Export is read-only, so it is neither audited nor published. A missing
                        // "revoked" defaults to false.
                        var (name, data) = BrokerCertificateStore.Export(storage,
                            Require(req, "fileName"), ((bool?)req["revoked"]) ?? false);
                        return Ok(requestId, op, new { fileName = name, dataB64 = Convert.ToBase64String(data) });
                    }

                    case "setsettings":
                    {
                        // Lists only keys that are present and not JSON null. For example,
                        // {"expiryThresholdDays":30,"resetPath":null} gives
                        // "expiryThresholdDays=30".
                        var changed = string.Join(" ",
                            new[] { "storagePath", "resetPath", "expiryThresholdDays", "clientCertificationValidation", "checkCertificateChainValidation" }
                                .Where(k => req[k] != null && req[k].Type != JTokenType.Null)
                                .Select(k => k + "=" + req[k].ToString(Formatting.None)));
                        // Audited needs a result type, so the lambda returns a placeholder true.
                        Audited("UpdateCertificateSettings", changed,
                            () =>
                            {
                                // Absent keys arrive as null (the ?. yields null), and resetPath
                                // defaults to false.
                                BrokerCertificateStore.ApplySettings(
                                    (string)req["storagePath"],
                                    ((bool?)req["resetPath"]) ?? false,
                                    req["expiryThresholdDays"]?.Value<int?>(),
                                    req["clientCertificationValidation"]?.Value<bool?>(),
                                    req["checkCertificateChainValidation"]?.Value<bool?>());
                                return true;
                            });
                        // Notify connected CLI/API clients about the settings change.
                        BrokerCertificatePublisher.Publish();
                        var message = "Certificate settings saved.";
                        // This tests only token presence, so a key sent as JSON null still adds
                        // the restart note even though the audit string omits it.
                        if (req["clientCertificationValidation"] != null)
                        {
                            message += " Changing client certificate validation fully applies to the TLS listeners after a broker restart.";
                        }
                        // Returns a freshly built overview, so the caller sees the settings as
                        // they now read back.
                        return Ok(requestId, op, BuildOverview(), message);
                    }

                    case "replaceserver":
                    {
                        var fileName = Require(req, "fileName");
                        var cert = DecodeB64(Require(req, "dataB64"));
                        // The private key is optional; a blank value passes null rather than
                        // decoding an empty key.
                        var keyB64 = (string)req["keyB64"];
                        var result = Audited("ReplaceServerCertificate", $"file={fileName}",
                            () => BrokerCertificateStore.ReplaceServerCertificate(cert, fileName,
                                string.IsNullOrWhiteSpace(keyB64) ? null : DecodeB64(keyB64),
                                (string)req["password"]),
                            r => $"file={fileName} thumbprint={r.Info.Thumbprint} cn={r.Info.CommonName} path={r.Path} hotSwapped={r.HotSwapped}");
                        BrokerCertificatePublisher.Publish();
                        // The message follows HotSwapped: either new TLS connections already use
                        // the certificate, or it was only written to disk and needs a restart.
                        return Ok(requestId, op, result,
                            result.HotSwapped
                                ? "Server certificate replaced. New TLS connections use it now; existing connections are kept."
                                : "Server certificate written to " + result.Path + ". Restart the broker to enable TLS with it.");
                    }

                    case "replacerootca":
                    {
                        var fileName = Require(req, "fileName");
                        var data = DecodeB64(Require(req, "dataB64"));
                        var result = Audited("ReplaceRootCA", $"file={fileName}",
                            () => BrokerCertificateStore.ReplaceRootCa(data, fileName),
                            r => $"file={fileName} thumbprint={r.Info.Thumbprint} cn={r.Info.CommonName} path={r.Path}");
                        BrokerCertificatePublisher.Publish();
                        // A non-CA certificate is still accepted; it only appends a warning to the
                        // message.
                        var caWarning = result.Info.IsCa ? "" : " Warning: this certificate is not marked as a CA.";
                        return Ok(requestId, op, result,
                            "Root CA replaced and applied to client certificate chain validation." + caWarning);
                    }

                    case "exportserver":
                    {
                        // The ?? throw turns "nothing configured" into an ArgumentException, so
                        // its text is returned without the generic prefix.
                        var cert = BrokerCertificateStore.ReadServerCertificate()
                            ?? throw new ArgumentException("No server certificate is configured.");
                        // Exports PEM text with a trailing newline as ASCII bytes, then
                        // base64-encodes it like the file export.
                        var pem = Encoding.ASCII.GetBytes(cert.ExportCertificatePem() + "\n");
                        return Ok(requestId, op, new { fileName = "broker-server.crt", dataB64 = Convert.ToBase64String(pem) });
                    }

                    case "exportrootca":
                    {
                        var ca = BrokerCertificateStore.ReadRootCa()
                            ?? throw new ArgumentException("No Root CA is configured.");
                        var pem = Encoding.ASCII.GetBytes(ca.ExportCertificatePem() + "\n");
                        return Ok(requestId, op, new { fileName = "broker-root-ca.crt", dataB64 = Convert.ToBase64String(pem) });
                    }

                    default:
                        // Echoes the unrecognised op as received, with its original casing.
                        return Fail(requestId, op, $"Unknown op '{op}'. Expected overview/list/import/revoke/export/setSettings/replaceServer/replaceRootCa/exportServer/exportRootCa.");
                }
            }
            catch (ArgumentException e)
            {
                // Validation errors from Require, DecodeB64, DecodeArgument's empty check and the
                // export lookups land here unchanged.
                return Fail(requestId, op, e.Message);
            }
            catch (Exception e)
            {
                // Everything else, including JSON parse errors and bad base64 in DecodeArgument (a
                // FormatException), gets the generic prefix.
                return Fail(requestId, op, "Certificate command error: " + e.Message);
            }
        }

        /// <summary>
        /// The complete certificate/server settings view the frontend settings page needs.
        /// </summary>
        internal static object BuildOverview()
        {
            // The threshold is read once, so both Fill calls and the settings block use the same
            // value.
            var threshold = BrokerCertificateStore.ThresholdDays;
            // MQTTConfig may be null; each field below falls back to false or null.
            var cfg = Config.MQTTConfig;
            return new
            {
                settings = new
                {
                    storage = BrokerCertificateStore.CheckPath(null),
                    expiryThresholdDays = threshold,
                    clientCertificationValidation = cfg?.ClientCertificationValidation ?? false,
                    checkCertificateChainValidation = cfg?.CheckCertificateChainValidation ?? false,
                    maxUploadBytes = 10485760L
                },
                serverCertificate = Fill(BrokerCertificateStore.ReadServerCertificate(), cfg?.ServerCertificatePath, threshold),
                serverCertificatePath = cfg?.ServerCertificatePath,
                tlsListenerActive = ServerCertificateHolder.Current != null,
                tlsPort = cfg?.TlsPort,
                rootCA = Fill(BrokerCertificateStore.ReadRootCa(), cfg?.RootCACertificatePath, threshold),
                rootCAPath = cfg?.RootCACertificatePath
            };
        }

        /// <summary>
        /// Returns null when no certificate is loaded, so the overview shows null rather than an
        /// empty object. FileName is only the file name part of the configured path, or "" when no
        /// path is set.
        /// </summary>
        private static CertificateFileInfo Fill(X509Certificate2 cert, string path, int threshold)
        {
            if (cert == null) return null;
            var info = new CertificateFileInfo
            {
                FileName = string.IsNullOrEmpty(path) ? "" : Path.GetFileName(path)
            };
            // Passes null as the reference time, unlike the publisher's Fill, which passes an
            // explicit time.
            CertificateFileInspector.Fill(info, cert, threshold, null);
            return info;
        }

        /// <summary>Runs a mutating operation and writes an audit record for the requesting user.</summary>
        private static T Audited<T>(string operation, string details, Func<T> action,
            Func<T, string> successDetails = null)
        {
            // Requests without a known user are audited as "system".
            var user = LotCommandDispatcher.CurrentRequestingUser;
            if (string.IsNullOrEmpty(user)) user = "system";
            try
            {
                var result = action();
                // successDetails, when supplied, replaces the generic details on success. A null
                // return from it falls back to details.
                AuditLogger.LogOperation(operation, "Certificates", "CLI", user, "127.0.0.1",
                    success: true, details: successDetails?.Invoke(result) ?? details);
                return result;
            }
            catch (Exception e)
            {
                AuditLogger.LogOperation(operation, "Certificates", "CLI", user, "127.0.0.1",
                    success: false, details: $"{details} error={e.Message}");
                // A bare throw keeps the original exception and stack, so BrokerCertificates still
                // tells an ArgumentException apart from other errors.
                throw;
            }
        }

        private static string Require(JObject req, string field)
        {
            var value = (string)req[field];
            // Null, empty and whitespace-only values are rejected. A valid value is returned
            // untrimmed.
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException($"'{field}' is required.");
            return value;
        }

        private static byte[] DecodeB64(string b64)
        {
            try
            {
                // Spaces are turned back into '+' before decoding, so a payload whose '+' signs
                // became spaces still decodes. Callers never pass null here: Require and the blank
                // check on keyB64 run first.
                return Convert.FromBase64String(b64.Replace(' ', '+'));
            }
            catch (FormatException)
            {
                throw new ArgumentException("File data is not valid base64.");
            }
        }

        /// <summary>Decodes the cert64-wrapped (or raw JSON) command argument.</summary>
        private static string DecodeArgument(string argument)
        {
            // Null or whitespace input fails here with an ArgumentException, before any decoding.
            if (string.IsNullOrWhiteSpace(argument)) throw new ArgumentException("Empty certificate command payload.");
            var value = argument.Trim();
            if (value.StartsWith(Cert64Prefix, StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(Cert64Prefix.Length);
            }
            else if (value.StartsWith("{"))
            {
                // Only an unprefixed argument that starts with "{" skips base64; a prefixed one is
                // always decoded.
                return value; // already JSON (manual/test invocation)
            }
            // An invalid base64 body throws FormatException, not ArgumentException, so the caller
            // gets the "Certificate command error:" prefix.
            return Encoding.UTF8.GetString(Convert.FromBase64String(value.Replace(' ', '+')));
        }

        /// <summary>
        /// The envelope always includes data, which is null when a case passes none. The message
        /// defaults to "".
        /// </summary>
        private static CommandResult Ok(string requestId, string op, object data, string message = "")
        {
            return new CommandResult
            {
                Success = true,
                Message = JsonConvert.SerializeObject(new { requestId, op, success = true, message, data },
                    Formatting.None, BrokerCertificatePublisher.JsonSettings)
            };
        }

        /// <summary>
        /// Failure envelopes omit the data field entirely, and CommandResult.Success mirrors the
        /// envelope's success flag.
        /// </summary>
        private static CommandResult Fail(string requestId, string op, string message)
        {
            return new CommandResult
            {
                Success = false,
                Message = JsonConvert.SerializeObject(new { requestId, op, success = false, message },
                    Formatting.None, BrokerCertificatePublisher.JsonSettings)
            };
        }
    }
}

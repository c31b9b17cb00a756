using System.Text.RegularExpressions;

namespace TalroTix.Telemetry.FleetMetrics
{
    // ──── Error classification ──────────────────────────────────────────────────
    //
    // Turns one error row into a category, a severity, a retry bit, an optional
    // message template with parameters and an optional operator hint.
    //
    // A pure function of one row: no I/O, no clock, no shared mutable state —
    // every regex is a generated constant and every code path builds a fresh
    // record, so the static class is safe to call concurrently.
    //
    // Input may carry device bytes: every pattern has a match timeout, and a
    // timed-out match falls back to the catch-all classification.
    public static partial class ErrorClassifier
    {
        /// <summary>
        /// Cap on the length of a generated hint.
        /// </summary>
        public const int MaxHintLength = 300;

        // Operator guidance per category, short on purpose: this is the text
        // rendered to the operator.
        internal const string HintTxIdMismatch =
            "Responses arrived out of order on this Modbus TCP connection: a late reply to an earlier " +
            "request was read. Usually a slow device or gateway; raise the read timeout or poll less " +
            "often. The broker reconnects on its own.";
        internal const string HintByteCount =
            "The device answered with a different length than requested: often a late reply to an " +
            "earlier request, or a gateway that splits frames. Check the read timeout and the register " +
            "count for this mapping.";
        internal const string HintTimeout =
            "The device did not answer in time. Check that it is reachable from the broker and not " +
            "overloaded; raise the timeout if the link is slow. The broker retries with backoff.";
        internal const string HintConnection =
            "The connection to the device or service dropped or was refused. Check network reachability, " +
            "host, port and firewall. The broker reconnects on its own.";
        /// <summary>
        /// {code} is filled in by Classify with the exception code, or "?" when the message carries
        /// none.
        /// </summary>
        internal const string HintModbusSlave =
            "The device rejected the request (Modbus exception code {code}). Check the unit id, function " +
            "code and register addresses in the mapping against the device's register map.";
        internal const string HintFunctionCode =
            "The device does not support this Modbus function code. Use the register type the device " +
            "documents (holding vs input registers, coils vs discrete inputs).";
        internal const string HintAuth =
            "The service refused the credentials. Check the user, password, token or certificate " +
            "configured for this connector.";
        internal const string HintResource =
            "The broker ran short of a resource (memory, handles or threads). Check the host's limits " +
            "and what else runs on it.";
        internal const string HintScriptNull =
            "The script used a value that was not there (null): usually a missing payload field, an " +
            "unset variable or an empty topic. Guard the value or check the payload at the line shown.";
        internal const string HintScriptType =
            "The script got a value of an unexpected type or format: usually a payload field that is " +
            "text instead of a number, or invalid JSON. Convert or validate it first.";
        internal const string HintScriptKey =
            "The script looked up a key that does not exist. Check the field or key name against the payload.";
        internal const string HintCompile =
            "The definition does not compile. Open it in the LoT editor to see the error and line.";
        internal const string HintConfig =
            "The connector or entity configuration is invalid. Check its parameters.";

        // ──── Wire vocabulary ───────────────────────────────────────────────────

        // An enum ToString returns the C# spelling; these strings are the stable
        // wire names, so they do not move with a rename.
        public static string ToWire(this ErrorCategory c) => c switch
        {
            ErrorCategory.Comms    => "comms",
            ErrorCategory.Config   => "config",
            ErrorCategory.Auth     => "auth",
            ErrorCategory.Resource => "resource",
            ErrorCategory.Script   => "script",
            ErrorCategory.Device   => "device",
            _                      => "internal",
        };


        /// <summary>
        /// Error has no arm of its own: it and any undefined value map to "error".
        /// </summary>
        public static string ToWire(this ErrorSeverity s) => s switch
        {
            ErrorSeverity.Info     => "info",
            ErrorSeverity.Warning  => "warning",
            ErrorSeverity.Critical => "critical",
            _                      => "error",
        };

        /// <summary>
        /// Classify one error row. <paramref name="component"/> names the component
        /// that wrote the row; script components are classified as script errors.
        /// </summary>
        public static ErrorClassification Classify(string component, string routeType,
            string typeFullName, string message)
        {
            // The message is cut to 1024 characters before any regex sees it.
            try
            {
                // A null message is treated as empty, and a null type name likewise at the next
                // call, so no check below has to guard against null.
                var body = message ?? string.Empty;
                // Cutting to 1024 characters bounds the regex work per row. A marker that starts
                // past character 1024 is not seen, so a 5,000-character message is classified on
                // its first 1,024 only.
                return ClassifyCore(component, typeFullName ?? string.Empty,
                    body.Length > 1024 ? body[..1024] : body);
            }
            catch (RegexMatchTimeoutException)
            {
                // One bad record falls through to the catch-all rather than failing.
                return new ErrorClassification(ErrorCategory.Internal,
                    ErrorSeverity.Error, false, null, null, null);
            }


        }

        // The message is already cut to length and never null. Matching is on the
        // message and the type name, with no reference to the library types.
        private static ErrorClassification ClassifyCore(string component, string type, string msg)
        {
            // Exact, case-sensitive component names; any other component skips the script branch.
            var isScript = component is "action" or "model" or "python";

            // Checks run in a fixed order and the first hit wins. The Modbus framing messages are
            // matched first, on text alone, so they are Comms whatever the exception type or
            // component, script components included.
            var m = TxIdRegex().Match(msg);

            if (m.Success)
            {
                return Comms("Response was not of expected transaction ID. Expected {expected}, " +
                    "received {received}.", Params(("expected", m.Groups[1].Value),
                        ("received", m.Groups[2].Value)), HintTxIdMismatch);
            }

            m = ByteCountRegex().Match(msg);

            if (m.Success)
            {
                return Comms("Unexpected byte count. Expected {expected}, received {received}.",
                    Params(("expected", m.Groups[1].Value), ("received", m.Groups[2].Value)),
                    HintByteCount);
            }

            // The device answered with a Modbus exception frame: the code is the
            // diagnosis, so it is folded in as a parameter and into the hint.
            if (type.EndsWith("SlaveException", StringComparison.Ordinal))
            {
                // Only one to three digits are taken as the code, e.g. "Exception Code: 2" gives
                // code "2".
                var code = SlaveCodeRegex().Match(msg);

                var ids = code.Success
                    ? Params(("code", code.Groups[1].Value))
                    : null;
                // Device errors are not transient. Without a code the template drops the parameter
                // and the hint shows "?" in place of {code}.
                return new ErrorClassification(ErrorCategory.Device, ErrorSeverity.Error, false,
                    code.Success ? "Modbus exception code {code} from the device."
                                   : "Modbus exception from the device.", ids,
                    HintModbusSlave.Replace("{code}",
                        code.Success ? code.Groups[1].Value : "?"));
            }

            // The device refused the function code: retrying it the same way
            // cannot change the answer.
            if (msg.Contains("Function code", StringComparison.OrdinalIgnoreCase) &&
                msg.Contains("not supported", StringComparison.OrdinalIgnoreCase))
            {
                // Checked after the slave exception, so a SlaveException row with this text keeps
                // its exception code.
                return new ErrorClassification(ErrorCategory.Device, ErrorSeverity.Error, false,
                    "Function code not supported by the device.", null, HintFunctionCode);
            }

            // EndsWith matches the type name in any namespace. The auth, resource and compile
            // checks run before the script branch, so they apply to script components too.
            if (type.EndsWith("UnauthorizedAccessException", StringComparison.Ordinal) ||
                type.EndsWith("AuthenticationException", StringComparison.Ordinal) ||
                AuthRegex().IsMatch(msg))
            {
                return new ErrorClassification(ErrorCategory.Auth, ErrorSeverity.Error, false,
                    null, null, HintAuth);
            }

            // The broker itself running out of room, nothing to do with a device.
            if (type == "System.OutOfMemoryException" ||
                type == "System.InsufficientExecutionStackException" ||
                type == "System.StackOverflowException" ||
                msg.Contains("Too many open files", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("No space left on device", StringComparison.OrdinalIgnoreCase))
            {
                // Exact full names only, so a subclass of these types does not match. Resource is
                // the only Critical outcome.
                return new ErrorClassification(ErrorCategory.Resource, ErrorSeverity.Critical, false,
                    null, null, HintResource);
            }

            // A definition with a syntax slip counts as a compilation failure.
            if (CompileRegex().IsMatch(msg) ||
                type.Contains("CompilerException", StringComparison.Ordinal))
            {
                return new ErrorClassification(ErrorCategory.Config, ErrorSeverity.Error, false,
                    null, null, HintCompile);
            }

            // Every script-component row ends in this branch, so a script's TimeoutException or
            // SocketException counts as a script error, never Comms. The last return covers script
            // errors that have no hint.
            if (isScript)
            {
                if (type == "System.NullReferenceException")
                    return new ErrorClassification(ErrorCategory.Script, ErrorSeverity.Error, false, null, null, HintScriptNull);

                if (type is "System.InvalidCastException" or "System.FormatException" or "System.OverflowException" ||
                    type.EndsWith("JsonReaderException", StringComparison.Ordinal) ||
                    type.EndsWith("JsonException", StringComparison.Ordinal))
                {
                    return new ErrorClassification(ErrorCategory.Script, ErrorSeverity.Error, false, null, null, HintScriptType);
                }

                if (type is "System.Collections.Generic.KeyNotFoundException" or
                    "System.IndexOutOfRangeException" or "System.ArgumentOutOfRangeException")
                {
                    return new ErrorClassification(ErrorCategory.Script, ErrorSeverity.Error, false, null, null, HintScriptKey);
                }
                return new ErrorClassification(ErrorCategory.Script, ErrorSeverity.Error, false, null, null, null);
            }

            // TaskCanceledException counts as a timeout, and so does any type whose message says
            // "timed out".
            if (type is "System.TimeoutException" or "System.Threading.Tasks.TaskCanceledException" ||
                msg.Contains("timed out", StringComparison.OrdinalIgnoreCase))
            {
                // Comms is the only transient outcome, always at Warning severity.
                return Comms(null, null, HintTimeout);
            }

            // These names are exact, so a subclass of one of them is not matched. The EndsWith
            // check takes any type named like *ConnectionException.
            if (type is "System.Net.Sockets.SocketException" or "System.IO.IOException" or "System.Net.Http.HttpRequestException" ||
                type.EndsWith("ConnectionException", StringComparison.Ordinal))
            {
                return Comms(null, null, HintConnection);
            }

            // Argument and parse failures on a route point at its configuration.
            if (component is "route" &&
                (type is "System.ArgumentException" or "System.ArgumentNullException" or
                        "System.FormatException" ||
                type.EndsWith("JsonException", StringComparison.Ordinal) ||
                type.EndsWith("JsonReaderException", StringComparison.Ordinal)))
            {
                // Only the "route" component reaches this. The same types from other components
                // fall to the catch-all.
                return new ErrorClassification(ErrorCategory.Config, ErrorSeverity.Error, false, null, null, HintConfig);
            }

            // Anything unmatched is Internal, Error, not transient, with no template or hint, the
            // same result as a regex timeout.
            return new ErrorClassification(ErrorCategory.Internal, ErrorSeverity.Error, false,
                null, null, null);

            // The template, parameters and hint may each be null.
            static ErrorClassification Comms(string template,
                IReadOnlyDictionary<string, string> p, string hint)
                => new(ErrorCategory.Comms, ErrorSeverity.Warning, true, template, p, hint);
        }

        // Parameter values are capped at 10 characters.
        private static Dictionary<string, string> Params(
            params (string Key, string Value)[] pairs)
        {
            // Keys compare ordinally; a repeated key keeps the last value.
            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, value) in pairs)
                dict[key] = value.Length > 10 ? value[..10] : value;
            return dict;
        }

        /// <summary>
        /// The 100 ms timeout raises RegexMatchTimeoutException, which Classify turns into the
        /// catch-all. The {1,10} digit limit keeps each number within the parameter cap.
        /// </summary>
        [GeneratedRegex(@"not of expected transaction ID\.?\s*Expected\s+(\d{1,10}),\s*received\s+(\d{1,10})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 100)]
        private static partial Regex TxIdRegex();

        [GeneratedRegex(@"Unexpected byte count\.?\s*Expected\s+(\d{1,10}),\s*received\s+(\d{1,10})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 100)]
        private static partial Regex ByteCountRegex();

        [GeneratedRegex(@"Exception Code:\s*(\d{1,3})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            matchTimeoutMilliseconds: 100)]
        private static partial Regex SlaveCodeRegex();

        // Keyed on the message, not the type.
        [GeneratedRegex(@"unauthori[sz]ed|forbidden|authentication failed|access denied|bad user name or password|not authorized",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 100)]
        private static partial Regex AuthRegex();

        /// <summary>
        /// \bCS\d{4}\b matches a C# diagnostic id such as CS1002; with IgnoreCase "cs1002" matches
        /// too.
        /// </summary>
        [GeneratedRegex(@"\bCS\d{4}\b|compilation (previously )?failed", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            matchTimeoutMilliseconds: 100)]
        private static partial Regex CompileRegex();
    }
}

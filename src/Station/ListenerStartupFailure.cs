/*
 * Turns a listener start-up exception into a one-line message for the operator. DescribeListeners
 * builds the list of configured listeners from the broker configuration and its feature flags.
 * IsBindPermissionDenied and TryDescribeCertificateAccessDenied classify an exception by walking
 * its inner-exception chain. DescribeBindPermissionDenied then matches a port named in the
 * exception messages against that list and suggests a replacement through SuggestUnprivilegedPort.
 * No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using TalroTix.MQTT;

namespace TalroTix.Station
{
    public static class ListenerStartupFailure
    {
        /// <summary>
        /// One listener as the operator sees it: a display name, the configuration setting that
        /// holds its port, and that port. It is used both to match ports found in exception text
        /// and to name the setting to change.
        /// </summary>
        public readonly record struct ConfiguredListener(string Name, string SettingName, int Port);

        /// <summary>
        /// A port below 1024 gets an unprivileged suggestion. The two common web ports get their
        /// usual alternatives, and any other low port is shifted up by 8000, so 22 becomes 8022. A
        /// port at or above 1024 comes back unchanged, so 1883 stays 1883.
        /// </summary>
        public static int SuggestUnprivilegedPort(int port) => port switch
        {
            80 => 8080,
            443 => 8443,
            < 1024 => port + 8000 <= 65535 ? port + 8000 : 8443,
            _ => port
        };

        /// <summary>
        /// The order is fixed: plain MQTT and WebSocket first, then the TLS, operational and
        /// cluster listeners when their flags are set. TryReadDeniedPort reports the first listener
        /// in this order whose port appears in the error text, so the order decides which listener
        /// is named when two share a port.
        /// </summary>
        public static List<ConfiguredListener> DescribeListeners(
            MqttServiceConfiguration config,
            bool tlsEnabled,
            bool opsEnabled,
            bool clusterEnabled)
        {
            ArgumentNullException.ThrowIfNull(config);
            var listeners = new List<ConfiguredListener>
            {
                new("MQTT", "Port", config.Port),
                new("WebSocket", "WebsocketPort", config.WebsocketPort)
            };

            if (tlsEnabled)
            {
                listeners.Add(new ConfiguredListener("MQTT TLS", "TlsPort", config.TlsPort));
                listeners.Add(new ConfiguredListener("WebSocket TLS", "WebsocketPortTls", config.WebsocketPortTls));
            }

            if (opsEnabled)
            {
                listeners.Add(new ConfiguredListener("operational HTTP", "OpsPort", config.OpsPort));
            }

            // The cluster listener needs both the flag and a cluster section, so a missing section
            // with the flag set is skipped instead of dereferenced.
            if (clusterEnabled && config.Cluster != null)
            {
                listeners.Add(new ConfiguredListener("cluster", "Cluster.Port", config.Cluster.Port));
            }

            return listeners;
        }

        /// <summary>
        /// When the failure is the platform denying the process access to the certificate's
        /// private key, names the reason and the remedy as one line. The stated cause depends
        /// on the platform, since the key stores the process touches differ.
        /// </summary>
        public static bool TryDescribeCertificateAccessDenied(Exception exception, string certificatePath, out string message)
        {
            ArgumentNullException.ThrowIfNull(exception);
            // Any denied signal anywhere in the chain counts, including a denied socket error or a
            // plain permission message, not only a cryptographic failure.
            if (!IsAccessDenied(exception))
            {
                message = string.Empty;
                return false;
            }

            string cause;
            // The cause sentence is chosen at run time from the current platform, and anything
            // that is neither macOS nor Windows gets the Linux wording.
            if (OperatingSystem.IsMacOS())
            {
                cause = "On macOS a PFX is imported into the login keychain, and this process cannot use that key.";
            }
            else if (OperatingSystem.IsWindows())
            {
                cause = "The broker user cannot read the certificate private key.";
            }
            else
            {
                cause = "On Linux the runtime stores a PFX private key under the process home or temp directory, and this process cannot write there.";
            }

            message = $"The certificate at '{certificatePath}' was read, but the private key cannot be used: permission denied. {cause} " +
                      "Use a PEM certificate (ServerCertificatePath and, if the key is separate, ServerCertificateKeyPath), " +
                      "or run the broker as a user that can access the key store.";
            return true;
        }

        /// <summary>
        /// True when the failure is the operating system refusing the process a listener socket,
        /// which is the reserved-port situation: the process is not privileged enough to bind there.
        /// Aggregate and inner exceptions are searched as well.
        /// </summary>
        public static bool IsBindPermissionDenied(Exception exception)
        {
            ArgumentNullException.ThrowIfNull(exception);

            // An aggregate is judged only by its flattened inner exceptions, so nested aggregates
            // are reached too. The aggregate's own message and InnerException are not examined.
            if (exception is AggregateException aggregate)
            {
                foreach (var inner in aggregate.Flatten().InnerExceptions)
                {
                    if (IsBindPermissionDenied(inner))
                    {
                        return true;
                    }
                }

                return false;
            }

            // Text matching needs both signals somewhere in the chain, possibly on different
            // exceptions. A wrapper saying 'Failed to bind' with an inner 'Permission denied'
            // qualifies; a lone permission message from unrelated I/O does not.
            var sawBind = false;
            var sawDenied = false;
            for (var current = exception; current != null; current = current.InnerException!)
            {
                if (current is SocketException socket && IsSocketAccessDenied(socket))
                {
                    return true;
                }

                if (current.Message.Contains("Failed to bind", StringComparison.OrdinalIgnoreCase))
                {
                    sawBind = true;
                }

                if (IsDeniedMessage(current.Message))
                {
                    sawDenied = true;
                }
            }

            return sawBind && sawDenied;
        }

        /// <summary>
        /// A single line describing the listener that was refused, the port at fault, and a working
        /// port. The denied port is read out of the exception when its message names a configured
        /// port; otherwise every configured port below 1024 is named, since that is the commonly
        /// misconfigured range.
        /// </summary>
        public static string DescribeBindPermissionDenied(Exception exception, IReadOnlyList<ConfiguredListener> listeners)
        {
            ArgumentNullException.ThrowIfNull(exception);
            ArgumentNullException.ThrowIfNull(listeners);

            var denied = TryReadDeniedPort(exception, listeners);
            if (denied is int port)
            {
                var match = FindListener(listeners, port);
                return DescribePort(match.Name, match.SettingName, port);
            }

            var privileged = new StringBuilder();
            // When no port is found in the messages, every listener with a port in 1..1023 is
            // named, for example 'Port 80 → 8080; TlsPort 443 → 8443'.
            foreach (var listener in listeners)
            {
                if (listener.Port is > 0 and < 1024)
                {
                    if (privileged.Length > 0)
                    {
                        privileged.Append("; ");
                    }

                    privileged.Append(listener.SettingName).Append(' ').Append(listener.Port).Append(" → ")
                        .Append(SuggestUnprivilegedPort(listener.Port));
                }
            }

            if (privileged.Length > 0)
            {
                return "Cannot bind a listener: permission denied. The process running the broker cannot bind ports below 1024. " +
                       $"Set an unprivileged port and restart ({privileged}).";
            }

            // This is reached when no port was found and no configured port is privileged, so the
            // cause cannot be tied to the reserved range.
            return "Cannot bind a listener: permission denied. The broker user cannot open one of the configured ports. " +
                   "Choose a port at or above 1024, or grant this process permission to bind.";
        }

        private static string DescribePort(string name, string settingName, int port)
        {
            // Only ports 1 through 1023 get the reserved-range explanation and a concrete
            // suggested value. Any other port gets a generic remedy that names the same setting.
            if (port is > 0 and < 1024)
            {
                var suggested = SuggestUnprivilegedPort(port);
                return $"Cannot bind the {name} listener on port {port} ({settingName}): permission denied. " +
                       "The process running the broker cannot bind ports below 1024. " +
                       $"Set {settingName} to {suggested} in the broker config and restart.";
            }

            return $"Cannot bind the {name} listener on port {port} ({settingName}): permission denied. " +
                   $"The broker user cannot open this port. Set {settingName} to another port, or grant this process permission to bind {port}.";
        }

        /// <summary>
        /// Returns the first listener with the given port. Otherwise it returns a generic entry
        /// named 'listener' with setting 'the port', so the sentence built from it still reads
        /// correctly.
        /// </summary>
        private static ConfiguredListener FindListener(IReadOnlyList<ConfiguredListener> listeners, int port)
        {
            foreach (var listener in listeners)
            {
                if (listener.Port == port)
                {
                    return listener;
                }
            }

            return new ConfiguredListener("listener", "the port", port);
        }

        // The operating system message names the port it refused, for example
        // "Failed to bind to address https://[::]:1000/". The first configured listener whose
        // port appears in the messages of the exception chain is reported.
        private static int? TryReadDeniedPort(Exception exception, IReadOnlyList<ConfiguredListener> listeners)
        {
            // The messages of the whole chain are joined with spaces, so a port mentioned by any
            // wrapper or inner exception is found in one search.
            var text = new StringBuilder();
            for (var current = exception; current != null; current = current.InnerException!)
            {
                text.Append(' ').Append(current.Message);
            }

            var message = text.ToString();
            foreach (var listener in listeners)
            {
                if (listener.Port <= 0)
                {
                    continue;
                }

                // The colon prefix and the negative lookahead prevent partial hits: port 80
                // matches ':80/' but not ':8080' or ':808'.
                if (Regex.IsMatch(message, $":{listener.Port}(?!\\d)"))
                {
                    return listener.Port;
                }
            }

            return null;
        }

        /// <summary>
        /// Each exception in the chain is checked for an UnauthorizedAccessException, a denied
        /// socket error or a permission message, and the first hit ends the walk.
        /// </summary>
        private static bool IsAccessDenied(Exception exception)
        {
            for (var current = exception; current != null; current = current.InnerException!)
            {
                if (current is UnauthorizedAccessException || IsSocketAccessDenied(current as SocketException))
                {
                    return true;
                }

                if (current is CryptographicException && IsDeniedMessage(current.Message))
                {
                    return true;
                }

                if (IsDeniedMessage(current.Message))
                {
                    return true;
                }
            }

            return false;
        }

        // Access denied also surfaces as a SocketException: EACCES (13) on Unix or
        // WSAEACCES (10013) on Windows.
        private static bool IsSocketAccessDenied(SocketException? socket) =>
            socket?.SocketErrorCode == SocketError.AccessDenied
            || socket?.NativeErrorCode is 13 or 10013;

        /// <summary>
        /// Covers both the Unix-style and Windows-style wording of a permission failure, ignoring
        /// case.
        /// </summary>
        private static bool IsDeniedMessage(string message) =>
            message.Contains("Permission denied", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase);
    }
}

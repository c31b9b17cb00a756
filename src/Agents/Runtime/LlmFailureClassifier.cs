using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using TalroTix.Agents.Runtime.Ollama;

namespace TalroTix.Agents.Runtime
{
    /// <summary>
    /// Names the two failure modes that have a known cause and a known recovery: the
    /// server is not there, and the server did not answer in time. Every other failure
    /// keeps its original type and message.
    /// </summary>
    /// <remarks>
    /// Reachability is decided from the exception type, never from its text; the message
    /// of a <see cref="SocketException"/> reflects the platform language and the wording
    /// of the runtime, so matching it would go wrong on machines where those are not
    /// English.
    /// </remarks>
    internal static class LlmFailureClassifier
    {
        /// <summary>Deep enough to reach the socket error under the HTTP and task wrappers.</summary>
        private const int MaxDepth = 8;

        /// <summary>
        /// True when the failure anywhere in the chain is that the server cannot be reached.
        /// </summary>
        public static bool IsUnreachable(Exception exception, out string detail)
        {
            var current = exception;
            // The walk stops at MaxDepth even if the chain goes deeper, so a socket error buried
            // further down is not seen and the failure counts as reachable.
            for (var depth = 0; current is not null && depth < MaxDepth; depth++, current = current.InnerException)
            {
                // An HttpRequestException is tested before a bare SocketException so that the
                // detail shows the socket code when it wraps one, or the request message when it
                // does not.
                if (current is HttpRequestException request && IsUnreachable(request))
                {
                    detail = request.InnerException is SocketException socket
                        ? socket.SocketErrorCode.ToString()
                        : request.Message;
                    return true;
                }

                if (current is SocketException socket2 && IsUnreachable(socket2.SocketErrorCode))
                {
                    detail = socket2.SocketErrorCode.ToString();
                    return true;
                }
            }

            detail = string.Empty;
            return false;
        }

        /// <summary>
        /// True when the failure anywhere in the chain is that the server went quiet.
        /// </summary>
        public static bool IsTimeout(Exception exception, CancellationToken caller)
        {
            // A cancel by the caller is the caller's choice, not a silent server, so it is never
            // reported as a timeout even though the chain holds an OperationCanceledException.
            if (caller.IsCancellationRequested)
            {
                return false;
            }

            var current = exception;
            for (var depth = 0; current is not null && depth < MaxDepth; depth++, current = current.InnerException)
            {
                // Any OperationCanceledException in the chain counts, since an HTTP client timeout
                // shows up as a cancellation and not as a TimeoutException.
                if (current is TimeoutException or OperationCanceledException)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The failure as a named provider failure: one that already is one is returned
        /// unchanged, and null when it is neither of the two cases we can name.
        /// </summary>
        public static LlmProviderException? Classify(Exception exception, string server, CancellationToken caller)
        {
            if (exception is LlmProviderException existing)
            {
                return existing;
            }

            // Unreachable is tested before timeout, so a connect failure that also wraps a
            // cancellation is named unreachable and starts the backoff.
            if (IsUnreachable(exception, out var detail))
            {
                return new LlmUnreachableException(
                    $"{server} is unreachable ({detail}). " +
                    "Check that the server is running and BASE_URL is right.",
                    exception);
            }

            // The timeout keeps no inner exception; only its message is carried into the text.
            return IsTimeout(exception, caller)
                ? new LlmTimeoutException($"{server} did not answer in time ({exception.Message}).")
                : null;
        }

        private static bool IsUnreachable(HttpRequestException exception)
        {
            // What matters is what the exception wraps and what .NET itself said about
            // the request.
            return exception.InnerException is SocketException or IOException
                || exception.HttpRequestError is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError;
        }

        /// <summary>
        /// TryAgain and NoData come from name lookup, so an unresolved host counts as unreachable
        /// together with a refused or unroutable connection.
        /// </summary>
        private static bool IsUnreachable(SocketError code) => code is
            SocketError.NetworkUnreachable or
            SocketError.ConnectionRefused or
            SocketError.HostUnreachable or
            SocketError.HostNotFound or
            SocketError.TryAgain or
            SocketError.NoData;
    }
}

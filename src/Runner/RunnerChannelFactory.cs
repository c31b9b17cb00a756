/*
 * Builds the gRPC channel used to reach the runner, dialling a TCP address when one is configured
 * and a Unix domain socket otherwise. Both paths use a SocketsHttpHandler whose pooled connections
 * are never idle-closed and that keeps a single HTTP/2 connection, and the channel disposes that
 * handler along with itself.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Net.Client;

namespace TalroTix.Runner
{
    /// <summary>
    /// Builds a gRPC channel to the runner daemon. UDS by default (no ports);
    /// a TCP target is used only when the operator sets
    /// <see cref="RunnerOptions.TcpAddress"/>. UDS is done with a custom
    /// SocketsHttpHandler ConnectCallback.
    /// </summary>
    public static class RunnerChannelFactory
    {
        public static GrpcChannel Create(RunnerOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);

            // A non-blank TcpAddress wins even when UdsPath is also set.
            if (!string.IsNullOrWhiteSpace(options.TcpAddress))
            {
                return CreateTcpChannel(options.TcpAddress);
            }

            return CreateUdsChannel(options.UdsPath);
        }

        private static GrpcChannel CreateUdsChannel(string socketPath)
        {
            if (string.IsNullOrWhiteSpace(socketPath))
                throw new ArgumentException("Runner UDS path is empty.", nameof(socketPath));

            var endpoint = new UnixDomainSocketEndPoint(socketPath);

            var handler = new SocketsHttpHandler
            {
                // A unix connection is cheap; never let the HTTP stack idle-kill the pool mid-stream.
                PooledConnectionIdleTimeout = Timeout.InfiniteTimeSpan,
                EnableMultipleHttp2Connections = false,
                ConnectCallback = async (_, cancellationToken) =>
                {
                    var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                    try
                    {
                        await socket.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
                        // ownsSocket makes disposing the stream close the socket; if connecting
                        // fails, the catch disposes the socket instead before rethrowing.
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch
                    {
                        socket.Dispose();
                        throw;
                    }
                }
            };

            // The ConnectCallback ignores its endpoint argument and always dials the socket path,
            // so this address only supplies the scheme and authority for requests.
            return GrpcChannel.ForAddress("http://localhost", new GrpcChannelOptions
            {
                HttpHandler = handler,
                DisposeHttpClient = true
            });
        }

        private static GrpcChannel CreateTcpChannel(string hostPort)
        {
            string address = hostPort.Contains("://", StringComparison.Ordinal)
                ? hostPort
                : "http://" + hostPort;

            var handler = new SocketsHttpHandler
            {
                PooledConnectionIdleTimeout = Timeout.InfiniteTimeSpan,
                EnableMultipleHttp2Connections = false
            };

            return GrpcChannel.ForAddress(address, new GrpcChannelOptions
            {
                HttpHandler = handler,
                DisposeHttpClient = true
            });
        }
    }
}

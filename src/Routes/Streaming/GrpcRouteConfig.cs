/*
 * Holds the connection, call and authentication settings for one gRPC route, with defaults of TLS
 * on port 443, a 30-second deadline and a 5-second idle timeout. Target is computed on each read
 * from those settings rather than stored.
 */
using System.Collections.Generic;
using TalroTix.Routes.Auth;

namespace TalroTix.Routes.Streaming
{
    public sealed class GrpcRouteConfig
    {
        public string Address { get; set; }
        public int Port { get; set; } = 443;
        public bool UseTls { get; set; } = true;
        public string Service { get; set; }
        public string Method { get; set; }
        public GrpcRpcType RpcType { get; set; }
        public GrpcSessionScope SessionScope { get; set; }
        public int DeadlineSeconds { get; set; } = 30;
        public int IdleTimeoutSeconds { get; set; } = 5;
        public System.Collections.Generic.Dictionary<string, string> Metadata { get; set; } = new();
        public OutboundAuthOptions OutboundAuth { get; set; } = new();
        public string Target
        {
            get
            {
                // Derived from the same Uri constructor the channel uses, so it can never disagree
                // with a Port-embedded Address.
                var uri = GrpcRouteClient.BuildChannelUri(this);
                return $"{uri.Host}:{uri.Port}";
            }
        }
    }
}

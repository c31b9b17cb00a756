using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalroTix.Clustering.Federation
{
    /// <summary>
    /// Configuration for one cluster-to-cluster federation link.
    ///
    /// A link is a client-side connection FROM this cluster TO a remote cluster, used to carry
    /// the control lane (operational/config writes) and/or the data lane (MQTT messages).
    /// A pair of brokers is linked by configuring a link in each direction (A->B and B->A); each
    /// direction is configured independently so unidirectional links are also possible.
    /// </summary>
    public sealed class FederationLinkConfig
    {
        /// <summary>Logical name of the link. Used in diagnostics, dedup keys and persistence.</summary>
        public string Name { get; set; } = null!;

        /// <summary>ClusterId the remote cluster advertises.</summary>
        public string RemoteClusterId { get; set; } = null!;

        /// <summary>
        /// Remote endpoints to try (host:port). The link also tracks the remote cluster's
        /// advertised leader and prefers the endpoint whose host matches it.
        /// </summary>
        public List<string> RemoteEndpoints { get; set; } = new();

        /// <summary>Username used when authenticating to the remote broker.</summary>
        public string? Username { get; set; }

        /// <summary>Password used when authenticating to the remote broker.</summary>
        public string? Password { get; set; }

        /// <summary>
        /// Federation-level shared secret. Signs control/data/ack frames for authenticity,
        /// independent of the transport login.
        /// </summary>
        public string? SharedSecret { get; set; }

        /// <summary>Use TLS when connecting to the remote broker.</summary>
        public bool UseTls { get; set; }

        /// <summary>Allow untrusted server certificates (lab use only).</summary>
        public bool AllowUntrustedCertificates { get; set; }

        /// <summary>Optional mTLS client certificate for the link.</summary>
        public string? ClientCertificatePath { get; set; }
        public string? ClientKeyPath { get; set; }
        public string? ClientKeyPassword { get; set; }
        public bool ControlLaneEnabled { get; set; }
        public bool ControlLanePush { get; set; }
        public List<string> ControlScopePrefixes { get; set; } = new();
        public bool DataLaneEnabled { get; set; }
        public List<string> DataOutboundTopics { get; set; } = new();
        public List<string> DataInboundTopics { get; set; } = new();
        public int MessageValiditySeconds { get; set; } = 300;
        /// <summary>
        /// Capacity of each outbound store; control and data each get their own queue of this size.
        /// </summary>
        public int MaxQueueEntries { get; set; } = 100000;
        public int RetryIntervalSeconds { get; set; } = 10;
        public bool CompressionEnabled { get; set; }
        /// <summary>
        /// Payloads smaller than this are sent uncompressed; 0 tries to compress every frame.
        /// </summary>
        public int CompressionThresholdBytes { get; set; } = 512;

        /// <summary>
        /// Validates a link config, returning human-readable problems. An empty list
        /// means the link is usable.
        /// </summary>
        public List<string> Validate()
        {
            var problems = new List<string>();
            // Placeholder so every message can still name the link when Name is blank.
            var label = string.IsNullOrWhiteSpace(Name) ? "<unnamed>" : Name;

            if (string.IsNullOrWhiteSpace(Name))
                problems.Add("A federation link is missing its Name");

            if (string.IsNullOrWhiteSpace(RemoteClusterId))
                problems.Add($"Federation link '{label}' is missing RemoteClusterId");

            if (RemoteEndpoints == null || RemoteEndpoints.Count == 0)
            {
                problems.Add($"Federation link '{label}' must have at least one RemoteEndpoint (host:port)");
            }
            else
            {
                foreach (var ep in RemoteEndpoints)
                {
                    if (!TryParseEndpoint(ep, out _, out _))
                        problems.Add($"Federation link '{label}' has an invalid endpoint '{ep}' (expected host:port)");
                }
            }

            if (!ControlLaneEnabled && !DataLaneEnabled)
                problems.Add($"Federation link '{label}' enables neither the control nor the data lane");

            // Username is required only when this side sends; a receive-only link may connect
            // anonymously.
            var sendsData = (ControlLaneEnabled && ControlLanePush)
                         || (DataLaneEnabled && DataOutboundTopics.Count > 0);
            if (sendsData && string.IsNullOrWhiteSpace(Username))
                problems.Add($"Federation link '{label}' sends data but has no Username for the remote broker");

            // With the data lane on, at least one direction needs topics or the lane moves
            // nothing.
            if (DataLaneEnabled && DataOutboundTopics.Count == 0 && DataInboundTopics.Count == 0)
                problems.Add($"Federation link '{label}' has the data lane enabled but no inbound/outbound topics");

            if (MessageValiditySeconds <= 0)
                problems.Add($"Federation link '{label}' MessageValiditySeconds must be > 0");

            if (MaxQueueEntries <= 0)
                problems.Add($"Federation link '{label}' MaxQueueEntries must be > 0");

            if (RetryIntervalSeconds <= 0)
                problems.Add($"Federation link '{label}' RetryIntervalSeconds must be > 0");

            if (CompressionThresholdBytes < 0)
                problems.Add($"Federation link '{label}' CompressionThresholdBytes must be >= 0");

            return problems;
        }

        public static bool TryParseEndpoint(string? endpoint, out string host, out int port)
        {
            host = null!;
            port = 0;
            if (string.IsNullOrWhiteSpace(endpoint)) return false;
            // Last colon splits host from port, so "host:8883" gives port 8883; an unbracketed
            // IPv6 host keeps its earlier colons in the host part.
            var idx = endpoint!.LastIndexOf(':');
            // Rejects a leading colon (empty host) and a trailing colon (empty port).
            if (idx <= 0 || idx >= endpoint.Length - 1) return false;
            host = endpoint.Substring(0, idx).Trim();
            if (!int.TryParse(endpoint.Substring(idx + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out port)) return false;
            // Port must fall in 1..65535; a host that is only spaces fails after the trim.
            return port > 0 && port <= 65535 && host.Length > 0;
        }
    }
}

namespace TalroTix.Routes.Streaming
{
    /// <summary>
    /// KAFKA_CONFIG of a KAFKA connector, as read by RouteHandler.GetKafkaConfig. Optional numeric
    /// settings stay null when unset, so the client library default applies.
    /// </summary>
    public class KafkaConfig
    {
        public string BrokerAddress { get; set; }
        public string? GroupId { get; set; }
        public string SecurityProtocol { get; set; } = "PLAINTEXT";
        public string? SaslMechanism { get; set; }
        public string? SaslUsername { get; set; }
        public string? SaslPassword { get; set; }
        public string? SslCaLocation { get; set; }
        public string? SslCertificateLocation { get; set; }
        public string? SslKeyLocation { get; set; }
        public string? SslKeystorePassword { get; set; }
        public string AutoOffsetReset { get; set; } = "Earliest";
        public bool EnableAutoCommit { get; set; }
        public string? Acks { get; set; }
        public int? FetchMaxBytes { get; set; }
        public int? QueuedMaxMessagesKb { get; set; }
        public int FlushTimeoutMs { get; set; } = 5000;
        public int? LingerMs { get; set; }
        public int? BatchSize { get; set; }
        public string? CompressionType { get; set; }
    }
}

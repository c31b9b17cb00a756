using System.Collections.Generic;
using System.Linq;
using Confluent.Kafka;

namespace TalroTix.Routes.Streaming
{
    /// <summary>
    /// Texts for Kafka connection problems that name the broker settings involved, and the test for
    /// operational issues: the brokers answer, but a topic or group cannot be used. Those leave the
    /// route degraded rather than failed.
    /// </summary>
    public static class KafkaConnectionDiagnostics
    {
        private const string TopicUnavailablePrefix = "Kafka topic unavailable";

        private static readonly HashSet<ErrorCode> OperationalCodes = new()
        {
            ErrorCode.UnknownTopicOrPart,
            ErrorCode.Local_UnknownTopic,
            ErrorCode.Local_UnknownPartition,
            ErrorCode.LeaderNotAvailable,
            ErrorCode.TopicAuthorizationFailed,
            ErrorCode.GroupAuthorizationFailed,
        };

        // The broker's and librdkafka's wording of the same conditions, for reasons known only as text.
        private static readonly string[] OperationalReasons =
        {
            TopicUnavailablePrefix,
            "Unknown topic or partition",
            "Unknown topic",
            "Unknown partition",
            "Leader not available",
            "Topic authorization failed",
            "Group authorization failed",
        };

        public static bool IsOperationalIssue(Error? error)
            => error != null && (OperationalCodes.Contains(error.Code) || IsOperationalIssue(error.Reason));

        public static bool IsOperationalIssue(string? reason)
            => !string.IsNullOrEmpty(reason)
               && OperationalReasons.Any(r => reason.Contains(r, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// "Kafka {stage} failed at {brokers} ({security}): {message}", with the brokers that the
        /// metadata advertised when there is metadata: a client that reaches the bootstrap address but
        /// not the advertised listeners fails after the metadata step.
        /// </summary>
        public static string FormatFailure(KafkaConfig config, string message, Metadata? metadata = null, string? stage = null)
        {
            var what = string.IsNullOrEmpty(stage) ? "connection" : stage;
            var text = $"Kafka {what} failed at {config?.BrokerAddress} ({DescribeSecurity(config)}): {message}";
            var advertised = metadata?.Brokers?.Select(b => $"{b.Host}:{b.Port}").ToList();
            if (advertised != null && advertised.Count > 0)
                text += $" Brokers advertised: {string.Join(", ", advertised)}.";
            return text;
        }

        public static string FormatTopicUnavailable(KafkaConfig config, IEnumerable<string>? topics, string? reason)
        {
            var names = topics?.Where(t => !string.IsNullOrWhiteSpace(t)).ToList() ?? new List<string>();
            var which = names.Count == 0 ? "" : $" ({string.Join(", ", names)})";
            return $"{TopicUnavailablePrefix}{which} at {config?.BrokerAddress}: {reason}. The brokers are reachable; create the topic or grant access to it.";
        }

        public static string FormatForLog(KafkaConfig config, Error error, string context)
            => $"Kafka {context} error {error.Code} at {config?.BrokerAddress} ({DescribeSecurity(config)}): {error.Reason}";

        private static string DescribeSecurity(KafkaConfig? config)
        {
            if (config == null)
                return "no config";
            var security = string.IsNullOrWhiteSpace(config.SecurityProtocol) ? "PLAINTEXT" : config.SecurityProtocol;
            return string.IsNullOrWhiteSpace(config.SaslMechanism) ? security : $"{security}, SASL {config.SaslMechanism}";
        }
    }
}

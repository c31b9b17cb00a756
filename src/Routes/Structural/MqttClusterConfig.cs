namespace TalroTix.Routes.Structural;

/// <summary>
/// CLUSTER_CONFIG of an MQTT_CLUSTER connector: the remote broker that cluster messages are sent to.
/// </summary>
public class MqttClusterConfig
{
    public string BrokerAddress { get; set; }
    public int BrokerPort { get; set; } = 1883;
    public string ClientId { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    /// <summary>Key that signs each cluster message (SECRET_KEY).</summary>
    public string SecretKey { get; set; }
    public bool UseTls { get; set; }
    /// <summary>How long a sent cluster message stays valid (MESSAGE_VALIDITY_SEC).</summary>
    public int MessageValiditySeconds { get; set; } = 30;
    public int ReconnectionRetries { get; set; } = 20;
    public bool AllowUntrustedCertificates { get; set; }
    public List<byte[]> Certificates { get; set; } = new();
    public string ClientCertificatePath { get; set; }
    public string ClientKeyPath { get; set; }
    public string ClientKeyPassword { get; set; }
}

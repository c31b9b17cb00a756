namespace TalroTix.Routes.Structural;

/// <summary>
/// Connection settings of one MQTT endpoint of a connector (MQTT_CONFIG, SOURCE_CONFIG or
/// DESTINATION_CONFIG), as read by RouteHandler.GetMqttConfig.
/// </summary>
public class MqttConfig
{
    public string BrokerAddress { get; set; }
    public int BrokerPort { get; set; } = 1883;
    public string ClientId { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    /// <summary>Reconnect attempts after a lost or failed connection, 5 s apart.</summary>
    public int ReconnectionRetries { get; set; } = 5;
    public bool UseTls { get; set; }
    public bool AllowUntrustedCertificates { get; set; }
    /// <summary>Trusted CA certificates (SERVER_CA_CERT_PATH), raw file contents.</summary>
    public List<byte[]> Certificates { get; set; } = new();
    public string ClientCertificatePath { get; set; }
    public string ClientKeyPath { get; set; }
    public string ClientKeyPassword { get; set; }
    /// <summary>WITH BROKER SELF: the endpoint is this broker, reached without a network session.</summary>
    public bool Self { get; set; }
}

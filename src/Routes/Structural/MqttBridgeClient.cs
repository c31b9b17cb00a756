using System.Buffers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using TalroTix.Routes.Base;
using TalroTix.Station;

namespace TalroTix.Routes.Structural;

/// <summary>
/// One network endpoint of an MQTT_BRIDGE connector: an MQTT client on the source or destination
/// broker that subscribes to the mapped topics, hands what it receives to
/// <see cref="OnMessageReceived"/>, and publishes what the bridge forwards to it. A lost connection
/// is retried <see cref="MqttConfig.ReconnectionRetries"/> times, 5 s apart.
/// </summary>
public class MqttBridgeClient : IMonitoredRoute
{
    public readonly MqttConfig _config;
    private readonly List<TopicMapping> _subscriptions;
    private readonly bool _isSource;
    private readonly bool _selfMessages;
    private IMqttClient? _mqttClient;
    private int _reconnectGate;
    private volatile bool _stopped;

    /// <summary>Topic, payload, QoS and retain flag of each message received from the broker.</summary>
    public event Action<string, byte[], int, bool>? OnMessageReceived;

    public string Name => _config.ClientId;
    public RouteStatus Status { get; } = new RouteStatus(20);

    /// <param name="config">The broker to connect to.</param>
    /// <param name="subscriptions">Mappings to subscribe to: their SOURCE_TOPIC on the source side,
    /// their DESTINATION_TOPIC on the destination side.</param>
    /// <param name="isSource">True for the source (local) side of the bridge.</param>
    /// <param name="selfMessages">True: messages this client published itself are not sent back to it
    /// (MQTT 5 No Local), so a mapping that runs both ways does not echo.</param>
    public MqttBridgeClient(MqttConfig config, List<TopicMapping> subscriptions, bool isSource, bool selfMessages = false)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _subscriptions = subscriptions ?? new List<TopicMapping>();
        _isSource = isSource;
        _selfMessages = selfMessages;
    }

    /// <summary>
    /// The message for a PASSWORD given without a USERNAME, or null when the pair can be used.
    /// </summary>
    public static string? CredentialsError(string? username, string? password)
    {
        if (!string.IsNullOrEmpty(password) && string.IsNullOrEmpty(username))
            return "PASSWORD is set without USERNAME. Set USERNAME as well, or leave both out for a broker that does not require a login.";
        return null;
    }

    /// <summary>
    /// Loads a PEM client certificate with its private key: from <paramref name="keyPath"/> when given,
    /// else from the certificate file itself; <paramref name="keyPassword"/> decrypts an encrypted key.
    /// </summary>
    public static X509Certificate2 LoadClientCertificate(string certPath, string? keyPath, string? keyPassword)
    {
        var key = string.IsNullOrEmpty(keyPath) ? null : keyPath;
        using var pem = string.IsNullOrEmpty(keyPassword)
            ? X509Certificate2.CreateFromPemFile(certPath, key)
            : X509Certificate2.CreateFromEncryptedPemFile(certPath, keyPassword, key);
        // A key loaded from PEM is ephemeral, which TLS on Windows refuses; a PKCS#12 round trip keeps it usable.
        return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>
    /// Connects once with <paramref name="clientId"/> and disconnects again: (true, null) when the
    /// broker accepted the connection, else (false, the reason).
    /// </summary>
    public static async Task<(bool Ok, string? Error)> TryConnectOnceAsync(MqttConfig config, TimeSpan timeout, string clientId)
    {
        using var client = new MqttClientFactory().CreateMqttClient();
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            var result = await client.ConnectAsync(BuildOptions(config, clientId), cts.Token).ConfigureAwait(false);
            if (result.ResultCode != MqttClientConnectResultCode.Success)
                return (false, $"{config.BrokerAddress}:{config.BrokerPort} refused the connection: {result.ResultCode} {result.ReasonString}".TrimEnd());
            await client.DisconnectAsync().ConfigureAwait(false);
            return (true, null);
        }
        catch (OperationCanceledException)
        {
            return (false, $"No connection to {config.BrokerAddress}:{config.BrokerPort} within {timeout.TotalSeconds:0} s.");
        }
        catch (Exception ex)
        {
            return (false, ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Connects and subscribes. A failed first connection is thrown to the caller and retried in the background.
    /// </summary>
    public async Task StartAsync()
    {
        if (_config.Self)
            return;
        _stopped = false;
        Status.RecordConnecting();
        try
        {
            await ConnectAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Status.RecordError(ex);
            if (!_stopped && Interlocked.CompareExchange(ref _reconnectGate, 1, 0) == 0)
                _ = RetryConnectionAsync();
            throw;
        }
    }

    private async Task ConnectAsync()
    {
        await TearDownClientAsync().ConfigureAwait(false);
        var client = new MqttClientFactory().CreateMqttClient();
        client.ApplicationMessageReceivedAsync += OnApplicationMessageReceivedAsync;
        client.ConnectedAsync += OnConnectedAsync;
        client.DisconnectedAsync += OnDisconnectedAsync;
        _mqttClient = client;

        await client.ConnectAsync(BuildOptions(_config, _config.ClientId)).ConfigureAwait(false);

        var topics = _subscriptions
            .Select(m => _isSource ? m.SourceTopic : m.DestinationTopic)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (topics.Count == 0)
            return;

        var subscribe = new MqttClientSubscribeOptionsBuilder();
        foreach (var topic in topics)
        {
            subscribe.WithTopicFilter(f => f.WithTopic(topic)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .WithNoLocal(_selfMessages));
        }
        await client.SubscribeAsync(subscribe.Build()).ConfigureAwait(false);
    }

    private static MqttClientOptions BuildOptions(MqttConfig config, string clientId)
    {
        var builder = new MqttClientOptionsBuilder()
            .WithTcpServer(config.BrokerAddress, config.BrokerPort)
            .WithClientId(string.IsNullOrEmpty(clientId) ? Guid.NewGuid().ToString("N") : clientId)
            .WithCleanSession(true)
            .WithProtocolVersion(MqttProtocolVersion.V500);
        if (!string.IsNullOrEmpty(config.Username))
            builder.WithCredentials(config.Username, config.Password);

        if (config.UseTls)
        {
            var caCerts = (config.Certificates ?? new List<byte[]>())
                .Select(c => X509CertificateLoader.LoadCertificate(c)).ToList();
            var clientCerts = new List<X509Certificate2>();
            if (!string.IsNullOrEmpty(config.ClientCertificatePath))
                clientCerts.Add(LoadClientCertificate(config.ClientCertificatePath, config.ClientKeyPath, config.ClientKeyPassword));

            builder.WithTlsOptions(tls =>
            {
                tls.UseTls();
                if (clientCerts.Count > 0)
                    tls.WithClientCertificates(clientCerts);
                if (config.AllowUntrustedCertificates)
                {
                    tls.WithCertificateValidationHandler(_ => true);
                }
                else if (caCerts.Count > 0)
                {
                    // The broker's chain must end at one of the configured CAs, and the
                    // certificate must be issued for the broker's host name.
                    tls.WithCertificateValidationHandler(context =>
                    {
                        if ((context.SslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return false;
                        using var chain = new X509Chain();
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                        chain.ChainPolicy.CustomTrustStore.AddRange(caCerts.ToArray());
                        return chain.Build(new X509Certificate2(context.Certificate));
                    });
                }
            });
        }
        return builder.Build();
    }

    private Task OnApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs e)
    {
        var message = e.ApplicationMessage;
        try
        {
            OnMessageReceived?.Invoke(message.Topic, message.Payload.ToArray(), (int)message.QualityOfServiceLevel, message.Retain);
            Status.RecordSuccess();
        }
        catch (Exception ex)
        {
            Status.RecordError(ex);
            _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "MqttBridgeClient", "Message received",
                $"Error handling message on '{message.Topic}' from {_config.BrokerAddress}: {ex.Message}");
        }
        return Task.CompletedTask;
    }

    private Task OnConnectedAsync(MqttClientConnectedEventArgs e)
    {
        Status.RecordConnected();
        return Task.CompletedTask;
    }

    private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs e)
    {
        Status.RecordDisconnected();
        // Only a session that was up is retried from here; a failed connect is retried by StartAsync.
        if (!_stopped && e.ClientWasConnected && Interlocked.CompareExchange(ref _reconnectGate, 1, 0) == 0)
            _ = RetryConnectionAsync();
        return Task.CompletedTask;
    }

    private async Task RetryConnectionAsync()
    {
        try
        {
            Status.RecordReconnecting();
            for (int attempt = 1; !_stopped && attempt <= _config.ReconnectionRetries; attempt++)
            {
                await Task.Delay(5000).ConfigureAwait(false);
                if (_stopped)
                    return;
                try
                {
                    await ConnectAsync().ConfigureAwait(false);
                    return;
                }
                catch (Exception ex)
                {
                    Status.RecordError(ex);
                }
            }
            if (!_stopped)
            {
                Status.RecordDisconnected();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MqttBridgeClient", "Reconnect",
                    $"No connection to {_config.BrokerAddress}:{_config.BrokerPort} after {_config.ReconnectionRetries} attempts.").ConfigureAwait(false);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _reconnectGate, 0);
        }
    }

    /// <summary>
    /// Publishes in the background; a message for a broker that is not connected is dropped and counted as an error.
    /// </summary>
    public void Publish(string topic, byte[] payload, int qos = 0, bool retain = false)
    {
        var client = _mqttClient;
        if (client == null || !client.IsConnected)
        {
            Status.RecordError();
            return;
        }
        var message = new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(payload ?? Array.Empty<byte>())
            .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)Math.Clamp(qos, 0, 2))
            .WithRetainFlag(retain)
            .Build();
        _ = PublishAsync(client, message);
    }

    private async Task PublishAsync(IMqttClient client, MqttApplicationMessage message)
    {
        try
        {
            await client.PublishAsync(message).ConfigureAwait(false);
            Status.RecordSuccess();
        }
        catch (Exception ex)
        {
            Status.RecordError(ex);
            await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "MqttBridgeClient", "Publish",
                $"Publishing '{message.Topic}' to {_config.BrokerAddress} failed: {ex.Message}").ConfigureAwait(false);
        }
    }

    public async Task StopAsync()
    {
        // Set first, so the disconnect below does not start a reconnect.
        _stopped = true;
        try
        {
            await TearDownClientAsync().ConfigureAwait(false);
        }
        finally
        {
            Status.RecordDisconnected();
        }
    }

    private async Task TearDownClientAsync()
    {
        var previous = _mqttClient;
        if (previous == null)
            return;
        _mqttClient = null;
        previous.ApplicationMessageReceivedAsync -= OnApplicationMessageReceivedAsync;
        previous.ConnectedAsync -= OnConnectedAsync;
        previous.DisconnectedAsync -= OnDisconnectedAsync;
        try
        {
            if (previous.IsConnected)
                await previous.DisconnectAsync().ConfigureAwait(false);
        }
        catch { }
        previous.Dispose();
    }
}

/*
 * Forwards local messages to a remote MQTT broker over one MQTT 5 client connection, and restores
 * that connection after it drops. StartAsync replaces any existing client, builds connection and
 * optional TLS options, and attaches the connect and disconnect handlers that update Status. An
 * unexpected disconnect starts one background retry loop, guarded by _reconnectGate, that calls
 * StartAsync again until it connects, runs out of attempts or the route is stopped.
 * PublishClusterMessage wraps each message in an envelope with an id, an expiry and the route's
 * secret, then sends it to a per-route topic. StopAsync sets _stopped so that no later disconnect
 * starts a reconnect.
 */
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using MQTTnet.Server;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using TalroTix.Routes.Base;
using TalroTix.Station;

namespace TalroTix.Routes.Structural;

/// <summary>
/// Client side of a cluster route: connects to a remote broker
/// and publishes outbound cluster messages to it.
/// </summary>
public class MqttClusterClient : IMonitoredRoute
{
    private readonly MqttClusterConfig _config;
    private readonly string _routeName;
    /// <summary>
    /// Replaced on every StartAsync and set to null by TearDownClientAsync, so readers must check
    /// it for null and IsConnected before use.
    /// </summary>
    private MQTTnet.IMqttClient? _mqttClient;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked calls, so at most one
    /// RetryConnectionAsync loop runs at a time.
    /// </summary>
    private int _reconnectGate;
    /// <summary>
    /// Nothing in this class sets this back to false, so after StopAsync a later disconnect never
    /// starts a reconnect, even if StartAsync is called again.
    /// </summary>
    private volatile bool _stopped;

    public string Name => _routeName;
    public RouteStatus Status { get; } = new RouteStatus(20);

    public MqttClusterClient(MqttClusterConfig config, string routeName)
    {
        _config = config;
        _routeName = routeName;
    }

    public string? SecretKey
    {
        // An empty configured secret counts as unset. Only then do route names with the given
        // prefix fall back to the shared cluster secret, and any other route gets null.
        get
        {
            if (!string.IsNullOrEmpty(_config?.SecretKey))
                return _config.SecretKey;
            if (_routeName?.StartsWith("__cf_cluster__", StringComparison.Ordinal) == true)
                return Clustering.ClusterSecurity.SharedSecret;
            return null;
        }
    }

    public async Task StartAsync()
    {
        try
        {
            // Detaching the old client's handlers here means its own disconnect event cannot start
            // a second retry loop.
            await TearDownClientAsync().ConfigureAwait(false);
            _mqttClient = new MqttClientFactory().CreateMqttClient();
            // A clean session means the broker keeps no session state between connections. This
            // matters because the client is rebuilt on every attempt.
            var clientOptions = new MqttClientOptionsBuilder().WithTcpServer(_config.BrokerAddress, _config.BrokerPort).WithCredentials(_config.Username, _config.Password).WithClientId(_config.ClientId).WithCleanSession(true).WithProtocolVersion(MqttProtocolVersion.V500);

            if (_config.UseTls == true)
            {
                // Parsed once per start and captured by the validation handler below. A null list
                // leaves caCerts null.
                var caCerts = _config.Certificates?.Select(cert => new X509Certificate2(cert)).ToList();
                var clientCerts = new List<X509Certificate2>();

                // A path that is set but points to a missing file is skipped, and the client
                // connects without a client certificate.
                if (!string.IsNullOrEmpty(_config.ClientCertificatePath) && File.Exists(_config.ClientCertificatePath))
                {
                    try
                    {
                        clientCerts.Add(MqttBridgeClient.LoadClientCertificate(_config.ClientCertificatePath,
                            _config.ClientKeyPath, _config.ClientKeyPassword));
                    }
                    catch (System.Security.Cryptography.CryptographicException cryptoEx)
                    {
                        _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Certificate Validation", "Client certificate",
                            $"Error loading client certificate: {cryptoEx.Message}");
                        // This throw and the rethrow below are caught by the outer catch of
                        // StartAsync, which logs them. StartAsync itself does not throw.
                        throw new InvalidOperationException(
                            $"Failed to load the client certificate. Verify CLIENT_CERT_PATH points to a valid PEM certificate, CLIENT_KEY_PATH (if set) points to the matching private key, and CLIENT_CERT_PASS is correct if the key is encrypted.", cryptoEx);
                    }
                    catch (Exception ex)
                    {
                        _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Certificate Validation", "Client certificate",
                            $"Unexpected error while loading client certificate: {ex.Message}");
                        throw;
                    }
                }

                clientOptions.WithTlsOptions(tls =>
                {
                    // Enforce TLS 1.2 to avoid legacy or weak protocol issues.
                    tls.WithSslProtocols(System.Security.Authentication.SslProtocols.Tls12);

                    if (clientCerts.Count > 0)
                    {
                        tls.WithClientCertificates(clientCerts);
                    }

                    // If neither branch applies, no custom validation handler is installed.
                    if (_config.AllowUntrustedCertificates == true)
                    {
                        // Lab / self-signed mode: skip cert chain and hostname validation entirely.
                        tls.WithCertificateValidationHandler(_ => true);
                    }
                    else if (caCerts != null && caCerts.Count > 0)
                    {
                        // Validate the broker certificate chain against the configured trusted CA list.
                        tls.WithCertificateValidationHandler(context =>
                        {
                            var chain = new X509Chain();
                            // Revocation is not checked. With a zero URL retrieval timeout, the
                            // chain has to be built from the presented certificate and the
                            // configured CAs alone.
                            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                            chain.ChainPolicy.VerificationTime = DateTime.Now;
                            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 0);

                            // Add the provided certificates to the custom trust store.
                            foreach (var cert in caCerts)
                            {
                                chain.ChainPolicy.CustomTrustStore.Add(cert);
                            }

                            // Ensure that only the custom root certificates are trusted.
                            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;

                            // Build the chain using X509Certificate2 and calculate the validation result.
                            var cert2 = new X509Certificate2(context.Certificate);
                            // Chain errors are only logged here. The result is returned after the
                            // host-name check, which can still reject a certificate whose chain is
                            // valid.
                            bool isChainValid = chain.Build(cert2);

                            if (!isChainValid)
                            {
                                foreach (var status in chain.ChainStatus)
                                    _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Certificate Validation", "Chain error", $"{status.StatusInformation.Trim()}");
                            }

                            // Reject a certificate that was issued for a different host name.
                            if ((context.SslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                            {
                                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Certificate Validation", "Name mismatch", "Broker certificate does not match the broker host name.");
                                return false;
                            }

                            return isChainValid;
                        });
                    }
                    return;
                });
            }

            var options = clientOptions.Build();

            // The handlers are attached before ConnectAsync so that the first successful connect
            // is recorded in Status.
            _mqttClient.ConnectedAsync += OnConnectedAsync;
            _mqttClient.DisconnectedAsync += OnDisconnectedAsync;

            await _mqttClient.ConnectAsync(options).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, _routeName, "Connecting", $"Error connecting to MQTT Broker {_config.BrokerAddress}: {ex.Message}");
        }
    }

    /// <summary>
    /// Raised by the current client only, because TearDownClientAsync detaches these handlers from
    /// any replaced client.
    /// </summary>
    private Task OnConnectedAsync(MqttClientConnectedEventArgs e)
    {
        Status.RecordConnected();
        return Task.CompletedTask;
    }

    private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs e)
    {
        Status.RecordDisconnected();

        if (_stopped)
            return Task.CompletedTask;

        // Only the caller that moves the gate from 0 to 1 starts a loop. Disconnects that happen
        // while a loop holds the gate only update Status.
        if (Interlocked.CompareExchange(ref _reconnectGate, 1, 0) == 0)
        {
            _ = RetryConnectionAsync(_config);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Waits 5 seconds before each attempt. With ReconnectionRetries of 3, attempts come at about
    /// 5, 10 and 15 seconds before the failure is logged. A value of 0 or less skips the loop and
    /// logs the failure at once.
    /// </summary>
    private async Task RetryConnectionAsync(MqttClusterConfig config)
    {
        try
        {
            Status.RecordReconnecting();
            int retryCount = 0;
            int maxRetries = config.ReconnectionRetries;

            while (!_stopped && retryCount < maxRetries)
            {
                await Task.Delay(5000).ConfigureAwait(false);
                if (_stopped)
                    return;

                try
                {
                    // StartAsync logs its own failures instead of throwing, so success is judged
                    // by IsConnected on the new client. The catch handles only errors raised
                    // outside its try block.
                    await StartAsync().ConfigureAwait(false);
                    if (_mqttClient != null && _mqttClient.IsConnected)
                        return;
                }
                catch (Exception)
                {
                    Status.RecordError();
                }

                retryCount++;
            }

            if (_stopped)
                return;

            Status.RecordDisconnected();
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MqttClusterClient", "RetryConnectionAsync", $"Failed to reconnect after {maxRetries} attempts.").ConfigureAwait(false);
        }
        finally
        {
            // Releasing the gate in finally lets a later disconnect start a new loop however this
            // one ends.
            Interlocked.Exchange(ref _reconnectGate, 0);
        }
    }

    /// <summary>
    /// Detaches the outer handlers and disconnects the current client, so the
    /// caller can safely create and connect a fresh one.
    /// </summary>
    private async Task TearDownClientAsync()
    {
        // The field is cleared before disconnecting, so a concurrent publish sees null instead of
        // a client that is being disposed.
        var previous = _mqttClient;
        if (previous == null)
            return;

        _mqttClient = null;
        previous.ConnectedAsync -= OnConnectedAsync;
        previous.DisconnectedAsync -= OnDisconnectedAsync;

        try
        {
            if (previous.IsConnected)
                await previous.DisconnectAsync().ConfigureAwait(false);
        }
        catch { }

        try { previous.Dispose(); }
        catch { }
    }

    public async Task PublishClusterMessage(string realTopic, byte[] realPayload, MqttQualityOfServiceLevel qos, bool retain)
    {
        try
        {
            // While disconnected, messages are dropped silently and nothing is recorded in Status.
            if (_mqttClient != null && _mqttClient.IsConnected == true)
            {
                var msgId = Guid.NewGuid();
                // The expiry is absolute UTC ticks. With MessageValiditySeconds of 30, it is the
                // time of publishing plus 30 seconds.
                var expiresAt = DateTime.UtcNow.AddSeconds(_config.MessageValiditySeconds).Ticks;
                var secret = SecretKey;
                // The original QoS, retain flag, topic and payload travel inside the envelope. A
                // null payload is sent as an empty array.
                var payload = Clustering.DataPlane.ClusterRouteHelper.Serialize(msgId, expiresAt, (byte)qos, retain, realTopic, realPayload ?? Array.Empty<byte>(), secret);

                var remoteTopic = "$SYS/Calrorel/Routes/Cluster/" + _routeName;
                // The outer message is always QoS 0 and never retained, whatever the caller asked
                // for.
                var msg = new MqttApplicationMessageBuilder()
                    .WithTopic(remoteTopic)
                    .WithPayload(payload)
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                    .WithRetainFlag(false)
                    .Build();
                
                await _mqttClient.PublishAsync(msg);
                Status.RecordSuccess();
            }
        }
        catch (Exception ex)
        {
            Status.RecordError(ex);
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MqttClusterClient", "PublishClusterMessage", "Failed to publish cluster message: " + ex.Message);
        }
    }

    public async Task StopAsync()
    {
        // Setting _stopped first means any disconnect event we trigger ourselves
        // below (or a late one from the broker) will not kick off a reconnect loop.
        _stopped = true;

        try
        {
            await TearDownClientAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MqttClusterClient", "Disconnecting", "Error disconnecting: " + ex.Message).ConfigureAwait(false);
        }
        finally
        {
            // Runs even if teardown fails, so Status always ends as disconnected after a stop.
            Status.RecordDisconnected();
        }
    }
}

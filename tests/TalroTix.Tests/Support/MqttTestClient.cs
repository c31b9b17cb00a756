/*
 * Wraps an MQTTnet client for tests. Every application message it receives is appended to a
 * concurrent queue that is never cleared, and WaitForAsync polls that queue. TryConnectAsync turns
 * both a refused result and the library's connect exception into a result code, and always hands
 * back the client so the caller can dispose it. ConnectAsync defaults to the root credentials and
 * throws unless the connect succeeded.
 */
using System.Collections.Concurrent;
using MQTTnet;
using MQTTnet.Protocol;

namespace TalroTix.Tests.Support;

/// <summary>An MQTT client on 127.0.0.1 that keeps what it receives.</summary>
public sealed class MqttTestClient : IAsyncDisposable
{
    private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
    public ConcurrentQueue<MqttApplicationMessage> Received { get; } = new();

    private MqttTestClient()
    {
        // The handler is attached in the constructor, before any connect or subscribe, so every
        // delivered message is kept.
        _client.ApplicationMessageReceivedAsync += e => { Received.Enqueue(e.ApplicationMessage); return Task.CompletedTask; };
    }

    public static async Task<(MqttTestClient Client, MqttClientConnectResultCode Result)> TryConnectAsync(int port,
        string? user = null, string? password = null, string? clientId = null)
    {
        var client = new MqttTestClient();
        // A random client id is used unless one is given, so tests never share an MQTT session by
        // accident.
        var options = new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port)
            .WithClientId(clientId ?? "test-" + Guid.NewGuid().ToString("N")[..8]).WithTimeout(TimeSpan.FromSeconds(10));
        // Without a user name, no credentials are sent at all.
        if (user != null) options.WithCredentials(user, password);
        try
        {
            return (client, (await client._client.ConnectAsync(options.Build())).ResultCode);
        }
        catch (MQTTnet.Adapter.MqttConnectingFailedException e)
        {
            // The exception carries the refusal only in its message.
            var code = Enum.GetValues<MqttClientConnectResultCode>().FirstOrDefault(c => e.Message.Contains(c.ToString()), MqttClientConnectResultCode.UnspecifiedError);
            return (client, code);
        }
    }

    public static async Task<MqttTestClient> ConnectAsync(int port, string? user = "root", string? password = "calrorel", string? clientId = null)
    {
        var (client, result) = await TryConnectAsync(port, user, password, clientId);
        if (result != MqttClientConnectResultCode.Success) throw new InvalidOperationException("connect refused: " + result);
        return client;
    }

    public Task SubscribeAsync(string filter, MqttQualityOfServiceLevel qos = MqttQualityOfServiceLevel.AtLeastOnce) =>
        _client.SubscribeAsync(filter, qos);

    public Task<MqttClientPublishResult> PublishAsync(string topic, string payload, bool retain = false,
        MqttQualityOfServiceLevel qos = MqttQualityOfServiceLevel.AtLeastOnce) =>
        _client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).WithRetainFlag(retain).WithQualityOfServiceLevel(qos).Build());

    /// <summary>Waits for a message on a topic (exact name or a predicate on its payload).</summary>
    public async Task<string> WaitForAsync(string topic, Func<string, bool>? where = null, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            // Scans every message received so far, including ones that arrived before the call,
            // and returns the first match. The topic must match exactly; wildcards are not
            // expanded here.
            var hit = Received.FirstOrDefault(m => m.Topic == topic && (where == null || where(m.ConvertPayloadToString())));
            if (hit != null) return hit.ConvertPayloadToString();
            await Task.Delay(50);
        }
        // The timeout message lists up to 30 distinct received topics, to show what did arrive.
        throw new TimeoutException($"no message on {topic}; got: {string.Join(", ", Received.Select(m => m.Topic).Distinct().Take(30))}");
    }

    public async ValueTask DisposeAsync()
    {
        if (_client.IsConnected) await _client.DisconnectAsync();
        _client.Dispose();
    }
}

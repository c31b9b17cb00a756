/*
 * Exercises two route types against servers the tests start themselves. An MQTT_BRIDGE route links
 * the hosted broker to a second MQTTnet server on a free loopback port. EMAIL routes send to
 * TestSmtpServer, a loopback SMTP listener that records each session. Routes are added with
 * RouteHandler.AddRoute from LOT route text, or built as EmailRouteClient directly, and removed in
 * finally blocks. The bridge test also raises the license tier and resets it afterwards.
 * TestSmtpServer accepts connections on a background loop, answers just enough SMTP for a client
 * to submit a message, and passes each session transcript to a channel that NextMessageAsync reads
 * with a timeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MQTTnet;
using MQTTnet.Server;
using TalroTix.Licensing;
using TalroTix.Routes;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Routes;

[Collection("broker")]
public class BridgeAndEmailRouteTests
{
    private readonly InProcessBroker _broker;
    public BridgeAndEmailRouteTests(InProcessBroker broker) => _broker = broker;

    [Fact]
    public async Task MqttBridgeIsAnAdvancedTypeAndForwardsEachMappingItsWay()
    {
        // A second MQTTnet server on a free loopback port acts as the far broker of the bridge.
        var port = BrokerProcess.FreePort();
        using var remote = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
        await remote.StartAsync();
        // SOURCE_CONFIG SELF ties one side to the hosting broker. The out mapping forwards
        // bridge_t/up/... to far/up/..., and the in mapping forwards far/down/... to
        // bridge_t/down/... The trailing # keeps the rest of the topic, so bridge_t/up/a arrives
        // as far/up/a.
        var route = $@"DEFINE ROUTE BridgeT WITH TYPE MQTT_BRIDGE
    ADD SOURCE_CONFIG
        WITH BROKER ""SELF""
    ADD DESTINATION_CONFIG
        WITH BROKER_ADDRESS ""127.0.0.1""
        WITH BROKER_PORT {port}
    ADD MAPPING up
        WITH SOURCE_TOPIC ""bridge_t/up/#""
        WITH DESTINATION_TOPIC ""far/up/#""
        WITH DIRECTION ""out""
    ADD MAPPING down
        WITH SOURCE_TOPIC ""bridge_t/down/#""
        WITH DESTINATION_TOPIC ""far/down/#""
        WITH DIRECTION ""in""";

        // Under the default tier the bridge type must be refused with a license message.
        var refused = RouteHandler.AddRoute(route);
        Assert.False(refused.Success);
        Assert.Contains("requires a Growth or Enterprise license", refused.Message);

        LicenseManager.ApplyTierForTests(LicenseType.Growth);
        await using var local = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        // The far server is built without credential options, so this client passes no user or
        // password.
        await using var far = await MqttTestClient.ConnectAsync(port, user: null, password: null);
        try
        {
            var added = RouteHandler.AddRoute(route);
            // On failure the message includes every error the route handler reported.
            Assert.True(added.Success, added.Message + string.Join("; ", added.Errors));
            await local.SubscribeAsync("bridge_t/#");
            await far.SubscribeAsync("far/#");

            await local.PublishAsync("bridge_t/up/a", "to-far");
            Assert.Equal("to-far", await far.WaitForAsync("far/up/a", seconds: 15));
            await far.PublishAsync("far/down/b", "to-local");
            Assert.Equal("to-local", await local.WaitForAsync("bridge_t/down/b", seconds: 15));
            // The "out" mapping does not carry traffic back in.
            await far.PublishAsync("far/up/c", "stays");
            // One second gives a wrongly reflected message time to arrive before asserting it
            // never did.
            await Task.Delay(1000);
            Assert.DoesNotContain(local.Received, m => m.Topic == "bridge_t/up/c");
        }
        finally
        {
            RouteHandler.RemoveRoute("BridgeT");
            // Returns the license state to its default for the tests that follow.
            LicenseManager.ResetForTests();
        }
    }

    [Fact]
    public async Task EmailRouteHandsTheMessageToTheSmtpServer()
    {
        using var smtp = new TestSmtpServer();
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("mail_t/#");
        // The doubled braces are escapes in the interpolated verbatim string, so the route text
        // holds {value.json.level}, and a payload level of high gives the subject Alarm high. The
        // MAIL FROM assertion below shows USERNAME becomes the envelope sender.
        var route = $@"DEFINE ROUTE MailT WITH TYPE EMAIL
    ADD SMTP_CONFIG
        WITH HOST ""127.0.0.1""
        WITH PORT {smtp.Port}
        WITH USERNAME ""broker@example.test""
        WITH PASSWORD ""unused""
        WITH USE_TLS ""false""
    ADD EVENT notify
        WITH SOURCE_TOPIC ""mail_t/alarm""
        WITH DESTINATION_TOPIC ""mail_t/sent""
        WITH SUBJECT ""Alarm {{value.json.level}}""
        WITH RECIPIENT ""ops@example.test""";
        try
        {
            var added = RouteHandler.AddRoute(route);
            Assert.True(added.Success, added.Message + string.Join("; ", added.Errors));
            await client.PublishAsync("mail_t/alarm", "{\"level\":\"high\"}");

            // The route reports the send on its destination topic, with a success flag in the
            // JSON.
            var sent = await client.WaitForAsync("mail_t/sent", seconds: 15);
            Assert.Contains("\"success\":true", sent);
            // The transcript holds the SMTP commands and the DATA lines, so envelope and header
            // checks all search one string.
            var mail = await smtp.NextMessageAsync(15);
            Assert.Contains("RCPT TO:<ops@example.test>", mail);
            Assert.Contains("MAIL FROM:<broker@example.test>", mail);
            Assert.Contains("Subject: Alarm high", mail);
        }
        finally
        {
            RouteHandler.RemoveRoute("MailT");
        }
    }

    [Fact]
    public async Task AnEmailQueryThatNamesATemplateSendsTheFilledTemplateAndSubject()
    {
        using var smtp = new TestSmtpServer();
        // A unique temp file per run keeps parallel or repeated runs from sharing a template.
        var template = Path.Combine(Path.GetTempPath(), $"mail_t_{Guid.NewGuid():N}.html");
        File.WriteAllText(template, "<p>Level is {value.json.level}</p>");
        // Built directly, not from route text; the event's Query is JSON naming template_path,
        // subject and to.
        var mail = new TalroTix.Routes.Functional.EmailRouteClient(new TalroTix.Routes.Functional.EmailConfig
            { Host = "127.0.0.1", Port = smtp.Port, Username = "broker@example.test", Password = "unused", UseTls = false }, "MailQueryT");
        mail.AddEvent(new TalroTix.Routes.Base.DatabaseEvent
            { Name = "notify", Query = $"{{\"template_path\":\"{template}\",\"subject\":\"Alarm: {{value.json.note}}\",\"to\":\"ops@example.test\"}}" });
        try
        {
            // The note contains an apostrophe, which must reach the subject unchanged.
            await mail.ExecuteEventAsync("notify", new() { ["payload"] = "{\"level\":\"high\",\"note\":\"can't connect\"}" });

            var sent = await smtp.NextMessageAsync(15);
            Assert.Contains("Subject: Alarm: can't connect", sent);
            // The HTML body travels base64-encoded.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("<p>Level is high</p>")), sent);

            // A payload that is no JSON object still fills the template.
            File.WriteAllText(template, "<p>{value}</p>");
            // Rewriting the file between sends shows the template is read again for this send;
            // {value} takes the raw payload when that payload is not a JSON object.
            await mail.ExecuteEventAsync("notify", new() { ["payload"] = "pump stopped" });
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("<p>pump stopped</p>")), await smtp.NextMessageAsync(15));
        }
        finally
        {
            // Deletes the temp template even when an assertion fails.
            File.Delete(template);
        }
    }
}

/// <summary>A minimal SMTP server on 127.0.0.1: accepts every mail and keeps each session's commands and data.</summary>
internal sealed class TestSmtpServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, which the constructor reads back into
    /// Port after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// The unbounded channel buffers each finished session until a test reads it, so mail that
    /// arrives before NextMessageAsync is called is not lost.
    /// </summary>
    private readonly System.Threading.Channels.Channel<string> _messages = System.Threading.Channels.Channel.CreateUnbounded<string>();
    public int Port { get; }

    public TestSmtpServer()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Accept loop: each connection is served on its own task, and once Dispose stops the
        // listener the pending accept throws and the loop returns.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = await _listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() => ServeAsync(tcp));
            }
        });
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        using var _ = tcp;
        var stream = tcp.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        // The transcript grows over the whole connection, so a message taken from the channel
        // includes the EHLO, MAIL FROM and RCPT TO lines sent before DATA.
        var session = new StringBuilder();
        await writer.WriteLineAsync("220 test ESMTP");
        while (await reader.ReadLineAsync() is { } line)
        {
            session.AppendLine(line);
            // The first word, upper-cased, is the verb, so lower-case commands match too.
            var verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "EHLO" || verb == "HELO") await writer.WriteLineAsync("250 test");
            else if (verb == "DATA")
            {
                await writer.WriteLineAsync("354 go on");
                while (await reader.ReadLineAsync() is { } data && data != ".") session.AppendLine(data);
                await writer.WriteLineAsync("250 queued");
                // The transcript is queued after the 250 reply; TryWrite on an unbounded channel
                // succeeds while the channel is open.
                _messages.Writer.TryWrite(session.ToString());
            }
            else if (verb == "QUIT") { await writer.WriteLineAsync("221 bye"); return; }
            else await writer.WriteLineAsync("250 ok");
        }
    }

    public async Task<string> NextMessageAsync(int seconds)
    {
        // The token cancels after the given seconds, so a mail that never comes fails the test
        // with a cancellation exception instead of hanging.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        return await _messages.Reader.ReadAsync(cts.Token);
    }

    public void Dispose() => _listener.Stop();
}

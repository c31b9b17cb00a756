/*
 * Hosts a one-method gRPC echo service on Kestrel at a free loopback port. It checks that a GRPC
 * route sends an MQTT payload as a unary request and publishes the reply on the destination topic.
 * The handler reads and writes raw gRPC frames itself, so no generated client or server code is
 * involved.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;
using TalroTix.Routes;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Routes;

/// <summary>A GRPC route making a unary call to a gRPC server on 127.0.0.1 (Kestrel, HTTP/2 cleartext, in the test).</summary>
[Collection("broker")]
public class GrpcRouteTests
{
    private readonly InProcessBroker _broker;
    public GrpcRouteTests(InProcessBroker broker) => _broker = broker;

    [Fact]
    public async Task UnaryEventSendsThePayloadAndPublishesTheReply()
    {
        var port = BrokerProcess.FreePort();
        var builder = WebApplication.CreateSlimBuilder();
        // Clearing the logging providers keeps Kestrel's console output out of the test run.
        builder.Logging.ClearProviders();
        // The endpoint accepts HTTP/2 only and uses no TLS, matching the route's USE_TLS false.
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port, l => l.Protocols = HttpProtocols.Http2));
        await using var server = builder.Build();
        // gRPC framing: 1 byte compressed flag, 4 bytes big-endian length, then the message; status in trailers.
        server.MapPost("/test.Echo/Say", async (HttpContext ctx) =>
        {
            var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            // Drops the 5-byte prefix of the incoming frame and treats the rest as a single
            // uncompressed message.
            var message = body.ToArray()[5..];
            var reply = System.Text.Encoding.UTF8.GetBytes("echo:").Concat(message).ToArray();
            ctx.Response.ContentType = "application/grpc";
            var frame = new byte[5 + reply.Length];
            // For hello, the reply echo:hello is 10 bytes long. The frame is then 15 bytes:
            // frame[4] is 10, bytes 1 to 3 are zero, and byte 0, the compressed flag, stays zero.
            frame[1] = (byte)(reply.Length >> 24); frame[2] = (byte)(reply.Length >> 16); frame[3] = (byte)(reply.Length >> 8); frame[4] = (byte)reply.Length;
            reply.CopyTo(frame, 5);
            await ctx.Response.Body.WriteAsync(frame);
            // A grpc-status of 0 in the trailers marks the call as successful.
            ctx.Response.AppendTrailer("grpc-status", "0");
        });
        await server.StartAsync();

        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("grpc_t/#");
        var route = $@"DEFINE ROUTE GrpcT WITH TYPE GRPC
    ADD GRPC_CONFIG
        WITH ADDRESS ""127.0.0.1""
        WITH PORT {port}
        WITH USE_TLS ""false""
        WITH SERVICE ""test.Echo""
        WITH METHOD ""Say""
    ADD EVENT say
        WITH SOURCE_TOPIC ""grpc_t/in""
        WITH DESTINATION_TOPIC ""grpc_t/out""";
        try
        {
            var added = RouteHandler.AddRoute(route);
            Assert.True(added.Success, added.Message + string.Join("; ", added.Errors));
            await client.PublishAsync("grpc_t/in", "hello");
            Assert.Equal("echo:hello", await client.WaitForAsync("grpc_t/out", seconds: 15));
        }
        finally
        {
            RouteHandler.RemoveRoute("GrpcT");
        }
    }
}

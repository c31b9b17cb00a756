/*
 * Checks the MCP endpoint's bearer-token gate and tool surface. McpEndpointStartTests starts a
 * separate broker process with environment variables that turn the endpoint on, then checks that
 * unauthenticated requests get 401. McpEndpointTests runs in the broker collection. It starts an
 * McpServerHost in-process, mints a token with a broker command, lists and calls tools through the
 * MCP client, then revokes the token and expects 401. Its last two tests call the authenticator
 * and the schema check directly. Both classes send the raw initialize request through
 * PostInitializeAsync.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using TalroTix.MCP;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Agents;

/// <summary>The MCP endpoint as the started program brings it up from the environment.</summary>
public class McpEndpointStartTests
{
    [Fact]
    public async Task EnvironmentEnablesTheEndpointOnLoopback_AndARequestWithoutAValidTokenGets401()
    {
        // The same port goes into the environment and into the expected URL below.
        var port = BrokerProcess.FreePort();
        await using var broker = await BrokerProcess.StartAsync(environment: new Dictionary<string, string>
        {
            ["CALROREL_MCP_ENABLED"] = "1", ["CALROREL_MCP_PORT"] = port.ToString(), ["CALROREL_MCP_BIND_IP"] = "127.0.0.1",
        });
        // No request is sent before this log line appears, since only then does the endpoint
        // announce its address.
        await broker.WaitForLogAsync($"MCP server started with", TimeSpan.FromSeconds(30));
        Assert.Contains($"http://127.0.0.1:{port}/mcp", broker.Output);

        using var http = new HttpClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await McpEndpointTests.PostInitializeAsync(http, port, null)).StatusCode);
        // A bearer header is present here, but the token is one the endpoint does not accept, so
        // the answer is still 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await McpEndpointTests.PostInitializeAsync(http, port, "cfx_mcp_abcdefgh_notasecret")).StatusCode);
    }
}

/// <summary>
/// Behind the activation gate: the MCP host started the way Program.Main starts it (token store loaded, then
/// StartAsync), tokens minted and revoked with the broker's own commands.
/// </summary>
[Collection("broker")]
public class McpEndpointTests
{
    private readonly InProcessBroker _broker;
    public McpEndpointTests(InProcessBroker broker) => _broker = broker;

    /// <summary>
    /// Sends a bare JSON-RPC initialize. The Accept header lists both JSON and event-stream, as
    /// MCP's streamable HTTP transport asks of clients.
    /// </summary>
    internal static Task<HttpResponseMessage> PostInitializeAsync(HttpClient http, int port, string? token)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/mcp")
        {
            Content = new StringContent("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"t","version":"1"}}}""",
                Encoding.UTF8, "application/json"),
        };
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        // A null token sends no Authorization header at all.
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return http.SendAsync(request);
    }

    [Fact]
    public async Task MintedTokenLetsAClientListAndCallAndRead_AndOnceRevokedGets401()
    {
        var config = new McpConfiguration { Enabled = true, Port = BrokerProcess.FreePort(), BindIP = "127.0.0.1" };
        var host = new McpServerHost(config);
        // The store must be loaded before the host starts. The token minted below through the
        // broker command is then found in it.
        McpTokenStore.Load();
        await host.StartAsync();
        try
        {
            // The random 8-character suffix gives each run its own token name.
            var minted = await _broker.CommandAsync("-createMcpToken root p6-" + Guid.NewGuid().ToString("N")[..8]);
            // Picks the token out of the command's reply: the cfx_mcp_ prefix, an 8-character id,
            // then the secret.
            var token = Regex.Match(minted, @"cfx_mcp_[A-Za-z0-9]{8}_[A-Za-z0-9_\-]+").Value;
            Assert.NotEmpty(token);
            await using (var mqtt = await MqttTestClient.ConnectAsync(_broker.MqttPort))
                await mqtt.PublishAsync("p6/mcp/temp", "22.5", retain: true);

            var transport = new HttpClientTransport(new HttpClientTransportOptions
            {
                Endpoint = new Uri($"http://127.0.0.1:{config.Port}/mcp"),
                AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token },
            });
            await using (var client = await McpClient.CreateAsync(transport))
            {
                var tools = (await client.ListToolsAsync()).Select(t => t.Name).ToList();
                Assert.Contains("get_broker_info", tools);
                Assert.Contains("list_connectors", tools);
                Assert.Contains("explore_topics", tools);
                Assert.Contains("get_storage_locations", tools);
                Assert.Contains("calrorel://topics", (await client.ListResourcesAsync()).Select(r => r.Uri));
                Assert.Contains("lot_authoring", (await client.ListPromptsAsync()).Select(p => p.Name));

                var info = await client.CallToolAsync("get_broker_info");
                Assert.NotEqual(true, info.IsError);
                Assert.Contains("availableTools", ((TextContentBlock)info.Content[0]).Text);
                var connectors = await client.CallToolAsync("list_connectors");
                Assert.NotEqual(true, connectors.IsError);
                Assert.NotEqual(true, (await client.CallToolAsync("get_storage_locations")).IsError);

                var topics = await client.ReadResourceAsync("calrorel://topics");
                Assert.Contains("p6/mcp/temp", ((TextResourceContents)topics.Contents[0]).Text);
            }

            // E.g. cfx_mcp_Ab12Cd34_s3cret splits into cfx, mcp, Ab12Cd34, s3cret, so index 2 is
            // the id that -revokeMcpToken takes.
            var id = token.Split('_')[2];
            await _broker.CommandAsync("-revokeMcpToken " + id);
            using var http = new HttpClient();
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostInitializeAsync(http, config.Port, token)).StatusCode);
        }
        finally
        {
            // Stops the host even when an assertion fails, so its port is freed.
            await host.StopAsync();
        }
    }

    [Fact]
    public void BearerHeaderIsCheckedForSchemeTokenSecretAndRevocation()
    {
        Assert.Equal(McpAuthOutcome.MissingCredentials, McpTokenAuthenticator.Authenticate(null).Outcome);
        Assert.Equal(McpAuthOutcome.MissingCredentials, McpTokenAuthenticator.Authenticate("Basic cm9vdDpjYWxyb3JlbA==").Outcome);
        // A scheme followed only by spaces counts as no credentials, not as wrong ones.
        Assert.Equal(McpAuthOutcome.MissingCredentials, McpTokenAuthenticator.Authenticate("Bearer   ").Outcome);

        var minted = McpTokenStore.Mint("root", "p6-auth-" + Guid.NewGuid().ToString("N")[..8], null);
        var token = minted.PlaintextToken;
        // The lowercase scheme and trailing space are still accepted.
        var accepted = McpTokenAuthenticator.Authenticate("bearer " + token + " ");
        Assert.Equal(McpAuthOutcome.Authenticated, accepted.Outcome);
        Assert.Equal("root", accepted.Caller!.UserName);

        // Changes only the last character of the secret: A becomes B, anything else becomes A.
        var wrongSecret = token[..^1] + (token[^1] == 'A' ? 'B' : 'A');
        Assert.Equal(McpAuthOutcome.InvalidCredentials, McpTokenAuthenticator.Authenticate("Bearer " + wrongSecret).Outcome);
        // Keeps the real secret under an unknown id. Split with a limit of 4 keeps any underscores
        // inside the secret.
        Assert.Equal(McpAuthOutcome.InvalidCredentials, McpTokenAuthenticator.Authenticate("Bearer cfx_mcp_zzzzzzzz_" + token.Split('_', 4)[3]).Outcome);
        Assert.Equal(McpAuthOutcome.InvalidCredentials, McpTokenAuthenticator.Authenticate("Bearer " + token.Replace("cfx_mcp_", "cfx_xyz_")).Outcome);

        Assert.True(McpTokenStore.Revoke(minted.Record!.Id));
        // The same token that passed above fails once it has been revoked.
        Assert.Equal(McpAuthOutcome.InvalidCredentials, McpTokenAuthenticator.Authenticate("Bearer " + token).Outcome);
    }

    [Fact]
    public void AParameterNamedPropertiesIsAnOrdinarySchema()
    {
        using var doc = JsonDocument.Parse("""{"type":"object","properties":{"properties":{"type":"string"}}}""");
        // The inner properties key is a parameter name, not the schema keyword. The test passes if
        // AssertSafe does not throw.
        McpJsonSchema.AssertSafe(doc.RootElement);
    }
}

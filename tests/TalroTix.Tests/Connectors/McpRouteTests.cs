/*
 * Starts an McpServerHost on a free loopback port, mints a bearer token with McpTokenCommands, and
 * defines an MCP route pointing at that host's /mcp endpoint with the token in an Authorization
 * header. The route is then looked up in McpToolCatalog and used as a tool source. One test lists
 * and calls tools, including an unknown one. The other stops and restarts the route before
 * calling. Each test removes its route before stopping the host.
 */
using System.Text.RegularExpressions;
using TalroTix.MCP;
using TalroTix.Routes;
using TalroTix.Routes.AI;
using TalroTix.Tests.Support;
using Xunit;
using Xunit.Abstractions;

namespace TalroTix.Tests.Connectors;

[Collection("broker")]
public class McpRouteTests
{
    private readonly ITestOutputHelper _out;
    public McpRouteTests(InProcessBroker broker, ITestOutputHelper output) { _out = output; }

    /// <summary>An MCP route over HTTP lists the tools of the program's own MCP endpoint and calls one.</summary>
    [Fact]
    public async Task McpRoute_ListsAndCallsTheToolsOfTheProgramsOwnMcpEndpoint()
    {
        var config = new McpConfiguration { Enabled = true, Port = BrokerProcess.FreePort(), BindIP = "127.0.0.1" };
        var host = new McpServerHost(config);
        McpTokenStore.Load();
        await host.StartAsync();
        try
        {
            // The token is read out of the command's reply text with a pattern match. The command
            // text carries a distinct label for each test.
            var token = Regex.Match(McpTokenCommands.CreateTokenCommand("root p5-mcp-route").Message, @"cfx_mcp_[A-Za-z0-9_\-]+").Value;
            // A single-dollar raw string, so {config.Port} and {token} are substituted into the
            // URL and the header value.
            var added = RouteHandler.AddRoute($"""
                DEFINE ROUTE P5Mcp WITH TYPE MCP
                    ADD MCP_CONFIG
                        WITH SERVER_URL "http://127.0.0.1:{config.Port}/mcp"
                        WITH SERVER_HEADER "Authorization" "Bearer {token}"
                """);
            Assert.True(added.Success, added.Message + " " + string.Join(" | ", added.Errors));

            var source = TalroTix.Routes.AI.McpToolCatalog.Find("P5Mcp");
            Assert.NotNull(source);
            _out.WriteLine(string.Join(" ", source.Tools.Select(t => t.Name)));
            // The tool list is checked right after AddRoute returns, so the test requires the
            // tools to be fetched by the time the route is added.
            Assert.Contains(source.Tools, t => t.Name == "get_broker_info");

            var call = await source.CallToolAsync("get_broker_info", new Dictionary<string, object>(), CancellationToken.None);
            _out.WriteLine(call.Json);
            Assert.True(call.Success, call.Json);

            // An unknown tool must come back as a result with Success false, not as an exception,
            // for this assertion to run.
            var unknown = await source.CallToolAsync("no_such_tool", new Dictionary<string, object>(), CancellationToken.None);
            Assert.False(unknown.Success);
        }
        finally
        {
            RouteHandler.RemoveRoute("P5Mcp");
            await host.StopAsync();
        }
    }

    /// <summary>An MCP route stopped and started again reconnects and still calls a tool.</summary>
    [Fact]
    public async Task McpRoute_StoppedAndStartedAgain_StillCallsATool()
    {
        var config = new McpConfiguration { Enabled = true, Port = BrokerProcess.FreePort(), BindIP = "127.0.0.1" };
        var host = new McpServerHost(config);
        McpTokenStore.Load();
        await host.StartAsync();
        try
        {
            var token = Regex.Match(McpTokenCommands.CreateTokenCommand("root p5-mcp-restart").Message, @"cfx_mcp_[A-Za-z0-9_\-]+").Value;
            var added = RouteHandler.AddRoute($"""
                DEFINE ROUTE P5McpRestart WITH TYPE MCP
                    ADD MCP_CONFIG
                        WITH SERVER_URL "http://127.0.0.1:{config.Port}/mcp"
                        WITH SERVER_HEADER "Authorization" "Bearer {token}"
                """);
            Assert.True(added.Success, added.Message + " " + string.Join(" | ", added.Errors));
            // Assert.IsType also hands back the route typed as McpClientRoute, which gives access
            // to StopAsync and StartAsync.
            var route = Assert.IsType<McpClientRoute>(TalroTix.Routes.AI.McpToolCatalog.Find("P5McpRestart"));

            // Stopping and then starting the same instance must leave it able to reconnect; the
            // tool call after this proves it.
            await route.StopAsync();
            await route.StartAsync();

            var call = await route.CallToolAsync("get_broker_info", new Dictionary<string, object>(), CancellationToken.None);
            _out.WriteLine(call.Json);
            Assert.True(call.Success, call.Json);
        }
        finally
        {
            RouteHandler.RemoveRoute("P5McpRestart");
            await host.StopAsync();
        }
    }
}

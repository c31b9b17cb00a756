// Publishes the MCP server's retained $SYS/Calrorel/MCP/* topics: /Info, the
// description an MCP client reads to learn how to connect; /Tools, the list of
// enabled tool names; and /Catalog, the tool catalogue.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TalroTix.MQTT;
using TalroTix.Station;

namespace TalroTix.MCP
{
    public static class McpServerInfoPublisher
    {
        /// <summary>Info status value while the server is up and serving.</summary>
        public const string RunningStatus = "running";

        /// <summary>Info status value once the server has stopped.</summary>
        public const string StoppedStatus = "stopped";

        /// <summary>
        /// Retained publisher for the tool catalogue; opened once the server has started.
        /// </summary>
        private static readonly RetainedPublishHold CatalogHold = new RetainedPublishHold(
            (topic, payload) => StationRuntime.SendPublishOfTopic(topic, payload, "McpServerHost", 0, true));

        /// <summary>Call once, from the host, after McpServerHost.Start() succeeds.</summary>
        public static void ServerStarted() => CatalogHold.Open();

        /// <summary>
        /// Publishes the tool catalogue. A failure is logged, not thrown.
        /// </summary>
        public static void PublishCatalog(McpConfiguration config)
        {
            try
            {
                // Building and serializing both sit inside the try, so a malformed configuration
                // or catalogue ends as a logged warning and never reaches the caller.
                var document = McpToolCatalog.Build(config);
                var json = JsonSerializer.Serialize(document);
                CatalogHold.Publish("$SYS/Calrorel/MCP/Catalog", json);
            }
            catch (Exception ex)
            {
                // The returned task is not awaited; this method stays synchronous and logging does
                // not block the publish path.
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "McpServerInfoPublisher", "PublishCatalog", $"MCP tool catalog not published: {ex.Message}");
            }
        }

        /// <summary>
        /// Publishes /Info and /Tools with the status "running".
        /// </summary>
        public static void Publish(McpServerHost host, McpConfiguration config)
        {
            Publish(host, config, RunningStatus);
        }

        /// <summary>
        /// Publishes /Info and /Tools, both retained. Safe to call repeatedly.
        /// status is carried in /Info; /Tools is unaffected by it.
        /// </summary>
        public static void Publish(McpServerHost host, McpConfiguration config, string status)
        {
            // Only config is required: host may be null, and then /Info reports zero tools and an
            // empty configuredTools list.
            ArgumentNullException.ThrowIfNull(config);

            // No host, or a host without tool names, counts as zero tools.
            var toolNames = (host?.GetAvailableToolNames() ?? Enumerable.Empty<string>()).ToList();
            // The token count is read once here, so /Info reports the value as of this call.
            var activeTokens = McpTokenStore.ActiveCount();
            var toolCount = toolNames.Count;
            // toolCount comes from the list taken above, while BuildInfoPayload asks the host for
            // names a second time; the two can differ if the tool set changes between the calls.
            var info = BuildInfoPayload(host, config, activeTokens, toolCount, status);

            // Both topics are retained, so a client that subscribes later still receives the last
            // /Info and /Tools; a new publish replaces the retained value, which makes repeated
            // calls harmless.
            StationRuntime.SendPublishOfTopic(
                "$SYS/Calrorel/MCP/Info", Newtonsoft.Json.JsonConvert.SerializeObject(info, Newtonsoft.Json.Formatting.Indented),
                "McpServerHost", 0, true);

            StationRuntime.SendPublishOfTopic(
                "$SYS/Calrorel/MCP/Tools", Newtonsoft.Json.JsonConvert.SerializeObject(BuildToolsPayload(toolNames), Newtonsoft.Json.Formatting.Indented),
                "McpServerHost", 0, true);
        }

        /// <summary>
        /// The /Tools payload: one entry per enabled tool name.
        /// </summary>
        public static object BuildToolsPayload(IEnumerable<string> toolNames) =>
            (toolNames ?? Enumerable.Empty<string>()).Select(name => new { name }).ToList();

        /// <summary>
        /// The /Info payload. toolCount is passed in separately; host may be
        /// null, and a host that returns no tool names reports an empty list.
        /// status defaults to RunningStatus.
        /// </summary>
        public static object BuildInfoPayload(McpServerHost host, McpConfiguration config, int activeTokens, int toolCount, string status = RunningStatus)
        {
            var url = $"http://{config.BindIP}:{config.Port}{config.Endpoint}";
            return new
            {
                name = config.ServerName,
                version = config.ServerVersion ?? StationRuntime.Version ?? "1.0.0",
                transport = "http",
                url,
                port = config.Port,
                bindIp = config.BindIP,
                toolCount,
                configuredTools = (host?.GetAvailableToolNames() ?? Enumerable.Empty<string>()).ToList(),
                activeTokens,
                // Anonymous requests are rejected: the bearer token scopes the
                // session to a broker user.
                authentication = "bearer",
                status,
                displayText = $"Connect via Streamable HTTP at {url} with an Authorization: Bearer header.",
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };
        }

        /// <summary>
        /// The concise summary: whether the server is enabled, plus its address
        /// and live tool/token counts.
        /// </summary>
        public static object BuildOpsSummary(McpConfiguration config, int activeTokens, int toolCount)
        {
            // A null config is reported as disabled here instead of throwing, unlike Publish.
            if (config == null || !config.Enabled)
            {
                // A configured-off server has no url or counts to report.
                return new { enabled = false };
            }

            return new
            {
                enabled = true,
                url = $"http://{config.BindIP}:{config.Port}{config.Endpoint}",
                bindIp = config.BindIP,
                port = config.Port,
                toolCount,
                activeTokens,
                authentication = "bearer"
            };
        }
    }
}

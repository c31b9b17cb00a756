/*
 * Turns each capability name from the broker registry into an MCP server tool. Names that the
 * optional configuration gate disables are skipped, and so are names with no factory. Each factory
 * defines a static local function as the tool body and wraps it with McpServerTool.Create, giving
 * it a name, title, registry description, read-only flag and output schema. The result is then
 * passed through McpJsonSchema.Advertise. The tool bodies build a fresh capability and its
 * collaborators on every call. Where identity matters, they take the user name from the current
 * MCP caller context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using TalroTix.Capabilities;
using TalroTix.Commands;
using TalroTix.Station;
using ModelContextProtocol.Server;

namespace TalroTix.MCP
{
    /// <summary>
    /// Builds the four goal-oriented capability tools (explore_topics / diagnose /
    /// provision_data_source / deploy_lot) and advertises their structured results
    /// via outputSchema.
    /// </summary>
    public static class CapabilityToolProvider
    {
        /// <summary>
        /// Returns a list built up front, so a registry name that throws or maps to null only
        /// leaves that tool out while the rest still register; with config null every registry name
        /// is attempted.
        /// </summary>
        public static IEnumerable<McpServerTool> BuildTools(McpConfiguration config = null)
        {
            var tools = new List<McpServerTool>();
            // Without a configuration there is no gate, so the enabled check below lets every name
            // through.
            var gate = config != null ? new McpToolGate(config) : null;

            foreach (var name in BrokerCapabilityRegistry.Names)
            {
                if (gate != null && !gate.IsEnabled(name))
                {
                    continue;
                }

                try
                {
                    // A null return means the registry holds a name that CreateTool has no factory
                    // for.
                    var tool = CreateTool(name);
                    if (tool != null)
                    {
                        tools.Add(tool);
                    }
                }
                catch (Exception ex)
                {
                    // A failed registration must not take the whole server down.
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(CapabilityToolProvider),
                        nameof(BuildTools), $"Failed to create capability tool '{name}': {ex.Message}");
                }
            }

            return tools;
        }

        /// <summary>
        /// Name matching is exact and case-sensitive; any other string yields null, which
        /// BuildTools drops rather than treating as an error.
        /// </summary>
        private static McpServerTool CreateTool(string name) => name switch
        {
            "explore_topics"       => CreateExploreTopics(),
            "diagnose"             => CreateDiagnose(),
            "provision_data_source" => CreateProvisionDataSource(),
            "deploy_lot"           => CreateDeployLot(),
            _ => null
        };

        private static McpServerTool CreateExploreTopics()
        {
            // The snake_case parameter names and their Description attributes are what
            // McpServerTool.Create turns into the tool's input arguments, so renaming a parameter
            // renames the argument callers must send.
            static PagedResult<ExploredTopic> ExploreTopics(
                [Description("Optional topic prefix filter (e.g. 'sensors/'). If omitted, all topics are returned.")] string filter = null,
                [Description("Page size. Default 50, maximum 200.")] int? limit = null,
                [Description("Opaque pagination cursor from the previous page's next_cursor.")] string cursor = null,
                [Description("concise (default) omits payloads; detailed includes payload and schema.")] string response_format = null)
            {
                // Limit, cursor and format are handed to ListQuery.Parse together; this body does
                // no range checking of its own.
                var page = ListQuery.Parse(limit, cursor, response_format);
                // explore_topics is MCP-only; resolve the catalog narrowed to what the
                // calling MCP user may read so the returned list matches the user's grants.
                ITopicCatalog catalog = new PermittedTopicCatalog(
                    new ScriptManagerTopicCatalog(), McpCallerContext.Current?.UserName);
                // With no caller context the user name given to PermittedTopicCatalog is null, and
                // that class decides what such a caller may see.
                return new ExploreTopicsCapability(catalog).Execute(filter, page);
            }

            return McpJsonSchema.Advertise(McpServerTool.Create(ExploreTopics,
                new McpServerToolCreateOptions
                {
                    Name = "explore_topics",
                    Title = "Explore Topics",
                    Description = BrokerCapabilityRegistry.Describe("explore_topics"),
                    ReadOnly = true,
                    UseStructuredContent = true,
                    OutputSchema = McpJsonSchema.ExploreTopics,
                }));
        }

        private static McpServerTool CreateDiagnose()
        {
            // Takes no arguments, so the tool has an empty input; the capability is always run
            // with an empty string.
            static DiagnoseResult Diagnose()
            {
                var capability = new DiagnoseCapability(
                    new DispatcherBrokerCommandExecutor(),
                    new ActionTracerErrorSource());
                return capability.Execute(string.Empty);
            }

            return McpJsonSchema.Advertise(McpServerTool.Create(Diagnose,
                new McpServerToolCreateOptions
                {
                    Name = "diagnose",
                    Title = "Diagnose",
                    Description = BrokerCapabilityRegistry.Describe("diagnose"),
                    ReadOnly = true,
                    UseStructuredContent = true,
                    OutputSchema = McpJsonSchema.Diagnose,
                }));
        }

        private static McpServerTool CreateProvisionDataSource()
        {
            // route_type and name are required arguments, while definition and filter default to
            // null and are forwarded unchanged, leaving the capability to act on their absence.
            static ProvisionResult ProvisionDataSource(
                [Description("Connector type (e.g. POSTGRESQL, MODBUS_TCP).")] string route_type,
                [Description("Connector name as in DEFINE ROUTE <name> (or DEFINE CONNECTOR <name>).")] string name,
                [Description("Full DEFINE ROUTE (or DEFINE CONNECTOR) LoT. Omit to fetch the template without deploying.")] string definition = null,
                [Description("Optional topic prefix used after a successful connection check. Defaults to the connector name.")] string filter = null)
            {
                var capability = new ProvisionDataSourceCapability(
                    new DispatcherBrokerCommandExecutor(),
                    new ScriptManagerTopicCatalog());
                return capability.Execute(new ProvisionRequest
                {
                    RouteType = route_type,
                    Name = name,
                    Definition = definition,
                    Filter = filter,
                    User = McpCallerContext.Current?.UserName ?? string.Empty,
                });
            }

            return McpJsonSchema.Advertise(McpServerTool.Create(ProvisionDataSource,
                new McpServerToolCreateOptions
                {
                    Name = "provision_data_source",
                    Title = "Provision Data Source",
                    Description = BrokerCapabilityRegistry.Describe("provision_data_source"),
                    ReadOnly = false,
                    UseStructuredContent = true,
                    OutputSchema = McpJsonSchema.ProvisionDataSource,
                }));
        }

        private static McpServerTool CreateDeployLot()
        {
            // The body does no parsing; the whole LoT source string is handed to
            // DeployLotCapability as is.
            static DeployLotResult DeployLot(
                [Description("LoT source with DEFINE ACTION / MODEL / ROUTE (or CONNECTOR) / RULE blocks. Multiple DEFINE ACTION become separate adds.")] string source)
            {
                var capability = new DeployLotCapability(
                    new DispatcherBrokerCommandExecutor(),
                    new ActionTracerErrorSource(),
                    new BrokerLotEntitySnapshotSource(),
                    CommandSurfaces.Mcp);
                // As in provisioning, a missing caller context is passed on as an empty user name.
                return capability.Execute(source, McpCallerContext.Current?.UserName ?? string.Empty);
            }

            return McpJsonSchema.Advertise(McpServerTool.Create(DeployLot,
                new McpServerToolCreateOptions
                {
                    Name = "deploy_lot",
                    Title = "Deploy LoT",
                    Description = BrokerCapabilityRegistry.Describe("deploy_lot"),
                    ReadOnly = false,
                    UseStructuredContent = true,
                    OutputSchema = McpJsonSchema.DeployLot,
                }));
        }
    }
}

/*
 * Builds the MCP tool objects for the broker's capability names and hands them to the server.
 * BuildTools walks BrokerCapabilityRegistry.Names in order and drops any name the per-tool gate
 * disables. It then asks CreateTool to map each remaining name to a factory. Each factory wraps a
 * handler lambda that builds a fresh capability object on every call, reads the caller's user name
 * from McpCallerContext.Current, and runs it. Most tools return typed results with an output
 * schema. render_surface and get_surface_values instead build their CallToolResult by hand through
 * ToCallToolResult and ToValuesCallToolResult, and replace their generated input schemas with the
 * verbatim JSON contracts held in two constants.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using TalroTix.A2UI;
using TalroTix.Agents.ToolSurface;
using TalroTix.Capabilities;
using TalroTix.Commands;
using TalroTix.Station;
using TalroTix.Users;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace TalroTix.MCP
{
    /// <summary>
    /// Registers the capability-discovery tools on the existing MCP server. These are
    /// composed, declarative tools with typed JSON results and single-page continuation
    /// - the capability layer beside (not in place of) the raw publish/subscribe/script
    /// primitives. Gated by the same per-tool config registry as the other MCP tools.
    /// </summary>
    public static class CapabilityToolProvider
    {
        /// <summary>
        /// Returns one tool per registry name that is enabled and has a factory, in registry order.
        /// </summary>
        public static IEnumerable<McpServerTool> BuildTools(McpConfiguration config = null)
        {
            List<McpServerTool> tools = new List<McpServerTool>();
            // With no configuration there is no gate, so every registry name is considered. With a
            // configuration, a name the gate reports disabled is skipped before any tool object is
            // built.
            McpToolGate gate = config != null ? new McpToolGate(config) : null;

            foreach (string name in BrokerCapabilityRegistry.Names)
            {
                if (gate != null && !gate.IsEnabled(name)) continue;

                // Each tool is built inside its own try, so a factory that throws costs only that
                // tool. The failure is logged as a warning naming the tool, and the loop moves on
                // to the next name.
                try
                {
                    McpServerTool tool = CreateTool(name);
                    // A null from CreateTool means the registry name has no factory here, and it
                    // is skipped without logging.
                    if (tool != null) tools.Add(tool);
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(CapabilityToolProvider), "BuildTools", $"Failed to create capability tool '{name}': {ex.Message}");
                }
            }

            return tools;
        }

        private static McpServerTool CreateTool(string name)
        {
            // The strings must match the registry names exactly, because the switch is ordinal and
            // case-sensitive. A registry name without a case here returns null and is silently
            // left out of the tool list.
            switch (name)
            {
                case "explore_topics": return CreateExploreTopics();
                case "diagnose": return CreateDiagnose();
                case "provision_data_source": return CreateProvisionDataSource();
                case "deploy_lot": return CreateDeployLot();
                case "run_connector": return CreateRunConnector();
                case "query_connector": return CreateQueryConnector();
                case "render_surface": return CreateRenderSurface();
                case "get_surface_values": return CreateGetSurfaceValues();
                case "get_storage_locations": return CreateGetStorageLocations();
                default: return null;
            }
        }

        private static McpServerTool CreateExploreTopics()
        {
            Func<string, int?, string, string, PagedResult<ExploredTopic>> handler = (
                [Description("Optional topic prefix filter (e.g. 'sensors/'). If omitted, all topics are returned.")] string filter = null,
                [Description("Page size. Default 50, maximum 200.")] int? limit = null,
                [Description("Opaque pagination cursor from the previous page's next_cursor.")] string cursor = null,
                [Description("concise (default) omits payloads; detailed includes payload and schema.")] string response_format = null) =>
            {
                // limit, cursor and response_format are combined into one ListQuery before any
                // catalog work, so paging and detail level are settled in one place.
                ListQuery query = ListQuery.Parse(limit, cursor, response_format);
                // A fresh catalog is built for each call and filtered by the caller's user name.
                // With no caller context, the name passed is null.
                PermittedTopicCatalog catalog = new PermittedTopicCatalog(new ScriptManagerTopicCatalog(), McpCallerContext.Current?.UserName);
                return new ExploreTopicsCapability(catalog).Execute(filter, query);
            };

            // UseStructuredContent together with OutputSchema makes the typed PagedResult the
            // structured result that clients can check against the advertised schema.
            return McpJsonSchema.Advertise(McpServerTool.Create(handler, new McpServerToolCreateOptions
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
            // Takes no arguments. Each call builds a new capability over the command dispatcher
            // and the action-tracer error source, then runs it with an empty string.
            Func<DiagnoseResult> handler = () =>
            {
                var capability = new DiagnoseCapability(new DispatcherBrokerCommandExecutor(), new ActionTracerErrorSource());
                return capability.Execute(string.Empty);
            };

            return McpJsonSchema.Advertise(McpServerTool.Create(handler, new McpServerToolCreateOptions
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
            // route_type and name have no defaults, so they are required inputs, while definition
            // and filter are optional.
            Func<string, string, string, string, ProvisionResult> handler = (
                [Description("Connector type (e.g. POSTGRESQL, MODBUS_TCP).")] string route_type,
                [Description("Connector name as in DEFINE ROUTE <name> (or DEFINE CONNECTOR <name>).")] string name,
                [Description("Full DEFINE ROUTE (or DEFINE CONNECTOR) LoT. Omit to fetch the template without deploying.")] string definition = null,
                [Description("Optional topic prefix used after a successful connection check. Defaults to the connector name.")] string filter = null) =>
            {
                var capability = new ProvisionDataSourceCapability(new DispatcherBrokerCommandExecutor(), new ScriptManagerTopicCatalog());
                // A call without caller context is recorded with an empty user name rather than
                // null, unlike explore_topics, which passes null through.
                return capability.Execute(new ProvisionRequest
                {
                    RouteType = route_type,
                    Name = name,
                    Definition = definition,
                    Filter = filter,
                    User = McpCallerContext.Current?.UserName ?? string.Empty,
                });
            };

            // ReadOnly is false because the tool accepts a definition to apply, not only a
            // template lookup.
            return McpJsonSchema.Advertise(McpServerTool.Create(handler, new McpServerToolCreateOptions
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
            Func<string, DeployLotResult> handler = (
                [Description("LoT source with DEFINE ACTION / MODEL / ROUTE (or CONNECTOR) / RULE blocks. Multiple DEFINE ACTION become separate adds.")] string source) =>
            {
                // CommandSurfaces.Mcp tells the capability which command surface the deploy came
                // through. The snapshot source is passed alongside the dispatcher and the error
                // source.
                var capability = new DeployLotCapability(new DispatcherBrokerCommandExecutor(), new ActionTracerErrorSource(), new BrokerLotEntitySnapshotSource(), CommandSurfaces.Mcp);
                // As in provision_data_source, a missing caller becomes an empty user name.
                return capability.Execute(source, McpCallerContext.Current?.UserName ?? string.Empty);
            };

            return McpJsonSchema.Advertise(McpServerTool.Create(handler, new McpServerToolCreateOptions
            {
                Name = "deploy_lot",
                Title = "Deploy LoT",
                Description = BrokerCapabilityRegistry.Describe("deploy_lot"),
                ReadOnly = false,
                UseStructuredContent = true,
                OutputSchema = McpJsonSchema.DeployLot,
            }));
        }

        private static McpServerTool CreateRunConnector()
        {
            // Typed with the private RunConnectorHandler delegate, whose defaults match the
            // lambda's. The trailing CancellationToken is the call's token and is passed on to
            // ExecuteAsync.
            RunConnectorHandler handler = async (
                [Description("The event to run, as <connector>.<event> (e.g. ShiftArchive.ReadLine).")] string target,
                [Description("Optional message the event sees, as if published to its SOURCE_TOPIC: a JSON object whose fields fill {field} placeholders in the event's QUERY, or a string.")] JsonElement? parameters = null,
                [Description("Concrete topic to run as. Required only when the event's SOURCE_TOPIC has a + or # wildcard; it fills {topic.N} and the wildcards of DESTINATION_TOPIC.")] string source_topic = null,
                [Description("How long to wait for the DESTINATION_TOPIC message, in ms. Default 5000, max 30000; 0 fires without waiting.")] int? wait_ms = null,
                System.Threading.CancellationToken cancellationToken = default) =>
            {
                try
                {
                    // parameters may be absent, a JSON object or a string, and
                    // AgentToolSurface.TextOf turns it into the payload text. wait_ms is passed
                    // unchanged, so defaulting and range handling happen inside the capability.
                    var request = new RunConnectorRequest
                    {
                        Target = target,
                        Payload = AgentToolSurface.TextOf(parameters),
                        SourceTopic = source_topic,
                        WaitMs = wait_ms,
                        User = McpCallerContext.Current?.UserName,
                    };

                    // The request's cancellation token flows into the capability, so an abandoned
                    // call can stop waiting for the destination message.
                    return await new RunConnectorCapability(null).ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (ConnectorToolException ex)
                {
                    // Only ConnectorToolException is translated here. Rethrowing it as
                    // McpException carries its message to the client as the tool error, while any
                    // other exception propagates unchanged.
                    throw new McpException(ex.Message);
                }
            };

            // The annotations declare the call as state-changing, non-destructive and not
            // idempotent, so repeating it may have a different effect.
            return McpJsonSchema.Advertise(McpServerTool.Create(handler, new McpServerToolCreateOptions
            {
                Name = "run_connector",
                Title = "Run Connector Event",
                Description = BrokerCapabilityRegistry.Describe("run_connector"),
                ReadOnly = false,
                Destructive = false,
                Idempotent = false,
                UseStructuredContent = true,
                OutputSchema = McpJsonSchema.RunConnector,
            }));
        }

        private static McpServerTool CreateQueryConnector()
        {
            // Shares run_connector's translation of ConnectorToolException into McpException. The
            // JsonElement result is returned exactly as the capability produced it.
            QueryConnectorHandler handler = async (
                [Description("The connector to query (it must set AGENT_QUERIES).")] string connector,
                [Description("\"query\" (default) to run a query, or \"schema\" to list the tables and columns you can read.")] string operation = null,
                [Description("The query, in the connector's own SQL dialect. One read statement (SELECT, WITH, SHOW, EXPLAIN or DESCRIBE).")] string query = null,
                [Description("Optional: at most this many rows (the connector caps it).")] int? max_rows = null,
                System.Threading.CancellationToken cancellationToken = default) =>
            {
                try
                {
                    var capability = new QueryConnectorCapability();
                    return await capability.ExecuteAsync(connector, operation, query, max_rows, McpCallerContext.Current?.UserName, cancellationToken).ConfigureAwait(false);
                }
                catch (ConnectorToolException ex)
                {
                    throw new McpException(ex.Message);
                }
            };

            // OpenWorld flags that this tool reaches a system outside the broker, alongside the
            // read-only annotation.
            return McpJsonSchema.Advertise(McpServerTool.Create(handler, new McpServerToolCreateOptions
            {
                Name = "query_connector",
                Title = "Query Connector",
                Description = BrokerCapabilityRegistry.Describe("query_connector"),
                ReadOnly = true,
                OpenWorld = true,
                UseStructuredContent = true,
                OutputSchema = McpJsonSchema.QueryConnector,
            }));
        }

        /// <summary>The render_surface input, verbatim, as the tool's inputSchema -
        /// the contract models are taught by the tool listing.</summary>
        private const string RenderSurfaceInputJson = """
            {
              "type": "object",
              "properties": {
                "title": { "type": "string", "description": "Surface heading, also used in the text summary." },
                "components": {
                  "type": "array",
                  "description": "A2UI 1.0 flat component list. Exactly one component has id \"root\". Calrorel components (Gauge, Value, Indicator, RealtimeChart, Table) set catalogId to https://calrorel.org/a2ui/catalogs/calrorel/v1/catalog.json. A bound value is {\"@path\": \"/x\"} (with the @, never {\"path\": …}); only a List's children template is {\"path\": \"/items\", \"componentId\": \"row\"}.",
                  "items": { "type": "object", "description": "One A2UI component: id, component, and its properties." }
                },
                "bindings": {
                  "type": "object",
                  "description": "Data-model JSON Pointer (e.g. \"/tank1/level\") to { \"topic\": MQTT topic or filter, \"json_path\"?: e.g. \"$.level\" }. A filter with + or # gives an array of {topic, value} sorted by topic.",
                  "additionalProperties": {
                    "type": "object",
                    "properties": {
                      "topic": { "type": "string" },
                      "json_path": { "type": "string" }
                    },
                    "required": ["topic"]
                  }
                },
                "data": { "type": "object", "description": "Static initial data model. A binding at the same pointer wins." }
              },
              "required": ["title", "components"]
            }
            """;

        /// <summary>
        /// Named async signature for the run_connector handler. Its parameter defaults repeat those
        /// of the lambda, so both agree on which arguments are optional.
        /// </summary>
        private delegate Task<RunConnectorResult> RunConnectorHandler(
            string target,
            JsonElement? parameters = null,
            string source_topic = null,
            int? wait_ms = null,
            System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Same role for query_connector: only connector lacks a default, so it is the only
        /// required argument.
        /// </summary>
        private delegate Task<JsonElement> QueryConnectorHandler(
            string connector,
            string operation = null,
            string query = null,
            int? max_rows = null,
            System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// render_surface: a composed declarative tool that returns the surface's A2UI
        /// messages as structured content, with a data-informative text summary first
        /// and the surface version in _meta. One-shot: no live bindings.
        /// </summary>
        private static McpServerTool CreateRenderSurface()
        {
            // bindings and data are nullable JsonElements, so an omitted argument arrives as null
            // rather than as an element whose ValueKind is Undefined.
            Func<string, JsonElement, JsonElement?, JsonElement?, CallToolResult> handler = (
                [Description("Surface heading.")] string title,
                [Description("A2UI 1.0 flat component list.")] JsonElement components,
                [Description("JSON Pointer to { topic, json_path? }.")] JsonElement? bindings = null,
                [Description("Static initial data model.")] JsonElement? data = null) =>
            {
                // The caller is resolved to a broker user once per call. The predicate below
                // captures that user, so every bound topic is checked against the same identity.
                MQTTUser user = BrokerSurfaceAuthorization.ResolveUser(McpCallerContext.Current?.UserName);
                // A new capability reads topics through the script manager catalog, filtered by
                // the read-permission predicate. McpApps is true only when the current surface
                // context is McpSurfaceMode.McpApps.
                RenderSurfaceResult result = new RenderSurfaceCapability(
                    new ScriptManagerTopicCatalog(),
                    topic => BrokerSurfaceAuthorization.CanReadTopic(user, topic),
                    null)
                    .Execute(new RenderSurfaceRequest
                    {
                        Title = title,
                        Components = components,
                        Bindings = bindings,
                        Data = data,
                        McpApps = McpSurfaceContext.Current == McpSurfaceMode.McpApps,
                    });

                // The handler returns a CallToolResult itself, so the options below set no
                // OutputSchema or UseStructuredContent; the result's shape comes entirely from
                // ToCallToolResult.
                return ToCallToolResult(result);
            };

            // Annotated read-only, idempotent and non-destructive. The input schema Create
            // generates from the handler signature is overwritten below.
            McpServerTool tool = McpServerTool.Create(handler, new McpServerToolCreateOptions
            {
                Name = "render_surface",
                Title = "Render Surface",
                Description = BrokerCapabilityRegistry.Describe("render_surface"),
                ReadOnly = true,
                Idempotent = true,
                Destructive = false,
            });

            // A2UI 1.0: the client's spec validates tool inputs against the same flat
            // component definitions the adapter accepts - three nested levels - far
            // past what a client infers from a schema generated off a C# signature.
            tool.ProtocolTool.InputSchema = JsonDocument.Parse(RenderSurfaceInputJson).RootElement.Clone();

            // The verbatim schema is in place before Advertise receives the tool. Clone detaches
            // the root element from its parsed JsonDocument, which is not kept.
            return McpJsonSchema.Advertise(tool);
        }

        /// <summary>
        /// Maps a get_surface_values result onto the MCP tool result. On failure: isError
        /// with the structured explanation as the payload. On success: the text summary,
        /// the data-model messages as structuredContent, and the surface version in _meta.
        /// </summary>
        internal static CallToolResult ToValuesCallToolResult(RenderSurfaceResult result)
        {
            // An error result carries no _meta, only the summary text and the serialized Error
            // object. IsError is set so clients treat the call as failed.
            if (result.IsError)
            {
                return new CallToolResult
                {
                    IsError = true,
                    Content = new List<ContentBlock> { new TextContentBlock { Text = result.Summary } },
                    StructuredContent = JsonSerializer.SerializeToElement(result.Error),
                };
            }

            // Unlike ToCallToolResult, the message is serialized directly as the structured
            // content rather than wrapped in a messages array. For a message M, structuredContent
            // is M itself.
            var structuredContent = result.Message;

            CallToolResult call = new CallToolResult
            {
                Content = new List<ContentBlock> { new TextContentBlock { Text = result.Summary } },
                StructuredContent = JsonSerializer.SerializeToElement(structuredContent),
                Meta = SurfaceVersionMeta(),
            };
            return call;
        }

        /// <summary>
        /// The result's A2UI envelope version, stamped into the result's _meta - the
        /// same for render_surface and get_surface_values results.
        /// </summary>
        internal static JsonObject SurfaceVersionMeta()
        {
            // A new JsonObject is built on each call because a JsonNode can belong to only one
            // parent, so a shared instance could not sit in several results. The version sits in
            // surface_version under one namespacing key.
            return new JsonObject
            {
                ["calrorel"] = new JsonObject
                {
                    ["surface_version"] = SurfaceBundle.Version,
                },
            };
        }

        /// <summary>
        /// Maps the common result onto the MCP tool result. On failure: isError with
        /// the structured explanation as the payload. On success: the text summary
        /// first, then the surface messages as structuredContent under "messages",
        /// and the surface version in _meta.
        /// </summary>
        internal static CallToolResult ToCallToolResult(RenderSurfaceResult result)
        {
            // Same error mapping as ToValuesCallToolResult: summary text, serialized Error,
            // IsError set, and no _meta.
            if (result.IsError)
            {
                CallToolResult err = new CallToolResult
                {
                    IsError = true,
                    Content = new List<ContentBlock> { new TextContentBlock { Text = result.Summary } },
                    StructuredContent = JsonSerializer.SerializeToElement(result.Error),
                };
                return err;
            }

            // DeepClone is needed because a JsonNode that already has a parent cannot be added to
            // another container; cloning also leaves result.Message untouched. For a message M,
            // the payload becomes {"messages": [M]}.
            var structuredContent = new JsonObject
            {
                ["messages"] = new JsonArray(result.Message.DeepClone()),
            };

            // The summary goes first in Content, so clients that ignore structured content still
            // get readable text.
            CallToolResult call = new CallToolResult
            {
                Content = new List<ContentBlock> { new TextContentBlock { Text = result.Summary } },
                StructuredContent = JsonSerializer.SerializeToElement(structuredContent),
                Meta = SurfaceVersionMeta(),
            };
            return call;
        }

        /// <summary>
        /// get_surface_values: the current values for a surface's bindings, as an
        /// app-only tool (visibility ["app"]) linked to the surface resource. Read-only.
        /// </summary>
        private static McpServerTool CreateGetSurfaceValues()
        {
            // bindings is a non-nullable JsonElement and is required by both the signature and the
            // verbatim schema.
            Func<JsonElement, CallToolResult> handler = (
                [Description("Data-model JSON Pointer to { topic, json_path? }.")] JsonElement bindings) =>
            {
                // Uses the same per-call user resolution and read predicate as render_surface.
                // ExecuteValues evaluates only the bindings, with no title or components.
                MQTTUser user = BrokerSurfaceAuthorization.ResolveUser(McpCallerContext.Current?.UserName);
                RenderSurfaceResult result = new RenderSurfaceCapability(
                    new ScriptManagerTopicCatalog(),
                    topic => BrokerSurfaceAuthorization.CanReadTopic(user, topic),
                    null)
                    .ExecuteValues(bindings);

                // Mapped through ToValuesCallToolResult, whose success payload is the bare
                // data-model message rather than a messages array.
                return ToValuesCallToolResult(result);
            };

            var tool = McpServerTool.Create(handler, new McpServerToolCreateOptions
            {
                Name = "get_surface_values",
                Title = "Get Surface Values",
                Description = BrokerCapabilityRegistry.Describe("get_surface_values"),
                ReadOnly = true,
                Idempotent = true,
                Destructive = false,
            });
            // The generated schema is replaced with GetSurfaceValuesInputJson, which spells out
            // the per-pointer topic and json_path shape. Clone keeps the element valid apart from
            // the parsed document.
            tool.ProtocolTool.InputSchema = JsonDocument.Parse(GetSurfaceValuesInputJson).RootElement.Clone();
            // Meta is assigned as a whole, so anything Create put there is replaced.
            // ui.resourceUri links the tool to the surface resource, and visibility ["app"] limits
            // it to the app.
            tool.ProtocolTool.Meta = new JsonObject
            {
                ["ui"] = new JsonObject
                {
                    ["resourceUri"] = McpClientSurfaces.SurfaceResourceUri,
                    ["visibility"] = new JsonArray("app"),
                },
            };
            // Both overrides, the input schema and Meta, are applied before Advertise receives the
            // tool, matching the order in render_surface.
            return McpJsonSchema.Advertise(tool);
        }

        private static McpServerTool CreateGetStorageLocations()
        {
            // route_name is passed through unchanged, including null, so any default comes from
            // the capability.
            Func<string, StorageLocationsResult> handler = (
                [Description("Optional connector name; the recommended STORAGE_DIR is derived from it. Defaults to 'history'.")] string route_name = null) =>
            {
                var capability = new StorageLocationsCapability();
                return capability.Execute(route_name);
            };

            // Read-only, with a typed StorageLocationsResult and an output schema, set up in the
            // same way as explore_topics.
            return McpJsonSchema.Advertise(McpServerTool.Create(handler, new McpServerToolCreateOptions
            {
                Name = "get_storage_locations",
                Title = "Get Storage Locations",
                Description = BrokerCapabilityRegistry.Describe("get_storage_locations"),
                ReadOnly = true,
                UseStructuredContent = true,
                OutputSchema = McpJsonSchema.StorageLocations,
            }));
        }

        /// <summary>The get_surface_values input, verbatim - same node shape as
        /// render_surface's input contract.</summary>
        private const string GetSurfaceValuesInputJson = """
            {
              "type": "object",
              "properties": {
                "bindings": {
                  "type": "object",
                  "description": "The surface's bindings, as render_surface returned them in createSurface.metadata.extensions.calrorel_bindings: data-model JSON Pointer to { \"topic\", \"json_path\"? }.",
                  "additionalProperties": {
                    "type": "object",
                    "properties": {
                      "topic": { "type": "string" },
                      "json_path": { "type": "string" }
                    },
                    "required": ["topic"]
                  }
                }
              },
              "required": ["bindings"]
            }
            """;
    }
}

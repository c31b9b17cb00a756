/*
 * Turns a command line that arrives over MQTT into one broker operation and sends the outcome back
 * to the caller's response topic. Main first repairs an argument array that arrived split into
 * pieces. It sends bare LoT verbs straight to LotCommandDispatcher. Otherwise it appends the
 * response topic, user, client id and optional request id as options and hands the array to
 * CommandLineUtils, which fills the option properties of a new CLICommands and calls
 * OnExecuteAsync. OnExecuteAsync checks the properties in a fixed order and acts on the first one
 * that is set, mostly by forwarding a verb and a payload string to LotCommandDispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TalroTix.Models;
using TalroTix.Projects;
using TalroTix.Python;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.VoT;
using TalroTix.Visus;
using static TalroTix.Commands.MqttCommandTopics;
using Microsoft.Extensions.DependencyInjection;
using TalroTix.Users;
using McMaster.Extensions.CommandLineUtils;
using TalroTix.Enrollment;
using TalroTix.Api;
using TalroTix.Helpers;
using TalroTix.Routes;
using TalroTix.Routes.AI;
using TalroTix.Actions;
using TalroTix.Things;
using TalroTix.LOT.Codegen;
using TalroTix.LOT.Validation;
using TalroTix.Certificates;
using TalroTix.Licensing;
using TalroTix.MCP;
using TalroTix.Networking;
using Coravel.Invocable;
using System.Text.Json.Nodes;
using TalroTix.Connectors.A2A;
using TalroTix.Connectors.AgUi;
using TalroTix.Connectors.Headers;
using TalroTix.Routes.AI.Agents;
using TalroTix.Routes.AI.LLMs;
using TalroTix.Routes.AI.MCPs;
using Serilog;
using static TalroTix.Station.Logger;

namespace TalroTix.Commands
{
    using global::TalroTix.Rules;

    /// <summary>
    /// CommandLineUtils creates one instance per parsed command and fills its get-only option
    /// properties from the array Main builds. An instance therefore describes exactly one request,
    /// and nothing carries over between commands. Each property below pairs an Option spelling with
    /// a BrokerCommand attribute that records the handler type and method for that command. The
    /// routing that actually runs from this class is the chain of checks in OnExecuteAsync, so a
    /// new option needs its own branch there to do anything.
    /// </summary>
    public class CLICommands
    {
        // Sentinel distinguishing "-listMcpTokens flag not provided" from
        // "provided with empty/missing username".
        private const string ListMcpTokensNotSpecified = "\u0001list-mcp-tokens-unspecified";

        /// <summary>
        /// This text is the whole reply whenever -loadFolder reaches OnExecuteAsync. It goes out
        /// with success false and the command name "LoadFolder", so callers get a failed response
        /// that points them to the project commands instead of a silent no-op.
        /// </summary>
        internal const string LoadFolderOverMqttRefusal =
            "-loadFolder is not available over MQTT: it would read any folder on the broker host. " +
            "Use -addProject (git URL, zip, or zip64:) and -loadProject instead, or start the broker with --project.";

        /// <summary>
        /// OnExecuteAsync tests isHelp before every other property. A command that carries -h
        /// together with any other option therefore only returns the help text, and the other
        /// option is never acted on.
        /// </summary>
        [Option("-h|--help", Description = "Displays help information.")]
        public bool isHelp { get; }

        /// <summary>
        /// Main always appends --mqtt-response-base with its publishTopic argument, so this is
        /// never left unset on the MQTT path. Every LotCommandDispatcher call and every
        /// SendMqttCommandReply in this class publishes to this topic. Anything that should answer
        /// the caller must pass it along.
        /// </summary>
        [Option("-mqttResponseBase|--mqtt-response-base", CommandOptionType.SingleValue,
            Description = "Internal: MQTT publish topic used for response routing.")]
        public string ResponseBaseTopic { get; }

        /// <summary>
        /// Main fills this from its user argument. OnExecuteAsync passes it as the requesting user
        /// to every dispatch and to ManageUser, where it reaches the StationRuntime user methods
        /// and the "Requested by" text of the audit log entry.
        /// </summary>
        [Option("-requestUser|--request-user", CommandOptionType.SingleValue,
            Description = "Specifies the requesting user.")]
        public string informedRequestUser { get; }

        /// <summary>
        /// Main appends this only when it received a request id and the arguments do not already
        /// contain one, so the option appears at most once. SendMqttCommandReply and every dispatch
        /// pass it on, which lets a client match a reply to its request.
        /// </summary>
        [Option("-requestId|--request-id", CommandOptionType.SingleValue,
            Description = "Optional client correlation id echoed in the JSON response.")]
        public string RequestId { get; }

        /// <summary>
        /// Main always appends this option, with an empty string when no client id was given.
        /// OnExecuteAsync opens a CommandCallerContext with this value before any branch runs, so
        /// every handler it reaches executes inside that caller scope.
        /// </summary>
        [Option("-requestClientId|--request-client-id", CommandOptionType.SingleValue,
            Description = "Internal: MQTT client id of the session that issued the command.")]
        public string informedRequestClientId { get; }

        /// <summary>
        /// The option value is the username and the positional Argument0 is the password. For
        /// example, "-addUser u1 pw1" gives isAddUser "u1" and Argument0 "pw1". OnExecuteAsync
        /// passes both to ManageUser as UserActionType.AddUser. This command does not go through
        /// LotCommandDispatcher.
        /// </summary>
        [Option("-addUser|--add-user", CommandOptionType.SingleValue,
            Description = "Adds a new user. Usage: -addUser <username> <password>. CAUTION: the argument carries a plaintext password and creates a login. Confirm the username and the intended permissions with the operator before calling, never invent a password on the user's behalf, and do not echo the password back in your reply. Grant permissions separately with -addUserToGroup; a new user has none until you do.")]
        [BrokerCommand("AddUser", OperationType.UserManagementCreation,
            typeof(StationRuntime), nameof(StationRuntime.AddUserCommand))]
        public string? isAddUser { get; }

        /// <summary>
        /// Only the option value is used. OnExecuteAsync passes an empty data string to ManageUser,
        /// so a second token in Argument0 plays no part in the removal.
        /// </summary>
        [Option("-removeUser|--remove-user", CommandOptionType.SingleValue,
            Description = "Removes a user. Usage: -removeUser <username>. CAUTION: destructive and not undoable — the login and its group memberships are gone, and any connector, client, or integration authenticating as that user stops working. This includes the DEFAULT_USER your own connector runs as. Confirm with the operator before calling.")]
        [BrokerCommand("RemoveUser", OperationType.UserManagementRemove,
            typeof(StationRuntime), nameof(StationRuntime.RemoveUserCommand))]
        public string? isRemoveUser { get; }

        /// <summary>
        /// The attribute limits this to the CLI surface and marks it as not dispatched.
        /// OnExecuteAsync still handles it locally: it calls ManageUser with the username from the
        /// option value and the new password from Argument0, bypassing LotCommandDispatcher.
        /// </summary>
        [Option("-changeUserPassword|--change-user-password", CommandOptionType.SingleValue,
            Description = "Changes the password for a user.")]
        [BrokerCommand("ChangeUserPassword", OperationType.UserManagementPasswordChange,
            typeof(StationRuntime), nameof(StationRuntime.ChangePassword),
            Surfaces = CommandSurfaces.Cli,
            ExclusionReason = "Credential-bearing; operator-only, never expose to AI clients",
            Dispatched = false)]
        public string? isChangePassword { get; }

        /// <summary>
        /// OnExecuteAsync joins the option value and Argument0 with one space when Argument0 is
        /// non-empty. For example, "-createMcpToken u1 tok1" reaches the dispatcher as the payload
        /// "u1 tok1" under the verb -createMcpToken. Without Argument0 only "u1" is sent.
        /// </summary>
        [Option("-createMcpToken|--create-mcp-token", CommandOptionType.SingleValue,
            Description = "Creates an MCP bearer token for a broker user. Usage: -createMcpToken <username> <token-name> [ttlDays]")]
        [BrokerCommand("CreateMcpToken", OperationType.McpTokenManagement,
            typeof(MCP.McpTokenCommands), nameof(MCP.McpTokenCommands.CreateTokenCommand),
            Surfaces = CommandSurfaces.Cli,
            ExclusionReason = "Credential-bearing; operator-only, never expose to AI clients",
            MutatesState = false)]
        public string? isCreateMcpToken { get; }

        /// <summary>
        /// The default is the sentinel, so OnExecuteAsync can treat any other value, including null
        /// or empty, as a request to list tokens. When Argument0 is non-empty it takes priority as
        /// the username filter. Otherwise the option value is sent, and null is turned into an
        /// empty string, meaning no filter.
        /// </summary>
        [Option("-listMcpTokens|--list-mcp-tokens", CommandOptionType.SingleOrNoValue,
            Description = "Lists MCP bearer token metadata. Usage: -listMcpTokens [username]")]
        [BrokerCommand("ListMcpTokens", OperationType.McpTokenManagement,
            typeof(MCP.McpTokenCommands), nameof(MCP.McpTokenCommands.ListTokensCommand),
            Surfaces = CommandSurfaces.Cli,
            ExclusionReason = "Credential-bearing; operator-only, never expose to AI clients",
            MutatesState = false)]
        public string? isListMcpTokens { get; } = ListMcpTokensNotSpecified;

        /// <summary>
        /// The payload is built like -createMcpToken: the option value, plus a space and Argument0
        /// when Argument0 is non-empty. A token name therefore travels as a single token unless a
        /// second positional token is present.
        /// </summary>
        [Option("-revokeMcpToken|--revoke-mcp-token", CommandOptionType.SingleValue,
            Description = "Revokes an MCP bearer token. Usage: -revokeMcpToken <token-id|token-name>")]
        [BrokerCommand("RevokeMcpToken", OperationType.McpTokenManagement,
            typeof(MCP.McpTokenCommands), nameof(MCP.McpTokenCommands.RevokeTokenCommand),
            Surfaces = CommandSurfaces.Cli,
            ExclusionReason = "Credential-bearing; operator-only, never expose to AI clients",
            MutatesState = false)]
        public string? isRevokeMcpToken { get; }

        /// <summary>
        /// OnExecuteAsync passes the option value to ManageUser as the username and Argument0 as
        /// the data string. That data reaches StationRuntime.ChangeSettings unparsed and also
        /// appears in the reply text as the setting.
        /// </summary>
        [Option("-changeUserSettings|--change-user-settings", CommandOptionType.SingleValue,
            Description = "Changes settings for a user.")]
        [BrokerCommand("ChangeUserSettings", OperationType.UserManagementUpdate,
            typeof(StationRuntime), nameof(StationRuntime.ChangeSettingsCommand))]
        public string? isChangeSettings { get; }  // Format: username::setting::NewValue

        /// <summary>
        /// OnExecuteAsync sends the option value, a space and Argument0 to -addUserToGroup.
        /// Concatenating a null string yields empty, so a missing group name arrives as "u1 " with
        /// a trailing space rather than failing here.
        /// </summary>
        [Option("-addUserToGroup|--add-user-to-group", CommandOptionType.SingleValue,
            Description = "Adds a user to a group. Usage: -addUserToGroup <username> <groupname>")]
        [BrokerCommand("AddUserToGroup", OperationType.UserManagementUpdate,
            typeof(Users.UserGroupCommands), nameof(Users.UserGroupCommands.AddUserToGroupCommand))]
        public string? isAddUserToGroup { get; }

        /// <summary>
        /// The payload follows the same rule as -addUserToGroup: the username from the option
        /// value, a space, then the group from Argument0, even when Argument0 is missing.
        /// </summary>
        [Option("-removeUserFromGroup|--remove-user-from-group", CommandOptionType.SingleValue,
            Description = "Removes a user from a group. Usage: -removeUserFromGroup <username> <groupname>")]
        [BrokerCommand("RemoveUserFromGroup", OperationType.UserManagementUpdate,
            typeof(Users.UserGroupCommands), nameof(Users.UserGroupCommands.RemoveUserFromGroupCommand))]
        public string? isRemoveUserFromGroup { get; }

        /// <summary>
        /// Only the option value is forwarded to -listUserGroups. Any second positional token is
        /// not read by this branch.
        /// </summary>
        [Option("-listUserGroups|--list-user-groups", CommandOptionType.SingleValue,
            Description = "Lists all groups for a user. Usage: -listUserGroups <username>")]
        [BrokerCommand("ListUserGroups", OperationType.UserManagementUpdate,
            typeof(Users.UserGroupCommands), nameof(Users.UserGroupCommands.ListUserGroupsCommand))]
        public string? isListUserGroups { get; }

        /// <summary>
        /// This is handled in-process: OnExecuteAsync calls StationRuntime.SendMQTTState directly
        /// and returns without sending a command reply of its own.
        /// </summary>
        [Option("-updateData|--update-data", CommandOptionType.NoValue,
            Description = "Updates data (no parameters needed).")]
        [BrokerCommand("UpdateData", OperationType.CommandCall,
            typeof(StationRuntime), nameof(StationRuntime.SendMQTTState))]
        public bool isUpdateData { get; }

        /// <summary>
        /// Any non-empty value goes to processAddTrace. That method passes the whole string to
        /// Logger.AddTracePointCommand, so the level, expires and messageContains parts are parsed
        /// there, not here.
        /// </summary>
        [Option("-addTraceLog|--add-trace-log", CommandOptionType.SingleValue,
            Description = "Adds a trace log point. Format: level=<Level>, expires=<Expiration>, messageContains=<Substring>")]
        [BrokerCommand("AddTraceLog", OperationType.LogManagementCreation,
            typeof(Logger), nameof(Logger.AddTracePointCommand))]
        public string? AddTraceLog { get; }

        /// <summary>
        /// This is forwarded to the dispatcher as -listTraceLogs with an empty payload and needs no
        /// arguments.
        /// </summary>
        [Option("-listTraceLogs|--list-trace-logs", "Lists all active trace points.", CommandOptionType.NoValue)]
        [BrokerCommand("ListTraceLogs", OperationType.LogManagementRead,
            typeof(Logger), nameof(Logger.ListTracePoints),
            MutatesState = false)]
        public bool IsListTraces { get; }

        /// <summary>
        /// This is handled in-process: the value goes straight to Logger.RemoveTracePoint, and the
        /// returned text is sent as the reply. No success flag is passed, so the reply always uses
        /// SendMqttCommandReply's default of true.
        /// </summary>
        [Option("-removeTraceLog|--remove-trace-log", "Removes a specific trace point by its MQTT topic.", CommandOptionType.SingleValue)]
        [BrokerCommand("RemoveTraceLog", OperationType.LogManagementRemove,
            typeof(Logger), nameof(Logger.RemoveTracePoint))]
        public string? RemoveTrace { get; }

        /// <summary>
        /// This calls Logger.RemoveAllTracePoints directly and replies with its returned text,
        /// marked as success by the default flag.
        /// </summary>
        [Option("-removeAllTraceLogs|--remove-all-trace-logs", "Removes all active trace log points.", CommandOptionType.NoValue)]
        [BrokerCommand("RemoveAllTraceLogs", OperationType.LogManagementRemove, typeof(Logger), nameof(Logger.RemoveAllTracePoints))]
        public bool IsRemoveAllTraces { get; }

        /// <summary>
        /// This is a bool flag, and the LoT definition travels in Argument0. OnExecuteAsync sends
        /// that text to -addRule, or to -validateLot when --dryRun is also set, so a dry run
        /// returns diagnostics instead of deploying the rule.
        /// </summary>
        [Option("-addRule|--add-rule",
            Description =
                "Add a new LoT permission rule. Call broker.load_skill('lot-rules') first for correct syntax. Rules control MQTT topic access with ALLOW/DENY based on user identity, permissions, and topic patterns.")]
        [BrokerCommand("AddRule", OperationType.RuleManagementCreation,
            typeof(PermissionRules), nameof(PermissionRules.AddRule))]
        public bool isAddRule { get; }

        /// <summary>
        /// Empty or missing values fail the IsNullOrEmpty check and fall through to later branches.
        /// Otherwise the payload is the option value, a space, then Argument0.
        /// </summary>
        [Option("-removeRule|--remove-rule", CommandOptionType.SingleValue,
            Description = "Remove an existing permission rule from the broker by name. The rule is immediately deactivated.")]
        [BrokerCommand("RemoveRule", OperationType.RuleManagementRemove,
            typeof(PermissionRules), nameof(PermissionRules.RemoveRule))]
        public string? isRemoveRule { get; }

        /// <summary>
        /// This is forwarded as -removeAllProjectRules with an empty payload. Which rules count as
        /// project-owned is decided by the dispatched handler.
        /// </summary>
        [Option("-removeAllProjectRules|--remove-all-project-rules", CommandOptionType.NoValue,
            Description = "Removes all permission rules owned by the active project. Built-in and operator custom rules are preserved.")]
        [BrokerCommand("RemoveAllProjectRules", OperationType.RuleManagementRemove,
            typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.RemoveAllProjectRules))]
        public bool isRemoveAllProjectRules { get; }

        /// <summary>
        /// This is forwarded as -restoreRules with an empty payload. The permission requirement in
        /// the description is enforced by the handler, not in this class.
        /// </summary>
        [Option("-restoreRules|--restore-rules", CommandOptionType.NoValue,
            Description = "Restores the three seeded permission rules (AllowPublishTopic, AllowSubscribeTopic, AllowConnect) to their shipped definitions. Requires root or AllowedSystemConfiguration.")]
        [BrokerCommand("RestoreRules", OperationType.SystemConfiguration,
            typeof(PermissionRules), nameof(PermissionRules.RestoreSeedRules))]
        public bool isRestoreRules { get; }

        /// <summary>
        /// All four spellings set the same bool. OnExecuteAsync sends Argument0 under the verb
        /// -addRoute, whichever spelling was used, or under -validateLot when --dryRun is present.
        /// </summary>
        [Option("-addRoute|--add-route|-addConnector|--add-connector",
            Description =
                "Add a connector to the broker from LoT (DEFINE CONNECTOR or DEFINE ROUTE). Call broker.load_skill('lot-routes') first for correct syntax. Supported types: POSTGRESQL, MYSQL, MONGODB, OPENSEARCH, MODBUS_TCP, SIEMENS_S7, OPCUA, ETHERNETIP, REST_API, MCP, LLM, EMAIL, MQTT_BRIDGE, and more. Adding a connector that already exists updates it in place; agents bound to an LLM connector stay bound. Agents are not connectors: add them with -addAgent. Alias: -addRoute.")]
        [BrokerCommand("AddRoute", OperationType.RouteManagementCreation,
            typeof(RouteHandler), nameof(RouteHandler.AddRoute))]
        public bool isAddRoute { get; }

        /// <summary>
        /// The dispatch verb is always -removeRoute. The payload is the option value, a space, then
        /// Argument0.
        /// </summary>
        [Option("-removeRoute|--remove-route|-removeConnector|--remove-connector", CommandOptionType.SingleValue,
            Description =
                "Remove an existing connector from the broker by name. This stops the connector, disconnects from the external system, and removes all its events and mappings. Alias: -removeRoute.")]
        [BrokerCommand("RemoveRoute", OperationType.RouteManagementRemove,
            typeof(RouteHandler), nameof(RouteHandler.RemoveRoute))]
        public string? isRemoveRoute { get; }

        /// <summary>
        /// Only the option value is forwarded, under -disableRoute for all four spellings. In
        /// OnExecuteAsync this is checked after the agent toggles and before the action toggles.
        /// </summary>
        [Option("-disableRoute|--disable-route|-disableConnector|--disable-connector", CommandOptionType.SingleValue,
            Description =
                "Disable a connector by name without removing it: it is redeployed with DISABLE true, so it stays defined and listed but opens no connection and maps no topics (also across restarts). Undo with -enableConnector. Alias: -disableRoute.")]
        [BrokerCommand("DisableRoute", OperationType.RouteManagementCreation,
            typeof(RouteHandler), nameof(RouteHandler.DisableRoute))]
        public string? isDisableRoute { get; }

        /// <summary>
        /// Only the option value is forwarded, under -enableRoute for all four spellings.
        /// </summary>
        [Option("-enableRoute|--enable-route|-enableConnector|--enable-connector", CommandOptionType.SingleValue,
            Description =
                "Enable a connector disabled with DISABLE true (or -disableConnector): it is redeployed without the DISABLE line and starts. Alias: -enableRoute.")]
        [BrokerCommand("EnableRoute", OperationType.RouteManagementCreation,
            typeof(RouteHandler), nameof(RouteHandler.EnableRoute))]
        public string? isEnableRoute { get; }

        /// <summary>
        /// Argument0 carries the DEFINE AGENT block. Unlike the rule, connector, model and action
        /// branches, this branch does not consult --dryRun, so the block is always sent to
        /// -addAgent.
        /// </summary>
        [Option("-addAgent|--add-agent",
            Description =
                "Add an agent using a LoT DEFINE AGENT block: DEFINE AGENT <name> USES LLM CONNECTOR <llmConnector> WITH DEFAULT_USER \"<user>\" (USES LLM ROUTE also works), plus optional WITH / ADD TOOL clauses. The LLM connector must be a TYPE LLM connector. Adding an agent that already exists updates it in place and keeps its working memory. Agents are managed with -addAgent/-removeAgent/-listAgents, not the connector commands.")]
        [BrokerCommand("AddAgent", OperationType.AgentManagementCreation,
            typeof(RouteHandler), nameof(RouteHandler.AddAgent),
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp,
            ExclusionReason = "Creating an agent binds a DEFAULT_USER; agents authoring agents is create_lot target 'agent' (S1+), not a broker tool")]
        public bool isAddAgent { get; }

        /// <summary>
        /// The payload is the option value, a space, then Argument0. OnExecuteAsync tests this
        /// after the enable and disable checks, but it is a separate option, so the order does not
        /// change what a single-option command does.
        /// </summary>
        [Option("-removeAgent|--remove-agent", CommandOptionType.SingleValue,
            Description =
                "Remove an agent by name. This stops the agent, unregisters it from the agent bus, and deletes its definition.")]
        [BrokerCommand("RemoveAgent", OperationType.AgentManagementRemove,
            typeof(RouteHandler), nameof(RouteHandler.RemoveAgent),
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp,
            ExclusionReason = "Agent lifecycle is operator/MCP-managed; agents do not remove agents")]
        public string? isRemoveAgent { get; }

        /// <summary>
        /// Only the option value is forwarded, under -disableAgent.
        /// </summary>
        [Option("-disableAgent|--disable-agent", CommandOptionType.SingleValue,
            Description = "Disable an agent by name without removing it: it is redeployed with DISABLE true and does not start. Undo with -enableAgent.")]
        [BrokerCommand("DisableAgent", OperationType.AgentManagementCreation,
            typeof(RouteHandler), nameof(RouteHandler.DisableAgent),
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp,
            ExclusionReason = "Agent lifecycle is operator/MCP-managed; agents do not toggle agents")]
        public string? isDisableAgent { get; }

        /// <summary>
        /// Only the option value is forwarded, under -enableAgent.
        /// </summary>
        [Option("-enableAgent|--enable-agent", CommandOptionType.SingleValue,
            Description = "Enable an agent disabled with DISABLE true (or -disableAgent): it is redeployed without the DISABLE line and starts.")]
        [BrokerCommand("EnableAgent", OperationType.AgentManagementCreation,
            typeof(RouteHandler), nameof(RouteHandler.EnableAgent),
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp,
            ExclusionReason = "Agent lifecycle is operator/MCP-managed; agents do not toggle agents")]
        public string? isEnableAgent { get; }

        /// <summary>
        /// This is the one add command where --dryRun is not turned into -validateLot.
        /// OnExecuteAsync keeps the -addThing verb and puts "--dryRun " in front of Argument0, so
        /// the Thing handler itself decides how to produce the plan.
        /// </summary>
        [Option("-addThing|--add-thing", Description =
            "Add or update Things from LoT DEFINE THING blocks (templates and roots), as one unit. Each root expands to its child connectors, models, agents, actions, rules and panels, which are deployed, updated or removed together, or not at all. Lead with --dryRun to get the plan, each child's expanded LoT and every diagnostic without changing anything. Children are owned by their Thing: change them by redeploying the Thing.")]
        [BrokerCommand("AddThing", OperationType.ThingManagementCreation,
            typeof(ThingCommands), nameof(ThingCommands.AddThing),
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp,
            ExclusionReason = "Things are deployed from the CLI, MQTT or MCP; in-broker agents cannot author Things yet")]
        public bool isAddThing { get; }

        /// <summary>
        /// The payload is the option value, a space, then Argument0, sent under -removeThing.
        /// </summary>
        [Option("-removeThing|--remove-thing", CommandOptionType.SingleValue,
            Description = "Remove a Thing by name. A root's children are removed in reverse deploy order; a template can be removed only while no other Thing uses it.")]
        [BrokerCommand("RemoveThing", OperationType.ThingManagementRemove,
            typeof(ThingCommands), nameof(ThingCommands.RemoveThing),
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp,
            ExclusionReason = "Things are deployed from the CLI, MQTT or MCP; in-broker agents cannot author Things yet")]
        public string? isRemoveThing { get; }

        /// <summary>
        /// This is forwarded as -listThings with an empty payload.
        /// </summary>
        [Option("-listThings|--list-things", CommandOptionType.NoValue,
            Description = "Lists all Things as JSON: name, kind (root or template), template, the templates it uses, the Things that use it, child count and project.")]
        [BrokerCommand("ListThings", OperationType.CommandCall,
            typeof(ThingCommands), nameof(ThingCommands.ListThings),
            MutatesState = false)]
        public bool IsListThings { get; }

        /// <summary>
        /// Argument0 holds the model definition. It goes to -addModel, or to -validateLot when
        /// --dryRun is set.
        /// </summary>
        [Option("-addModel|--add-model",
            Description =
                "Add a new LoT model. Call broker.load_skill('lot-models') first for correct syntax. Models map MQTT topics to structured data schemas with typed fields (STRING, INT, DOUBLE, BOOL, ARRAY), triggers, and optional database storage.")]
        [BrokerCommand("AddModel", OperationType.ModelManagementCreation,
            typeof(ModelHandler), nameof(ModelHandler.AddModel))]
        public bool isAddModel { get; }

        /// <summary>
        /// The payload is the option value plus a space and Argument0. "-lotDiagnostic true" alone
        /// therefore reaches the dispatcher as "true " with a trailing space.
        /// </summary>
        [Option("-lotDiagnostic|--lot-diagnostic", CommandOptionType.SingleValue,
            Description = "Enables or disables global LOT diagnostic tracing. Usage: true | false")]
        [BrokerCommand("LotDiagnostic", OperationType.CommandCall,
            typeof(Helpers.Diagnostic), nameof(Helpers.Diagnostic.ChangeDiagnostic))]
        public string? isLotDiagnostic { get; }

        /// <summary>
        /// The payload is the option value, a space, then Argument0, sent under -removeModel.
        /// </summary>
        [Option("-removeModel|--remove-model", CommandOptionType.SingleValue,
            Description =
                "Remove an existing model from the broker by name. This stops any topic subscriptions and storage bindings associated with the model.")]
        [BrokerCommand("RemoveModel", OperationType.ModelManagementRemove,
            typeof(ModelHandler), nameof(ModelHandler.RemoveModel))]
        public string? isRemoveModel { get; }

        /// <summary>
        /// Argument0 holds the action definition. It goes to -addAction, or to -validateLot when
        /// --dryRun is set.
        /// </summary>
        [Option("-addAction|--add-action",
            Description =
                "Add a new LoT action to the broker. Call broker.load_skill('lot-actions') first for correct syntax. Actions automate logic triggered by MQTT topics (ON TOPIC), timers (ON EVERY), startup (ON START), or other actions (CALLED). SET uses quoted variable names with WITH, e.g. SET \"temp\" WITH PAYLOAD AS DOUBLE. Pass exactly ONE DEFINE ACTION block per call. To deploy multiple actions, call broker.add_action separately for each one - never bundle multiple DEFINE ACTION blocks into a single definition string. After each call, run broker.action_errors to verify it compiled before deploying the next one.")]
        [BrokerCommand("AddAction", OperationType.ActionManagementCreation,
            typeof(ActionHandler), nameof(ActionHandler.AddAction))]
        public bool isAddAction { get; }

        /// <summary>
        /// This flag is read only inside the add-rule, add-connector, add-model, add-action and
        /// add-thing branches. No branch checks it on its own, so a command with only --dryRun
        /// falls through OnExecuteAsync and sends no reply.
        /// </summary>
        [Option("--dryRun|--dry-run", CommandOptionType.NoValue,
            Description =
                "With -addAction, -addModel, -addConnector (or -addRoute), -addRule, or -addThing: return validation diagnostics and deploy nothing.")]
        public bool isDryRun { get; }

        /// <summary>
        /// Argument0 is forwarded unchanged to -validateLot. The same verb is the target of every
        /// --dryRun redirect except the one for Things.
        /// </summary>
        [Option("-validateLot|--validate-lot", CommandOptionType.NoValue,
            Description =
                "Validate a LoT snippet without deploying it. Pass one or more DEFINE blocks. Optional --isolated checks the snippet against itself only. Returns every syntax, resolve, compile, and lint diagnostic.")]
        [BrokerCommand("ValidateLot", OperationType.CommandCall,
            typeof(LOT.Validation.LotValidationCommands), nameof(LOT.Validation.LotValidationCommands.ValidateLot),
            MutatesState = false)]
        public bool isValidateLot { get; }

        /// <summary>
        /// All three spellings dispatch under the single verb -validateLotnb, with Argument0 as the
        /// payload.
        /// </summary>
        [Option("-validateLotnb|-validateNotebook|--validate-notebook", CommandOptionType.NoValue,
            Description =
                "Validate a .lotnb notebook without deploying it. Pass the notebook JSON, or --project <name> to validate a loaded project's notebooks. --isolated ignores live entities. Returns every diagnostic, with cell index and line.")]
        [BrokerCommand("ValidateNotebook", OperationType.CommandCall,
            typeof(LOT.Validation.LotValidationCommands), nameof(LOT.Validation.LotValidationCommands.ValidateNotebook),
            MutatesState = false)]
        public bool isValidateNotebook { get; }

        /// <summary>
        /// The payload is the option value, a space, then Argument0, sent under -removeAction.
        /// </summary>
        [Option("-removeAction|--remove-action", CommandOptionType.SingleValue,
            Description =
                "Remove an existing action from the broker by name. This stops any running timers or topic triggers associated with the action.")]
        [BrokerCommand("RemoveAction", OperationType.ActionManagementRemove,
            typeof(ActionHandler), nameof(ActionHandler.RemoveAction))]
        public string? isRemoveAction { get; }

        /// <summary>
        /// Only the option value is forwarded, under -disableAction.
        /// </summary>
        [Option("-disableAction|--disable-action", CommandOptionType.SingleValue,
            Description = "Disable an action by name without removing it: it is redeployed with DISABLE true, so it stays defined and listed but no trigger (topic, timer, ON START, client events) fires it and -runAction refuses it, also across restarts. Undo with -enableAction.")]
        [BrokerCommand("DisableAction", OperationType.ActionManagementCreation,
            typeof(ActionHandler), nameof(ActionHandler.DisableAction))]
        public string? isDisableAction { get; }

        /// <summary>
        /// Only the option value is forwarded, under -enableAction.
        /// </summary>
        [Option("-enableAction|--enable-action", CommandOptionType.SingleValue,
            Description = "Enable an action disabled with DISABLE true (or -disableAction): it is redeployed without the DISABLE line and its triggers fire again.")]
        [BrokerCommand("EnableAction", OperationType.ActionManagementCreation,
            typeof(ActionHandler), nameof(ActionHandler.EnableAction))]
        public string? isEnableAction { get; }

        /// <summary>
        /// The payload is the option value, a space, then Argument0. For example, "-actionTrace
        /// remove a1" reaches the dispatcher as "remove a1", while "-actionTrace all" arrives as
        /// "all ".
        /// </summary>
        [Option("-actionTrace|--action-trace", CommandOptionType.SingleValue,
            Description = "Enable/disable action trace. Usage: <actionName>, all, off, remove <actionName>")]
        [BrokerCommand("ActionTrace", OperationType.CommandCall,
            typeof(Helpers.ActionTracer), nameof(Helpers.ActionTracer.ChangeTrace))]
        public string? isActionTrace { get; }

        /// <summary>
        /// The action name comes from the option value and the payload from Argument0, joined with
        /// one space. For example, "-runAction a1 {x}" is dispatched as "a1 {x}".
        /// </summary>
        [Option("-runAction|--run-action", CommandOptionType.SingleValue,
            Description = "Runs a action event/function.")]
        [BrokerCommand("RunAction", OperationType.ActionManagementRun,
            typeof(ActionHandler), nameof(ActionHandler.RunAction))]
        public string? isRunAction { get; }  // Format: actionname<payload>

        /// <summary>
        /// Before parsing, Main glues the third argument slot onto the second with no separator, so
        /// a script body split across two slots is rejoined. OnExecuteAsync then forwards Argument0
        /// to -addPython unchanged.
        /// </summary>
        [Option("-addPython|--add-python", Description =
            "Adds or updates a Python script. Usage: -addPython <name> <code>")]
        [BrokerCommand("AddPython", OperationType.ActionManagementCreation,
            typeof(PythonExecutor), nameof(PythonExecutor.AddPython))]
        public bool isAddPython { get; }

        /// <summary>
        /// Only the option value is forwarded, under -removePython.
        /// </summary>
        [Option("-removePython|--remove-python", CommandOptionType.SingleValue, Description =
            "Removes a Python script by name.")]
        [BrokerCommand("RemovePythonCode", OperationType.ActionManagementRemove,
            typeof(PythonExecutor), nameof(PythonExecutor.RemovePython))]
        public string? isRemovePython { get; }

        /// <summary>
        /// Only the option value, the package name, is forwarded, under -installPythonPackage.
        /// </summary>
        [Option("-installPythonPackage|--install-python-package", CommandOptionType.SingleValue, Description =
            "Installs a Python package using pip.")]
        [BrokerCommand("InstallPythonPackage", OperationType.ActionManagementCreation,
            typeof(PythonExecutor), nameof(PythonExecutor.InstallPythonPackageCommand))]
        public string? isInstallPythonPackage { get; }

        /// <summary>
        /// The BrokerCommand name differs from the dispatch verb. OnExecuteAsync sends
        /// -listPythonPackages with an empty payload.
        /// </summary>
        [Option("-listPythonPackages|--list-python-packages", CommandOptionType.NoValue, Description =
            "Lists all installed Python packages.")]
        [BrokerCommand("GetInstalledPythonPackages", OperationType.ActionManagementCreation,
            typeof(PythonExecutor), nameof(PythonExecutor.GetInstalledPythonPackages))]
        public bool isListPythonPackages { get; }

        /// <summary>
        /// This is forwarded as -removeAllPythonScripts with an empty payload.
        /// </summary>
        [Option("-removeAllPythonScripts|--remove-all-python-scripts", CommandOptionType.NoValue, Description =
            "Removes all Python scripts.")]
        [BrokerCommand("RemoveAllPythonScripts", OperationType.ActionManagementRemove,
            typeof(PythonExecutor), nameof(PythonExecutor.RemoveAllPythonScripts))]
        public bool isRemoveAllPythonScripts { get; }

        // VoT Themes
        [Option("-addTheme|--add-theme", Description =
            "Adds or updates a THEME definition. Usage: -addTheme <code>")]
        [BrokerCommand("AddTheme", OperationType.ActionManagementCreation,
            typeof(ThemeHandler), nameof(ThemeHandler.AddTheme))]
        public bool isAddTheme { get; }

        /// <summary>
        /// Only the option value is forwarded, under -removeTheme.
        /// </summary>
        [Option("-removeTheme|--remove-theme", CommandOptionType.SingleValue, Description =
            "Removes a THEME definition by name.")]
        [BrokerCommand("RemoveTheme", OperationType.ActionManagementRemove,
            typeof(ThemeHandler), nameof(ThemeHandler.RemoveTheme))]
        public string? isRemoveTheme { get; }

        /// <summary>
        /// This is forwarded as -removeAllThemes with an empty payload.
        /// </summary>
        [Option("-removeAllThemes|--remove-all-themes", CommandOptionType.NoValue, Description =
            "Removes all THEME definitions.")]
        [BrokerCommand("RemoveAllThemes", OperationType.ActionManagementRemove,
            typeof(ThemeHandler), nameof(ThemeHandler.RemoveAllThemes))]
        public bool isRemoveAllThemes { get; }

        /// <summary>
        /// This is forwarded as -listThemes with an empty payload. The themes are published by the
        /// handler, not in the command reply built here.
        /// </summary>
        [Option("-listThemes|--list-themes", CommandOptionType.NoValue, Description =
            "Lists all themes by publishing to $SYS/Calrorel/VoT/Themes/.")]
        [BrokerCommand("ListThemes", OperationType.CommandCall,
            typeof(ThemeHandler), nameof(ThemeHandler.ListThemes))]
        public bool isListThemes { get; }

        // VoT Panels
        [Option("-addPanel|--add-panel|-addVisu|--add-visu", Description =
            "Adds or updates a PANEL/Visu definition. Usage: -addVisu DEFINE PANEL ...")]
        [BrokerCommand("AddPanel", OperationType.ActionManagementCreation,
            typeof(VisusHandler), nameof(VisusHandler.AddVisu))]
        public bool isAddPanel { get; }

        /// <summary>
        /// All four spellings dispatch under -removePanel with the option value as the payload.
        /// </summary>
        [Option("-removePanel|--remove-panel|-removeVisu|--remove-visu", CommandOptionType.SingleValue, Description =
            "Removes a PANEL/Visu definition by name.")]
        [BrokerCommand("RemovePanel", OperationType.ActionManagementRemove,
            typeof(VisusHandler), nameof(VisusHandler.RemoveVisu))]
        public string? isRemovePanel { get; }

        /// <summary>
        /// All four spellings dispatch under -listPanels with an empty payload.
        /// </summary>
        [Option("-listPanels|--list-panels|-listVisu|--list-visu", CommandOptionType.NoValue, Description =
            "Lists all panels by publishing to $SYS/Calrorel/VoT/Panels/.")]
        [BrokerCommand("ListPanels", OperationType.CommandCall,
            typeof(VisusHandler), nameof(VisusHandler.ListPanels))]
        public bool isListPanels { get; }

        /// <summary>
        /// All four spellings dispatch under -panelCode with the panel name as the payload.
        /// </summary>
        [Option("-panelCode|--panel-code|-visuCode|--visu-code", CommandOptionType.SingleValue, Description =
            "Gets the LoTV source code of a deployed panel by name.")]
        [BrokerCommand("GetPanelCode", OperationType.CommandCall,
            typeof(VisusHandler), nameof(VisusHandler.GetVisuCode))]
        public string? isPanelCode { get; }

        /// <summary>
        /// The name comes from the option value and the state from Argument0. For example,
        /// "-updateVisuState p1 PUBLISHED" sends "p1 PUBLISHED". With no Argument0 only the name is
        /// sent, with no trailing space.
        /// </summary>
        [Option("-updateVisuState|--update-visu-state", CommandOptionType.SingleValue, Description =
            "Change panel lifecycle state. Usage: -updateVisuState <name> <DRAFT|PUBLISHED|ARCHIVED>")]
        [BrokerCommand("UpdateVisuState", OperationType.ActionManagementCreation,
            typeof(VisusHandler), nameof(VisusHandler.UpdateVisuStateCommand))]
        public string? isUpdateVisuState { get; }

        /// <summary>
        /// Main joins a lot64 value that arrived in two slots into one argument before parsing.
        /// OnExecuteAsync forwards the whole value, prefix included, to -addVisuFile.
        /// </summary>
        [Option("-addVisuFile|--add-visu-file", CommandOptionType.SingleValue, Description =
            "Deploys all DEFINE PANEL blocks from a .lot file. Pass content as lot64:<base64>. Usage: -addVisuFile lot64:<base64>")]
        [BrokerCommand("AddVisuFile", OperationType.ActionManagementCreation,
            typeof(VisusHandler), nameof(VisusHandler.AddVisuFile))]
        public string? isAddVisuFile { get; }

        /// <summary>
        /// This is forwarded as -refreshVisu with an empty payload.
        /// </summary>
        [Option("-refreshVisu|--refresh-visu", CommandOptionType.NoValue, Description =
            "Recompiles all panels and republishes $Visu retained topics and $Visu/Catalog to every connected client.")]
        [BrokerCommand("RefreshVisu", OperationType.CommandCall,
            typeof(VisusHandler), nameof(VisusHandler.RefreshVisu))]
        public bool isRefreshVisu { get; }

        // Project Management
        [Option("-addProject|--add-project", CommandOptionType.SingleValue, Description =
            "Adds a project from git URL, local folder, .zip path, or zip64:<base64>. Optional arg: branch (git), folder name, load, or \"name load\". Usage: -addProject <url|path|zip|zip64:...> [branch|name|load]")]
        [BrokerCommand("AddProject", OperationType.SystemConfiguration,
            typeof(ProjectManager), nameof(ProjectManager.AddProject))]
        public string? isAddProject { get; }

        /// <summary>
        /// The payload is the option value, plus a space and Argument0 when Argument0 is not null.
        /// The project-management branches all use this null check rather than IsNullOrEmpty.
        /// </summary>
        [Option("-removeProject|--remove-project", CommandOptionType.SingleValue, Description =
            "Removes a project by name.")]
        [BrokerCommand("RemoveProject", OperationType.SystemConfiguration,
            typeof(ProjectManager), nameof(ProjectManager.RemoveProject))]
        public string? isRemoveProject { get; }

        /// <summary>
        /// The payload follows the same null check: the option value, plus a space and Argument0
        /// when present.
        /// </summary>
        [Option("-loadProject|--load-project", CommandOptionType.SingleValue, Description =
            "Loads a project by name, replacing current entities.")]
        [BrokerCommand("LoadProject", OperationType.SystemConfiguration,
            typeof(ProjectManager), nameof(ProjectManager.LoadProject))]
        public string? isLoadProject { get; }

        /// <summary>
        /// This is forwarded as -unloadProject with an empty payload.
        /// </summary>
        [Option("-unloadProject|--unload-project", CommandOptionType.NoValue, Description =
            "Unloads the active project.")]
        [BrokerCommand("UnloadProject", OperationType.SystemConfiguration,
            typeof(ProjectManager), nameof(ProjectManager.UnloadProject))]
        public bool isUnloadProject { get; }

        /// <summary>
        /// This is forwarded as -listProjects with an empty payload.
        /// </summary>
        [Option("-listProjects|--list-projects", CommandOptionType.NoValue, Description =
            "Lists all available projects.")]
        [BrokerCommand("ListProjects", OperationType.CommandCall,
            typeof(ProjectManager), nameof(ProjectManager.ListProjects))]
        public bool isListProjects { get; }

        /// <summary>
        /// This is forwarded as -listEntities with an empty payload.
        /// </summary>
        [Option("-listEntities|--list-entities", CommandOptionType.NoValue, Description =
            "Lists the currently loaded entity manifest (read-only, no re-deploy).")]
        [BrokerCommand("ListEntities", OperationType.CommandCall,
            typeof(ProjectManager), nameof(ProjectManager.ListEntities),
            MutatesState = false)]
        public bool isListEntities { get; }

        /// <summary>
        /// The payload is the project name plus a space and Argument0 when present. The export
        /// itself is published by the handler.
        /// </summary>
        [Option("-getProject|--get-project", CommandOptionType.SingleValue, Description =
            "Exports a project as a zip (base64) published on $SYS/Calrorel/Projects/<name>/download. Usage: -getProject <project-name>")]
        [BrokerCommand("GetProject", OperationType.CommandCall,
            typeof(ProjectManager), nameof(ProjectManager.GetProject))]
        public string? isGetProject { get; }

        /// <summary>
        /// The source comes from the option value and the new name from Argument0. For example,
        /// "-duplicateProject p1 p2" is dispatched as "p1 p2".
        /// </summary>
        [Option("-duplicateProject|--duplicate-project", CommandOptionType.SingleValue, Description =
            "Duplicates a project. Usage: -duplicateProject <source> <newName>")]
        [BrokerCommand("DuplicateProject", OperationType.SystemConfiguration,
            typeof(ProjectManager), nameof(ProjectManager.DuplicateProject))]
        public string? isDuplicateProject { get; }

        /// <summary>
        /// The project comes from the option value and the ref from Argument0, joined with one
        /// space when Argument0 is present.
        /// </summary>
        [Option("-projectCheckout|--project-checkout", CommandOptionType.SingleValue, Description =
            "Checks out a branch/tag/commit in a project. Usage: -projectCheckout <project> <ref>")]
        [BrokerCommand("ProjectCheckout", OperationType.SystemConfiguration,
            typeof(ProjectManager), nameof(ProjectManager.ProjectCheckout))]
        public string? isProjectCheckout { get; }

        /// <summary>
        /// The payload is the project name plus a space and Argument0 when present.
        /// </summary>
        [Option("-projectPull|--project-pull", CommandOptionType.SingleValue, Description =
            "Pulls latest changes for a project.")]
        [BrokerCommand("ProjectPull", OperationType.SystemConfiguration,
            typeof(ProjectManager), nameof(ProjectManager.ProjectPull))]
        public string? isProjectPull { get; }

        /// <summary>
        /// The payload is the project name plus a space and Argument0 when present.
        /// </summary>
        [Option("-projectPush|--project-push", CommandOptionType.SingleValue, Description =
            "Pushes committed changes for a project to its remote.")]
        [BrokerCommand("ProjectPush", OperationType.SystemConfiguration,
            typeof(ProjectManager), nameof(ProjectManager.ProjectPush))]
        public string? isProjectPush { get; }

        /// <summary>
        /// The payload is the project name plus a space and Argument0 when present.
        /// </summary>
        [Option("-projectStatus|--project-status", CommandOptionType.SingleValue, Description =
            "Shows git status for a project.")]
        [BrokerCommand("ProjectStatus", OperationType.CommandCall,
            typeof(ProjectManager), nameof(ProjectManager.ProjectStatus))]
        public string? isProjectStatus { get; }

        /// <summary>
        /// The payload is the project name plus a space and Argument0 when present.
        /// </summary>
        [Option("-projectManifest|--project-manifest", CommandOptionType.SingleValue, Description =
            "Shows the stored-bytes content manifest for a project.")]
        [BrokerCommand("ProjectManifest", OperationType.CommandCall,
            typeof(ProjectManager), nameof(ProjectManager.ProjectManifest))]
        public string? isProjectManifest { get; }

        [Option("--project", CommandOptionType.SingleValue, Description =
            "Startup: load project from git URL or local path.")]
        public string? StartupProject { get; }

        [Option("--branch", CommandOptionType.SingleValue, Description =
            "Startup: branch/tag to checkout when loading a project.")]
        public string? StartupBranch { get; }

        /// <summary>
        /// Although this is a NoValue option, OnExecuteAsync forwards Argument0 as the payload
        /// rather than an empty string, so it may be null.
        /// </summary>
        [Option("-removeAllModels|--remove-all-models", "Removes all Models.", CommandOptionType.NoValue)]
        [BrokerCommand("RemoveAllModels", OperationType.ModelManagementRemove,
            typeof(ModelHandler), nameof(ModelHandler.RemoveAllModels))]
        public bool isRemoveAllModels { get; }

        /// <summary>
        /// Like -removeAllModels, Argument0 is forwarded as the payload, null when no positional
        /// token follows.
        /// </summary>
        [Option("-removeAllActions|--remove-all-actions", "Removes all Actions.", CommandOptionType.NoValue)]
        [BrokerCommand("RemoveAllActions", OperationType.ActionManagementRemove,
            typeof(ActionHandler), nameof(ActionHandler.RemoveAllActions))]
        public bool isRemoveAllActions { get; }

        /// <summary>
        /// All four spellings dispatch under -removeAllRoutes, with Argument0 as the payload.
        /// </summary>
        [Option("-removeAllRoutes|--remove-all-routes|-removeAllConnectors|--remove-all-connectors",
            "Removes all connectors. Agents are kept; remove them with -removeAgent. Alias: -removeAllRoutes.",
            CommandOptionType.NoValue)]
        [BrokerCommand("RemoveAllRoutes", OperationType.RouteManagementRemove,
            typeof(RouteHandler), nameof(RouteHandler.RemoveAllRoutes))]
        public bool isRemoveAllRoutes { get; }

        /// <summary>
        /// This is forwarded as -getPendingStatus with an empty payload.
        /// </summary>
        [Option("-getPendingStatus|--get-pending-status", "Gets the status of all pending models and actions.",
            CommandOptionType.NoValue)]
        [BrokerCommand("GetPendingStatus", OperationType.CommandCall,
            typeof(Models.DependencyManager), nameof(Models.DependencyManager.GetPendingStatusCommand))]
        public bool isGetPendingStatus { get; }

        /// <summary>
        /// This has no Option attribute. Only the packet-trace branch reads it, and that branch
        /// treats null as an empty array.
        /// </summary>
        public string[]? RemainingArguments { get; }

        /// <summary>
        /// This holds the first token that is not consumed as an option value. Depending on the
        /// option, it is the password, the LoT definition, a second name, or the action payload.
        /// Branches that need two values join it after the option value.
        /// </summary>
        [Argument(0, Description = "The argument zero")]
        public string? Argument0 { get; }

        /// <summary>
        /// The value, either a license or a path, is forwarded unchanged to -loadLicense when it is
        /// non-empty.
        /// </summary>
        [Option("-loadLicense|--load-license",
            Description =
                "Installs a signed license (compact JWS): the license itself, or a path to a file holding one.")]
        [BrokerCommand("LoadLicense", OperationType.CommandCall,
            typeof(LicenseManager), nameof(LicenseManager.LoadAndValidateLicense),
            Surfaces = CommandSurfaces.Cli,
            ExclusionReason = "Licensing lifecycle — operator/HMI action over $SYS/Calrorel/Command, not an AI capability",
            MutatesState = false)]
        public string? LoadLicenseFile { get; set; }

        /// <summary>
        /// A non-empty activation code is forwarded unchanged to -activateLicense.
        /// </summary>
        [Option("-activateLicense|--activate-license",
            Description =
                "Licenses this running broker with an activation code. Applies immediately; no restart.")]
        [BrokerCommand("ActivateLicense", OperationType.SystemConfiguration,
            typeof(LicenseManager), nameof(LicenseManager.ActivateWithCode),
            Surfaces = CommandSurfaces.Cli,
            ExclusionReason = "Licensing lifecycle — operator/HMI action over $SYS/Calrorel/Command, not an AI capability",
            MutatesState = false)]
        public string? ActivationCode { get; set; }

        /// <summary>
        /// This is forwarded as -refreshLicense with an empty payload.
        /// </summary>
        [Option("-refreshLicense|--refresh-license", CommandOptionType.NoValue,
            Description = "Forces one online lease refresh instead of waiting for the 24h timer.")]
        [BrokerCommand("RefreshLicense", OperationType.CommandCall,
            typeof(LicenseManager), nameof(LicenseManager.RefreshLicenseNow),
            Surfaces = CommandSurfaces.Cli,
            ExclusionReason = "Licensing lifecycle — operator/HMI action over $SYS/Calrorel/Command, not an AI capability",
            MutatesState = false)]
        public bool IsRefreshLicense { get; }

        /// <summary>
        /// A non-empty token is forwarded unchanged to -enroll.
        /// </summary>
        [Option("-enroll|--enroll",
            Description = "Enrolls this running broker into a Calrorel organization. Exchanges immediately and reports to the portal; no restart.")]
        [BrokerCommand("Enroll", OperationType.CommandCall,
            typeof(EnrollmentWatcher), nameof(EnrollmentWatcher.StageEnrollmentToken),
            Surfaces = CommandSurfaces.Cli,
            ExclusionReason = "Enrollment lifecycle — operator/HMI action over $SYS/Calrorel/Command, not an AI capability",
            MutatesState = false)]
        public string? EnrollToken { get; set; }

        /// <summary>
        /// This is forwarded as -connectionStatus with an empty payload.
        /// </summary>
        [Option("-connectionStatus|--connection-status", CommandOptionType.NoValue,
            Description = "Shows the status of all database connections and their recovery patterns.")]
        [BrokerCommand("ConnectionStatus", OperationType.CommandCall,
            typeof(RouteHandler), nameof(RouteHandler.GetConnectionStatus))]
        public bool IsConnectionStatus { get; }

        /// <summary>
        /// All four spellings dispatch under -listRoutes with an empty payload.
        /// </summary>
        [Option("-listRoutes|--list-routes|-listConnectors|--list-connectors",
            "Lists all registered connectors with their name and type. Alias: -listRoutes.",
            CommandOptionType.NoValue)]
        [BrokerCommand("ListRoutes", OperationType.CommandCall,
            typeof(RouteHandler), nameof(RouteHandler.ListRoutes))]
        public bool IsListRoutes { get; }

        /// <summary>
        /// This is forwarded as -listAgents with an empty payload.
        /// </summary>
        [Option("-listAgents|--list-agents", "Lists all agents with their name, LLM connector, status (online or offline) and description.",
            CommandOptionType.NoValue)]
        [BrokerCommand("ListAgents", OperationType.CommandCall,
            typeof(RouteHandler), nameof(RouteHandler.ListAgents),
            MutatesState = false)]
        public bool IsListAgents { get; }

        /// <summary>
        /// The connector type or app code from the option value is forwarded under -routeCode,
        /// whichever spelling was used.
        /// </summary>
        [Option("-routeCode|--route-code|-connectorCode|--connector-code", CommandOptionType.SingleValue, Description =
            "Gets the template code for a connector type, or for a REST API app by its app code, with parameter metadata. Alias: -routeCode.")]
        [BrokerCommand("GetRouteTemplate", OperationType.CommandCall,
            typeof(RouteHandler), nameof(RouteHandler.GetRouteTemplate))]
        public string? IsRouteCode { get; }

        /// <summary>
        /// The connector name is forwarded under -checkRouteConnection. Any JSON status comes from
        /// the handler.
        /// </summary>
        [Option("-checkRouteConnection|--check-route-connection|-checkConnectorConnection|--check-connector-connection", CommandOptionType.SingleValue, Description =
            "Tests the connection of a connector by name and returns status in JSON format. Alias: -checkRouteConnection.")]
        [BrokerCommand("CheckRouteConnection", OperationType.CommandCall,
            typeof(RouteHandler), nameof(RouteHandler.CheckRouteConnection))]
        public string? IsCheckRouteConnection { get; }

        /// <summary>
        /// The cert64 value is forwarded whole under -routeCertificates. Decoding happens in the
        /// handler.
        /// </summary>
        [Option("-routeCertificates|--route-certificates|-connectorCertificates|--connector-certificates", CommandOptionType.SingleValue, Description =
            "Manage a connector's PKI certificates. Value is a base64 JSON request prefixed 'cert64:' (op=stores/list/inspect/trust/delete/export/import). Alias: -routeCertificates.")]
        [BrokerCommand("RouteCertificates", OperationType.CommandCall,
            typeof(Routes.CertificateHandler), nameof(Routes.CertificateHandler.RouteCertificates))]
        public string? IsRouteCertificates { get; }

        /// <summary>
        /// The cert64 value is forwarded whole under -brokerCertificates. The attribute limits the
        /// command to the CLI surface.
        /// </summary>
        [Option("-brokerCertificates|--broker-certificates", CommandOptionType.SingleValue, Description =
            "Manage the broker's TLS server certificate, Root CA and client certificate storage path (mTLS trust store). Value is a base64 JSON request prefixed 'cert64:' (op=overview/list/import/revoke/export/setSettings/replaceServer/replaceRootCa/exportServer/exportRootCa).")]
        [BrokerCommand("BrokerCertificates", OperationType.SystemConfiguration,
            typeof(BrokerCertificateHandler), nameof(BrokerCertificateHandler.BrokerCertificates),
            Surfaces = CommandSurfaces.Cli,
            ExclusionReason = "Carries certificate/private-key bytes and PKCS#12 passphrases; HUB-only operator surface, not for agents or MCP tools.")]
        public string? IsBrokerCertificates { get; }

        /// <summary>
        /// This is forwarded as -listTemplates with an empty payload.
        /// </summary>
        [Option("-listTemplates|--list-templates", CommandOptionType.NoValue, Description =
            "Lists all available connector templates and REST API apps with metadata in JSON format.")]
        [BrokerCommand("ListTemplates", OperationType.CommandCall,
            typeof(RouteHandler), nameof(RouteHandler.GetAllRouteTemplatesJson))]
        public bool IsListTemplates { get; }

        /// <summary>
        /// OnExecuteAsync tests this with a null check rather than IsNullOrEmpty, so an empty value
        /// still runs discovery with an empty override payload.
        /// </summary>
        [Option("-discoverAIProviders|--discover-ai-providers", CommandOptionType.SingleValue, Description =
            "Probes all LLM providers (Ollama, OpenAI, Mistral, Anthropic) for reachability and available models. " +
            "API keys are read from secrets/env vars (OPENAI_API_KEY, MISTRAL_API_KEY, ANTHROPIC_API_KEY, OLLAMA_HOST). " +
            "Optional JSON argument overrides: {\"ollamaUrl\":\"...\",\"openaiKey\":\"...\",\"mistralKey\":\"...\",\"anthropicKey\":\"...\"}. " +
            "Results published to $SYS/Calrorel/AI/Providers (retained).")]
        [BrokerCommand("DiscoverAIProviders", OperationType.CommandCall,
            typeof(Routes.AI.LlmProviderDiscovery), nameof(Routes.AI.LlmProviderDiscovery.DiscoverProviders))]
        public string? IsDiscoverAIProviders { get; }

        // Environment management
        [Option("-setEnv|--set-env", CommandOptionType.SingleValue, Description =
            "Sets an environment variable. Format: NAME=value")]
        [BrokerCommand("SetEnv", OperationType.SystemConfiguration,
            typeof(Station.EnvManager), nameof(Station.EnvManager.SetEnvCommand))]
        public string? IsSetEnv { get; }

        /// <summary>
        /// Only the variable name from the option value is forwarded, under -removeEnv.
        /// </summary>
        [Option("-removeEnv|--remove-env", CommandOptionType.SingleValue, Description =
            "Removes an environment variable by name.")]
        [BrokerCommand("RemoveEnv", OperationType.SystemConfiguration,
            typeof(Station.EnvManager), nameof(Station.EnvManager.RemoveEnvCommand))]
        public string? IsRemoveEnv { get; }

        /// <summary>
        /// This is forwarded as -listEnv with an empty payload.
        /// </summary>
        [Option("-listEnv|--list-env", CommandOptionType.NoValue, Description =
            "Lists all managed environment variables.")]
        [BrokerCommand("ListEnv", OperationType.CommandCall,
            typeof(Station.EnvManager), nameof(Station.EnvManager.ListEnvCommand))]
        public bool IsListEnv { get; }

        // Secrets management
        [Option("-setSecret|--set-secret", CommandOptionType.SingleValue, Description =
            "Sets a secret (encrypted). Format: NAME=value")]
        [BrokerCommand("SetSecret", OperationType.SystemConfiguration,
            typeof(Station.EnvManager), nameof(Station.EnvManager.SetSecretCommand))]
        public string? IsSetSecret { get; }

        /// <summary>
        /// Only the secret name is forwarded, under -removeSecret.
        /// </summary>
        [Option("-removeSecret|--remove-secret", CommandOptionType.SingleValue, Description =
            "Removes a secret by name.")]
        [BrokerCommand("RemoveSecret", OperationType.SystemConfiguration,
            typeof(Station.EnvManager), nameof(Station.EnvManager.RemoveSecretCommand))]
        public string? IsRemoveSecret { get; }

        /// <summary>
        /// This is forwarded as -listSecrets with an empty payload.
        /// </summary>
        [Option("-listSecrets|--list-secrets", CommandOptionType.NoValue, Description =
            "Lists all secret names (values are not shown).")]
        [BrokerCommand("ListSecrets", OperationType.CommandCall,
            typeof(Station.EnvManager), nameof(Station.EnvManager.ListSecretsCommand))]
        public bool IsListSecrets { get; }

        // Audit logging
        [Option("-auditStatus|--audit-status", CommandOptionType.NoValue, Description =
            "Shows audit configuration and statistics.")]
        [BrokerCommand("AuditStatus", OperationType.CommandCall,
            typeof(Station.AuditCommands), nameof(Station.AuditCommands.AuditStatusCommand))]
        public bool IsAuditStatus { get; }

        /// <summary>
        /// The date and the optional filter are joined with a pipe. For example, "-auditQuery
        /// &lt;date&gt; --audit-filter operationName=UserLogin" is dispatched as
        /// "&lt;date&gt;|operationName=UserLogin". With no filter only the date is sent.
        /// </summary>
        [Option("-auditQuery|--audit-query", CommandOptionType.SingleValue, Description =
            "Query audit records for a date (YYYY-MM-DD). Use with --audit-filter for filtering.")]
        [BrokerCommand("AuditQuery", OperationType.SystemConfiguration,
            typeof(Station.AuditCommands), nameof(Station.AuditCommands.AuditQueryCommand))]
        public string? IsAuditQuery { get; }

        /// <summary>
        /// No branch in OnExecuteAsync runs on this option alone. Its value is read only when
        /// -auditQuery is set, and is then appended after a pipe.
        /// </summary>
        [Option("-auditFilter|--audit-filter", CommandOptionType.SingleValue, Description =
            "Filter for audit query. Format: field=value (e.g., operationName=UserLogin)")]
        [BrokerCommand("AuditFilter", OperationType.SystemConfiguration,
            typeof(Station.AuditEncryption), nameof(Station.AuditEncryption.QueryAuditRecords),
            Surfaces = CommandSurfaces.Cli,
            ExclusionReason = "CLI modifier for -auditQuery (field=value), not a standalone command",
            Dispatched = false)]
        public string? IsAuditFilter { get; }

        /// <summary>
        /// The export path is appended after a pipe when -auditExport is also given, so
        /// "&lt;date&gt;|&lt;path&gt;" reaches -decryptAudit.
        /// </summary>
        [Option("-decryptAudit|--decrypt-audit", CommandOptionType.SingleValue, Description =
            "Decrypt audit log for a date (YYYY-MM-DD). Requires CALROREL_AUDIT_KEY env var or audit.key file.")]
        [BrokerCommand("DecryptAudit", OperationType.SystemConfiguration,
            typeof(Station.AuditCommands), nameof(Station.AuditCommands.DecryptAuditCommand))]
        public string? IsDecryptAudit { get; }

        /// <summary>
        /// Like the audit filter, this is only a modifier. It is read inside the -decryptAudit
        /// branch and triggers nothing by itself.
        /// </summary>
        [Option("-auditExport|--audit-export", CommandOptionType.SingleValue, Description =
            "Export decrypted audit log to JSON file. Use with --decrypt-audit.")]
        [BrokerCommand("AuditExport", OperationType.SystemConfiguration,
            typeof(Station.AuditCommands), nameof(Station.AuditCommands.AuditExportCommand))]
        public string? IsAuditExport { get; }

        // Action usage analysis
        [Option("-checkActionUsage|--check-action-usage", CommandOptionType.NoValue, Description =
            "Reports which connectors and models each action is used by.")]
        [BrokerCommand("CheckActionUsage", OperationType.SystemConfiguration,
            typeof(Routes.RouteEventController), nameof(Routes.RouteEventController.GetActionUsageReport))]
        public bool isCheckActionUsage { get; }

        // Project loading from folder
        [Option("-loadFolder|--load-folder", CommandOptionType.SingleValue, Description =
            "Loads all LoT entities from a folder of .lot and .lotnb files.")]
        [BrokerCommand("LoadFolder", OperationType.ModelManagementCreation,
            typeof(Projects.FolderLoader), nameof(Projects.FolderLoader.LoadFolder))]
        public string? isLoadFolder { get; }

        // MQTT packet tracing
        [Option("-mqttPacketTrace|--mqtt-packet-trace", CommandOptionType.SingleValue, Description =
            "Enable/disable MQTT packet tracing for a client. Usage: <clientId>, off, status, remove <clientId>")]
        [BrokerCommand("MqttPacketTrace", OperationType.CommandCall,
            typeof(Helpers.PacketTraceController), nameof(Helpers.PacketTraceController.ChangeTrace))]
        public string? isMqttPacketTrace { get; }

        /// <summary>
        /// This is the MQTT entry point. publishTopic becomes the reply topic, user the requester,
        /// and requestId and clientId the correlation and caller values. The LoT paths finish
        /// before Main returns because they block on the dispatch. The CommandLineUtils path is
        /// started and not awaited, so its reply can arrive after Main has returned.
        /// </summary>
        public static void Main(string[] args, string publishTopic, string user, string? requestId = null,
            string? clientId = null)
        {
            // Remove empty strings
            args = args.Where(arg => !string.IsNullOrEmpty(arg)).ToArray();

            // Canonical LoT payload: first token is the verb
            if (args.Length > 0 && MqttCommandParser.IsLotValidateVerb(args[0]))
            {
                // The caller scope is opened before the dispatch and closed only after GetResult
                // returns, so the whole validation runs with this client as the caller.
                using (Commands.CommandCallerContext.Use(clientId))
                {
                    // Only args[1] becomes the payload. Any further tokens are not passed on this
                    // path, and a lone verb is sent with an empty payload.
                    Commands.LotCommandDispatcher
                        .DispatchAsync(args[0], args.Length > 1 ? args[1] : string.Empty, user, publishTopic,
                            requestId, clientId)
                        .ConfigureAwait(false).GetAwaiter().GetResult();
                }

                // Returning here skips all argument repair and the CommandLineUtils parse, because
                // the verb has already been handled.
                return;
            }

            // This needs at least three slots, a first slot equal to -addVisuFile ignoring case,
            // and a second slot starting with lot64:. That combination means the base64 body was
            // split across two slots.
            bool isAddVisuFile = args.Length >= 3 &&
                                 args[0].Equals("-addVisuFile", StringComparison.OrdinalIgnoreCase) &&
                                 args[1].StartsWith("lot64:", StringComparison.OrdinalIgnoreCase);
            if (isAddVisuFile)
            {
                // Merge "lot64:partA" + "partB..." -> "lot64:partApartB..." then normalize to 2 args
                args[1] = args[1] + args[2];
                // Rebuilding the array keeps only the verb and the joined payload, so any slot
                // after the third is dropped. For example, ["-addVisuFile","lot64:xx","yy"]
                // becomes ["-addVisuFile","lot64:xxyy"].
                args = new[] { args[0], args[1] };
            }

            // -addProject zip64: split the payload from trailing options
            if (args.Length >= 3 &&
                args[0].Equals("-addProject", StringComparison.OrdinalIgnoreCase) &&
                args[1].StartsWith("zip64:", StringComparison.OrdinalIgnoreCase))
            {
                // The third slot can hold the rest of the zip64 payload, trailing options, or
                // both, and the code below separates them.
                string tail = args[2];
                string zip64Arg;
                string trailOptions;
                // A tail that starts with a dash after leading whitespace is treated as options
                // only. No zip data is joined onto args[1] in that case.
                if (tail.TrimStart().StartsWith("-", StringComparison.Ordinal))
                {
                    zip64Arg = "";
                    trailOptions = tail;
                }
                else
                {
                    // The parser helper gives the position where trailing options begin, or a
                    // negative value when the tail has none.
                    int optStart = MqttCommandTopics.FindOptionTailIndex(tail);
                    if (optStart >= 0)
                    {
                        // The payload part is everything before that index, with trailing
                        // whitespace trimmed. The options part starts one character after the
                        // index, so the character at optStart itself is dropped.
                        zip64Arg = tail[..optStart].TrimEnd();
                        trailOptions = tail[(optStart + 1)..].TrimStart();
                    }
                    else
                    {
                        zip64Arg = tail;
                        trailOptions = "";
                    }
                }

                if (zip64Arg.Length > 0)
                {
                    // The continuation is joined with a single space, unlike the no-separator
                    // joins used for -addVisuFile and -addPython. For example, "zip64:AAA" and
                    // "BBB" become "zip64:AAA BBB".
                    args[1] = args[1] + " " + zip64Arg;
                }

                if (string.IsNullOrEmpty(trailOptions))
                {
                    // With no trailing options the array shrinks to the verb and payload, so any
                    // slot after the third is discarded.
                    args = new[] { args[0], args[1] };
                }
                else
                {
                    // A null separator splits on any whitespace. For example, "--request-id 7"
                    // becomes ["--request-id","7"], giving
                    // ["-addProject","zip64:AAA","--request-id","7"].
                    string[] merged = trailOptions.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    string[] fixedArgs = new string[merged.Length + 2];
                    fixedArgs[0] = args[0];
                    fixedArgs[1] = args[1];
                    Array.Copy(merged, 0, fixedArgs, 2, merged.Length);
                    args = fixedArgs;
                }
            }

            // MQTT client appends --request-* after Python base64 and after VoT/Panel LoT (two payload slots)
            args = MqttCommandParser.StripBodyOptionTail(args);

            // Python payload
            if (args.Length > 2)
            {
                // The Python body is rejoined with no separator, so two slots like "ab" and "cd"
                // become "abcd". The cleared slot is removed by the empty filter further down.
                if (args[0].Equals("-addPython", StringComparison.OrdinalIgnoreCase))
                {
                    args[1] = args[1] + args[2];
                    args[2] = ""; // Clear the 3rd argument
                }

                // Both panel spellings are handled here, ignoring case. The else-if below covers
                // every other verb, including -addPython after its merge.
                if (args[0].Equals("-addVisu", StringComparison.OrdinalIgnoreCase) ||
                    args[0].Equals("-addPanel", StringComparison.OrdinalIgnoreCase))
                {
                    // Merges DEFINE (or DEFINE + additional parts) to form the full command
                    if (args[1].Equals("DEFINE", StringComparison.OrdinalIgnoreCase))
                    {
                        // A lone DEFINE token is rejoined with the rest. For example, "DEFINE" and
                        // "PANEL p1 ..." become "DEFINE PANEL p1 ...".
                        args[1] = "DEFINE " + args[2];
                    }
                    else
                    {
                        // When the second slot is not exactly DEFINE, ignoring case, the two slots
                        // are still joined with one space, so a split panel body is always
                        // rejoined.
                        args[1] = args[1] + " " + args[2];
                    }

                    // Only the third slot is merged. Slots from the fourth on stay in place and
                    // shift down once the empty filter removes this one.
                    args[2] = ""; // Clear third part
                }
                else if (args[1].Equals("DEFINE"))
                {
                    // For other commands, just merge "DEFINE" with the first part in args[2]
                    args[1] = "DEFINE " + args[2];
                    // The DEFINE test above uses the default ordinal comparison, so only uppercase
                    // DEFINE is rejoined for verbs other than the panel ones.
                    args[2] = ""; // Clear third part
                }
            }

            // Remove empties before validation (replacement can leave "")
            args = args.Where(arg => !string.IsNullOrEmpty(arg)).ToArray();
            // Merge any additional solo-quoted fragment from MQTT parser continuation
            args = MqttCommandParser.ExpandSplitPayloadTail(args);
            // ExpandSplitPayloadTail can leave empty slots, and this second filter removes them
            // before args[0] is read again.
            args = args.Where(arg => !string.IsNullOrEmpty(arg)).ToArray();

            // Canonicalise a parser-only spelling (the MQTT topic shape) to the
            // `-option` the CLI library requires, before recognition below and
            // before Main reuses args[0] in the modifiedArgs copy.
            if (args.Length > 0)
            {
                // The command is canonicalised before the IsKnownCommand test, so a topic-shaped
                // spelling of a known option is not mistaken for a LoT verb.
                args[0] = BrokerCommandRegistry.ParserSpelling(args[0]);
            }

            // LoT intent: bare single token = verb, remainder = payload
            if (args.Length > 0 && !MqttCommandParser.IsKnownCommand(args[0]))
            {
                // All tokens after the verb are rejoined with single spaces. For example,
                // ["<verb>","DEFINE","X"] gives the payload "DEFINE X", and a lone verb gives an
                // empty string.
                string lotPayload = args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1) : string.Empty;
                // As on the validate path, the dispatch is awaited synchronously inside the caller
                // scope, so this path ends before Main returns.
                using (Commands.CommandCallerContext.Use(clientId))
                {
                    Commands.LotCommandDispatcher
                        .DispatchAsync(args[0], lotPayload, user, publishTopic, requestId, clientId)
                        .ConfigureAwait(false).GetAwaiter().GetResult();
                }

                // Unknown first tokens never reach CommandLineUtils, so they cannot fail there as
                // unrecognised options.
                return;
            }

            // The request id is appended only when one was supplied and the arguments do not
            // already carry one, which keeps the option from appearing twice.
            bool hasRequestId = !string.IsNullOrEmpty(requestId) && !MqttCommandParser.ContainsRequestId(args);
            // The six fixed slots are three option names and their values. For example, two args
            // plus a new request id give an array of 2 + 8 = 10.
            int extraSlots = 6 + (hasRequestId ? 2 : 0);
            string[] modifiedArgs = new string[args.Length + extraSlots];
            // The caller's arguments come first, and the appended options follow. That keeps
            // args[0] as the command token that the failure log below reads.
            Array.Copy(args, 0, modifiedArgs, 0, args.Length);
            int idx = args.Length;
            modifiedArgs[idx++] = "--mqtt-response-base";
            modifiedArgs[idx++] = publishTopic;
            modifiedArgs[idx++] = "-requestUser";
            modifiedArgs[idx++] = user;
            modifiedArgs[idx++] = "-requestClientId";
            // The client id slot is always filled, with an empty string when none was given, so
            // the -requestClientId option never lacks its value.
            modifiedArgs[idx++] = clientId ?? "";
            if (hasRequestId)
            {
                modifiedArgs[idx++] = "-requestId";
                // idx is not advanced after the last write because no further slot follows.
                // Advancing it would have no effect.
                modifiedArgs[idx] = requestId!;
            }

            // Fire-and-forget, deriver con _ para indicar que estamos explícitamente ignorando el resultado.
            _ = McMaster.Extensions.CommandLineUtils.CommandLineApplication.ExecuteAsync<CLICommands>(modifiedArgs)
                .ContinueWith(t =>
                {
                    // GetBaseException unwraps the AggregateException to its innermost exception,
                    // so the log shows the real failure type rather than the wrapper.
                    if (t.IsFaulted)
                    {
                        // Log only the command name: the arguments can carry passwords and secrets.
                        Log.Error(t.Exception?.GetBaseException(), "CLICommands execution failed for command: {Command}",
                            modifiedArgs.Length > 0 ? modifiedArgs[0] : "");
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// CommandLineUtils calls this method by convention after binding the options. The checks
        /// run in a fixed order, the first matching property handles the command and returns, and a
        /// command that sets none of the tested properties ends without any reply.
        /// </summary>
        private async Task OnExecuteAsync()
        {
            // The using declaration keeps the caller scope open until the method returns, across
            // every awaited dispatch below.
            using var _ = Commands.CommandCallerContext.Use(informedRequestClientId);
            if (isHelp)
            {
                // Help is sent through SendMqttCommandReply like any other answer, so it goes to
                // the response topic of this request.
                provideHelp();
                return;
            }

            if (isAddUser != null)
            {
                // ManageUser runs synchronously and sends its own reply, so this branch has no
                // await.
                ManageUser(UserActionType.AddUser, isAddUser, Argument0! /* Contains the password*/,
                    informedRequestUser);
                return;
            }

            if (isRemoveUser != null)
            {
                // The empty data string is never used for removal. It only fills the setting
                // parameter that ProvideUserChangeFeedback uses in settings messages.
                ManageUser(UserActionType.RemoveUser, isRemoveUser, ""!, informedRequestUser);
                return;
            }

            if (isChangePassword != null)
            {
                // Argument0 carries the new password. Passing null would reach
                // StationRuntime.ChangePassword as null, because the null-forgiving operator adds
                // no check.
                ManageUser(UserActionType.ChangePassword, isChangePassword, Argument0! /* Contains new password*/,
                    informedRequestUser);
                return;
            }

            if (isCreateMcpToken != null)
            {
                // A space is added only when Argument0 is non-empty, so a single-token request has
                // no trailing blank.
                string createTokenArgs =
                    string.IsNullOrEmpty(Argument0) ? isCreateMcpToken : isCreateMcpToken + " " + Argument0;
                await LotCommandDispatcher.DispatchAsync("-createMcpToken", createTokenArgs, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            // C# compares strings by value here, so only the exact sentinel default means the flag
            // was absent.
            if (isListMcpTokens != ListMcpTokensNotSpecified)
            {
                // Argument0 takes priority over the option value. When both are empty, an empty
                // payload is sent, which lists tokens without a username filter.
                string listTokensArgs = string.IsNullOrEmpty(Argument0) ? isListMcpTokens ?? "" : Argument0;
                await LotCommandDispatcher.DispatchAsync("-listMcpTokens", listTokensArgs, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (isRevokeMcpToken != null)
            {
                // The token id or name from the option value is joined with Argument0 only when
                // Argument0 is non-empty.
                string revokeArgs =
                    string.IsNullOrEmpty(Argument0) ? isRevokeMcpToken : isRevokeMcpToken + " " + Argument0;
                await LotCommandDispatcher.DispatchAsync("-revokeMcpToken", revokeArgs, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (isChangeSettings != null)
            {
                // The username and the unparsed Argument0 data go to ManageUser, which picks
                // ChangeSettings and reports SettingsChangeSuccessful or the matching failure.
                ManageUser(UserActionType.ChangeSettings, isChangeSettings, Argument0!, informedRequestUser);
                return;
            }

            if (isAddUserToGroup != null)
            {
                // Concatenating a null Argument0 yields an empty string, so a missing group name
                // is sent as the username followed by one space.
                await LotCommandDispatcher.DispatchAsync("-addUserToGroup", isAddUserToGroup + " " + Argument0,
                    informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isRemoveUserFromGroup != null)
            {
                await LotCommandDispatcher.DispatchAsync("-removeUserFromGroup", isRemoveUserFromGroup + " " + Argument0,
                    informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isListUserGroups != null)
            {
                // Only the username is sent, and no second token is appended.
                await LotCommandDispatcher.DispatchAsync("-listUserGroups", isListUserGroups, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            // The explicit comparison with true behaves the same as testing the bool directly.
            if (isUpdateData == true)
            {
                // Update server and all clients with latest data
                Station.StationRuntime.SendMQTTState();
                return;
            }

            if (!string.IsNullOrEmpty(AddTraceLog))
            {
                // processAddTrace sends the reply, so this branch only needs to return.
                processAddTrace();
                return;
            }

            if (IsListTraces)
            {
                await LotCommandDispatcher.DispatchAsync("-listTraceLogs", "", informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(RemoveTrace))
            {
                // The handler's return value becomes the reply text, and success stays at the
                // default true.
                SendMqttCommandReply(Logger.RemoveTracePoint(RemoveTrace));
                return;
            }

            if (IsRemoveAllTraces)
            {
                // The handler's text is sent with the default success flag, like the
                // single-removal branch above.
                SendMqttCommandReply(Logger.RemoveAllTracePoints());
                return;
            }

            if (isAddRule)
            {
                // A dry run switches only the verb. The same Argument0 text goes to -validateLot,
                // so validation sees exactly what would have been deployed.
                await LotCommandDispatcher.DispatchAsync(isDryRun ? "-validateLot" : "-addRule", Argument0,
                    informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveRule))
            {
                // This is tested with IsNullOrEmpty, so an empty rule name falls through to later
                // branches instead of dispatching an empty removal.
                await LotCommandDispatcher.DispatchAsync("-removeRule", isRemoveRule + " " + Argument0,
                    informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isRemoveAllProjectRules)
            {
                // No payload is needed. The handler works on the rules of the active project.
                await LotCommandDispatcher.DispatchAsync("-removeAllProjectRules", "", informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (isRestoreRules)
            {
                await LotCommandDispatcher.DispatchAsync("-restoreRules", "", informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (isRemoveAllModels)
            {
                // Argument0 is passed as is and may be null when nothing follows the flag.
                await LotCommandDispatcher.DispatchAsync("-removeAllModels", Argument0, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (isRemoveAllActions)
            {
                await LotCommandDispatcher.DispatchAsync("-removeAllActions", Argument0, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (isRemoveAllRoutes)
            {
                await LotCommandDispatcher.DispatchAsync("-removeAllRoutes", Argument0, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (isAddRoute)
            {
                // The dry-run rule is the same as for rules: swap the verb, keep the payload.
                await LotCommandDispatcher.DispatchAsync(isDryRun ? "-validateLot" : "-addRoute", Argument0, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveRoute))
            {
                // The verb stays -removeRoute for all four option spellings.
                await LotCommandDispatcher.DispatchAsync("-removeRoute", isRemoveRoute + " " + Argument0,
                    informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isAddAgent)
            {
                // The agent block is forwarded without a dry-run check.
                await LotCommandDispatcher.DispatchAsync("-addAgent", Argument0, informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isDisableAgent))
            {
                await LotCommandDispatcher.DispatchAsync("-disableAgent", isDisableAgent, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isEnableAgent))
            {
                await LotCommandDispatcher.DispatchAsync("-enableAgent", isEnableAgent, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isDisableRoute))
            {
                await LotCommandDispatcher.DispatchAsync("-disableRoute", isDisableRoute, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isEnableRoute))
            {
                await LotCommandDispatcher.DispatchAsync("-enableRoute", isEnableRoute, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isDisableAction))
            {
                await LotCommandDispatcher.DispatchAsync("-disableAction", isDisableAction, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isEnableAction))
            {
                await LotCommandDispatcher.DispatchAsync("-enableAction", isEnableAction, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveAgent))
            {
                await LotCommandDispatcher.DispatchAsync("-removeAgent", isRemoveAgent + " " + Argument0,
                    informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isAddThing)
            {
                // For example, a Thing block in Argument0 is sent as "--dryRun DEFINE THING ..."
                // when --dryRun is set, and unchanged otherwise.
                string thingArgs = isDryRun ? "--dryRun " + Argument0 : Argument0;
                await LotCommandDispatcher.DispatchAsync("-addThing", thingArgs, informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveThing))
            {
                await LotCommandDispatcher.DispatchAsync("-removeThing", isRemoveThing + " " + Argument0,
                    informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (IsListThings)
            {
                await LotCommandDispatcher.DispatchAsync("-listThings", "", informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRunAction))
            {
                // The action name and the payload are joined with one space. A missing payload
                // leaves a trailing space, since a null Argument0 concatenates as empty.
                await LotCommandDispatcher.DispatchAsync("-runAction",
                    isRunAction + " " + Argument0 /* Contains payload*/, informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (isAddModel)
            {
                // A dry run swaps the verb to -validateLot and sends the same model text.
                await LotCommandDispatcher.DispatchAsync(isDryRun ? "-validateLot" : "-addModel", Argument0, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isLotDiagnostic))
            {
                // The on/off value and Argument0 are joined with one space before dispatch.
                await LotCommandDispatcher.DispatchAsync("-lotDiagnostic", isLotDiagnostic + " " + Argument0,
                    informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveModel))
            {
                await LotCommandDispatcher.DispatchAsync("-removeModel", isRemoveModel + " " + Argument0,
                    informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isAddAction)
            {
                // A dry run swaps the verb to -validateLot and sends the same action text.
                await LotCommandDispatcher.DispatchAsync(isDryRun ? "-validateLot" : "-addAction", Argument0, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (isValidateLot)
            {
                await LotCommandDispatcher.DispatchAsync("-validateLot", Argument0, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (isValidateNotebook)
            {
                // The notebook JSON, or a project name, in Argument0 goes out under the verb
                // -validateLotnb, whichever option spelling was used.
                await LotCommandDispatcher.DispatchAsync("-validateLotnb", Argument0, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveAction))
            {
                await LotCommandDispatcher.DispatchAsync("-removeAction", isRemoveAction + " " + Argument0,
                    informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isActionTrace))
            {
                // Two-word forms such as "remove <action>" arrive split between the option value
                // and Argument0 and are rejoined here.
                await LotCommandDispatcher.DispatchAsync("-actionTrace", isActionTrace + " " + Argument0,
                    informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isAddPython)
            {
                // Argument0 already holds the script text that Main rejoined from two slots.
                await LotCommandDispatcher.DispatchAsync("-addPython", Argument0, informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemovePython))
            {
                await LotCommandDispatcher.DispatchAsync("-removePython", isRemovePython, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isInstallPythonPackage))
            {
                await LotCommandDispatcher.DispatchAsync("-installPythonPackage", isInstallPythonPackage,
                    informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isListPythonPackages)
            {
                await LotCommandDispatcher.DispatchAsync("-listPythonPackages", "", informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (isRemoveAllPythonScripts)
            {
                await LotCommandDispatcher.DispatchAsync("-removeAllPythonScripts", "", informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            // VoT Themes
            if (isAddTheme)
            {
                // Argument0 holds the THEME definition and is forwarded unchanged.
                await LotCommandDispatcher.DispatchAsync("-addTheme", Argument0, informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveTheme))
            {
                await LotCommandDispatcher.DispatchAsync("-removeTheme", isRemoveTheme, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (isRemoveAllThemes)
            {
                await LotCommandDispatcher.DispatchAsync("-removeAllThemes", "", informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (isListThemes)
            {
                await LotCommandDispatcher.DispatchAsync("-listThemes", "", informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            // VoT Panels
            if (isAddPanel)
            {
                // Argument0 holds the panel definition that Main rebuilt, including a DEFINE token
                // that arrived separately.
                await LotCommandDispatcher.DispatchAsync("-addPanel", Argument0, informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemovePanel))
            {
                await LotCommandDispatcher.DispatchAsync("-removePanel", isRemovePanel, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (isListPanels)
            {
                await LotCommandDispatcher.DispatchAsync("-listPanels", "", informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isPanelCode))
            {
                await LotCommandDispatcher.DispatchAsync("-panelCode", isPanelCode, informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isUpdateVisuState))
            {
                // The space is added only when Argument0 is non-empty, so a missing state sends
                // just the panel name.
                string visuStateArgs = string.IsNullOrEmpty(Argument0)
                    ? isUpdateVisuState
                    : isUpdateVisuState + " " + Argument0;
                await LotCommandDispatcher.DispatchAsync("-updateVisuState", visuStateArgs, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isAddVisuFile))
            {
                // The lot64 value, prefix included, goes to -addVisuFile unchanged.
                await LotCommandDispatcher.DispatchAsync("-addVisuFile", isAddVisuFile, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (isRefreshVisu)
            {
                await LotCommandDispatcher.DispatchAsync("-refreshVisu", "", informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            // Project Management
            if (!string.IsNullOrEmpty(isAddProject))
            {
                // Only null is tested, not empty. An empty Argument0 therefore still adds one
                // trailing space after the source.
                string addProjectArgs = isAddProject + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-addProject", addProjectArgs, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveProject))
            {
                string removeProjectArgs = isRemoveProject + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-removeProject", removeProjectArgs, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isLoadProject))
            {
                string loadProjectArgs = isLoadProject + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-loadProject", loadProjectArgs, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (isUnloadProject)
            {
                await LotCommandDispatcher.DispatchAsync("-unloadProject", "", informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (isListProjects)
            {
                await LotCommandDispatcher.DispatchAsync("-listProjects", "", informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (isListEntities)
            {
                await LotCommandDispatcher.DispatchAsync("-listEntities", "", informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isGetProject))
            {
                // The name and optional extra token are joined the same way as in the other
                // project branches.
                string getProjectArgs = isGetProject + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-getProject", getProjectArgs, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isDuplicateProject))
            {
                // For example, source "p1" and Argument0 "p2" give the payload "p1 p2".
                string duplicateArgs = isDuplicateProject + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-duplicateProject", duplicateArgs, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isProjectCheckout))
            {
                string checkoutArgs = isProjectCheckout + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-projectCheckout", checkoutArgs, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isProjectPull))
            {
                string pullArgs = isProjectPull + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-projectPull", pullArgs, informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isProjectPush))
            {
                string pushArgs = isProjectPush + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-projectPush", pushArgs, informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isProjectStatus))
            {
                string statusArgs = isProjectStatus + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-projectStatus", statusArgs, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isProjectManifest))
            {
                string manifestArgs = isProjectManifest + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-projectManifest", manifestArgs, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(LoadLicenseFile))
            {
                await LotCommandDispatcher.DispatchAsync("-loadLicense", LoadLicenseFile, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(ActivationCode))
            {
                await LotCommandDispatcher.DispatchAsync("-activateLicense", ActivationCode, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (IsRefreshLicense)
            {
                await LotCommandDispatcher.DispatchAsync("-refreshLicense", "", informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(EnrollToken))
            {
                await LotCommandDispatcher.DispatchAsync("-enroll", EnrollToken, informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (IsConnectionStatus)
            {
                await LotCommandDispatcher.DispatchAsync("-connectionStatus", "", informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (IsListRoutes)
            {
                await LotCommandDispatcher.DispatchAsync("-listRoutes", "", informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (IsListAgents)
            {
                await LotCommandDispatcher.DispatchAsync("-listAgents", "", informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsRouteCode))
            {
                await LotCommandDispatcher.DispatchAsync("-routeCode", IsRouteCode, informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsCheckRouteConnection))
            {
                await LotCommandDispatcher.DispatchAsync("-checkRouteConnection", IsCheckRouteConnection,
                    informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsRouteCertificates))
            {
                await LotCommandDispatcher.DispatchAsync("-routeCertificates", IsRouteCertificates, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsBrokerCertificates))
            {
                await LotCommandDispatcher.DispatchAsync("-brokerCertificates", IsBrokerCertificates, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (IsListTemplates)
            {
                await LotCommandDispatcher.DispatchAsync("-listTemplates", "", informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            if (IsDiscoverAIProviders != null)
            {
                // The null-coalescing fallback keeps the payload a string. The branch is entered
                // even when the value is empty.
                await LotCommandDispatcher.DispatchAsync("-discoverAIProviders", IsDiscoverAIProviders ?? "", informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (isGetPendingStatus)
            {
                await LotCommandDispatcher.DispatchAsync("-getPendingStatus", "", informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            // Environment variables dispatching
            if (!string.IsNullOrEmpty(IsSetEnv))
            {
                await LotCommandDispatcher.DispatchAsync("-setEnv", IsSetEnv, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsRemoveEnv))
            {
                await LotCommandDispatcher.DispatchAsync("-removeEnv", IsRemoveEnv, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (IsListEnv)
            {
                await LotCommandDispatcher.DispatchAsync("-listEnv", "", informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            // Secrets dispatching
            if (!string.IsNullOrEmpty(IsSetSecret))
            {
                await LotCommandDispatcher.DispatchAsync("-setSecret", IsSetSecret, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsRemoveSecret))
            {
                await LotCommandDispatcher.DispatchAsync("-removeSecret", IsRemoveSecret, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (IsListSecrets)
            {
                await LotCommandDispatcher.DispatchAsync("-listSecrets", "", informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            // Audit logging dispatching
            if (IsAuditStatus)
            {
                await LotCommandDispatcher.DispatchAsync("-auditStatus", "", informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsAuditQuery))
            {
                // The pipe is added only when a filter is present. For example,
                // "<date>|operationName=UserLogin" with a filter, or "<date>" alone without one.
                string auditQ = IsAuditQuery + (string.IsNullOrEmpty(IsAuditFilter) ? "" : "|" + IsAuditFilter);
                await LotCommandDispatcher.DispatchAsync("-auditQuery", auditQ, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsDecryptAudit))
            {
                // The export path follows the date after a pipe when -auditExport is set, so the
                // handler reads one string holding both values.
                string decryptQ = IsDecryptAudit + (string.IsNullOrEmpty(IsAuditExport) ? "" : "|" + IsAuditExport);
                await LotCommandDispatcher.DispatchAsync("-decryptAudit", decryptQ, informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            // Action usage analysis dispatching
            if (isCheckActionUsage)
            {
                await LotCommandDispatcher.DispatchAsync("-checkActionUsage", "", informedRequestUser,
                    ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isMqttPacketTrace))
            {
                // The option value, Argument0 and any remaining tokens are joined in that order. A
                // null RemainingArguments becomes an empty array.
                IEnumerable<string?> packetArgs =
                    new[] { isMqttPacketTrace, Argument0 }.Concat(RemainingArguments ?? Array.Empty<string>());
                // Empty parts are skipped, so "-mqttPacketTrace remove c1" becomes "remove c1",
                // and "-mqttPacketTrace off" becomes just "off".
                string ptLot = string.Join(" ", packetArgs.Where(a => !string.IsNullOrEmpty(a)));
                await LotCommandDispatcher.DispatchAsync("-mqttPacketTrace", ptLot, informedRequestUser, ResponseBaseTopic,
                    RequestId);
                return;
            }

            // Project loading from folder over MQTT is denied: the path arrives as a
            // payload string, so accepting it would let any authenticated client make
            // the broker parse and deploy arbitrary host paths.
            if (!string.IsNullOrEmpty(isLoadFolder))
            {
                // The refusal reply is marked as a failure and carries the command name
                // "LoadFolder", so the caller sees an error response rather than success.
                SendMqttCommandReply(LoadFolderOverMqttRefusal, false, "LoadFolder");
                return;
            }
        }

        /// <summary>
        /// Every local reply goes through this method. The formatter wraps the message with the
        /// success flag, the command name and RequestId, and StationRuntime publishes the result on
        /// ResponseBaseTopic.
        /// </summary>
        private void SendMqttCommandReply(string? message, bool success = true, string? commandName = null)
        {
            message = CommandResponseFormatter.FormatOutput(message, success, commandName, RequestId);
            StationRuntime.SendMqttCommandReply(message, ResponseBaseTopic);
        }

        /// <summary>
        /// These selectors tell ManageUser which StationRuntime method to call, and
        /// MapUserActionCommandName which reply command name to use.
        /// </summary>
        public enum UserActionType
        {
            AddUser,
            RemoveUser,
            ChangePassword,
            ChangeSettings
        }

        /// <summary>
        /// The method calls one StationRuntime user method, writes an audit entry without awaiting
        /// it, then hands the feedback to ProvideUserChangeFeedback, which builds and sends the
        /// MQTT reply. The data parameter holds the password for add and change-password, and the
        /// settings string for change-settings.
        /// </summary>
        private void ManageUser(UserActionType actionType, string username, string data, string requester)
        {
            Users.MQTTUser.UserChangeFeedback feedback;
            string description = "";
            // The switch gives all three locals a value on every path that does not throw, which
            // is what C# definite assignment requires before they are read below.
            Logger.Level failureLevel;

            switch (actionType)
            {
                case UserActionType.AddUser:
                    feedback = Station.StationRuntime.AddUser(username, data, requester);
                    description = "Adding user: " + username;
                    // The log level on failure depends on the action: Error for add and password
                    // change, Warning for remove and settings change. It is used only when
                    // succeeded below is false.
                    failureLevel = feedback == Users.MQTTUser.UserChangeFeedback.Ok
                        ? Logger.Level.Information
                        : Logger.Level.Error;
                    break;

                case UserActionType.RemoveUser:
                    feedback = Station.StationRuntime.RemoveUser(username, requester);
                    description = "Removing user: " + username;
                    failureLevel = feedback == Users.MQTTUser.UserChangeFeedback.Ok
                        ? Logger.Level.Information
                        : Logger.Level.Warning;
                    break;

                case UserActionType.ChangePassword:
                    feedback = Station.StationRuntime.ChangePassword(username, data, requester);
                    description = "Changing password for user: " + username;
                    failureLevel = feedback == Users.MQTTUser.UserChangeFeedback.PasswordChangeSuccessful
                        ? Logger.Level.Information
                        : Logger.Level.Error;
                    break;

                case UserActionType.ChangeSettings:
                    feedback = Station.StationRuntime.ChangeSettings(username, data, requester);
                    description = "Changing settings for user: " + username;
                    failureLevel = feedback == Users.MQTTUser.UserChangeFeedback.SettingsChangeSuccessful
                        ? Logger.Level.Information
                        : Logger.Level.Warning;
                    break;

                default:
                    // This is reached only for a value outside the four named members, for example
                    // an integer cast to the enum.
                    throw new ArgumentOutOfRangeException(nameof(actionType), actionType, null);
            }

            // Any of the four success values counts as success, whichever action ran. For example,
            // OkRemoved after a removal logs Information even though failureLevel was computed
            // against Ok.
            bool succeeded = feedback is Users.MQTTUser.UserChangeFeedback.Ok
                or Users.MQTTUser.UserChangeFeedback.OkRemoved
                or Users.MQTTUser.UserChangeFeedback.PasswordChangeSuccessful
                or Users.MQTTUser.UserChangeFeedback.SettingsChangeSuccessful;

            // The audit task is discarded rather than awaited, so the reply below does not wait
            // for logging to finish.
            _ = Station.Logger.LogActionAsync(
                succeeded ? Station.Logger.Level.Information : failureLevel,
                succeeded
                    ? Station.Logger.Outcome.Success
                    : Station.Logger.Outcome.Fail,
                actionType.ToString(),
                description,
                "Requested by: " + requester
            );

            // The reply is built here, after logging, and also uses data, which appears in the
            // settings messages.
            ProvideUserChangeFeedback(actionType, feedback, username, data);
        }

        /// <summary>
        /// The names match the BrokerCommand names on the user options, so replies from ManageUser
        /// carry the same command name as the registered command.
        /// </summary>
        private static string MapUserActionCommandName(UserActionType actionType)
        {
            switch (actionType)
            {
                case UserActionType.AddUser: return "AddUser";
                case UserActionType.RemoveUser: return "RemoveUser";
                case UserActionType.ChangePassword: return "ChangeUserPassword";
                case UserActionType.ChangeSettings: return "ChangeUserSettings";
                default: return "UserChange";
            }
        }

        /// <summary>
        /// The method runs the trace-point command, logs an empty or failed request, then sends the
        /// command's message and success flag as the reply.
        /// </summary>
        private void processAddTrace()
        {
            // The command is called before the emptiness check below. OnExecuteAsync calls this
            // method only when AddTraceLog is non-empty.
            var result = Logger.AddTracePointCommand(AddTraceLog);

            if (string.IsNullOrEmpty(AddTraceLog))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "ProcessAddTrace",
                    "AddTrace command is empty or null.",
                    "The command was not executed due to a lack of input.");
            }
            else if (!result.Success)
            {
                // A failed result is logged at Error with the returned message in the details, and
                // the same message is still sent as the reply.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "ProcessAddTrace",
                    "An error occurred while processing the AddTrace command.",
                    "Exception: " + result.Message);
            }

            SendMqttCommandReply(result.Message, result.Success);
        }

        /// <summary>
        /// Each feedback value is mapped to a reply text, a log level and a success flag, with
        /// successes at Information, expected refusals at Warning and failures at Error. The result
        /// is both logged and sent as the reply.
        /// </summary>
        private async void ProvideUserChangeFeedback(UserActionType actionType,
            Users.MQTTUser.UserChangeFeedback feedback, string user, string setting)
        {
            string consoleMessage = "";
            var logLevel = Station.Logger.Level.Information;
            // These defaults apply to any feedback value not listed in the switch, which then
            // produces an empty message reported as success at Information.
            bool commandSuccessful = true;

            // Determine console output and log level based on the result
            switch (feedback)
            {
                case Users.MQTTUser.UserChangeFeedback.Ok:
                case Users.MQTTUser.UserChangeFeedback.OkRemoved:
                case Users.MQTTUser.UserChangeFeedback.PasswordChangeSuccessful:
                case Users.MQTTUser.UserChangeFeedback.SettingsChangeSuccessful:
                    consoleMessage = feedback switch
                    {
                        Users.MQTTUser.UserChangeFeedback.OkRemoved => $"User {user} removed successfully.",
                        Users.MQTTUser.UserChangeFeedback.Ok => $"User {user} added successfully.",
                        Users.MQTTUser.UserChangeFeedback.PasswordChangeSuccessful =>
                            $"Password for user {user} changed successfully.",
                        Users.MQTTUser.UserChangeFeedback.SettingsChangeSuccessful =>
                            $"Setting {setting} for user {user} changed successfully.",
                        _ => consoleMessage
                    };

                    // Only the four success values reach this point, so the message always names
                    // the user and, for settings, the setting text.
                    logLevel = Station.Logger.Level.Information;
                    break;

                case Users.MQTTUser.UserChangeFeedback.UserAlreadyExists:
                case Users.MQTTUser.UserChangeFeedback.UserNotFound:
                case Users.MQTTUser.UserChangeFeedback.PermissionDenied:
                    consoleMessage = feedback switch
                    {
                        Users.MQTTUser.UserChangeFeedback.UserAlreadyExists => $"User {user} already exists.",
                        Users.MQTTUser.UserChangeFeedback.UserNotFound => $"User {user} not found.",
                        Users.MQTTUser.UserChangeFeedback.PermissionDenied =>
                            $"Access denied: Insufficient permissions to modify settings for {user}.",
                        _ => consoleMessage
                    };

                    logLevel = Station.Logger.Level.Warning;
                    // Existing users, missing users and denied permissions are reported as
                    // failures, but logged only at Warning.
                    commandSuccessful = false;
                    break;

                case Users.MQTTUser.UserChangeFeedback.UserAddFailed:
                case Users.MQTTUser.UserChangeFeedback.UserRemoveFailed:
                case Users.MQTTUser.UserChangeFeedback.PasswordChangeFailed:
                case Users.MQTTUser.UserChangeFeedback.SettingsChangeFailed:
                    consoleMessage = feedback switch
                    {
                        Users.MQTTUser.UserChangeFeedback.UserAddFailed =>
                            $"Failed to add user {user} please verify if a password was provided and an username!",
                        Users.MQTTUser.UserChangeFeedback.UserRemoveFailed => $"Failed to remove user {user}!",
                        Users.MQTTUser.UserChangeFeedback.PasswordChangeFailed =>
                            $"Failed to change password for user {user} check if password is not empty!",
                        Users.MQTTUser.UserChangeFeedback.SettingsChangeFailed =>
                            $"Failed to change setting {setting} for user {user}!",
                        _ => consoleMessage
                    };

                    logLevel = Station.Logger.Level.Error;
                    // Failed add, remove, password and settings operations are logged at Error and
                    // reported as failures.
                    commandSuccessful = false;
                    break;
            }

            // Log the feedback
            LogCommandResultAsync(commandSuccessful, "UserChange", consoleMessage, logLevel);

            // Send MQTT response with the appropriate message and status
            SendMqttCommandReply(consoleMessage, commandSuccessful, MapUserActionCommandName(actionType));
        }

        // Method for logging command outcomes asynchronously
        public async void LogCommandResultAsync(bool successful, string operationName, string description,
            Station.Logger.Level failureLevel = Station.Logger.Level.Error)
        {
            // Determine outcome and appropriate log level
            var outcome = successful ? Station.Logger.Outcome.Success : Station.Logger.Outcome.Fail;
            // On success the level is always Information. On failure the caller's level is used,
            // which defaults to Error.
            var level = successful ? Station.Logger.Level.Information : failureLevel;

            // Create structured message template and context
            string messageTemplate = "Command: {OperationName}, Outcome: {Outcome}, Description: {Description}";

            // Log the event with the structured message
            await Station.Logger.LogActionAsync(
                level,
                outcome,
                operationName,
                description,
                messageTemplate,
                operationName,
                outcome.ToString(),
                description);
        }

        /// <summary>
        /// The help text is written out here rather than generated from the Option attributes. A
        /// new option appears in help only if a line is added, and the text is sent as a successful
        /// reply to the request's response topic.
        /// </summary>
        private async void provideHelp()
        {
            // Lines are added in display order. The empty AppendLine calls separate the sections.
            StringBuilder helpText = new StringBuilder();
            helpText.AppendLine("Options:");
            helpText.AppendLine("-h|--help    Displays help information.");
            helpText.AppendLine("-addUser|--add-user <userName> <password>    Adds a new user.");
            helpText.AppendLine("-removeUser|--remove-user <userName>    Removes a user.");
            helpText.AppendLine("-changeUserPassword|--change-user-password <userName> <newPassword>    Change the password for a user.");
            helpText.AppendLine("-changeUserSettings|--change-user-settings <userName> <settingName> <newValue>    Change a specific setting for a user.");
            helpText.AppendLine("-addUserToGroup|--add-user-to-group <userName> <groupName>    Adds a user to a named group.");
            helpText.AppendLine("-removeUserFromGroup|--remove-user-from-group <userName> <groupName>    Removes a user from a named group.");
            helpText.AppendLine("-listUserGroups|--list-user-groups <userName>    Lists all groups the user belongs to.");
            helpText.AppendLine("-updateData|--update-data    Updates data (no parameters needed).");
            helpText.AppendLine("-addTraceLog|--add-trace-log <level=<Level>,expires=<Expiration>,messageContains=<Substring>>    Adds a trace log point.");
            helpText.AppendLine("-listTraceLogs|--list-trace-logs    Lists all active trace points.");
            helpText.AppendLine("-removeTraceLog|--remove-trace-log <topic>    Remove a specific trace point by its topic.");
            helpText.AppendLine("-removeAllTraceLogs|--remove-all-trace-logs    Removes all active trace log points.");
            helpText.AppendLine("-addRule|--add-rule <rule>    Adds a new permission rule.");
            helpText.AppendLine("-removeRule|--remove-rule <rule>    Removes a permission rule.");
            helpText.AppendLine("-removeAllProjectRules|--remove-all-project-rules    Removes all project-owned permission rules (built-ins preserved).");
            helpText.AppendLine("-restoreRules|--restore-rules    Restores the three seeded permission rules (AllowPublishTopic, AllowSubscribeTopic, AllowConnect). Requires root or AllowedSystemConfiguration.");
            helpText.AppendLine("-addRoute|--add-route|-addConnector|--add-connector <connector>    Adds a connector (DEFINE CONNECTOR or DEFINE ROUTE).");
            helpText.AppendLine("-removeRoute|--remove-route|-removeConnector|--remove-connector <connector>    Removes a connector.");
            helpText.AppendLine("-addAgent|--add-agent <agent>    Adds or updates an agent (DEFINE AGENT ... USES LLM CONNECTOR ...).");
            helpText.AppendLine("-removeAgent|--remove-agent <agent>    Removes an agent.");
            helpText.AppendLine("-addThing|--add-thing [--dryRun] <things>    Adds or updates Things (DEFINE THING ...) as one unit; --dryRun returns the plan and changes nothing.");
            helpText.AppendLine("-removeThing|--remove-thing <thing>    Removes a Thing and its children, or an unused template.");
            helpText.AppendLine("-listThings|--list-things    Lists all Things and templates as JSON.");
            helpText.AppendLine("-addModel|--add-model <model>    Adds a new model structure.");
            helpText.AppendLine("-removeModel|--remove-model <model>    Removes a model structure.");
            helpText.AppendLine("-addAction|--add-action <action>    Adds a new action event/function.");
            helpText.AppendLine("-validateLot|--validate-lot <lot>    Validates LoT without deploying it.");
            helpText.AppendLine("-validateLotnb|-validateNotebook|--validate-notebook <json|--project name>    Validates a notebook without deploying it.");
            helpText.AppendLine("--dryRun|--dry-run    With -addAction, -addModel, -addConnector (or -addRoute), -addRule, or -addThing, validates and deploys nothing.");
            helpText.AppendLine("-removeAction|--remove-action <action>    Removes an action event/function.");
            helpText.AppendLine("-runAction|--run-action <action>    Runs a specific action.");
            helpText.AppendLine("-actionTrace|--action-trace <actionName|all|off|remove actionName>    Enable/disable action tracing for diagnostics.");
            helpText.AppendLine("-removeAllModels|--remove-all-models    Removes all Models.");
            helpText.AppendLine("-removeAllActions|--remove-all-actions    Removes all Actions.");
            helpText.AppendLine("-removeAllRoutes|--remove-all-routes|-removeAllConnectors|--remove-all-connectors    Removes all connectors.");
            helpText.AppendLine("-addPython|--add-python <scriptName> <code>    Adds a Python script.");
            helpText.AppendLine("-removePython|--remove-python <scriptName>    Removes a Python script.");
            helpText.AppendLine("-installPythonPackage|--install-python-package <packageName>    Installs a Python package.");
            helpText.AppendLine("-listPythonPackages|--list-python-packages    Lists all installed Python packages.");
            helpText.AppendLine("-removeAllPythonScripts|--remove-all-python-scripts    Removes all Python scripts.");
            // A blank line starts the panel and theme section.
            helpText.AppendLine();
            helpText.AppendLine("VoT (Visualization of Things):");
            helpText.AppendLine("-addTheme|--add-theme <code>    Adds or updates a THEME definition.");
            helpText.AppendLine("-removeTheme|--remove-theme <name>    Removes a THEME definition by name.");
            helpText.AppendLine("-removeAllThemes|--remove-all-themes    Removes all THEME definitions.");
            helpText.AppendLine("-listThemes|--list-themes    Publishes all themes to $SYS/Calrorel/VoT/Themes/.");
            helpText.AppendLine("-addVisu|-addPanel <code>    Adds or updates a panel definition (DEFINE PANEL ...).");
            helpText.AppendLine("-removeVisu|-removePanel <name>    Removes a panel by name.");
            helpText.AppendLine("-listVisu|-listPanels    Publishes all panels to $SYS/Calrorel/VoT/Panels/.");
            helpText.AppendLine("-visuCode|-panelCode <name>    Gets the LoTV source code of a deployed panel by name.");
            helpText.AppendLine("-updateVisuState <name> <DRAFT|PUBLISHED|ARCHIVED>    Change panel lifecycle state.");
            helpText.AppendLine("-addVisuFile lot64:<b64>    Deploys all DEFINE PANEL blocks from a base64-encoded .lot file.");
            helpText.AppendLine("-refreshVisu    Recompiles all panels and republishes $Visu topics and catalog to all clients.");
            helpText.AppendLine();
            // The project section also lists the startup options, which are parsed with the other
            // options but not dispatched by OnExecuteAsync.
            helpText.AppendLine("Project Management:");
            helpText.AppendLine("-addProject|--add-project <url|path|.zip|zip64:...> [branch|name|load]    Adds a project from a git URL, local folder, .zip path, or base64 zip.");
            helpText.AppendLine("-removeProject|--remove-project <name>    Removes a project by name.");
            helpText.AppendLine("-loadProject|--load-project <name>    Loads a project (activates it; ad-hoc entities survive).");
            helpText.AppendLine("-unloadProject|--unload-project    Unloads the active project (removes its owned entities; ad-hoc entities survive).");
            helpText.AppendLine("-listProjects|--list-projects    Lists all available projects.");
            helpText.AppendLine("-listEntities|--list-entities    Lists the currently loaded entity manifest (read-only, no re-deploy).");
            helpText.AppendLine("-getProject|--get-project <name>    Exports a project as a base64 zip published on $SYS/Calrorel/Projects/<name>/download.");
            helpText.AppendLine("-duplicateProject|--duplicate-project <source> <newName>    Duplicates a project (fresh git init).");
            helpText.AppendLine("-projectCheckout|--project-checkout <project> <ref>    Checks out a branch/tag/commit.");
            helpText.AppendLine("-projectPull|--project-pull <project>    Pulls latest changes for a project.");
            helpText.AppendLine("-projectPush|--project-push <project>    Pushes committed changes for a project to its remote.");
            helpText.AppendLine("-projectStatus|--project-status <project>    Shows git status for a project.");
            helpText.AppendLine("-projectManifest|--project-manifest <project>    Shows the stored-bytes content manifest for a project.");
            helpText.AppendLine("--project <url|path>    Startup: load project from git URL or local path.");
            helpText.AppendLine("--branch <branch>    Startup: branch/tag to checkout with --project.");
            helpText.AppendLine("-lotDiagnostic|--lot-diagnostic <true|false>    Enables or disables global LOT diagnostic tracing.");
            helpText.AppendLine("-connectionStatus|--connection-status    Shows the status of all database connections and their recovery patterns.");
            helpText.AppendLine("-listRoutes|--list-routes|-listConnectors|--list-connectors    Lists all registered connectors with their name and type.");
            helpText.AppendLine("-listAgents|--list-agents    Lists all agents with their LLM connector, status and description.");
            helpText.AppendLine("-routeCode|--route-code|-connectorCode|--connector-code <TYPE|APP_CODE>    Gets the template code for a connector type or a REST API app with parameter metadata (e.g. -connectorCode POSTGRESQL, -connectorCode AIRTABLE).");
            helpText.AppendLine("-checkRouteConnection|--check-route-connection|-checkConnectorConnection|--check-connector-connection <connectorName>    Tests the connection of a connector by name and returns status in JSON format.");
            helpText.AppendLine("-routeCertificates|--route-certificates|-connectorCertificates|--connector-certificates <cert64:...>    Manage a connector's PKI certificates (list/inspect/trust/delete/export/import) via a base64 JSON request.");
            helpText.AppendLine("-brokerCertificates|--broker-certificates <cert64:...>    Manage the broker TLS certificate, Root CA and client certificate storage (overview/list/import/revoke/export/setSettings/replaceServer/replaceRootCa) via a base64 JSON request.");
            helpText.AppendLine("-listTemplates|--list-templates    Lists all available connector templates and REST API apps (JSON connector=true, baseType REST_API) with metadata in JSON format.");
            helpText.AppendLine("-discoverAIProviders|--discover-ai-providers [json]    Probes Ollama, OpenAI, Mistral, and Anthropic for available models. Reads OPENAI_API_KEY, MISTRAL_API_KEY, ANTHROPIC_API_KEY, OLLAMA_HOST from secrets/env vars. Results published to $SYS/Calrorel/AI/Providers.");
            helpText.AppendLine();
            // The environment, secrets and audit sections follow the order of their branches in
            // OnExecuteAsync.
            helpText.AppendLine("Environment Variables:");
            helpText.AppendLine("-setEnv|--set-env <NAME=value>    Sets an environment variable (persisted to .env file).");
            helpText.AppendLine("-removeEnv|--remove-env <NAME>    Removes an environment variable.");
            helpText.AppendLine("-listEnv|--list-env    Lists all managed environment variables.");
            helpText.AppendLine();
            helpText.AppendLine("Secrets:");
            helpText.AppendLine("-setSecret|--set-secret <NAME=value>    Sets a secret (encrypted and persisted).");
            helpText.AppendLine("-removeSecret|--remove-secret <NAME>    Removes a secret.");
            helpText.AppendLine("-listSecrets|--list-secrets    Lists all secret names (values are not shown).");
            helpText.AppendLine();
            helpText.AppendLine("Audit Logging:");
            helpText.AppendLine("-auditStatus|--audit-status    Shows audit configuration and statistics.");
            helpText.AppendLine("-auditQuery|--audit-query <YYYY-MM-DD>    Query audit records for a specific date.");
            helpText.AppendLine("-auditFilter|--audit-filter <field=value>    Filter for audit query (e.g., operationName=UserLogin).");
            helpText.AppendLine("-decryptAudit|--decrypt-audit <YYYY-MM-DD>    Decrypt audit log for a specific date.");
            helpText.AppendLine("-auditExport|--audit-export <path>    Export decrypted audit to JSON file (use with -decryptAudit).");

            // Use ResponseBaseTopic to send the help text to MQTT
            SendMqttCommandReply(helpText.ToString(), true);
        }
    }
}

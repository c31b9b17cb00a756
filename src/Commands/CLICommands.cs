/*
 * Turns one command, delivered as a token array with a response topic, a requesting user and
 * optional request and client ids, into one broker operation. Main rejoins payloads split across
 * tokens, rewrites the verb to its registry spelling, and sends LoT validation, markdown body,
 * unknown and dispatched bare verbs straight to LotCommandDispatcher. Every other command gets
 * routing options appended and is parsed by CommandLineUtils into a new CLICommands. The library
 * then calls OnExecuteAsync, which tests the bound options in source order and forwards the first
 * one set, usually with Argument0, to the dispatcher inside a caller-context scope. Help, the data
 * refresh and the four user changes run locally instead, and ManageUser logs each change and
 * publishes its reply on ResponseBaseTopic.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using McMaster.Extensions.CommandLineUtils;

namespace TalroTix.Commands
{
    /// <summary>
    /// Binding target for one parsed command: the library creates an instance, fills the properties
    /// from the prepared tokens, then runs OnExecuteAsync, so no state carries over between
    /// commands. Absent string options stay null and absent flags stay false. Each command option
    /// also carries a BrokerCommand attribute with a registry name, an operation type, and a
    /// handler type and method written with nameof, so renaming a handler method breaks compilation
    /// here. Surfaces, ExclusionReason, MutatesState and Dispatched are given on some of those
    /// attributes only.
    /// </summary>
    public class CLICommands
    {
        /// <summary>
        /// Tested before every other option in OnExecuteAsync, so '-h' next to any command returns
        /// only the help text built in provideHelp and runs nothing else.
        /// </summary>
        [Option("-h|--help", Description = "Displays help information.")]
        public bool isHelp { get; }

        /// <summary>
        /// Main appends --mqtt-response-base with its publishTopic argument on every command it
        /// hands to the library, so this carries that topic whenever OnExecuteAsync runs from Main.
        /// Every dispatcher call and SendMqttCommandReply uses it as the reply destination.
        /// </summary>
        [Option("-mqttResponseBase|--mqtt-response-base", CommandOptionType.SingleValue,
             Description = "Internal: MQTT publish topic used for response routing.")]
        public string ResponseBaseTopic { get; }

        /// <summary>
        /// Bound from the -requestUser pair Main appends with its user argument. It is passed as
        /// the acting user to every dispatcher call and as the requester to ManageUser, which
        /// writes it into the change log as 'Requested by: &lt;user&gt;'.
        /// </summary>
        [Option("-requestUser|--request-user", CommandOptionType.SingleValue,
             Description = "Specifies the requesting user.")]
        public string informedRequestUser { get; }

        /// <summary>
        /// Main appends -requestId only when its own requestId is non-empty and
        /// MqttCommandParser.ContainsRequestId finds none in the tokens, so an id already present
        /// in the tokens is the one that binds. It travels with every dispatcher call and into
        /// CommandResponseFormatter for local replies.
        /// </summary>
        [Option("-requestId|--request-id", CommandOptionType.SingleValue,
            Description = "Optional client correlation id echoed in the JSON response.")]
        public string RequestId { get; }

        /// <summary>
        /// Always appended by Main, as an empty string when its clientId is null. OnExecuteAsync
        /// opens its CommandCallerContext scope with this value; the dispatcher calls there take no
        /// client id argument, unlike the ones in Main.
        /// </summary>
        [Option("-requestClientId|--request-client-id", CommandOptionType.SingleValue,
            Description = "Internal: MQTT client id of the session that issued the command.")]
        public string informedRequestClientId { get; }

        /// <summary>
        /// The option value is the username and the password is the next positional token,
        /// Argument0; a missing password reaches StationRuntime.AddUser as null. Handled locally by
        /// ManageUser rather than the dispatcher, and the password is never put into the log or
        /// reply text built in this class.
        /// </summary>
        [Option("-addUser|--add-user", CommandOptionType.SingleValue, Description = "Adds a new user. Usage: -addUser <username> <password>. CAUTION: the argument carries a plaintext password and creates a login. Confirm the username and the intended permissions with the operator before calling, never invent a password on the user's behalf, and do not echo the password back in your reply. Grant permissions separately with -addUserToGroup; a new user has none until you do.")]
        [BrokerCommand("AddUser", Rules.OperationType.UserManagementCreation, typeof(Station.StationRuntime), nameof(Station.StationRuntime.AddUserCommand))]
        public string? isAddUser { get; }

        /// <summary>
        /// Handled by ManageUser with empty data, so any Argument0 is ignored. A result other than
        /// OkRemoved is logged at Error, stricter than the Warning used for a failed add.
        /// </summary>
        [Option("-removeUser|--remove-user", CommandOptionType.SingleValue, Description = "Removes a user. Usage: -removeUser <username>. CAUTION: destructive and not undoable — the login and its group memberships are gone, and any connector, client, or integration authenticating as that user stops working. This includes the DEFAULT_USER your own connector runs as. Confirm with the operator before calling.")]
        [BrokerCommand("RemoveUser", Rules.OperationType.UserManagementRemove, typeof(Station.StationRuntime), nameof(Station.StationRuntime.RemoveUserCommand))]
        public string? isRemoveUser { get; }

        /// <summary>
        /// Dispatched = false and Surfaces limited to the CLI. OnExecuteAsync handles it through
        /// ManageUser with the new password taken from Argument0; the reply text names only the
        /// user.
        /// </summary>
        [Option("-changeUserPassword|--change-user-password", CommandOptionType.SingleValue, Description = "Changes the password for a user.")]
        [BrokerCommand("ChangeUserPassword", Rules.OperationType.UserManagementPasswordChange, typeof(Station.StationRuntime), nameof(Station.StationRuntime.ChangePassword),
            Surfaces = CommandSurfaces.Cli, ExclusionReason = "Credential-bearing; operator-only, never expose to AI clients", Dispatched = false)]
        public string? isChangePassword { get; }

        /// <summary>
        /// The value is the username; OnExecuteAsync appends Argument0, the token name, only when
        /// it is non-empty, so '-createMcpToken alice build' dispatches 'alice build' and
        /// '-createMcpToken alice' dispatches 'alice'.
        /// </summary>
        [Option("-createMcpToken|--create-mcp-token", CommandOptionType.SingleValue,
            Description = "Creates an MCP bearer token for a broker user. Usage: -createMcpToken <username> <token-name> [ttlDays]")]
        [BrokerCommand("CreateMcpToken", Rules.OperationType.McpTokenManagement, typeof(MCP.McpTokenCommands), nameof(MCP.McpTokenCommands.CreateTokenCommand),
            Surfaces = CommandSurfaces.Cli, ExclusionReason = "Credential-bearing; operator-only, never expose to AI clients",
            MutatesState = false)]
        public string? isCreateMcpToken { get; }

        /// <summary>
        /// SingleOrNoValue plus the sentinel initializer keeps three cases apart: option absent
        /// (the sentinel stays), option given without a value, and option given with a username.
        /// OnExecuteAsync compares against the sentinel rather than null, so a value the library
        /// leaves null still counts as given and dispatches an empty body unless Argument0 supplies
        /// a name.
        /// </summary>
        [Option("-listMcpTokens|--list-mcp-tokens", CommandOptionType.SingleOrNoValue,
            Description = "Lists MCP bearer token metadata. Usage: -listMcpTokens [username]")]
        [BrokerCommand("ListMcpTokens", Rules.OperationType.McpTokenManagement, typeof(MCP.McpTokenCommands), nameof(MCP.McpTokenCommands.ListTokensCommand),
            Surfaces = CommandSurfaces.Cli, ExclusionReason = "Credential-bearing; operator-only, never expose to AI clients",
            MutatesState = false)]
        public string? isListMcpTokens { get; } = ListMcpTokensNotSpecified;

        /// <summary>
        /// Value is the token id or name; Argument0, when non-empty, is appended after a space, the
        /// same way as for -createMcpToken.
        /// </summary>
        [Option("-revokeMcpToken|--revoke-mcp-token", CommandOptionType.SingleValue,
            Description = "Revokes an MCP bearer token. Usage: -revokeMcpToken <token-id|token-name>")]
        [BrokerCommand("RevokeMcpToken", Rules.OperationType.McpTokenManagement, typeof(MCP.McpTokenCommands), nameof(MCP.McpTokenCommands.RevokeTokenCommand),
            Surfaces = CommandSurfaces.Cli, ExclusionReason = "Credential-bearing; operator-only, never expose to AI clients",
            MutatesState = false)]
        public string? isRevokeMcpToken { get; }

        /// <summary>
        /// Value is the username and Argument0 the setting data passed to
        /// StationRuntime.ChangeSettings. Before that data appears in the reply text, ManageUser
        /// runs it through LotCommandDispatcher.RedactUserSettingForLog.
        /// </summary>
        [Option("-changeUserSettings|--change-user-settings", CommandOptionType.SingleValue, Description = "Changes settings for a user.")]
        [BrokerCommand("ChangeUserSettings", Rules.OperationType.UserManagementUpdate, typeof(Station.StationRuntime), nameof(Station.StationRuntime.ChangeSettingsCommand))]
        public string? isChangeSettings { get; }

        /// <summary>
        /// Checked with != null, so an empty value still dispatches. The group name is Argument0,
        /// joined with one space: '-addUserToGroup alice ops' dispatches 'alice ops'.
        /// </summary>
        [Option("-addUserToGroup|--add-user-to-group", CommandOptionType.SingleValue, Description = "Adds a user to a group. Usage: -addUserToGroup <username> <groupname>")]
        [BrokerCommand("AddUserToGroup", Rules.OperationType.UserManagementUpdate, typeof(Users.UserGroupCommands), nameof(Users.UserGroupCommands.AddUserToGroupCommand))]
        public string? isAddUserToGroup { get; }

        [Option("-removeUserFromGroup|--remove-user-from-group", CommandOptionType.SingleValue, Description = "Removes a user from a group. Usage: -removeUserFromGroup <username> <groupname>")]
        [BrokerCommand("RemoveUserFromGroup", Rules.OperationType.UserManagementUpdate, typeof(Users.UserGroupCommands), nameof(Users.UserGroupCommands.RemoveUserFromGroupCommand))]
        public string? isRemoveUserFromGroup { get; }

        [Option("-listUserGroups|--list-user-groups", CommandOptionType.SingleValue, Description = "Lists all groups for a user. Usage: -listUserGroups <username>")]
        [BrokerCommand("ListUserGroups", Rules.OperationType.UserManagementUpdate, typeof(Users.UserGroupCommands), nameof(Users.UserGroupCommands.ListUserGroupsCommand))]
        public string? isListUserGroups { get; }

        /// <summary>
        /// Handled without the dispatcher: OnExecuteAsync calls StationRuntime.SendMQTTStateForced
        /// directly and publishes no reply of its own.
        /// </summary>
        [Option("-updateData|--update-data", CommandOptionType.NoValue, Description = "Updates data (no parameters needed).")]
        [BrokerCommand("UpdateData", Rules.OperationType.CommandCall, typeof(Station.StationRuntime), nameof(Station.StationRuntime.SendMQTTStateForced))]
        public bool isUpdateData { get; }

        /// <summary>
        /// Checked with IsNullOrEmpty, so an empty value skips this branch and the chain moves on.
        /// The whole level/expires/messageContains text must arrive as one token to bind here, and
        /// OnExecuteAsync forwards it unchanged.
        /// </summary>
        [Option("-addTraceLog|--add-trace-log", CommandOptionType.SingleValue, Description = "Adds a trace log point. Format: level=<Level>, expires=<Expiration>, messageContains=<Substring>")]
        [BrokerCommand("AddTraceLog", Rules.OperationType.LogManagementCreation, typeof(Station.Logger), nameof(Station.Logger.AddTracePointCommand))]
        public string? AddTraceLog { get; }

        [Option("-listTraceLogs|--list-trace-logs", "Lists all active trace points.", CommandOptionType.NoValue)]
        [BrokerCommand("ListTraceLogs", Rules.OperationType.LogManagementRead, typeof(Station.Logger), nameof(Station.Logger.ListTracePoints),
            MutatesState = false)]
        public bool IsListTraces { get; }

        /// <summary>
        /// Forwarded alone: unlike most remove options, no Argument0 is appended to the trace
        /// topic.
        /// </summary>
        [Option("-removeTraceLog|--remove-trace-log", "Removes a specific trace point by its MQTT topic.", CommandOptionType.SingleValue)]
        [BrokerCommand("RemoveTraceLog", Rules.OperationType.LogManagementRemove, typeof(Station.Logger), nameof(Station.Logger.RemoveTracePoint))]
        public string? RemoveTrace { get; }

        [Option("-removeAllTraceLogs|--remove-all-trace-logs", "Removes all active trace log points.", CommandOptionType.NoValue)]
        [BrokerCommand("RemoveAllTraceLogs", Rules.OperationType.LogManagementRemove, typeof(Station.Logger), nameof(Station.Logger.RemoveAllTracePoints))]
        public bool IsRemoveAllTraces { get; }

        /// <summary>
        /// A NoValue flag: the rule text is Argument0, the single positional token that Main's
        /// merging produces. With --dryRun the same text is dispatched to -validateLot instead, so
        /// nothing is deployed.
        /// </summary>
        [Option("-addRule|--add-rule", Description = "Add a LoT permission rule, or replace the rule with the same name. Load the lot-rule skill first for correct syntax (tool load_skill; broker__load_skill inside a broker agent). Rules control MQTT topic access with ALLOW/DENY based on user identity, permissions, and topic patterns.")]
        [BrokerCommand("AddRule", Rules.OperationType.RuleManagementCreation, typeof(Rules.PermissionRules), nameof(Rules.PermissionRules.AddRule))]
        public bool isAddRule { get; }

        /// <summary>
        /// Value is the rule name with Argument0 appended after a space, so '-removeRule Old Rule'
        /// dispatches 'Old Rule'.
        /// </summary>
        [Option("-removeRule|--remove-rule", CommandOptionType.SingleValue, Description = "Remove an existing permission rule from the broker by name. The rule is immediately deactivated.")]
        [BrokerCommand("RemoveRule", Rules.OperationType.RuleManagementRemove, typeof(Rules.PermissionRules), nameof(Rules.PermissionRules.RemoveRule))]
        public string? isRemoveRule { get; }

        [Option("-removeAllProjectRules|--remove-all-project-rules", CommandOptionType.NoValue,
            Description = "Removes all permission rules owned by the active project. Built-in and operator custom rules are preserved.")]
        [BrokerCommand("RemoveAllProjectRules", Rules.OperationType.RuleManagementRemove, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.RemoveAllProjectRules))]
        public bool isRemoveAllProjectRules { get; }

        [Option("-restoreRules|--restore-rules", CommandOptionType.NoValue,
                Description = "Restores the three seeded permission rules (AllowPublishTopic, AllowSubscribeTopic, AllowConnect) to their shipped definitions. Requires root or AllowedSystemConfiguration.")]
        [BrokerCommand("RestoreRules", Rules.OperationType.SystemConfiguration, typeof(Rules.PermissionRules), nameof(Rules.PermissionRules.RestoreSeedRules))]
        public bool isRestoreRules { get; }

        /// <summary>
        /// All four spellings bind this one flag, and OnExecuteAsync dispatches the '-addRoute'
        /// verb whichever was used. The LoT body is Argument0; --dryRun sends it to -validateLot
        /// instead.
        /// </summary>
        [Option("-addRoute|--add-route|-addConnector|--add-connector", Description = "Add a connector to the broker from LoT (DEFINE CONNECTOR or DEFINE ROUTE). Load the lot-connector skill first for correct syntax (tool load_skill; broker__load_skill inside a broker agent). Supported types: POSTGRESQL, MYSQL, MONGODB, OPENSEARCH, MODBUS_TCP, SIEMENS_S7, OPCUA, ETHERNETIP, REST_API, MCP, LLM, EMAIL, MQTT_BRIDGE, and more. Adding a connector that already exists updates it in place; agents bound to an LLM connector stay bound. Agents are not connectors: add them with -addAgent. Alias: -addRoute.")]
        [BrokerCommand("AddRoute", Rules.OperationType.RouteManagementCreation, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.AddRoute))]
        public bool isAddRoute { get; }

        /// <summary>
        /// Value plus Argument0 joined with a space, sent under the '-removeRoute' verb whichever
        /// spelling arrived.
        /// </summary>
        [Option("-removeRoute|--remove-route|-removeConnector|--remove-connector", CommandOptionType.SingleValue, Description = "Remove an existing connector from the broker by name. This stops the connector, disconnects from the external system, and removes all its events and mappings. Alias: -removeRoute.")]
        [BrokerCommand("RemoveRoute", Rules.OperationType.RouteManagementRemove, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.RemoveRoute))]
        public string? isRemoveRoute { get; }

        /// <summary>
        /// Uses the creation operation type, the same as adding a connector; only the option value,
        /// the connector name, is forwarded.
        /// </summary>
        [Option("-disableRoute|--disable-route|-disableConnector|--disable-connector", CommandOptionType.SingleValue, Description = "Disable a connector by name without removing it: it is redeployed with DISABLE true, so it stays defined and listed but opens no connection and maps no topics (also across restarts). Undo with -enableConnector. Alias: -disableRoute.")]
        [BrokerCommand("DisableRoute", Rules.OperationType.RouteManagementCreation, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.DisableRoute))]
        public string? isDisableRoute { get; }

        [Option("-enableRoute|--enable-route|-enableConnector|--enable-connector", CommandOptionType.SingleValue, Description = "Enable a connector disabled with DISABLE true (or -disableConnector): it is redeployed without the DISABLE line and starts. Alias: -enableRoute.")]
        [BrokerCommand("EnableRoute", Rules.OperationType.RouteManagementCreation, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.EnableRoute))]
        public string? isEnableRoute { get; }

        /// <summary>
        /// A flag whose DEFINE AGENT text is Argument0. Its branch does not read --dryRun, so
        /// combining the two still dispatches -addAgent.
        /// </summary>
        [Option("-addAgent|--add-agent", Description = "Add an agent using a LoT DEFINE AGENT block: DEFINE AGENT <name> USES LLM CONNECTOR <llmConnector> WITH DEFAULT_USER \"<user>\" (USES LLM ROUTE also works), plus optional WITH / ADD TOOL clauses. The LLM connector must be a TYPE LLM connector. Adding an agent that already exists updates it in place and keeps its working memory. Agents are managed with -addAgent/-removeAgent/-listAgents, not the connector commands.")]
        [BrokerCommand("AddAgent", Rules.OperationType.AgentManagementCreation, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.AddAgent),
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp,
            ExclusionReason = "Creating an agent binds a DEFAULT_USER; agents authoring agents is create_lot target 'agent' (S1+), not a broker tool")]
        public bool isAddAgent { get; }

        /// <summary>
        /// Value plus Argument0 joined with a space. Its branch comes after the skill, memory and
        /// permission branches, so those win when set in the same command.
        /// </summary>
        [Option("-removeAgent|--remove-agent", CommandOptionType.SingleValue, Description = "Remove an agent by name. This stops the agent, unregisters it from the agent bus, and deletes its definition.")]
        [BrokerCommand("RemoveAgent", Rules.OperationType.AgentManagementRemove, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.RemoveAgent),
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp,
            ExclusionReason = "Agent lifecycle is operator/MCP-managed; agents do not remove agents")]
        public string? isRemoveAgent { get; }

        [Option("-disableAgent|--disable-agent", CommandOptionType.SingleValue, Description = "Disable an agent by name without removing it: it is redeployed with DISABLE true and does not start. Undo with -enableAgent.")]
        [BrokerCommand("DisableAgent", Rules.OperationType.AgentManagementCreation, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.DisableAgent),
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp,
            ExclusionReason = "Agent lifecycle is operator/MCP-managed; agents do not toggle agents")]
        public string? isDisableAgent { get; }

        [Option("-enableAgent|--enable-agent", CommandOptionType.SingleValue, Description = "Enable an agent disabled with DISABLE true (or -disableAgent): it is redeployed without the DISABLE line and starts.")]
        [BrokerCommand("EnableAgent", Rules.OperationType.AgentManagementCreation, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.EnableAgent),
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp,
            ExclusionReason = "Agent lifecycle is operator/MCP-managed; agents do not toggle agents")]
        public string? isEnableAgent { get; }

        /// <summary>
        /// A flag whose markdown is Argument0. If MqttCommandParser.IsMarkdownBodyVerb accepts the
        /// verb, Main dispatches before parsing and this property is never bound on that path.
        /// </summary>
        [Option("-addSkill|--add-skill", Description = "Store a skill: markdown that starts with frontmatter (---, name: <name>, description: <one line>, ---) and then the body. Optionally led by the skill name, which must match the frontmatter. Storing a name that exists adds a new version. A built-in skill's name is refused. Agents attach stored skills with WITH SKILLS.")]
        [BrokerCommand("AddSkill", Rules.OperationType.SkillManagementCreation, typeof(Agents.AgentStoreCommands), nameof(Agents.AgentStoreCommands.AddSkill),
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp, ExclusionReason = "Agents read skills through load_skill and author them through create_lot target skill, which runs -addSkill")]
        public bool isAddSkill { get; }

        [Option("-removeSkill|--remove-skill", CommandOptionType.SingleValue, Description = "Remove a stored skill and all its versions. Refused while an agent attaches it (WITH SKILLS); the response lists those agents.")]
        [BrokerCommand("RemoveSkill", Rules.OperationType.SkillManagementRemove, typeof(Agents.AgentStoreCommands), nameof(Agents.AgentStoreCommands.RemoveSkill),
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp, ExclusionReason = "Agents read skills through load_skill and author them through create_lot target skill, which runs -addSkill")]
        public string? isRemoveSkill { get; }

        [Option("-listSkills|--list-skills", CommandOptionType.NoValue, Description = "List the stored skills with their description, current version, last update and the agents that attach them. Built-in skills are not listed.")]
        [BrokerCommand("ListSkills", Rules.OperationType.AgentRead, typeof(Agents.AgentStoreCommands), nameof(Agents.AgentStoreCommands.ListSkills), MutatesState = false,
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp, ExclusionReason = "Agents read skills through load_skill and author them through create_lot target skill, which runs -addSkill")]
        public bool isListSkills { get; }

        /// <summary>
        /// The option value is the name and an optional version arrives as Argument0; the two are
        /// joined and trimmed, so '-showSkill alpha' sends 'alpha' with no trailing space and
        /// '-showSkill alpha 3' sends 'alpha 3'.
        /// </summary>
        [Option("-showSkill|--show-skill", CommandOptionType.SingleValue, Description = "Show a stored skill's markdown. Usage: -showSkill <name> [version]; the current version by default.")]
        [BrokerCommand("ShowSkill", Rules.OperationType.AgentRead, typeof(Agents.AgentStoreCommands), nameof(Agents.AgentStoreCommands.ShowSkill), MutatesState = false,
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp, ExclusionReason = "Agents read skills through load_skill and author them through create_lot target skill, which runs -addSkill")]
        public string? isShowSkill { get; }

        [Option("-listMemoryStores|--list-memory-stores", CommandOptionType.NoValue, Description = "List the agents' long-term memory stores (agent:<name> for individual, shared:<store> for shared) with entry count, size and newest entry.")]
        [BrokerCommand("ListMemoryStores", Rules.OperationType.MemoryManagement, typeof(Agents.AgentStoreCommands), nameof(Agents.AgentStoreCommands.ListMemoryStores), MutatesState = false,
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp, ExclusionReason = "Agents reach long-term memory only through memory__recall and memory__save on their declared store")]
        public bool isListMemoryStores { get; }

        /// <summary>
        /// Same join-and-trim as -showSkill: '-showMemoryStore agent:bot 5' sends 'agent:bot 5',
        /// and without a count just the store name.
        /// </summary>
        [Option("-showMemoryStore|--show-memory-store", CommandOptionType.SingleValue, Description = "Show the newest entries of a long-term memory store with who saved them. Usage: -showMemoryStore <store> [n]; 20 entries by default.")]
        [BrokerCommand("ShowMemoryStore", Rules.OperationType.MemoryManagement, typeof(Agents.AgentStoreCommands), nameof(Agents.AgentStoreCommands.ShowMemoryStore), MutatesState = false,
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp, ExclusionReason = "Agents reach long-term memory only through memory__recall and memory__save on their declared store")]
        public string? isShowMemoryStore { get; }

        /// <summary>
        /// Only the store name is forwarded; a trailing Argument0 is not sent.
        /// </summary>
        [Option("-clearMemoryStore|--clear-memory-store", CommandOptionType.SingleValue, Description = "Delete every entry of a long-term memory store. Usage: -clearMemoryStore <store>.")]
        [BrokerCommand("ClearMemoryStore", Rules.OperationType.MemoryManagement, typeof(Agents.AgentStoreCommands), nameof(Agents.AgentStoreCommands.ClearMemoryStore),
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp, ExclusionReason = "Agents reach long-term memory only through memory__recall and memory__save on their declared store")]
        public string? isClearMemoryStore { get; }

        [Option("-exportMemoryStore|--export-memory-store", CommandOptionType.SingleValue, Description = "Export every entry of a long-term memory store as JSON, newest first, with agent, task, principal and time. Usage: -exportMemoryStore <store>.")]
        [BrokerCommand("ExportMemoryStore", Rules.OperationType.MemoryManagement, typeof(Agents.AgentStoreCommands), nameof(Agents.AgentStoreCommands.ExportMemoryStore), MutatesState = false,
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp, ExclusionReason = "Agents reach long-term memory only through memory__recall and memory__save on their declared store")]
        public string? isExportMemoryStore { get; }

        [Option("-myPermissions|--my-permissions", CommandOptionType.NoValue, Description = "Show what the calling user may do: their permission flags and groups, and whether they may run commands, read and manage agents, skills and long-term memory, read approval requests and answer them.")]
        [BrokerCommand("MyPermissions", Rules.OperationType.Connect, typeof(Rules.SessionPermissions), nameof(Rules.SessionPermissions.MyPermissions), MutatesState = false,
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp, ExclusionReason = "An agent runs as its principal; what that principal may do is already enforced on every tool call")]
        public bool isMyPermissions { get; }

        [Option("-addThing|--add-thing", Description = "Add or update Things from LoT DEFINE THING blocks (templates and roots), as one unit. Each root expands to its child connectors, models, agents, actions, rules and panels, which are deployed, updated or removed together, or not at all. Lead with --dryRun to get the plan, each child's expanded LoT and every diagnostic without changing anything. Children are owned by their Thing: change them by redeploying the Thing.")]
        [BrokerCommand("AddThing", Rules.OperationType.ThingManagementCreation, typeof(Things.ThingCommands), nameof(Things.ThingCommands.AddThing),
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp, ExclusionReason = "Things are deployed from the CLI, MQTT or MCP; in-broker agents cannot author Things yet")]
        public bool isAddThing { get; }

        /// <summary>
        /// Value plus Argument0 joined with a space under the '-removeThing' verb.
        /// </summary>
        [Option("-removeThing|--remove-thing", CommandOptionType.SingleValue, Description = "Remove a Thing by name. A root's children are removed in reverse deploy order; a template can be removed only while no other Thing uses it.")]
        [BrokerCommand("RemoveThing", Rules.OperationType.ThingManagementRemove, typeof(Things.ThingCommands), nameof(Things.ThingCommands.RemoveThing),
            Surfaces = CommandSurfaces.Cli | CommandSurfaces.Mcp, ExclusionReason = "Things are deployed from the CLI, MQTT or MCP; in-broker agents cannot author Things yet")]
        public string? isRemoveThing { get; }

        [Option("-listThings|--list-things", CommandOptionType.NoValue, Description = "Lists all Things as JSON: name, kind (root or template), template, the templates it uses, the Things that use it, child count and project.")]
        [BrokerCommand("ListThings", Rules.OperationType.CommandCall, typeof(Things.ThingCommands), nameof(Things.ThingCommands.ListThings), MutatesState = false)]
        public bool IsListThings { get; }

        [Option("-addModel|--add-model", Description = "Add a new LoT model. Load the lot-model skill first for correct syntax (tool load_skill; broker__load_skill inside a broker agent). Models map MQTT topics to structured data schemas with typed fields (STRING, INT, DOUBLE, BOOL, ARRAY), triggers, and optional database storage.")]
        [BrokerCommand("AddModel", Rules.OperationType.ModelManagementCreation, typeof(Models.ModelHandler), nameof(Models.ModelHandler.AddModel))]
        public bool isAddModel { get; }

        /// <summary>
        /// The value 'true' or 'false' is forwarded with Argument0 appended after a space.
        /// </summary>
        [Option("-lotDiagnostic|--lot-diagnostic", CommandOptionType.SingleValue, Description = "Enables or disables global LOT diagnostic tracing. Usage: true | false")]
        [BrokerCommand("LotDiagnostic", Rules.OperationType.CommandCall, typeof(Helpers.Diagnostic), nameof(Helpers.Diagnostic.ChangeDiagnostic))]
        public string? isLotDiagnostic { get; }

        [Option("-removeModel|--remove-model", CommandOptionType.SingleValue, Description = "Remove an existing model from the broker by name. This stops any topic subscriptions and storage bindings associated with the model.")]
        [BrokerCommand("RemoveModel", Rules.OperationType.ModelManagementRemove, typeof(Models.ModelHandler), nameof(Models.ModelHandler.RemoveModel))]
        public string? isRemoveModel { get; }

        [Option("-addAction|--add-action", Description = "Add a new LoT action to the broker. Load the lot-action skill first for correct syntax (tool load_skill; broker__load_skill inside a broker agent). Actions automate logic triggered by MQTT topics (ON TOPIC), timers (ON EVERY), startup (ON START), or other actions (CALLED). SET uses quoted variable names with WITH, e.g. SET \"temp\" WITH PAYLOAD AS DOUBLE. Pass exactly ONE DEFINE ACTION block per call. To deploy multiple actions, call this tool once per action - never bundle multiple DEFINE ACTION blocks into a single definition string. Check validate_lot first, and check each result for compile errors before deploying the next one.")]
        [BrokerCommand("AddAction", Rules.OperationType.ActionManagementCreation, typeof(Actions.ActionHandler), nameof(Actions.ActionHandler.AddAction))]
        public bool isAddAction { get; }

        /// <summary>
        /// A modifier with no BrokerCommand attribute and no branch of its own. Only the add-rule,
        /// add-connector, add-model, add-action and add-thing branches read it; every other command
        /// ignores it.
        /// </summary>
        [Option("--dryRun|--dry-run", CommandOptionType.NoValue,
            Description = "With -addAction, -addModel, -addConnector (or -addRoute), -addRule, or -addThing: return validation diagnostics and deploy nothing.")]
        public bool isDryRun { get; }

        /// <summary>
        /// If MqttCommandParser.IsLotValidateVerb accepts the verb, Main dispatches it before
        /// parsing. When parsing does reach here, the LoT text is Argument0, and this same verb is
        /// what --dryRun substitutes for the add commands.
        /// </summary>
        [Option("-validateLot|--validate-lot", CommandOptionType.NoValue,
            Description = "Validate a LoT snippet without deploying it. Pass one or more DEFINE blocks. Optional --isolated checks the snippet against itself only. Returns every syntax, resolve, compile, and lint diagnostic.")]
        [BrokerCommand("ValidateLot", Rules.OperationType.CommandCall, typeof(LOT.Validation.LotValidationCommands), nameof(LOT.Validation.LotValidationCommands.ValidateLot), MutatesState = false)]
        public bool isValidateLot { get; }

        /// <summary>
        /// Whichever alias arrived, OnExecuteAsync dispatches the '-validateLotnb' spelling with
        /// Argument0 as the body.
        /// </summary>
        [Option("-validateLotnb|-validateNotebook|--validate-notebook", CommandOptionType.NoValue,
            Description = "Validate a .lotnb notebook without deploying it. Pass the notebook JSON, or --project <name> to validate a loaded project's notebooks. --isolated ignores live entities. Returns every diagnostic, with cell index and line.")]
        [BrokerCommand("ValidateNotebook", Rules.OperationType.CommandCall, typeof(LOT.Validation.LotValidationCommands), nameof(LOT.Validation.LotValidationCommands.ValidateNotebook), MutatesState = false)]
        public bool isValidateNotebook { get; }

        [Option("-removeAction|--remove-action", CommandOptionType.SingleValue, Description = "Remove an existing action from the broker by name. This stops any running timers or topic triggers associated with the action.")]
        [BrokerCommand("RemoveAction", Rules.OperationType.ActionManagementRemove, typeof(Actions.ActionHandler), nameof(Actions.ActionHandler.RemoveAction))]
        public string? isRemoveAction { get; }

        /// <summary>
        /// Only the option value is forwarded; a trailing Argument0 is not sent.
        /// </summary>
        [Option("-disableAction|--disable-action", CommandOptionType.SingleValue, Description = "Disable an action by name without removing it: it is redeployed with DISABLE true, so it stays defined and listed but no trigger (topic, timer, ON START, client events) fires it and -runAction refuses it, also across restarts. Undo with -enableAction.")]
        [BrokerCommand("DisableAction", Rules.OperationType.ActionManagementCreation, typeof(Actions.ActionHandler), nameof(Actions.ActionHandler.DisableAction))]
        public string? isDisableAction { get; }

        [Option("-enableAction|--enable-action", CommandOptionType.SingleValue, Description = "Enable an action disabled with DISABLE true (or -disableAction): it is redeployed without the DISABLE line and its triggers fire again.")]
        [BrokerCommand("EnableAction", Rules.OperationType.ActionManagementCreation, typeof(Actions.ActionHandler), nameof(Actions.ActionHandler.EnableAction))]
        public string? isEnableAction { get; }

        /// <summary>
        /// A two-word form splits across the option value and Argument0 and is rejoined:
        /// '-actionTrace remove Pump' binds 'remove' and 'Pump' and dispatches 'remove Pump'.
        /// </summary>
        [Option("-actionTrace|--action-trace", CommandOptionType.SingleValue, Description = "Enable/disable action trace. Usage: <actionName>, all, off, remove <actionName>")]
        [BrokerCommand("ActionTrace", Rules.OperationType.CommandCall, typeof(Helpers.ActionTracer), nameof(Helpers.ActionTracer.ChangeTrace))]
        public string? isActionTrace { get; }

        /// <summary>
        /// Value is the action name, with Argument0 appended after a space: '-runAction Pump start'
        /// dispatches 'Pump start'.
        /// </summary>
        [Option("-runAction|--run-action", CommandOptionType.SingleValue, Description = "Runs a action event/function.")]
        [BrokerCommand("RunAction", Rules.OperationType.ActionManagementRun, typeof(Actions.ActionHandler), nameof(Actions.ActionHandler.RunAction))]
        public string? isRunAction { get; }

        /// <summary>
        /// A flag: name and code reach Argument0 as one token because Main joins args[1] and
        /// args[2] before parsing.
        /// </summary>
        [Option("-addPython|--add-python", Description = "Adds or updates a Python script. Usage: -addPython <name> <code>")]
        [BrokerCommand("AddPython", Rules.OperationType.ActionManagementCreation, typeof(Python.PythonExecutor), nameof(Python.PythonExecutor.AddPython))]
        public bool isAddPython { get; }

        [Option("-removePython|--remove-python", CommandOptionType.SingleValue, Description = "Removes a Python script by name.")]
        [BrokerCommand("RemovePythonCode", Rules.OperationType.ActionManagementRemove, typeof(Python.PythonExecutor), nameof(Python.PythonExecutor.RemovePython))]
        public string? isRemovePython { get; }

        [Option("-installPythonPackage|--install-python-package", CommandOptionType.SingleValue, Description = "Installs a Python package using pip.")]
        [BrokerCommand("InstallPythonPackage", Rules.OperationType.ActionManagementCreation, typeof(Python.PythonExecutor), nameof(Python.PythonExecutor.InstallPythonPackageCommand))]
        public string? isInstallPythonPackage { get; }

        [Option("-listPythonPackages|--list-python-packages", CommandOptionType.NoValue, Description = "Lists all installed Python packages.")]
        [BrokerCommand("GetInstalledPythonPackages", Rules.OperationType.ActionManagementCreation, typeof(Python.PythonExecutor), nameof(Python.PythonExecutor.GetInstalledPythonPackages))]
        public bool isListPythonPackages { get; }

        [Option("-removeAllPythonScripts|--remove-all-python-scripts", CommandOptionType.NoValue, Description = "Removes all Python scripts.")]
        [BrokerCommand("RemoveAllPythonScripts", Rules.OperationType.ActionManagementRemove, typeof(Python.PythonExecutor), nameof(Python.PythonExecutor.RemoveAllPythonScripts))]
        public bool isRemoveAllPythonScripts { get; }

        [Option("-addTheme|--add-theme", Description = "Adds or updates a THEME definition. Usage: -addTheme <code>")]
        [BrokerCommand("AddTheme", Rules.OperationType.ActionManagementCreation, typeof(VoT.ThemeHandler), nameof(VoT.ThemeHandler.AddTheme))]
        public bool isAddTheme { get; }

        /// <summary>
        /// Only the theme name is forwarded; a trailing Argument0 is not sent.
        /// </summary>
        [Option("-removeTheme|--remove-theme", CommandOptionType.SingleValue, Description = "Removes a THEME definition by name.")]
        [BrokerCommand("RemoveTheme", Rules.OperationType.ActionManagementRemove, typeof(VoT.ThemeHandler), nameof(VoT.ThemeHandler.RemoveTheme))]
        public string? isRemoveTheme { get; }

        [Option("-removeAllThemes|--remove-all-themes", CommandOptionType.NoValue, Description = "Removes all THEME definitions.")]
        [BrokerCommand("RemoveAllThemes", Rules.OperationType.ActionManagementRemove, typeof(VoT.ThemeHandler), nameof(VoT.ThemeHandler.RemoveAllThemes))]
        public bool isRemoveAllThemes { get; }

        [Option("-listThemes|--list-themes", CommandOptionType.NoValue, Description = "Lists all themes by publishing to $SYS/Calrorel/VoT/Themes/.")]
        [BrokerCommand("ListThemes", Rules.OperationType.CommandCall, typeof(VoT.ThemeHandler), nameof(VoT.ThemeHandler.ListThemes))]
        public bool isListThemes { get; }

        /// <summary>
        /// A flag whose panel definition is Argument0; Main merges a split definition back into one
        /// token first, so all four spellings receive the whole text.
        /// </summary>
        [Option("-addPanel|--add-panel|-addVisu|--add-visu", Description = "Adds or updates a PANEL/Visu definition. Usage: -addVisu DEFINE PANEL ...")]
        [BrokerCommand("AddPanel", Rules.OperationType.ActionManagementCreation, typeof(Visus.VisusHandler), nameof(Visus.VisusHandler.AddVisu))]
        public bool isAddPanel { get; }

        [Option("-removePanel|--remove-panel|-removeVisu|--remove-visu", CommandOptionType.SingleValue, Description = "Removes a PANEL/Visu definition by name.")]
        [BrokerCommand("RemovePanel", Rules.OperationType.ActionManagementRemove, typeof(Visus.VisusHandler), nameof(Visus.VisusHandler.RemoveVisu))]
        public string? isRemovePanel { get; }

        [Option("-listPanels|--list-panels|-listVisu|--list-visu", CommandOptionType.NoValue, Description = "Lists all panels by publishing to $SYS/Calrorel/VoT/Panels/.")]
        [BrokerCommand("ListPanels", Rules.OperationType.CommandCall, typeof(Visus.VisusHandler), nameof(Visus.VisusHandler.ListPanels))]
        public bool isListPanels { get; }

        [Option("-panelCode|--panel-code|-visuCode|--visu-code", CommandOptionType.SingleValue, Description = "Gets the LoTV source code of a deployed panel by name.")]
        [BrokerCommand("GetPanelCode", Rules.OperationType.CommandCall, typeof(Visus.VisusHandler), nameof(Visus.VisusHandler.GetVisuCode))]
        public string? isPanelCode { get; }

        /// <summary>
        /// Name as the value and state as Argument0: '-updateVisuState Main PUBLISHED' dispatches
        /// 'Main PUBLISHED', and without a state only the name.
        /// </summary>
        [Option("-updateVisuState|--update-visu-state", CommandOptionType.SingleValue, Description = "Change panel lifecycle state. Usage: -updateVisuState <name> <DRAFT|PUBLISHED|ARCHIVED>")]
        [BrokerCommand("UpdateVisuState", Rules.OperationType.ActionManagementCreation, typeof(Visus.VisusHandler), nameof(Visus.VisusHandler.UpdateVisuStateCommand))]
        public string? isUpdateVisuState { get; }

        /// <summary>
        /// The value must arrive as one token; Main rejoins a lot64: value split over two tokens
        /// before the parser sees it.
        /// </summary>
        [Option("-addVisuFile|--add-visu-file", CommandOptionType.SingleValue, Description = "Deploys all DEFINE PANEL blocks from a .lot file. Pass content as lot64:<base64>. Usage: -addVisuFile lot64:<base64>")]
        [BrokerCommand("AddVisuFile", Rules.OperationType.ActionManagementCreation, typeof(Visus.VisusHandler), nameof(Visus.VisusHandler.AddVisuFile))]
        public string? isAddVisuFile { get; }

        [Option("-refreshVisu|--refresh-visu", CommandOptionType.NoValue, Description = "Recompiles all panels and republishes $Visu retained topics and $Visu/Catalog to every connected client.")]
        [BrokerCommand("RefreshVisu", Rules.OperationType.CommandCall, typeof(Visus.VisusHandler), nameof(Visus.VisusHandler.RefreshVisu))]
        public bool isRefreshVisu { get; }

        /// <summary>
        /// The source is the value and Argument0 is appended after a space when not null:
        /// '-addProject &lt;url&gt; main' dispatches '&lt;url&gt; main'. For zip64: input Main
        /// passes option words such as load as separate tokens, so the first of them binds to
        /// Argument0.
        /// </summary>
        [Option("-addProject|--add-project", CommandOptionType.SingleValue, Description = "Adds a project from git URL, local folder, .zip path, or zip64:<base64>. Optional arg: branch (git), folder name, load, or \"name load\". Usage: -addProject <url|path|zip|zip64:...> [branch|name|load]")]
        [BrokerCommand("AddProject", Rules.OperationType.SystemConfiguration, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.AddProject))]
        public string? isAddProject { get; }

        [Option("-removeProject|--remove-project", CommandOptionType.SingleValue, Description = "Removes a project by name.")]
        [BrokerCommand("RemoveProject", Rules.OperationType.SystemConfiguration, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.RemoveProject))]
        public string? isRemoveProject { get; }

        [Option("-loadProject|--load-project", CommandOptionType.SingleValue, Description = "Loads a project by name, replacing current entities.")]
        [BrokerCommand("LoadProject", Rules.OperationType.SystemConfiguration, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.LoadProject))]
        public string? isLoadProject { get; }

        [Option("-unloadProject|--unload-project", CommandOptionType.NoValue, Description = "Unloads the active project.")]
        [BrokerCommand("UnloadProject", Rules.OperationType.SystemConfiguration, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.UnloadProject))]
        public bool isUnloadProject { get; }

        [Option("-listProjects|--list-projects", CommandOptionType.NoValue, Description = "Lists all available projects.")]
        [BrokerCommand("ListProjects", Rules.OperationType.CommandCall, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.ListProjects))]
        public bool isListProjects { get; }

        [Option("-listEntities|--list-entities", CommandOptionType.NoValue, Description = "Lists the currently loaded entity manifest (read-only, no re-deploy).")]
        [BrokerCommand("ListEntities", Rules.OperationType.CommandCall, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.ListEntities), MutatesState = false)]
        public bool isListEntities { get; }

        [Option("-getProject|--get-project", CommandOptionType.SingleValue, Description = "Exports a project as a zip (base64) published on $SYS/Calrorel/Projects/<name>/download. Usage: -getProject <project-name>")]
        [BrokerCommand("GetProject", Rules.OperationType.CommandCall, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.GetProject))]
        public string? isGetProject { get; }

        [Option("-duplicateProject|--duplicate-project", CommandOptionType.SingleValue, Description = "Duplicates a project. Usage: -duplicateProject <source> <newName>")]
        [BrokerCommand("DuplicateProject", Rules.OperationType.SystemConfiguration, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.DuplicateProject))]
        public string? isDuplicateProject { get; }

        [Option("-projectCheckout|--project-checkout", CommandOptionType.SingleValue, Description = "Checks out a branch/tag/commit in a project. Usage: -projectCheckout <project> <ref>")]
        [BrokerCommand("ProjectCheckout", Rules.OperationType.SystemConfiguration, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.ProjectCheckout))]
        public string? isProjectCheckout { get; }

        [Option("-projectPull|--project-pull", CommandOptionType.SingleValue, Description = "Pulls latest changes for a project.")]
        [BrokerCommand("ProjectPull", Rules.OperationType.SystemConfiguration, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.ProjectPull))]
        public string? isProjectPull { get; }

        [Option("-projectPush|--project-push", CommandOptionType.SingleValue, Description = "Pushes committed changes for a project to its remote.")]
        [BrokerCommand("ProjectPush", Rules.OperationType.SystemConfiguration, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.ProjectPush))]
        public string? isProjectPush { get; }

        [Option("-projectStatus|--project-status", CommandOptionType.SingleValue, Description = "Shows git status for a project.")]
        [BrokerCommand("ProjectStatus", Rules.OperationType.CommandCall, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.ProjectStatus))]
        public string? isProjectStatus { get; }

        [Option("-projectManifest|--project-manifest", CommandOptionType.SingleValue, Description = "Shows the stored-bytes content manifest for a project.")]
        [BrokerCommand("ProjectManifest", Rules.OperationType.CommandCall, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.ProjectManifest))]
        public string? isProjectManifest { get; }

        [Option("-projectLog|--project-log", CommandOptionType.SingleValue, Description = "Lists a project's commits with author, date and changed files. Usage: -projectLog <project> [ref=<ref>] [skip=N] [limit=N] [path=<file>]")]
        [BrokerCommand("ProjectLog", Rules.OperationType.CommandCall, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.ProjectLog))]
        public string? isProjectLog { get; }

        [Option("-projectShow|--project-show", CommandOptionType.SingleValue, Description = "Returns a project file as it was at a commit. Usage: -projectShow <project> <ref> <path>")]
        [BrokerCommand("ProjectShow", Rules.OperationType.CommandCall, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.ProjectShow))]
        public string? isProjectShow { get; }

        [Option("-projectRestore|--project-restore", CommandOptionType.SingleValue, Description = "Restores a project's files to a commit as a new commit on the current branch. Usage: -projectRestore <project> <ref> [force=true] [message=<text>]")]
        [BrokerCommand("ProjectRestore", Rules.OperationType.SystemConfiguration, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.ProjectRestore))]
        public string? isProjectRestore { get; }

        [Option("-projectCommit|--project-commit", CommandOptionType.SingleValue, Description = "Commits a project's uncommitted files on its current branch. Usage: -projectCommit <project> [message=<text>]")]
        [BrokerCommand("ProjectCommit", Rules.OperationType.SystemConfiguration, typeof(Projects.ProjectManager), nameof(Projects.ProjectManager.ProjectCommit))]
        public string? isProjectCommit { get; }

        [Option("--project", CommandOptionType.SingleValue, Description = "Startup: load project from git URL or local path.")]
        public string? StartupProject { get; }

        [Option("--branch", CommandOptionType.SingleValue, Description = "Startup: branch/tag to checkout when loading a project.")]
        public string? StartupBranch { get; }

        [Option("-removeAllModels|--remove-all-models", "Removes all Models.", CommandOptionType.NoValue)]
        [BrokerCommand("RemoveAllModels", Rules.OperationType.ModelManagementRemove, typeof(Models.ModelHandler), nameof(Models.ModelHandler.RemoveAllModels))]
        public bool isRemoveAllModels { get; }

        [Option("-removeAllActions|--remove-all-actions", "Removes all Actions.", CommandOptionType.NoValue)]
        [BrokerCommand("RemoveAllActions", Rules.OperationType.ActionManagementRemove, typeof(Actions.ActionHandler), nameof(Actions.ActionHandler.RemoveAllActions))]
        public bool isRemoveAllActions { get; }

        [Option("-removeAllRoutes|--remove-all-routes|-removeAllConnectors|--remove-all-connectors", "Removes all connectors. Agents are kept; remove them with -removeAgent. Alias: -removeAllRoutes.", CommandOptionType.NoValue)]
        [BrokerCommand("RemoveAllRoutes", Rules.OperationType.RouteManagementRemove, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.RemoveAllRoutes))]
        public bool isRemoveAllRoutes { get; }

        [Option("-getPendingStatus|--get-pending-status", "Gets the status of all pending models and actions.", CommandOptionType.NoValue)]
        [BrokerCommand("GetPendingStatus", Rules.OperationType.CommandCall, typeof(Models.DependencyManager), nameof(Models.DependencyManager.GetPendingStatusCommand))]
        public bool isGetPendingStatus { get; }

        /// <summary>
        /// The single positional slot. Flag commands such as -addModel take their whole LoT or code
        /// body from it, and many value options append it as a second word. Main's merging steps
        /// exist so a multi-word body arrives here as one token; with no positional token it stays
        /// null.
        /// </summary>
        [Argument(0, Description = "The argument zero")]
        public string? Argument0 { get; }

        /// <summary>
        /// Carries no attribute. Only the packet-trace branch reads it, treating null as no extra
        /// words.
        /// </summary>
        public string[]? RemainingArguments { get; }

        /// <summary>
        /// With no option type given, the string property makes it a single-value option. The
        /// licensing and enrollment values have setters where the other options are get-only, and
        /// their branches forward the value unchanged.
        /// </summary>
        [Option("-loadLicense|--load-license", Description = "Installs a signed license (compact JWS): the license itself, or a path to a file holding one.")]
        [BrokerCommand("LoadLicense", Rules.OperationType.CommandCall, typeof(Licensing.LicenseManager), nameof(Licensing.LicenseManager.LoadAndValidateLicense),
            Surfaces = CommandSurfaces.Cli,
            ExclusionReason = "Licensing lifecycle — operator/HMI action over $SYS/Calrorel/Command, not an AI capability",
            MutatesState = false)]
        public string? LoadLicenseFile { get; set; }

        [Option("-activateLicense|--activate-license", Description = "Licenses this running broker with an activation code. Applies immediately; no restart.")]
        [BrokerCommand("ActivateLicense", Rules.OperationType.SystemConfiguration, typeof(Licensing.LicenseManager), nameof(Licensing.LicenseManager.ActivateWithCode),
            Surfaces = CommandSurfaces.Cli,
            ExclusionReason = "Licensing lifecycle — operator/HMI action over $SYS/Calrorel/Command, not an AI capability",
            MutatesState = false)]
        public string? ActivationCode { get; set; }

        [Option("-refreshLicense|--refresh-license", CommandOptionType.NoValue, Description = "Forces one online lease refresh instead of waiting for the 24h timer.")]
        [BrokerCommand("RefreshLicense", Rules.OperationType.CommandCall, typeof(Licensing.LicenseManager), nameof(Licensing.LicenseManager.RefreshLicenseNow),
            Surfaces = CommandSurfaces.Cli,
            ExclusionReason = "Licensing lifecycle — operator/HMI action over $SYS/Calrorel/Command, not an AI capability",
            MutatesState = false)]
        public bool IsRefreshLicense { get; }

        [Option("-enroll|--enroll", Description = "Enrolls this running broker into a Calrorel organization. Exchanges immediately and reports to the portal; no restart.")]
        [BrokerCommand("Enroll", Rules.OperationType.CommandCall, typeof(Enrollment.EnrollmentWatcher), nameof(Enrollment.EnrollmentWatcher.StageEnrollmentToken),
            Surfaces = CommandSurfaces.Cli,
            ExclusionReason = "Enrollment lifecycle — operator/HMI action over $SYS/Calrorel/Command, not an AI capability",
            MutatesState = false)]
        public string? EnrollToken { get; set; }

        [Option("-connectionStatus|--connection-status", CommandOptionType.NoValue, Description = "Shows the status of all database connections and their recovery patterns.")]
        [BrokerCommand("ConnectionStatus", Rules.OperationType.CommandCall, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.GetConnectionStatus))]
        public bool IsConnectionStatus { get; }

        [Option("-listRoutes|--list-routes|-listConnectors|--list-connectors", CommandOptionType.NoValue, Description = "Lists all registered connectors with their name and type. Alias: -listRoutes.")]
        [BrokerCommand("ListRoutes", Rules.OperationType.CommandCall, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.ListRoutes))]
        public bool IsListRoutes { get; }

        [Option("-listAgents|--list-agents", CommandOptionType.NoValue, Description = "Lists all agents with their name, LLM connector, status (online or offline) and description.")]
        [BrokerCommand("ListAgents", Rules.OperationType.AgentRead, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.ListAgents), MutatesState = false)]
        public bool IsListAgents { get; }

        [Option("-routeCode|--route-code|-connectorCode|--connector-code", CommandOptionType.SingleValue, Description = "Gets the template code for a connector type, or for a REST API app by its app code, with parameter metadata. Alias: -routeCode.")]
        [BrokerCommand("GetRouteTemplate", Rules.OperationType.CommandCall, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.GetRouteTemplate))]
        public string? IsRouteCode { get; }

        [Option("-checkRouteConnection|--check-route-connection|-checkConnectorConnection|--check-connector-connection", CommandOptionType.SingleValue, Description = "Tests a connector by name. The JSON includes runtime status (connection, health, errors, lastError, lastErrorMessage) so a failing event is visible even when the type has no live connection probe, such as FILE_STORAGE. Alias: -checkRouteConnection.")]
        [BrokerCommand("CheckRouteConnection", Rules.OperationType.CommandCall, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.CheckRouteConnection))]
        public string? IsCheckRouteConnection { get; }

        /// <summary>
        /// The prefixed base64 body is forwarded unchanged as the dispatcher body. Surfaces limits
        /// it to the CLI.
        /// </summary>
        [Option("-probeConnector|--probe-connector", CommandOptionType.SingleValue, Description = "Tests whether an unsaved connector can reach its target from this broker, without installing it. Value is a base64 JSON body prefixed 'probe64:' with 'lot' (the DEFINE CONNECTOR text). GET ENV / GET SECRET are resolved here; no secret is echoed.")]
        [BrokerCommand("ProbeConnector", Rules.OperationType.RouteManagementCreation, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.ProbeConnector),
            Surfaces = CommandSurfaces.Cli, ExclusionReason = "Opens outbound connections to operator-typed targets (network reconnaissance); Hub/CLI only pending an MCP tool-surface review (ENG-763).",
            MutatesState = false)]
        public string? IsProbeConnector { get; }

        [Option("-browseConnector|--browse-connector", CommandOptionType.SingleValue, Description = "Lists one level of an unsaved connector's target namespace (OPC UA address space, REST OpenAPI operations, Modbus register ranges), optionally with current values, without installing it. Value is a base64 JSON body prefixed 'browse64:' with 'lot', and optional 'path', 'cursor', 'limit', 'readValues', 'acceptCertificate', 'specUrl'.")]
        [BrokerCommand("BrowseConnector", Rules.OperationType.RouteManagementCreation, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.BrowseConnector),
            Surfaces = CommandSurfaces.Cli, ExclusionReason = "Opens outbound connections to operator-typed targets (network reconnaissance); Hub/CLI only pending an MCP tool-surface review (ENG-763).",
            MutatesState = false)]
        public string? IsBrowseConnector { get; }

        [Option("-routeCertificates|--route-certificates|-connectorCertificates|--connector-certificates", CommandOptionType.SingleValue, Description = "Manage a connector's PKI certificates. Value is a base64 JSON request prefixed 'cert64:' (op=stores/list/inspect/trust/delete/export/import). Alias: -routeCertificates.")]
        [BrokerCommand("RouteCertificates", Rules.OperationType.CommandCall, typeof(Routes.CertificateHandler), nameof(Routes.CertificateHandler.RouteCertificates))]
        public string? IsRouteCertificates { get; }

        /// <summary>
        /// Surfaces limits it to the CLI; the cert64: value goes to the dispatcher unchanged.
        /// </summary>
        [Option("-brokerCertificates|--broker-certificates", CommandOptionType.SingleValue, Description = "Manage the broker's TLS server certificate, Root CA and client certificate storage path (mTLS trust store). Value is a base64 JSON request prefixed 'cert64:' (op=overview/list/import/revoke/export/setSettings/replaceServer/replaceRootCa/exportServer/exportRootCa).")]
        [BrokerCommand("BrokerCertificates", Rules.OperationType.SystemConfiguration, typeof(Certificates.BrokerCertificateHandler), nameof(Certificates.BrokerCertificateHandler.BrokerCertificates), Surfaces = CommandSurfaces.Cli,
            ExclusionReason = "Carries certificate/private-key bytes and PKCS#12 passphrases; HUB-only operator surface, not for agents or MCP tools.")]
        public string? IsBrokerCertificates { get; }

        [Option("-listTemplates|--list-templates", CommandOptionType.NoValue, Description = "Lists all available connector templates and REST API apps with metadata in JSON format.")]
        [BrokerCommand("ListTemplates", Rules.OperationType.CommandCall, typeof(Routes.RouteHandler), nameof(Routes.RouteHandler.GetAllRouteTemplatesJson))]
        public bool IsListTemplates { get; }

        /// <summary>
        /// Tested with != null rather than IsNullOrEmpty, so an empty value still dispatches, with
        /// an empty body; a JSON override arrives as the value.
        /// </summary>
        [Option("-discoverAIProviders|--discover-ai-providers", CommandOptionType.SingleValue, Description = "Probes all LLM providers (Ollama, OpenAI, Mistral, Anthropic, Gemini) for reachability and available models. " +
            "API keys are read from secrets/env vars (OPENAI_API_KEY, MISTRAL_API_KEY, ANTHROPIC_API_KEY, GEMINI_API_KEY, OLLAMA_HOST). " +
            "Optional JSON argument overrides: {\"ollamaUrl\":\"...\",\"openaiKey\":\"...\",\"mistralKey\":\"...\",\"anthropicKey\":\"...\",\"geminiKey\":\"...\"}. " +
            "Results published to $SYS/Calrorel/AI/Providers (retained).")]
        [BrokerCommand("DiscoverAIProviders", Rules.OperationType.CommandCall, typeof(Routes.AI.LlmProviderDiscovery), nameof(Routes.AI.LlmProviderDiscovery.DiscoverProviders))]
        public string? IsDiscoverAIProviders { get; }

        [Option("-setEnv|--set-env", CommandOptionType.SingleValue, Description = "Sets an environment variable. Format: NAME=value")]
        [BrokerCommand("SetEnv", Rules.OperationType.SystemConfiguration, typeof(Station.EnvManager), nameof(Station.EnvManager.SetEnvCommand))]
        public string? IsSetEnv { get; }

        [Option("-removeEnv|--remove-env", CommandOptionType.SingleValue, Description = "Removes an environment variable by name.")]
        [BrokerCommand("RemoveEnv", Rules.OperationType.SystemConfiguration, typeof(Station.EnvManager), nameof(Station.EnvManager.RemoveEnvCommand))]
        public string? IsRemoveEnv { get; }

        [Option("-listEnv|--list-env", CommandOptionType.NoValue, Description = "Lists all managed environment variables.")]
        [BrokerCommand("ListEnv", Rules.OperationType.CommandCall, typeof(Station.EnvManager), nameof(Station.EnvManager.ListEnvCommand))]
        public bool IsListEnv { get; }

        /// <summary>
        /// The NAME=value text is forwarded unchanged. If the library run faults, Main logs the
        /// tokens through LotCommandDispatcher.RedactArgsForLog rather than as given.
        /// </summary>
        [Option("-setSecret|--set-secret", CommandOptionType.SingleValue, Description = "Sets a secret (encrypted). Format: NAME=value")]
        [BrokerCommand("SetSecret", Rules.OperationType.SystemConfiguration, typeof(Station.EnvManager), nameof(Station.EnvManager.SetSecretCommand))]
        public string? IsSetSecret { get; }

        [Option("-removeSecret|--remove-secret", CommandOptionType.SingleValue, Description = "Removes a secret by name.")]
        [BrokerCommand("RemoveSecret", Rules.OperationType.SystemConfiguration, typeof(Station.EnvManager), nameof(Station.EnvManager.RemoveSecretCommand))]
        public string? IsRemoveSecret { get; }

        [Option("-listSecrets|--list-secrets", CommandOptionType.NoValue, Description = "Lists all secret names (values are not shown).")]
        [BrokerCommand("ListSecrets", Rules.OperationType.CommandCall, typeof(Station.EnvManager), nameof(Station.EnvManager.ListSecretsCommand))]
        public bool IsListSecrets { get; }

        [Option("-auditStatus|--audit-status", CommandOptionType.NoValue, Description = "Shows audit configuration and statistics.")]
        [BrokerCommand("AuditStatus", Rules.OperationType.CommandCall, typeof(Station.AuditCommands), nameof(Station.AuditCommands.AuditStatusCommand))]
        public bool IsAuditStatus { get; }

        /// <summary>
        /// The date is joined to the -auditFilter value with '|': query 'YYYY-MM-DD' with filter
        /// 'operationName=UserLogin' dispatches 'YYYY-MM-DD|operationName=UserLogin'; without a
        /// filter no '|' is added.
        /// </summary>
        [Option("-auditQuery|--audit-query", CommandOptionType.SingleValue, Description = "Query audit records for a date (YYYY-MM-DD). Use with --audit-filter for filtering.")]
        [BrokerCommand("AuditQuery", Rules.OperationType.SystemConfiguration, typeof(Station.AuditCommands), nameof(Station.AuditCommands.AuditQueryCommand))]
        public string? IsAuditQuery { get; }

        /// <summary>
        /// Not a command of its own: Dispatched = false, and no branch tests it except the
        /// -auditQuery one. Given alone it matches no branch, so nothing is dispatched.
        /// </summary>
        [Option("-auditFilter|--audit-filter", CommandOptionType.SingleValue, Description = "Filter for audit query. Format: field=value (e.g., operationName=UserLogin)")]
        [BrokerCommand("AuditFilter", Rules.OperationType.SystemConfiguration, typeof(Station.AuditEncryption), nameof(Station.AuditEncryption.QueryAuditRecords),
            Surfaces = CommandSurfaces.Cli, ExclusionReason = "CLI modifier for -auditQuery (field=value), not a standalone command",
            Dispatched = false)]
        public string? IsAuditFilter { get; }

        /// <summary>
        /// An -auditExport path given alongside is appended after '|'. Because this branch comes
        /// first, -auditExport reaches its own branch only when -decryptAudit is absent.
        /// </summary>
        [Option("-decryptAudit|--decrypt-audit", CommandOptionType.SingleValue, Description = "Decrypt audit log for a date (YYYY-MM-DD). Requires CALROREL_AUDIT_KEY env var or audit.key file.")]
        [BrokerCommand("DecryptAudit", Rules.OperationType.SystemConfiguration, typeof(Station.AuditCommands), nameof(Station.AuditCommands.DecryptAuditCommand))]
        public string? IsDecryptAudit { get; }

        [Option("-auditExport|--audit-export", CommandOptionType.SingleValue, Description = "Export decrypted audit log to JSON file. Use with --decrypt-audit.")]
        [BrokerCommand("AuditExport", Rules.OperationType.SystemConfiguration, typeof(Station.AuditCommands), nameof(Station.AuditCommands.AuditExportCommand))]
        public string? IsAuditExport { get; }

        [Option("-checkActionUsage|--check-action-usage", CommandOptionType.NoValue, Description = "Reports which connectors and models each action is used by.")]
        [BrokerCommand("CheckActionUsage", Rules.OperationType.SystemConfiguration, typeof(Routes.RouteEventController), nameof(Routes.RouteEventController.GetActionUsageReport))]
        public bool isCheckActionUsage { get; }

        [Option("-loadFolder|--load-folder", CommandOptionType.SingleValue,
            Description = "Loads all LoT entities from a folder of .lot and .lotnb files under the broker projects directory ({CFBasePath}/projects).")]
        [BrokerCommand("LoadFolder", Rules.OperationType.ModelManagementCreation, typeof(Projects.FolderLoader), nameof(Projects.FolderLoader.LoadFolder))]
        public string? isLoadFolder { get; }

        /// <summary>
        /// Value, Argument0 and any RemainingArguments are joined with spaces, skipping null or
        /// empty pieces: '-mqttPacketTrace remove client7' dispatches 'remove client7', and
        /// '-mqttPacketTrace off' dispatches 'off'.
        /// </summary>
        [Option("-mqttPacketTrace|--mqtt-packet-trace", CommandOptionType.SingleValue, Description = "Enable/disable MQTT packet tracing for a client. Usage: <clientId>, off, status, remove <clientId>")]
        [BrokerCommand("MqttPacketTrace", Rules.OperationType.CommandCall, typeof(Helpers.PacketTraceController), nameof(Helpers.PacketTraceController.ChangeTrace))]
        public string? isMqttPacketTrace { get; }

        /// <summary>
        /// Takes a command as split tokens plus the reply topic, requesting user and optional ids;
        /// the extra parameters keep it from being the program entry point. It returns after either
        /// a blocking dispatch (LoT-body, unknown and dispatched bare verbs) or starting a library
        /// parse it does not await, so callers cannot observe a parsed command's completion. The
        /// repairs run in a fixed order, lot64 and zip64 rejoining, StripBodyOptionTail, the
        /// generic merges, then tail expansion, all ahead of the verb respelling and known-command
        /// check, which need the repaired verb and body.
        /// </summary>
        public static void Main(string[] args, string publishTopic, string user, string? requestId = null, string? clientId = null)
        {
            // Blank tokens from the caller's splitting are dropped first, so the positional checks
            // below (verb in args[0], payload in args[1]) never land on an empty slot.
            args = args.Where(arg => !string.IsNullOrEmpty(arg)).ToArray();

            // Only args[1] is forwarded as the body on this path: later tokens are not sent, none
            // of the repairs below run, and a verb with no payload dispatches an empty body.
            if (args.Length > 0 &&
                (MqttCommandParser.IsLotValidateVerb(args[0]) || MqttCommandParser.IsMarkdownBodyVerb(args[0])))
            {
                using (CommandCallerContext.Use(clientId))
                {
                    // Blocks until the dispatcher finishes, so the command is done before Main
                    // returns and the caller-context scope closes only after it.
                    LotCommandDispatcher.DispatchAsync(
                        args[0],
                        args.Length > 1 ? args[1] : string.Empty,
                        user,
                        publishTopic,
                        requestId,
                        clientId).ConfigureAwait(false).GetAwaiter().GetResult();
                }

                return;
            }

            // -addVisuFile lot64:<base64>: reattach a payload split across two arguments so the value stays a single token.
            bool splitLotVisuPayload = args.Length >= 3
                && args[0].Equals("-addVisuFile", StringComparison.OrdinalIgnoreCase)
                && args[1].StartsWith("lot64:", StringComparison.OrdinalIgnoreCase);
            if (splitLotVisuPayload)
            {
                // Example: ['-addVisuFile', 'lot64:AAAA', 'BBBB'] becomes ['-addVisuFile',
                // 'lot64:AAAABBBB']. No separator is inserted because base64 text holds no
                // whitespace; the rebuilt two-element array drops anything after args[2].
                args[1] = args[1] + args[2];
                args = new[] { args[0], args[1] };
            }

            // -addProject zip64:<base64> [load|name]: the base64 blob may have been stored whole or split at whitespace by
            // the split-payload pass, so everything from args[1] up to the trailing word-split option tokens is the blob:
            // reattach it as one token and pass any option words through as their own arguments, where the CLI library parses
            // them. Must run before the generic LoT-verb split, which would pack the tokens back into one payload and lose
            // the load/name parse. A plain URL, path or bare .zip path is left for the generic handling.
            if (args.Length >= 3
                && args[0].Equals("-addProject", StringComparison.OrdinalIgnoreCase)
                && args[1].StartsWith("zip64:", StringComparison.OrdinalIgnoreCase))
            {
                // tail is the rest of the blob plus any option words, e.g. 'BBBB load'. A tail
                // beginning with '-' after leading whitespace is options only, so no blob text is
                // appended.
                string tail = args[2];
                string blobTail;
                string optionWords;

                if (tail.TrimStart().StartsWith("-", StringComparison.Ordinal))
                {
                    blobTail = "";
                    optionWords = tail;
                }
                else
                {
                    // split is used as the index of a separator character: text before it is blob,
                    // text after it is options, and the separator itself is skipped. If it
                    // returned 4 for 'BBBB load', blobTail would be 'BBBB' and optionWords 'load';
                    // a negative result keeps the whole tail as blob.
                    int split = MqttCommandTopics.FindOptionTailIndex(tail);
                    if (split >= 0)
                    {
                        blobTail = tail.Substring(0, split).TrimEnd();
                        optionWords = tail.Substring(split + 1).TrimStart();
                    }
                    else
                    {
                        blobTail = tail;
                        optionWords = "";
                    }
                }

                if (blobTail.Length > 0)
                {
                    // The parts are rejoined with one space: 'zip64:AAAA' with blobTail 'BBBB'
                    // becomes 'zip64:AAAA BBBB'.
                    args[1] = args[1] + " " + blobTail;
                }

                // Both arms rebuild args from scratch, so only args[0], the rejoined blob and the
                // option words from the tail survive; tokens after args[2] are not carried over.
                if (string.IsNullOrEmpty(optionWords))
                {
                    args = new[] { args[0], args[1] };
                }
                else
                {
                    // A null separator array splits on any whitespace and RemoveEmptyEntries drops
                    // the gaps, so 'name  load' gives two tokens and repacked becomes
                    // ['-addProject', blob, 'name', 'load'].
                    string[] options = optionWords.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    string[] repacked = new string[options.Length + 2];
                    repacked[0] = args[0];
                    repacked[1] = args[1];
                    Array.Copy(options, 0, repacked, 2, options.Length);
                    args = repacked;
                }
            }

            // Runs after both payload repairs, so it sees the rejoined lot64: and zip64: values as
            // whole tokens.
            args = MqttCommandParser.StripBodyOptionTail(args);

            // Generic merge for a body split after its first word: only args[2] is folded into
            // args[1] and blanked; tokens beyond it stay for the expansion step below.
            if (args.Length > 2)
            {
                if (args[0].Equals("-addPython", StringComparison.OrdinalIgnoreCase))
                {
                    // Name and code are joined with no separator, unlike the panel merge below,
                    // which inserts a space; the blanked args[2] is removed by the filter further
                    // down.
                    args[1] = args[1] + args[2];
                    args[2] = "";
                }

                // Both arms put a space between the first word and args[2]; the DEFINE arm,
                // matched in any case, also writes DEFINE in upper case. ['-addPanel', 'define',
                // 'PANEL Main ...'] becomes ['-addPanel', 'DEFINE PANEL Main ...'], ready to bind
                // to Argument0.
                if (args[0].Equals("-addVisu", StringComparison.OrdinalIgnoreCase) ||
                    args[0].Equals("-addPanel", StringComparison.OrdinalIgnoreCase))
                {
                    // DEFINE PANEL Name ...
                    if (args[1].Equals("DEFINE", StringComparison.OrdinalIgnoreCase))
                    {
                        args[1] = "DEFINE " + args[2];
                    }
                    else
                    {
                        args[1] = args[1] + " " + args[2];
                    }
                    args[2] = "";
                }
                else if (args[1].Equals("DEFINE"))
                {
                    // For every other verb only an exact 'DEFINE' triggers this merge, since
                    // string.Equals without a comparison type is ordinal and case-sensitive:
                    // ['-addModel', 'DEFINE', 'MODEL Pump ...'] becomes ['-addModel', 'DEFINE
                    // MODEL Pump ...']. The -addPython arm above is not part of this if/else, so
                    // this test also runs after it.
                    args[1] = "DEFINE " + args[2];
                    args[2] = "";
                }
            }
            // Drops the slots blanked by the merges, expands the split-payload tail, then drops
            // blanks again, so neither the known-command check nor the parser sees an empty token.
            args = args.Where(arg => !string.IsNullOrEmpty(arg)).ToArray();
            args = MqttCommandParser.ExpandSplitPayloadTail(args);
            args = args.Where(arg => !string.IsNullOrEmpty(arg)).ToArray();

            // The bare verbs are the registry's canonical spellings.
            if (args.Length > 0)
            {
                // The verb is rewritten before the known-command check and the registry lookup
                // below, both of which match on it.
                args[0] = BrokerCommandRegistry.ParserSpelling(args[0]);
            }

            if (args.Length > 0 && !MqttCommandParser.IsKnownCommand(args[0]))
            {
                // A verb MqttCommandParser does not know bypasses the parser: the remaining tokens
                // are joined with single spaces as the body, so ['-x', 'a', 'b'] dispatches 'a b'
                // under '-x'.
                string body = args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1) : string.Empty;
                using (CommandCallerContext.Use(clientId))
                {
                    LotCommandDispatcher.DispatchAsync(
                        args[0],
                        body,
                        user,
                        publishTopic,
                        requestId,
                        clientId).ConfigureAwait(false).GetAwaiter().GetResult();
                }

                return;
            }

            // Bare verbs without a value: dispatched commands go straight to the dispatcher,
            // the others get an empty value argument.
            if (MqttCommandParser.IsBareValueVerb(args))
            {
                // A bare verb whose registry descriptor has Dispatched set goes straight to the
                // dispatcher with an empty body. Any other bare verb is replaced by the verb plus
                // one empty token, so a value option has an empty token to take as its value; its
                // branch then runs only if it tests != null.
                if (BrokerCommandRegistry.ByToken.TryGetValue(args[0], out BrokerCommandDescriptor? bareDescriptor)
                    && bareDescriptor.Dispatched)
                {
                    using (CommandCallerContext.Use(clientId))
                    {
                        LotCommandDispatcher.DispatchAsync(args[0], string.Empty, user, publishTopic, requestId, clientId)
                            .ConfigureAwait(false).GetAwaiter().GetResult();
                    }

                    return;
                }

                args = new[] { args[0], string.Empty };
            }

            // Appending only when the tokens carry no request id means the library never sees two
            // -requestId options, and the caller's own id is the one kept.
            bool needsRequestId = !string.IsNullOrEmpty(requestId) && !MqttCommandParser.ContainsRequestId(args);
            // Six slots for the three routing pairs plus two for the optional id: ['-removeModel',
            // 'Pump'] with requestId 'r1' gives 2 + 8 = 10 entries.
            int extraCount = 6 + (needsRequestId ? 2 : 0);

            string[] modifiedArgs = new string[args.Length + extraCount];

            Array.Copy(args, modifiedArgs, args.Length);

            int i = args.Length;
            modifiedArgs[i++] = "--mqtt-response-base";
            modifiedArgs[i++] = publishTopic;
            modifiedArgs[i++] = "-requestUser";
            modifiedArgs[i++] = user;
            modifiedArgs[i++] = "-requestClientId";
            // A null clientId becomes an empty string so the pair stays complete.
            modifiedArgs[i++] = clientId ?? "";

            if (needsRequestId)
            {
                modifiedArgs[i++] = "-requestId";
                // The final write needs no increment; i is the last index, modifiedArgs.Length -
                // 1.
                modifiedArgs[i] = requestId!;
            }

            // Not awaited: Main returns once ExecuteAsync hands back its task, without waiting for
            // the library to bind a new CLICommands and finish OnExecuteAsync. Replies come from
            // that run, not from Main.
            CommandLineApplication
                .ExecuteAsync<CLICommands>(modifiedArgs)
                .ContinueWith(t =>
                {
                    // With OnlyOnFaulted the continuation runs only for a faulted task.
                    // GetBaseException unwraps the AggregateException, and RedactArgsForLog
                    // receives args.Length, the count of the caller's tokens before the appended
                    // routing pairs.
                    if (t.IsFaulted)
                    {
                        Serilog.Log.Error(t.Exception?.GetBaseException(),
                            "CLICommands execution failed for args: {Args}",
                            LotCommandDispatcher.RedactArgsForLog(modifiedArgs, args.Length));
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Returns a Task, so the library observes exceptions thrown after the first await. The
        /// if-chain runs in source order and stops at the first match, so moving a branch changes
        /// which command wins when several options are set.
        /// </summary>
        private async Task OnExecuteAsync()
        {
            // Disposed when the method completes, after every await, so the scope covers each
            // dispatcher call below even though none of them passes a client id itself.
            using var callerScope = CommandCallerContext.Use(informedRequestClientId);

            if (isHelp)
            {
                provideHelp();
                return;
            }

            // A != null test, used here and for the other user, MCP token, group and AI provider
            // options, accepts an empty value such as the '' Main adds for a bare verb. The
            // IsNullOrEmpty tests in most later branches let an empty value fall through, possibly
            // to no branch at all.
            if (isAddUser != null)
            {
                // Runs synchronously; ManageUser logs the change and publishes the reply itself,
                // so nothing is awaited here.
                ManageUser(UserActionType.AddUser, isAddUser, Argument0, informedRequestUser);
                return;
            }

            if (isRemoveUser != null)
            {
                // Removal needs no second value, so data is ''; a trailing Argument0 is ignored.
                ManageUser(UserActionType.RemoveUser, isRemoveUser, "", informedRequestUser);
                return;
            }

            if (isChangePassword != null)
            {
                ManageUser(UserActionType.ChangePassword, isChangePassword, Argument0, informedRequestUser);
                return;
            }

            if (isCreateMcpToken != null)
            {
                string createCmd = string.IsNullOrEmpty(Argument0) ? isCreateMcpToken : $"{isCreateMcpToken} {Argument0}";
                await LotCommandDispatcher.DispatchAsync("-createMcpToken", createCmd, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isListMcpTokens != ListMcpTokensNotSpecified)
            {
                // A non-empty Argument0 replaces the option value instead of being appended; with
                // neither, an empty body is dispatched.
                string listCmd = string.IsNullOrEmpty(Argument0) ? isListMcpTokens ?? "" : Argument0;
                await LotCommandDispatcher.DispatchAsync("-listMcpTokens", listCmd, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isRevokeMcpToken != null)
            {
                string revokeCmd = string.IsNullOrEmpty(Argument0) ? isRevokeMcpToken : $"{isRevokeMcpToken} {Argument0}";
                await LotCommandDispatcher.DispatchAsync("-revokeMcpToken", revokeCmd, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isChangeSettings != null)
            {
                // Argument0 is the setting data; it is null when no positional token follows.
                ManageUser(UserActionType.ChangeSettings, isChangeSettings, Argument0, informedRequestUser);
                return;
            }

            if (isAddUserToGroup != null)
            {
                await LotCommandDispatcher.DispatchAsync("-addUserToGroup", isAddUserToGroup + " " + Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isRemoveUserFromGroup != null)
            {
                await LotCommandDispatcher.DispatchAsync("-removeUserFromGroup", isRemoveUserFromGroup + " " + Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isListUserGroups != null)
            {
                await LotCommandDispatcher.DispatchAsync("-listUserGroups", isListUserGroups, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isUpdateData)
            {
                // Synchronous direct call; no reply is published from this branch.
                Station.StationRuntime.SendMQTTStateForced();
                return;
            }

            if (!string.IsNullOrEmpty(AddTraceLog))
            {
                await LotCommandDispatcher.DispatchAsync("-addTraceLog", AddTraceLog, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (IsListTraces)
            {
                await LotCommandDispatcher.DispatchAsync("-listTraceLogs", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(RemoveTrace))
            {
                await LotCommandDispatcher.DispatchAsync("-removeTraceLog", RemoveTrace, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (IsRemoveAllTraces)
            {
                await LotCommandDispatcher.DispatchAsync("-removeAllTraceLogs", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isAddRule)
            {
                // --dryRun changes only the verb: the same Argument0 goes to -validateLot.
                await LotCommandDispatcher.DispatchAsync(isDryRun ? "-validateLot" : "-addRule", Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveRule))
            {
                await LotCommandDispatcher.DispatchAsync("-removeRule", isRemoveRule + " " + Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isRemoveAllProjectRules)
            {
                await LotCommandDispatcher.DispatchAsync("-removeAllProjectRules", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isRestoreRules)
            {
                await LotCommandDispatcher.DispatchAsync("-restoreRules", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            // -removeAllModels, -removeAllActions and -removeAllRoutes are tested before
            // -addRoute, -addModel and -addAction, so '-removeAllRoutes -addRoute ...' only
            // removes. Argument0 is forwarded as the body even for these no-value flags and is
            // null when no positional token follows.
            if (isRemoveAllModels)
            {
                await LotCommandDispatcher.DispatchAsync("-removeAllModels", Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isRemoveAllActions)
            {
                await LotCommandDispatcher.DispatchAsync("-removeAllActions", Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isRemoveAllRoutes)
            {
                await LotCommandDispatcher.DispatchAsync("-removeAllRoutes", Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isAddRoute)
            {
                await LotCommandDispatcher.DispatchAsync(isDryRun ? "-validateLot" : "-addRoute", Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveRoute))
            {
                await LotCommandDispatcher.DispatchAsync("-removeRoute", isRemoveRoute + " " + Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isAddAgent)
            {
                // Same Argument0 body as the other add flags, but --dryRun is not consulted here.
                await LotCommandDispatcher.DispatchAsync("-addAgent", Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            // The enable and disable branches forward only the option value; a trailing Argument0
            // is not sent.
            if (!string.IsNullOrEmpty(isDisableAgent))
            {
                await LotCommandDispatcher.DispatchAsync("-disableAgent", isDisableAgent, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isEnableAgent))
            {
                await LotCommandDispatcher.DispatchAsync("-enableAgent", isEnableAgent, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isDisableRoute))
            {
                await LotCommandDispatcher.DispatchAsync("-disableRoute", isDisableRoute, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isEnableRoute))
            {
                await LotCommandDispatcher.DispatchAsync("-enableRoute", isEnableRoute, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isDisableAction))
            {
                await LotCommandDispatcher.DispatchAsync("-disableAction", isDisableAction, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isEnableAction))
            {
                await LotCommandDispatcher.DispatchAsync("-enableAction", isEnableAction, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isAddSkill)
            {
                await LotCommandDispatcher.DispatchAsync("-addSkill", Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveSkill))
            {
                await LotCommandDispatcher.DispatchAsync("-removeSkill", isRemoveSkill, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isListSkills)
            {
                await LotCommandDispatcher.DispatchAsync("-listSkills", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isShowSkill))
            {
                await LotCommandDispatcher.DispatchAsync("-showSkill", (isShowSkill + " " + Argument0).Trim(), informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isListMemoryStores)
            {
                await LotCommandDispatcher.DispatchAsync("-listMemoryStores", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isShowMemoryStore))
            {
                await LotCommandDispatcher.DispatchAsync("-showMemoryStore", (isShowMemoryStore + " " + Argument0).Trim(), informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isClearMemoryStore))
            {
                await LotCommandDispatcher.DispatchAsync("-clearMemoryStore", isClearMemoryStore, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isExportMemoryStore))
            {
                await LotCommandDispatcher.DispatchAsync("-exportMemoryStore", isExportMemoryStore, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isMyPermissions)
            {
                await LotCommandDispatcher.DispatchAsync("-myPermissions", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveAgent))
            {
                await LotCommandDispatcher.DispatchAsync("-removeAgent", isRemoveAgent + " " + Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isAddThing)
            {
                // Here --dryRun stays inside the body instead of swapping the verb: '-addThing
                // --dryRun DEFINE THING ...' dispatches -addThing with '--dryRun DEFINE THING
                // ...', leaving the plan-only run to the handler.
                string thingTail = isDryRun ? "--dryRun " + Argument0 : Argument0;
                await LotCommandDispatcher.DispatchAsync("-addThing", thingTail, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveThing))
            {
                await LotCommandDispatcher.DispatchAsync("-removeThing", isRemoveThing + " " + Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (IsListThings)
            {
                await LotCommandDispatcher.DispatchAsync("-listThings", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRunAction))
            {
                await LotCommandDispatcher.DispatchAsync("-runAction", isRunAction + " " + Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isAddModel)
            {
                await LotCommandDispatcher.DispatchAsync(isDryRun ? "-validateLot" : "-addModel", Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isLotDiagnostic))
            {
                await LotCommandDispatcher.DispatchAsync("-lotDiagnostic", isLotDiagnostic + " " + Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveModel))
            {
                await LotCommandDispatcher.DispatchAsync("-removeModel", isRemoveModel + " " + Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isAddAction)
            {
                await LotCommandDispatcher.DispatchAsync(isDryRun ? "-validateLot" : "-addAction", Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isValidateLot)
            {
                // Reached only when Main's IsLotValidateVerb check did not dispatch the verb
                // before parsing.
                await LotCommandDispatcher.DispatchAsync("-validateLot", Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isValidateNotebook)
            {
                // The dispatcher always receives the '-validateLotnb' spelling, whichever alias
                // was parsed.
                await LotCommandDispatcher.DispatchAsync("-validateLotnb", Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveAction))
            {
                await LotCommandDispatcher.DispatchAsync("-removeAction", isRemoveAction + " " + Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isActionTrace))
            {
                await LotCommandDispatcher.DispatchAsync("-actionTrace", isActionTrace + " " + Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isAddPython)
            {
                // Argument0 is the name and code Main glued together; the option itself carries no
                // value.
                await LotCommandDispatcher.DispatchAsync("-addPython", Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemovePython))
            {
                await LotCommandDispatcher.DispatchAsync("-removePython", isRemovePython, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isInstallPythonPackage))
            {
                await LotCommandDispatcher.DispatchAsync("-installPythonPackage", isInstallPythonPackage, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isListPythonPackages)
            {
                await LotCommandDispatcher.DispatchAsync("-listPythonPackages", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isRemoveAllPythonScripts)
            {
                await LotCommandDispatcher.DispatchAsync("-removeAllPythonScripts", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isAddTheme)
            {
                await LotCommandDispatcher.DispatchAsync("-addTheme", Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveTheme))
            {
                await LotCommandDispatcher.DispatchAsync("-removeTheme", isRemoveTheme, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isRemoveAllThemes)
            {
                await LotCommandDispatcher.DispatchAsync("-removeAllThemes", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isListThemes)
            {
                await LotCommandDispatcher.DispatchAsync("-listThemes", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isAddPanel)
            {
                // Dispatched as '-addPanel' whichever of the four spellings arrived.
                await LotCommandDispatcher.DispatchAsync("-addPanel", Argument0, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemovePanel))
            {
                await LotCommandDispatcher.DispatchAsync("-removePanel", isRemovePanel, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isListPanels)
            {
                await LotCommandDispatcher.DispatchAsync("-listPanels", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isPanelCode))
            {
                await LotCommandDispatcher.DispatchAsync("-panelCode", isPanelCode, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isUpdateVisuState))
            {
                string stateCmd = string.IsNullOrEmpty(Argument0) ? isUpdateVisuState : $"{isUpdateVisuState} {Argument0}";
                await LotCommandDispatcher.DispatchAsync("-updateVisuState", stateCmd, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isAddVisuFile))
            {
                await LotCommandDispatcher.DispatchAsync("-addVisuFile", isAddVisuFile, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isRefreshVisu)
            {
                await LotCommandDispatcher.DispatchAsync("-refreshVisu", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isAddProject))
            {
                // This and every later value-taking project branch append Argument0 only when it
                // is not null, so '-projectCheckout demo v2' dispatches 'demo v2' and
                // '-projectPull demo' dispatches just 'demo'.
                string addProjectArgs = isAddProject + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-addProject", addProjectArgs, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isRemoveProject))
            {
                string removeProjectArgs = isRemoveProject + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-removeProject", removeProjectArgs, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isLoadProject))
            {
                string loadProjectArgs = isLoadProject + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-loadProject", loadProjectArgs, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isUnloadProject)
            {
                await LotCommandDispatcher.DispatchAsync("-unloadProject", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isListProjects)
            {
                await LotCommandDispatcher.DispatchAsync("-listProjects", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isListEntities)
            {
                await LotCommandDispatcher.DispatchAsync("-listEntities", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isGetProject))
            {
                string getProjectArgs = isGetProject + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-getProject", getProjectArgs, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isDuplicateProject))
            {
                string duplicateProjectArgs = isDuplicateProject + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-duplicateProject", duplicateProjectArgs, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isProjectCheckout))
            {
                string projectCheckoutArgs = isProjectCheckout + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-projectCheckout", projectCheckoutArgs, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isProjectPull))
            {
                string projectPullArgs = isProjectPull + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-projectPull", projectPullArgs, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isProjectPush))
            {
                string projectPushArgs = isProjectPush + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-projectPush", projectPushArgs, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isProjectStatus))
            {
                string projectStatusArgs = isProjectStatus + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-projectStatus", projectStatusArgs, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isProjectManifest))
            {
                string projectManifestArgs = isProjectManifest + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-projectManifest", projectManifestArgs, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isProjectLog))
            {
                string projectLogArgs = isProjectLog + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-projectLog", projectLogArgs, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isProjectShow))
            {
                string projectShowArgs = isProjectShow + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-projectShow", projectShowArgs, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isProjectRestore))
            {
                string projectRestoreArgs = isProjectRestore + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-projectRestore", projectRestoreArgs, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isProjectCommit))
            {
                string projectCommitArgs = isProjectCommit + (Argument0 != null ? " " + Argument0 : "");
                await LotCommandDispatcher.DispatchAsync("-projectCommit", projectCommitArgs, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            // The licensing and enrollment values are forwarded unchanged under fixed verbs; these
            // branches sit after the project branches, so a project option in the same command
            // wins.
            if (!string.IsNullOrEmpty(LoadLicenseFile))
            {
                await LotCommandDispatcher.DispatchAsync("-loadLicense", LoadLicenseFile, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(ActivationCode))
            {
                await LotCommandDispatcher.DispatchAsync("-activateLicense", ActivationCode, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (IsRefreshLicense)
            {
                await LotCommandDispatcher.DispatchAsync("-refreshLicense", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(EnrollToken))
            {
                await LotCommandDispatcher.DispatchAsync("-enroll", EnrollToken, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (IsConnectionStatus)
            {
                await LotCommandDispatcher.DispatchAsync("-connectionStatus", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (IsListRoutes)
            {
                await LotCommandDispatcher.DispatchAsync("-listRoutes", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (IsListAgents)
            {
                await LotCommandDispatcher.DispatchAsync("-listAgents", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsRouteCode))
            {
                await LotCommandDispatcher.DispatchAsync("-routeCode", IsRouteCode, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsCheckRouteConnection))
            {
                await LotCommandDispatcher.DispatchAsync("-checkRouteConnection", IsCheckRouteConnection, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsProbeConnector))
            {
                await LotCommandDispatcher.DispatchAsync("-probeConnector", IsProbeConnector, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsBrowseConnector))
            {
                await LotCommandDispatcher.DispatchAsync("-browseConnector", IsBrowseConnector, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsRouteCertificates))
            {
                await LotCommandDispatcher.DispatchAsync("-routeCertificates", IsRouteCertificates, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsBrokerCertificates))
            {
                await LotCommandDispatcher.DispatchAsync("-brokerCertificates", IsBrokerCertificates, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (IsListTemplates)
            {
                await LotCommandDispatcher.DispatchAsync("-listTemplates", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (IsDiscoverAIProviders != null)
            {
                await LotCommandDispatcher.DispatchAsync("-discoverAIProviders", IsDiscoverAIProviders ?? "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isGetPendingStatus)
            {
                await LotCommandDispatcher.DispatchAsync("-getPendingStatus", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsSetEnv))
            {
                await LotCommandDispatcher.DispatchAsync("-setEnv", IsSetEnv, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsRemoveEnv))
            {
                await LotCommandDispatcher.DispatchAsync("-removeEnv", IsRemoveEnv, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (IsListEnv)
            {
                await LotCommandDispatcher.DispatchAsync("-listEnv", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsSetSecret))
            {
                await LotCommandDispatcher.DispatchAsync("-setSecret", IsSetSecret, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsRemoveSecret))
            {
                await LotCommandDispatcher.DispatchAsync("-removeSecret", IsRemoveSecret, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (IsListSecrets)
            {
                await LotCommandDispatcher.DispatchAsync("-listSecrets", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (IsAuditStatus)
            {
                await LotCommandDispatcher.DispatchAsync("-auditStatus", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsAuditQuery))
            {
                string filter = string.IsNullOrEmpty(IsAuditFilter) ? "" : "|" + IsAuditFilter;
                await LotCommandDispatcher.DispatchAsync("-auditQuery", IsAuditQuery + filter, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsDecryptAudit))
            {
                string export = string.IsNullOrEmpty(IsAuditExport) ? "" : "|" + IsAuditExport;
                await LotCommandDispatcher.DispatchAsync("-decryptAudit", IsDecryptAudit + export, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(IsAuditExport))
            {
                // Reached only when -decryptAudit is absent; the export path then goes out alone.
                await LotCommandDispatcher.DispatchAsync("-auditExport", IsAuditExport, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (isCheckActionUsage)
            {
                await LotCommandDispatcher.DispatchAsync("-checkActionUsage", "", informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            if (!string.IsNullOrEmpty(isMqttPacketTrace))
            {
                string mqttPacketTraceArgs = string.Join(" ",
                    new[] { isMqttPacketTrace, Argument0 }
                        .Concat(RemainingArguments ?? Array.Empty<string>())
                        .Where(a => !string.IsNullOrEmpty(a)));

                await LotCommandDispatcher.DispatchAsync("-mqttPacketTrace", mqttPacketTraceArgs, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }

            // Last branch. A command matching none of the tests, including one whose only option
            // had an empty value under an IsNullOrEmpty test, returns here without dispatching or
            // replying.
            if (!string.IsNullOrEmpty(isLoadFolder))
            {
                await LotCommandDispatcher.DispatchAsync("-loadFolder", isLoadFolder, informedRequestUser, ResponseBaseTopic, RequestId);
                return;
            }
        }

        /// <summary>
        /// Only the local paths, user changes and help, call this. The formatter combines the text
        /// with the success flag, command name and RequestId, and StationRuntime publishes the
        /// result to ResponseBaseTopic.
        /// </summary>
        private void SendMqttCommandReply(string message, bool success = true, string? commandName = null)
        {
            message = CommandResponseFormatter.FormatOutput(message, success, commandName, RequestId);
            Station.StationRuntime.SendMqttCommandReply(message, ResponseBaseTopic);
        }

        /// <summary>
        /// Runs the user change synchronously and logs it. Each case picks its own success feedback
        /// for the log level and the outcome.
        /// </summary>
        private void ManageUser(UserActionType actionType, string username, string data, string requester)
        {
            Users.MQTTUser.UserChangeFeedback feedback;
            string action = "";
            Station.Logger.Level logLevel;

            // Perform the action and set the action description
            switch (actionType)
            {
                // Each action has its own success code: Ok for add, OkRemoved for remove,
                // PasswordChangeSuccessful and SettingsChangeSuccessful for the others. Any other
                // code logs at Warning for add and password changes and at Error for removal and
                // settings changes.
                case UserActionType.AddUser:
                    // data is the password taken from Argument0 and may be null.
                    feedback = Station.StationRuntime.AddUser(username, data, requester);
                    action = "Adding user: " + username;
                    logLevel = feedback == Users.MQTTUser.UserChangeFeedback.Ok ? Station.Logger.Level.Information : Station.Logger.Level.Warning;
                    break;

                case UserActionType.RemoveUser:
                    feedback = Station.StationRuntime.RemoveUser(username, requester);
                    action = "Removing user: " + username;
                    logLevel = feedback == Users.MQTTUser.UserChangeFeedback.OkRemoved ? Station.Logger.Level.Information : Station.Logger.Level.Error;
                    break;

                case UserActionType.ChangePassword:
                    feedback = Station.StationRuntime.ChangePassword(username, data, requester);
                    action = "Changing password for user: " + username;
                    logLevel = feedback == Users.MQTTUser.UserChangeFeedback.PasswordChangeSuccessful ? Station.Logger.Level.Information : Station.Logger.Level.Warning;
                    break;

                case UserActionType.ChangeSettings:
                    feedback = Station.StationRuntime.ChangeSettings(username, data, requester);
                    action = "Changing settings for user: " + username;
                    logLevel = feedback == Users.MQTTUser.UserChangeFeedback.SettingsChangeSuccessful ? Station.Logger.Level.Information : Station.Logger.Level.Error;
                    break;

                default:
                    // Reached only with a value outside the four members, e.g. (UserActionType)7;
                    // the callers in this class pass named members.
                    throw new ArgumentOutOfRangeException(nameof(actionType), actionType, null);
            }

            // Determine the outcome and log
            Station.Logger.LogActionAsync(
                logLevel,
                feedback is Users.MQTTUser.UserChangeFeedback.Ok or Users.MQTTUser.UserChangeFeedback.OkRemoved
                    or Users.MQTTUser.UserChangeFeedback.PasswordChangeSuccessful
                    or Users.MQTTUser.UserChangeFeedback.SettingsChangeSuccessful ? Station.Logger.Outcome.Success : Station.Logger.Outcome.Fail,
                actionType.ToString(),
                action,
                "Requested by: " + requester
            );

            // Provide feedback
            string settingForLog = actionType == UserActionType.ChangeSettings ? LotCommandDispatcher.RedactUserSettingForLog(data) : string.Empty;
            // Only ChangeSettings passes its data onward, and only after RedactUserSettingForLog,
            // so a password never reaches the feedback text. The LogActionAsync call above is not
            // awaited, so that log entry may complete after the reply is sent.
            ProvideUserChangeFeedback(actionType, feedback, username, settingForLog);
        }

        /// <summary>
        /// The names equal the BrokerCommand names on the four user options, so a reply carries the
        /// command's registry name; the fallback covers only values outside the enum.
        /// </summary>
        private static string MapUserActionCommandName(UserActionType actionType) => actionType switch
        {
            UserActionType.AddUser => "AddUser",
            UserActionType.RemoveUser => "RemoveUser",
            UserActionType.ChangePassword => "ChangeUserPassword",
            UserActionType.ChangeSettings => "ChangeUserSettings",
            _ => "UserChange",
        };

         /// <summary>
         /// Turns a feedback code into reply text, a success flag and a failure log level, logs it
         /// under 'UserChange', then publishes the reply with the command's name. It contains no
         /// await, so it runs to completion inside ManageUser. A code outside the three groups
         /// keeps the defaults and sends an empty message marked as success.
         /// </summary>
         private async void ProvideUserChangeFeedback(UserActionType actionType, Users.MQTTUser.UserChangeFeedback feedback, string user, string setting)
        {
            // Default values for the log and message
            var logLevel = Station.Logger.Level.Information;
            bool successful = true;
            string message = ""; // No extra message unless needed

            // Match the feedback to determine the outcome and log level
            switch (feedback)
            {
                case Users.MQTTUser.UserChangeFeedback.Ok:
                case Users.MQTTUser.UserChangeFeedback.OkRemoved:
                case Users.MQTTUser.UserChangeFeedback.PasswordChangeSuccessful:
                case Users.MQTTUser.UserChangeFeedback.SettingsChangeSuccessful:
                    message = feedback switch
                    {
                        Users.MQTTUser.UserChangeFeedback.OkRemoved => $"User {user} removed successfully.",
                        Users.MQTTUser.UserChangeFeedback.Ok => $"User {user} added successfully.",
                        Users.MQTTUser.UserChangeFeedback.PasswordChangeSuccessful => $"Password for user {user} changed successfully.",
                        Users.MQTTUser.UserChangeFeedback.SettingsChangeSuccessful => $"Setting {setting} for user {user} changed successfully.",
                        _ => message
                    };
                    // LogCommandResultAsync logs any success at Information regardless, so only
                    // the failure groups' levels take effect.
                    logLevel = Station.Logger.Level.Information;
                    break;

                // Rejected requests, a duplicate, an unknown user or missing permission, log at
                // Warning; failures of the operation itself log at Error below.
                case Users.MQTTUser.UserChangeFeedback.UserAlreadyExists:
                case Users.MQTTUser.UserChangeFeedback.UserNotFound:
                case Users.MQTTUser.UserChangeFeedback.PermissionDenied:
                    message = feedback switch
                    {
                        Users.MQTTUser.UserChangeFeedback.UserAlreadyExists => $"User {user} already exists.",
                        Users.MQTTUser.UserChangeFeedback.UserNotFound => $"User {user} not found.",
                        Users.MQTTUser.UserChangeFeedback.PermissionDenied => $"Access denied: Insufficient permissions to modify settings for {user}.",
                        _ => message
                    };
                    logLevel = Station.Logger.Level.Warning;
                    successful = false;
                    break;

                // The settings failure message includes the setting text, which ManageUser has
                // already redacted; the other messages name only the user.
                case Users.MQTTUser.UserChangeFeedback.UserAddFailed:
                case Users.MQTTUser.UserChangeFeedback.UserRemoveFailed:
                case Users.MQTTUser.UserChangeFeedback.PasswordChangeFailed:
                case Users.MQTTUser.UserChangeFeedback.SettingsChangeFailed:
                    // Handle failures (critical failures)
                    message = feedback switch
                    {
                        Users.MQTTUser.UserChangeFeedback.UserAddFailed => $"Failed to add user {user} please verify if a password was provided and an username!",
                        Users.MQTTUser.UserChangeFeedback.UserRemoveFailed => $"Failed to remove user {user}!",
                        Users.MQTTUser.UserChangeFeedback.PasswordChangeFailed => $"Failed to change password for user {user} check if password is not empty!",
                        Users.MQTTUser.UserChangeFeedback.SettingsChangeFailed => $"Failed to change setting {setting} for user {user}!",
                        _ => message
                    };
                    logLevel = Station.Logger.Level.Error;
                    successful = false;
                    break;
            }

            // Log the result
            LogCommandResultAsync(successful, "UserChange", message, logLevel);

            // Send reply via MQTT
            SendMqttCommandReply(message, successful, MapUserActionCommandName(actionType));
        }

        /// <summary>
        /// Any success logs at Information; failureLevel applies only when successful is false. The
        /// template's three placeholders take operationName, the outcome name and description in
        /// that order. As async void, callers cannot await it or observe its exceptions.
        /// </summary>
        public async void LogCommandResultAsync(bool successful, string operationName, string description, Station.Logger.Level failureLevel = Station.Logger.Level.Error)
        {
            var outcome = successful ? Station.Logger.Outcome.Success : Station.Logger.Outcome.Fail;
            var level = successful ? Station.Logger.Level.Information : failureLevel;

            string template = "Command: {OperationName}, Outcome: {Outcome}, Description: {Description}";
            await Station.Logger.LogActionAsync(level, outcome, operationName, description, template, operationName, outcome.ToString(), description);
        }

        /// <summary>
        /// Builds the help text from hand-written lines, separate from the Option descriptions, so
        /// adding or renaming an option needs a matching edit here. It sends one successful reply
        /// with no command name and, like the user feedback, contains no await.
        /// </summary>
        private async void provideHelp()
        {
            var helpText = new System.Text.StringBuilder();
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
            helpText.AppendLine("-projectLog|--project-log <project> [ref=<ref>] [skip=N] [limit=N] [path=<file>]    Lists commits with author, date and changed files.");
            helpText.AppendLine("-projectShow|--project-show <project> <ref> <path>    Returns a file as it was at a commit.");
            helpText.AppendLine("-projectRestore|--project-restore <project> <ref> [force=true] [message=<text>]    Restores files to a commit as a new commit on the branch.");
            helpText.AppendLine("-projectCommit|--project-commit <project> [message=<text>]    Commits the project's uncommitted files on its branch.");
            helpText.AppendLine("--project <url|path>    Startup: load project from git URL or local path.");
            helpText.AppendLine("--branch <branch>    Startup: branch/tag to checkout with --project.");
            helpText.AppendLine("-lotDiagnostic|--lot-diagnostic <true|false>    Enables or disables global LOT diagnostic tracing.");
            helpText.AppendLine("-connectionStatus|--connection-status    Shows the status of all database connections and their recovery patterns.");
            helpText.AppendLine("-listRoutes|--list-routes|-listConnectors|--list-connectors    Lists all registered connectors with their name and type.");
            helpText.AppendLine("-listAgents|--list-agents    Lists all agents with their LLM connector, status and description.");
            helpText.AppendLine("-addSkill|--add-skill [name] <markdown>    Stores a skill (frontmatter name/description, then the body); a stored name gets a new version.");
            helpText.AppendLine("-removeSkill|--remove-skill <name>    Removes a stored skill, unless an agent attaches it.");
            helpText.AppendLine("-listSkills|--list-skills    Lists the stored skills with version and the agents that attach them.");
            helpText.AppendLine("-showSkill|--show-skill <name> [version]    Shows a stored skill's markdown.");
            helpText.AppendLine("-listMemoryStores|--list-memory-stores    Lists the agents' long-term memory stores.");
            helpText.AppendLine("-showMemoryStore|--show-memory-store <store> [n]    Shows the newest entries of a memory store.");
            helpText.AppendLine("-clearMemoryStore|--clear-memory-store <store>    Deletes every entry of a memory store.");
            helpText.AppendLine("-exportMemoryStore|--export-memory-store <store>    Exports a memory store as JSON.");
            helpText.AppendLine("-myPermissions|--my-permissions    Shows what the calling user may do (flags, groups, agent permissions).");
            helpText.AppendLine("-routeCode|--route-code|-connectorCode|--connector-code <TYPE|APP_CODE>    Gets the template code for a connector type or a REST API app with parameter metadata (e.g. -connectorCode POSTGRESQL, -connectorCode AIRTABLE).");
            helpText.AppendLine("-checkRouteConnection|--check-route-connection|-checkConnectorConnection|--check-connector-connection <connectorName>    Tests a connector by name and returns the probe plus runtime status (health, errors, lastErrorMessage) in JSON.");
            helpText.AppendLine("-probeConnector|--probe-connector <probe64:...>    Tests an unsaved connector's connection from this broker, without installing it (base64 JSON body with 'lot').");
            helpText.AppendLine("-browseConnector|--browse-connector <browse64:...>    Lists one level of an unsaved connector's target (OPC UA nodes, REST operations, Modbus registers), optionally with values.");
            helpText.AppendLine("-routeCertificates|--route-certificates|-connectorCertificates|--connector-certificates <cert64:...>    Manage a connector's PKI certificates (list/inspect/trust/delete/export/import) via a base64 JSON request.");
            helpText.AppendLine("-brokerCertificates|--broker-certificates <cert64:...>    Manage the broker TLS certificate, Root CA and client certificate storage (overview/list/import/revoke/export/setSettings/replaceServer/replaceRootCa) via a base64 JSON request.");
            helpText.AppendLine("-listTemplates|--list-templates    Lists all available connector templates and REST API apps (JSON connector=true, baseType REST_API) with metadata in JSON format.");
            helpText.AppendLine("-discoverAIProviders|--discover-ai-providers [json]    Probes Ollama, OpenAI, Mistral, Anthropic, and Gemini for available models. Reads OPENAI_API_KEY, MISTRAL_API_KEY, ANTHROPIC_API_KEY, GEMINI_API_KEY, OLLAMA_HOST from secrets/env vars. Results published to $SYS/Calrorel/AI/Providers.");
            helpText.AppendLine();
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
            // Reply goes to ResponseBaseTopic with RequestId, like the user-change replies.
            SendMqttCommandReply(helpText.ToString());
        }

        /// <summary>
        /// Parameterless so the library can create the instance it binds into for
        /// ExecuteAsync&lt;CLICommands&gt;.
        /// </summary>
        public CLICommands()
        {
        }

        /// <summary>
        /// The four user changes handled locally; ManageUser picks the StationRuntime call and log
        /// level from it, and MapUserActionCommandName the reply's command name.
        /// </summary>
        public enum UserActionType
        {
            AddUser,
            RemoveUser,
            ChangePassword,
            ChangeSettings,
        }

        /// <summary>
        /// Compared with != in OnExecuteAsync, which compares string contents ordinally. The
        /// leading U+0001 control character means no printable username can equal it.
        /// </summary>
        private const string ListMcpTokensNotSpecified = "\u0001list-mcp-tokens-unspecified";
    }
}

namespace TalroTix.Rules;

/// <summary>
/// The operation a permission rule governs (the name after FOR in a DEFINE RULE) and the permission a
/// broker command requires. Rule text names a member case-insensitively.
/// </summary>
public enum OperationType
{
    Unknown,

    // MQTT traffic.
    Connect,
    Publish,
    Subscribe,
    PublishSys,
    SubscribeSys,
    PublishPayload,

    // Commands and system configuration.
    CommandCall,
    ShellCommand,
    SystemConfiguration,

    // Users and tokens.
    UserManagementCreation,
    UserManagementRemove,
    UserManagementUpdate,
    UserManagementPasswordChange,
    McpTokenManagement,

    // Trace logs.
    LogManagementCreation,
    LogManagementRemove,
    LogManagementUpdate,
    LogManagementRead,

    // LOT entities.
    RuleManagementCreation,
    RuleManagementRemove,
    ActionManagementCreation,
    ActionManagementRemove,
    ActionManagementRun,
    ModelManagementCreation,
    ModelManagementRemove,
    RouteManagementCreation,
    RouteManagementRemove,
    ThingManagementCreation,
    ThingManagementRemove,

    // Agents, skills and memory.
    AgentManagementCreation,
    AgentManagementRemove,
    AgentRead,
    SkillManagementCreation,
    SkillManagementRemove,
    MemoryManagement,

    // Names the agent and MCP tool surfaces test against.
    BrokerPublish,
    PubTopics,
    SysTopics,
    SysSubscribe,
    Remove,
    Clear,
    Shutdown,
    Import,
    Execute,
    Evaluate,
    Invoke,
    Run
}

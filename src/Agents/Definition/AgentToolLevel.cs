/*
 * Names three agent tool levels: read, write and WriteConfirm.
 */
namespace TalroTix.Agents.Definition;

public enum AgentToolLevel
{
    Read,
    Write,
    WriteConfirm,
}

/*
 * Kind of LOT input parsed; Unknown is the CLI command path.
 */
namespace TalroTix.LOT;

public enum ParseType
{
    Rule,
    Action,
    Model,
    Unknown,
    Route,
    Agent
}

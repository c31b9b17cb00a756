/*
 * Project entity kinds; adds Python, Theme and Panel to LotEntityKind's six.
 */
namespace TalroTix.Projects;

public enum LotEntityType
{
    Model,
    Action,
    Route,
    Rule,
    Python,
    Theme,
    Panel,
    Agent,
    Thing
}

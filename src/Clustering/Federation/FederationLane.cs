/*
 * Names the three federation lanes and a node's hub or spoke role.
 */
namespace TalroTix.Clustering.Federation;

public enum FederationLane
{
    Control,
    Data,
    Ack,
}

public enum FederationRole
{
    None,
    Hub,
    Spoke,
}

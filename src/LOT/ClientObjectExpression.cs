/*
 * Marker nodes with no fields. The node type itself is the only information each one carries, and
 * each inherits the empty child list from the base.
 */
namespace TalroTix.LOT
{
    public class ClientObjectExpression : ASTNode
    {
    }

    public class ClientIdExpression : ASTNode
    {
    }

    public class SessionEndpointExpression : ASTNode
    {
    }

    public class CleanSessionExpression : ASTNode
    {
    }

    public class DisconnectReasonExpression : ASTNode
    {
    }

    public class SubscribeTopicExpression : ASTNode
    {
    }

    public class SubscribeQosExpression : ASTNode
    {
    }
}

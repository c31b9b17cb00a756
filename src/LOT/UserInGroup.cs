/*
 * A user marker node plus a group membership check by group name. Neither exposes child nodes.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class UserObjectExpression : ASTNode
    {
    }

    public class UserInGroupExpression : ASTNode
    {
        public string GroupName { get; set; }

        public override IEnumerable<ASTNode> GetChildren() =>
            System.Linq.Enumerable.Empty<ASTNode>();
    }
}

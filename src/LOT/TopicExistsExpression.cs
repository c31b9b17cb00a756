/*
 * Topic existence check node. Its topic-name expression is the only child and is skipped when
 * null.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class TopicExistsExpression : ASTNode
    {
        public ASTNode TopicName { get; set; }

        public override IEnumerable<ASTNode> GetChildren()
        {
            if (TopicName != null) yield return TopicName;
        }
    }
}

/*
 * Immutable topic name node. The trigger flag defaults to false, and both values are fixed at
 * construction.
 */
namespace TalroTix.LOT
{
    public class TopicExpression : ASTNode
    {
        public string TopicName { get; }
        public bool isTrigger { get; }

        public TopicExpression(string topicName,bool trigger=false)
        {
            TopicName = topicName;
            this.isTrigger = trigger;
        }
    }
}

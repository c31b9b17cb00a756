namespace TalroTix.LOT
{
    /// <summary>
    /// Represents RETRIEVE_TOPIC_ELEMENT AT 2 FROM "" expression
    /// Extracts a specific segment from a topic path
    /// </summary>
    public class TopicPositionExpression : ASTNode
    {
        /// <summary>
        /// 1-based position of the element to extract
        /// e.g., for "plant/cell/machine", position 2 returns "cell"
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Optional explicit topic pattern
        /// </summary>
        public string TopicPattern { get; set; }

        /// <summary>
        /// Actual topic extracted from FROM full_topic block
        /// Used for runtime validation
        /// </summary>
        public string ActualTopic { get; set; }
    }
}

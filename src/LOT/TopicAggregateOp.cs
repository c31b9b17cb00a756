namespace TalroTix.LOT
{
    /// <summary>
    /// The fold a topic aggregate (SUM/AVG/MIN/MAX/COUNT over the topics a filter matches) applies.
    /// </summary>
    public enum TopicAggregateOp
    {
        Sum,
        Avg,
        Min,
        Max,
        Count
    }
}

namespace TalroTix.LOT
{
    /// <summary>
    /// TRIGGER SELF &lt;expr&gt; [data &lt;expr&gt;] — a trigger fire. <see cref="TargetRoute"/>
    /// is the owning route when the trigger sits inside that route's body; with no target
    /// route the trigger takes the unrouted path.
    /// LOT 1.2 adds an optional <see cref="Mapping"/> source that selects a named mapping.
    /// </summary>
    public class TriggerStatement : ASTNode
    {
        /// <summary>Target route name, or null for the legacy unrouted path.</summary>
        public string? TargetRoute {get;set;}
        /// <summary>Optional LOT 1.2 inbound mapping-selection expression.</summary>
        public ASTNode? Mapping {get;set;}
        /// <summary>
        /// Optional data expression of the trigger fire; null when no data clause is given.
        /// </summary>
        public ASTNode? Data {get;set;}

        /// <summary>
        /// All members start null; the parser fills them in.
        /// </summary>
        public TriggerStatement()
        {
        }
    }
}

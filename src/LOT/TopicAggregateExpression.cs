using System.Collections.Generic;
using TalroTix.MQTT;
using Newtonsoft.Json;

namespace TalroTix.LOT
{
    /// <summary>A topic aggregate (1.9.9), e.g. <c>COUNT(WHERE TOPIC filter [ AND expr ])</c>
    /// or <c>EXISTS(...)</c>.</summary>
    public class TopicAggregateExpression : ASTNode
    {
        /// <summary>
        /// Which aggregate is computed, for example COUNT or EXISTS.
        /// </summary>
        public TopicAggregateOp Op { get; set; }

        /// <summary>The boolean condition after <c>AND</c> — null for a bare topic predicate.</summary>
        public ASTNode? FilterExpr { get; set; }

        /// <summary>
        /// Optional limit expression; null when none is given.
        /// </summary>
        public ASTNode? LimitExpr { get; set; }

        /// <summary>
        /// The filter comes before the limit; null parts are skipped.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            if (FilterExpr != null) yield return FilterExpr;
            if (LimitExpr != null) yield return LimitExpr;
        }
    }
}

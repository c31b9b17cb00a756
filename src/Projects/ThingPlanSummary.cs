using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TalroTix.Projects
{
    /// <summary>
    /// Per-action counts derived from a dry-run restore plan.
    /// It has <see cref="Add"/>, <see cref="Update"/>, <see cref="Adopt"/> and <see cref="Remove"/> counts,
    /// plus an <see cref="Unchanged"/> bucket.
    /// The counts are built in one place, via <see cref="Of"/>.
    /// </summary>
    public sealed record ThingPlanSummary(
        [property: JsonPropertyName("add")] int Add,
        [property: JsonPropertyName("update")] int Update,
        [property: JsonPropertyName("adopt")] int Adopt,
        [property: JsonPropertyName("remove")] int Remove,
        [property: JsonPropertyName("unchanged")] int Unchanged)
    {
        /// <summary>
        /// Derives the per-action counts from the child entries of every root in the plan.
        /// </summary>
        public static ThingPlanSummary Of(IEnumerable<Things.ThingRootPlanInfo> plan)
        {
            // Flattened to a list because the children are scanned five times, once per action;
            // without ToList a lazy plan would be re-enumerated for each count. An empty plan
            // gives all zeros.
            var children = plan.SelectMany(root => root.Children).ToList();
            // A child whose action matches none of the five names is not counted, so the five
            // counts can sum to less than the number of children.
            return new ThingPlanSummary(
                Count(Things.ThingPlanAction.Add, children),
                Count(Things.ThingPlanAction.Update, children),
                Count(Things.ThingPlanAction.Adopt, children),
                Count(Things.ThingPlanAction.Remove, children),
                Count(Things.ThingPlanAction.Unchanged, children));
        }

        /// <summary>Counts the child plan entries that match an action.</summary>
        private static int Count(Things.ThingPlanAction action, List<Things.ThingPlanChildInfo> children) =>
            children.Count(c => c.Action == Things.ThingNames.Action(action));
    }
}

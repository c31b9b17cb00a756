using System.Collections.Generic;
using System.Threading.Tasks;
using TalroTix.Routes.Base;

namespace TalroTix.Routes.OT
{
    public abstract partial class OTRouteBase
    {
        /// <summary>
        /// Runs an event that is not a TAG mapping (the event's own QUERY, with the trigger's
        /// parameters); each protocol client interprets the query its own way.
        /// </summary>
        protected abstract Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object>? parameters = null);

        /// <summary>
        /// Runs a query that arrived as an MQTT payload on a non-TAG event's source topic.
        /// </summary>
        protected abstract Task ExecuteLegacyQuery(string payload);
    }
}

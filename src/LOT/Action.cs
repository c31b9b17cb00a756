using System.Collections.Generic;
using System.Linq;

namespace TalroTix.LOT
{
    /// <summary>
    /// GetChildren is not overridden, so walkers see no body statements.
    /// </summary>
    public class ActionNode : ASTNode
    {
        public string Name { get; set; } // Name of the action (e.g., "myAction")
        public int Priority { get; set; } = 0; // Priority for execution order             
        public triggerType Trigger { get; set; }
        public ActionTriggerType TriggerType { get; set; }
        public string TriggerCondition { get; set; }
        public string OriginalCode { get; set; } // Original source code
        public List<DependentTopic> DependentTopics { get; set; } = new();
        public List<ASTNode> Body { get; set; } = new List<ASTNode>(); // Statements in the action
        public List<ActionParameter> Inputs { get; set; } = new List<ActionParameter>(); // Input parameters with name:type
        public List<string> Outputs { get; set; } = new List<string>(); // Output parameters
        public string Topic;
        public string Description;
        /// <summary>
        /// Both timestamps start at zero until a run time is set.
        /// </summary>
        public long LastExecutionTimestamp = 0;
        public long NextExecutionTimestamp = 0;

        // Route event handler fields
        public bool IsRouteEvent { get; set; } = false;
        /// <summary>
        /// Null unless IsRouteEvent is set.
        /// </summary>
        public RouteEventMetadata RouteMetadata { get; set; } = null;

        // LLM callable action flag
        public bool IsCallable { get; set; } = false;

        // Per-action disable flag (from directive: DISABLE ACTION "name")
        public bool Disabled { get; set; } = false;
    }
    public class ActionParameter
    {
        public string Name { get; set; }
        /// <summary>
        /// The type is kept as a raw keyword string.
        /// </summary>
        public string Type { get; set; } // e.g., "INT", "STRING", "MODEL", or "ROUTE_NAME"
    }

    public class RouteEventMetadata
    {
        public string RouteName { get; set; }    // Route name (e.g., "SIEMENS_INPUT")
        public string EventName { get; set; }    // Event/signal (e.g., "__PLC_SYNCED__")
        /// <summary>
        /// RouteType is the value passed to the placement classifier.
        /// </summary>
        public string RouteType { get; set; }    // Route type for validation (e.g., "SIEMENS_S7")
    }

    public class CallActionStatement : ASTNode
    {
        public string ActionName { get; set; } // Name of the action to call
        public Dictionary<string, ASTNode> Arguments { get; set; } = new Dictionary<string, ASTNode>(); // input:variable
        public List<string> ReturnVariables { get; set; } = new List<string>(); // variable=output

        /// <summary>
        /// Return variables are names, not nodes.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren() => Arguments.Values;
    }
}

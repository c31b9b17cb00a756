/*
 * Defines the syntax tree node types for the LOT language: expressions, statements, actions with
 * their triggers, route and Sparkplug declarations, store and fetch clauses, and models with
 * nested fields. Nearly every type derives from ASTNode, and a type with sub-expressions overrides
 * GetChildren so a tree walker can reach them; the order of the yielded children follows the order
 * of the checks in each override. Types without an override use ASTNode's own GetChildren, so
 * string-valued or Token-valued members are never visited as children. An action stores its
 * triggers either in single fields or in an ordered list of ActionTriggerSpec; EffectiveTriggers
 * unifies both forms, and CreateTriggerView and DedupKey work on one spec at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Timers;
using static TalroTix.LOT.ModelProvider;

namespace TalroTix.LOT
{
    /// <summary>
    /// Array literal node; GetChildren hands back the Items list itself, not a copy, so a caller
    /// that adds to or removes from the result changes this node.
    /// </summary>
    public class ArrayExpression : ASTNode
    {
        public List<ASTNode> Items { get; set; } = new List<ASTNode>();

        public override IEnumerable<ASTNode> GetChildren()
        {
            return Items;
        }
    }

    /// <summary>
    /// Array method call such as SORT_BY; the walk yields Target first when present, then the
    /// arguments in their stored order.
    /// </summary>
    public class ArrayMethodExpression : ASTNode
    {
        public ASTNode Target { get; set; } // optional
        public string Method { get; set; } = "";
        public List<ASTNode> Arguments { get; set; } = new();
        public string SortOrder { get; set; } // "ASC" or "DESC" for SORT_BY

        /// <summary>
        /// Lazy iterator: Target and Arguments are read when the sequence is enumerated, not when
        /// GetChildren is called, so later changes to the node show up in an earlier returned
        /// sequence.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Target != null) yield return Target;
            foreach (var a in Arguments) yield return a;
        }
    }

    /// <summary>
    /// Indexing into an array; the children order is target then index, and a null member is
    /// skipped rather than yielded.
    /// </summary>
    public class ArrayIndexExpression : ASTNode
    {
        public ASTNode Target { get; set; }   // arrayExpr
        public ASTNode Index { get; set; }    // scalar expr

        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Target != null) yield return Target;
            if (Index != null) yield return Index;
        }
    }

    /// <summary>
    /// Assignment node; it can hold either a plain Identifier token or a JSON member path in
    /// JsonLValue as its target, together with the assigned Value and any trailing transformations.
    /// </summary>
    public class AssignmentExpression : ASTNode
    {
        public Token Identifier { get; set; } // "c.score"

        // set by parser when using `set <Type>? <Identifier> to ...`
        public ExpressionVarHolder.KeywordType? ExplicitSetType { get; set; }

        public JsonMemberExpression JsonLValue { get; set; }

        public ASTNode Value { get; set; }

        public List<TransformationNode> Transformations { get; set; } = new();

        public bool IsObjectLiteralInit { get; set; } = false;

        // Marks an array declaration; ArrayElementType holds the element ExpressionVarHolder.KeywordType.
        public bool IsArrayLiteralInit { get; set; } = false;
        public ExpressionVarHolder.KeywordType ArrayElementType { get; set; } = ExpressionVarHolder.KeywordType.None;

        /// <summary>
        /// A new list is built on each call, so callers can change it without touching the node;
        /// the order is JSON target, value, then transformations.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            var kids = new List<ASTNode>();

            // The Identifier token is not a child node.

            if (JsonLValue != null)
                kids.Add(JsonLValue);

            if (Value != null)
                kids.Add(Value);

            if (Transformations != null)
                kids.AddRange(Transformations);

            return kids;
        }
    }

    /// <summary>
    /// Both members are a Token and a string, so this node has no sub-expressions of its own for a
    /// walker to visit.
    /// </summary>
    public class ConsumptionExpression : ASTNode
    {
        public Token Identifier { get; set; }
        public string Value { get; set; }
    }


    /// <summary>
    /// An else-if chain is a nested IfStatement in ElseIfStatement, so each further branch adds one
    /// level of depth.
    /// </summary>
    public class IfStatement : ASTNode
    {
        public ASTNode Condition { get; set; }
        public List<ASTNode> TrueBody { get; set; } = new List<ASTNode>();
        public IfStatement ElseIfStatement { get; set; }
        public List<ASTNode> FalseBody { get; set; }  = new List<ASTNode>();

        /// <summary>
        /// Order is condition, true body, else-if node, false body. TrueBody must stay non-null
        /// here because AddRange throws on a null collection, while a null FalseBody is skipped.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            var kids = new List<ASTNode>();
            if (Condition != null) kids.Add(Condition);
            kids.AddRange(TrueBody);
            if (ElseIfStatement != null) kids.Add(ElseIfStatement);
            if (FalseBody != null) kids.AddRange(FalseBody);
            return kids;
        }
    }

    /// <summary>
    /// Try and catch statements are flattened into one child list, try first, so a walker cannot
    /// tell from GetChildren alone where the catch body begins.
    /// </summary>
    public class TryCatchStatement : ASTNode
    {
        public List<ASTNode> TryBody { get; set; } = new List<ASTNode>();
        public List<ASTNode> CatchBody { get; set; } = new List<ASTNode>();

        public override IEnumerable<ASTNode> GetChildren()
        {
            var kids = new List<ASTNode>();
            kids.AddRange(TryBody);
            kids.AddRange(CatchBody);
            return kids;
        }
    }

    /// <summary>
    /// Reference to a variable by Name; Braced tells the `${name}` form apart from a bare reference
    /// that has the same Name.
    /// </summary>
    public class VariableExpression : ASTNode
    {
        public string Name { get; set; }

        // True when the reference came from a `${name}` substitution form.
        public bool Braced { get; set; }
    }

    /// <summary>
    /// Keeps explicit grouping in the tree instead of folding it into Inner; a null Inner gives no
    /// children.
    /// </summary>
    public class ParenthesizedExpression : ASTNode
    {
        public ASTNode Inner { get; set; }   // the underlying expression tree

        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Inner != null)
                yield return Inner;
        }
    }


    /// <summary>
    /// String method call; the walk yields the target first, then the arguments in their stored
    /// order.
    /// </summary>
    public class StringMethodExpression : ASTNode
    {
        public ASTNode Target { get; set; }
        public string Method { get; set; } = "";
        public List<ASTNode> Arguments { get; set; } = new List<ASTNode>();

        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Target != null)
                yield return Target;

            foreach (var a in Arguments)
                yield return a;
        }
    }

    /// <summary>
    /// Carries no data: the node type alone selects the current Unix timestamp.
    /// </summary>
    public class TimestampNowUnixExpression : ASTNode { }

    /// <summary>
    /// Timestamp built from a Source expression, which is the node's only child when set.
    /// </summary>
    public class TimestampFromExpression : ASTNode
    {
        public ASTNode Source { get; set; }

        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Source != null)
                yield return Source;
        }
    }

    /// <summary>
    /// Date/time arithmetic node; Unit holds the time unit, while the amounts are expression nodes
    /// in Arguments.
    /// </summary>
    public class DatetimeMethodExpression : ASTNode
    {
        public ASTNode Target { get; set; }
        public string Method { get; set; } = "";      // ADD | SUB
        public string Unit { get; set; }              // MS | SEC | MIN | HOUR | DAY (ADD/SUB only)
        public List<ASTNode> Arguments { get; set; } = new List<ASTNode>();

        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Target != null)
                yield return Target;

            foreach (var a in Arguments)
                yield return a;
        }
    }

    /// <summary>
    /// Reads a status Field of a connector given by name; both members are plain strings, not child
    /// nodes.
    /// </summary>
    public class ConnectorStatusExpression : ASTNode
    {
        public string ConnectorName { get; set; } = "";
        public string Field { get; set; } = "";
    }

    /// <summary>
    /// Immutable once built: FormatType is worked out a single time in the constructor from the
    /// same text kept in TimeFormat.
    /// </summary>
    public class TimestampExpression : ASTNode
    {
        public string TimeFormat { get; }
        public TimestampFormat FormatType { get; }

        public TimestampExpression(string time)
        {
            TimeFormat = time;
            FormatType = DetectFormatType(time);
        }

        /// <summary>
        /// Comparison ignores case through ToUpper: "unix-ms" gives UNIX_MS, while any other text
        /// such as "yyyy-MM-dd" gives Custom and stays readable as the pattern in TimeFormat. A
        /// null format throws here, inside the constructor.
        /// </summary>
        private TimestampFormat DetectFormatType(string format)
        {
            switch (format.ToUpper())
            {
                case "ISO": return TimestampFormat.ISO;
                case "UTC": return TimestampFormat.UTC;
                case "UNIX": return TimestampFormat.UNIX;
                case "UNIX-MS": return TimestampFormat.UNIX_MS;
                default: return TimestampFormat.Custom;
            }
        }

        public enum TimestampFormat
        {
            ISO,
            UTC,
            UNIX,
            UNIX_MS,
            Custom
        }
    }

    /// <summary>
    /// Immutable topic reference; isTrigger marks a topic used as a trigger and is false unless the
    /// constructor is given true.
    /// </summary>
    public class TopicExpression : ASTNode
    {
        public string TopicName { get; }
        public bool isTrigger { get; }

        public TopicExpression(string topicName, bool trigger = false)
        {
            TopicName = topicName;
            isTrigger = trigger;
        }
    }
    /// <summary>
    /// Position within a topic, with the pattern and the concrete topic kept as strings.
    /// </summary>
    public class TopicPositionExpression : ASTNode
    {
        public int Position { get; set; }
        public string TopicPattern { get; set; }
        public string ActualTopic { get; set; }
    }

    /// <summary>
    /// Selects a field of the current error; without an explicit setting it reads "MESSAGE".
    /// </summary>
    public class ErrorFieldExpression : ASTNode
    {
        public string Field { get; set; } = "MESSAGE";
    }

    public class ModelReferenceNode : ASTNode
    {
        public string ModelName { get; set; }  // e.g. "TEMPERATURE_CONTROLLER"
    }

    /// <summary>
    /// Literal value as a Token, with isEmpty and isNull as separate flags beside it.
    /// </summary>
    public class LiteralExpression : ASTNode
    {
        public Token Value { get; set; }
        public bool isEmpty { get; set; }
        public bool isNull { get; set; }
    }
    /// <summary>
    /// Holds three operands but has no GetChildren override, so a walker does not descend into
    /// Object, Item or Value through this type.
    /// </summary>
    public class ContainsExpression : ASTNode
    {
        public ASTNode Object { get; set; }
        public ASTNode Item { get; set; }
        public ASTNode Value { get; set; }
    }
    public class UserObjectExpression : ASTNode
    {
    }
    /// <summary>
    /// GroupName is a plain string, so the override returns an empty sequence.
    /// </summary>
    public class UserInGroupExpression : ASTNode
    {
        public string GroupName { get; set; }

        public override IEnumerable<ASTNode> GetChildren()
        {
            return Enumerable.Empty<ASTNode>();
        }
    }
    /// <summary>
    /// Regex test of Source against Pattern; Negate flips the test, and the walk yields the source
    /// before the pattern.
    /// </summary>
    public class RegexMatchExpression : ASTNode
    {
        public ASTNode Source { get; set; }
        public ASTNode Pattern { get; set; }
        public bool Negate { get; set; }

        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Source != null)
                yield return Source;
            if (Pattern != null)
                yield return Pattern;
        }
    }
    /// <summary>
    /// The topic name is an expression node, not a fixed string, and is the only child when set.
    /// </summary>
    public class TopicExistsExpression : ASTNode
    {
        public ASTNode TopicName { get; set; }

        public override IEnumerable<ASTNode> GetChildren()
        {
            if (TopicName != null)
                yield return TopicName;
        }
    }

    // Client context accessors.
    public class ClientObjectExpression : ASTNode { }

    public class ClientIdExpression : ASTNode { }

    public class SessionEndpointExpression : ASTNode { }

    public class CleanSessionExpression : ASTNode { }

    public class DisconnectReasonExpression : ASTNode { }

    public class SubscribeTopicExpression : ASTNode { }

    public class SubscribeQosExpression : ASTNode { }

    /// <summary>
    /// Wraps a raw Token with no further structure.
    /// </summary>
    public class IdentifierExpression : ASTNode
    {
        public Token Token { get; set; }
    }

    /// <summary>
    /// Operator is kept as a TokenType; the operand is the single child when present.
    /// </summary>
    public class UnaryOperationExpression : ASTNode
    {
        public TokenType Operator { get; set; }
        public ASTNode Operand { get; set; }

        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Operand != null)
                yield return Operand;
        }
    }

    /// <summary>
    /// Math operation; IsFunction tells the builtin call form apart from a method on Target, and
    /// Target is left out of the children when null.
    /// </summary>
    public class MathMethodExpression : ASTNode
    {
        public ASTNode Target { get; set; }              // optional — null for builtins
        public string Method { get; set; } = "";
        public List<ASTNode> Arguments { get; set; } = new();
        public bool IsFunction { get; set; }         // true for sqrt(x), sin(x), etc.

        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Target != null) yield return Target;
            foreach (var a in Arguments) yield return a;
        }
    }

    /// <summary>
    /// Random value node. The property initializers run once per instance, so each node gets its
    /// own default literals 0 and 1.
    /// </summary>
    public class RandomBetweenExpression : ASTNode
    {
        public string DataType { get; set; } = "INT";  // INT or FLOAT
        public ASTNode MinValue { get; set; } = new LiteralExpression { Value = new Token(TokenType.NUMBER, "0") };
        public ASTNode MaxValue { get; set; } = new LiteralExpression { Value = new Token(TokenType.NUMBER, "1") };

        /// <summary>
        /// Both bounds are returned unconditionally, so a bound set to null appears as a null entry
        /// in the array.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            return new ASTNode[] { MinValue, MaxValue };
        }
    }
    /// <summary>
    /// One node type covers every transformation kind; only the members for its TransformationType
    /// are meaningful. With no GetChildren override, the pattern and replace expressions are not
    /// walked through this type.
    /// </summary>
    public class TransformationNode : ASTNode
    {
        public TransformationKind TransformationType { get; set; }

        // For FILTER
        public FilterMethod FilterMethod { get; set; }
        public ASTNode FilterPattern { get; set; } // e.g. "/action_.{1,3}/" or "'action_'"
        public string FilterSource { get; set; }          // null for single-value filters, "KEYS" or "VALUES" for OBJECT filters

        // For REPLACE
        public ASTNode ReplaceFind { get; set; }
        public ASTNode ReplaceWith { get; set; }

        // For TO CSV
        public bool CsvHasHeaders { get; set; } = false; // true when WITH HEADERS present
        public string CsvSeparator { get; set; } = ",";  // set by WITH [sep], default ","

        // For TOPIC.N and __CHANGED
        public TopicPositionExpression TopicPosition { get; set; }

    }

    /// <summary>
    /// Publish statement for either a plain topic/message pair or a model publish with field
    /// assignments, QoS and retain settings.
    /// </summary>
    public class PublishStatement : ASTNode
    {
        public ASTNode Topic { get; set; }   // MUST be ASTNode
        public ASTNode Message { get; set; }  // MUST be ASTNode
        public int QOS { get; set; }
        public bool Retain { get; set; }
        public bool toPublish { get; set; }

        public List<TransformationNode> Transformations { get; set; }  = new();

        public bool IsModelPublish { get; set; } = false;
        public string ModelName { get; set; }

        // PUBLISH MODEL ... SET field: val, ...
        public List<ModelProvider.ModelField> FieldAssignments { get; set; } = new();

        // PUBLISH MODEL && REPLACE
        public bool Replace { get; set; } = false;  // Default to false

        /// <summary>
        /// Order is topic, message, model field values, then transformations.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            var kids = new List<ASTNode>();

            // Add Topic and Message for child-walking
            if (Topic != null)
                kids.Add(Topic);

            if (Message != null)
                kids.Add(Message);

            // Add model field value assignments
            if (IsModelPublish && FieldAssignments != null)
            {
                // Field assignments are walked only for a model publish; a null entry or a null
                // value is skipped through the null-conditional check.
                foreach (var f in FieldAssignments)
                {
                    if (f?.Value != null)
                        kids.Add(f.Value);
                }
            }

            // Add transformations as children
            if (Transformations != null)
                kids.AddRange(Transformations);

            return kids;
        }
    }

    /// <summary>
    /// Message made of key/value pairs; Pairs has no GetChildren override, so a walker does not
    /// reach the pair values through this node.
    /// </summary>
    public class MessageNode : ASTNode
    {
        public List<KeyValuePairNode> Pairs { get; set; } = new();
    }

    /// <summary>
    /// A single trigger of an action; ActionNode keeps an ordered list of these.
    /// </summary>
    public class ActionTriggerSpec
    {
        public triggerType Trigger { get; set; } = triggerType.NONE;
        public ActionTriggerType TriggerType { get; set; } = ActionTriggerType.None;
        public string Topic { get; set; }
        public string TriggerCondition { get; set; }
        public string CronTimeZone { get; set; }

        /// <summary>
        /// Example: condition "  temp  &gt;   5 " becomes "TEMP &gt; 5", since splitting with a
        /// null separator splits on any whitespace. Conditions that differ only in case or spacing
        /// give the same key.
        /// </summary>
        public string DedupKey()
        {
            // Duplicate-trigger key: the condition has its whitespace collapsed and is uppercased.
            // For CRON triggers an empty time zone, "UTC" and "Etc/UTC" all compare equal.
            var normalizedTriggerCondition = string.Join(' ',
                    (TriggerCondition ?? "").Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries))
                .ToUpperInvariant();

            // Time-zone folding applies only to CRON; for any other trigger the time zone is kept
            // as written, with null turned into "".
            var normalizedCronTimeZone = Trigger == triggerType.CRON
                    && (string.IsNullOrEmpty(CronTimeZone) || CronTimeZone == "UTC" || CronTimeZone == "Etc/UTC")
                ? ""
                : CronTimeZone ?? "";

            // Pipe-separated key, e.g. a CRON spec with condition "0 * * * *", time zone "Etc/UTC"
            // and no topic gives "CRON|<TriggerType>|0 * * * *||". Topic is compared as written,
            // keeping its case.
            return $"{Trigger}|{TriggerType}|{normalizedTriggerCondition}|{normalizedCronTimeZone}|{Topic ?? ""}";
        }
    }

    /// <summary>
    /// An action: triggers, a body of statements, an optional error handler, inputs and outputs,
    /// scheduling timestamps, and flags for route-event, callable and disabled actions.
    /// </summary>
    public class ActionNode : ASTNode
    {
        public string Name { get; set; }
        public int Priority { get; set; } = 0;
        public string Topic;   // Direct Topic (trigger OR aggregate filter)
        public triggerType Trigger { get; set; } = triggerType.NONE;
        public ActionTriggerType TriggerType { get; set; } = ActionTriggerType.None;
        public string TriggerCondition { get; set; }
        public string CronTimeZone { get; set; }

        // Ordered list of the action's triggers. The single Trigger/TriggerType/Topic/TriggerCondition
        // fields are used when this list is empty.
        public List<ActionTriggerSpec> Triggers { get; set; } = new List<ActionTriggerSpec>();
        public List<ASTNode> Body { get; set; } = new();
        public List<ASTNode> ErrorHandler { get; set; }

        public string OriginalCode { get; set; }
        public string Description;

        public List<ActionParameter> Inputs { get; set; } = new(); // Params action takes
        public List<string> Outputs { get; set; } = new(); // Return values

        public List<DependentTopic> DependentTopics { get; set; } = new();
        public long LastExecutionTimestamp;
        public long NextExecutionTimestamp;

        // Set when this action was lifted from a route event trigger.
        public bool IsRouteEvent { get; set; }
        public RouteEventMetadata RouteMetadata { get; set; }

        // Set on a callable action — dispatched only by CALL ACTION.
        public bool IsCallable { get; set; }

        public bool Disabled { get; set; }

        // Returns this action's trigger specs.
        public IReadOnlyList<ActionTriggerSpec> EffectiveTriggers()
        {
            // With an empty Triggers list, a single spec is built from the single-trigger fields.
            if (Triggers.Count > 0)
                return Triggers;

            // The fallback spec is created anew on each call, so changing it does not change the
            // node. When Triggers is not empty, the live list is returned instead.
            return new[] { new ActionTriggerSpec
            {
                Trigger = Trigger,
                TriggerType = TriggerType,
                Topic = Topic,
                TriggerCondition = TriggerCondition,
                CronTimeZone = CronTimeZone
            }};
        }

        // True when the action's trigger type or ANY of its triggers is the ON START lifecycle type.
        public bool HasOnStartTrigger()
        {
            // Checks the single TriggerType field even when Triggers is not empty, then checks
            // each listed spec.
            if (TriggerType == ActionTriggerType.OnStart)
                return true;

            return Triggers.Any(t => t.TriggerType == ActionTriggerType.OnStart);
        }

        // True when ANY of this action's triggers is a topic- or change-based type
        // (TOPIC / TOPIC_CHANGED / TOPIC_CONTENT / TOPIC_CHANGED_CONTENT / TOPIC_PATTERN).
        public bool HasTopicOrChangeTrigger()
        {
            // Goes through EffectiveTriggers, so it covers the single-field form as well; a match
            // on any of the five triggerType values is enough.
            return EffectiveTriggers().Any(t => t.Trigger == triggerType.TOPIC_PUBLISH
                || t.Trigger == triggerType.TOPIC_PUBLISH_CHANGED
                || t.Trigger == triggerType.TOPIC_PUBLISH_RISING_EDGE
                || t.Trigger == triggerType.TOPIC_PUBLISH_FALLING_EDGE
                || t.Trigger == triggerType.TOPIC_PUBLISH_TIMER_ON);
        }

        // True when ANY of this action's triggers is a server-lifecycle type
        // (CLIENT CONNECTED / CLIENT DISCONNECTED / CLIENT REJECTED).
        public bool HasLifecycleTrigger()
        {
            // Matches only the CLIENT_CONNECT and CLIENT_DISCONNECT trigger values, across all
            // effective triggers.
            return EffectiveTriggers().Any(t => t.Trigger == triggerType.CLIENT_CONNECT
                || t.Trigger == triggerType.CLIENT_DISCONNECT);
        }

        // Build a one-spec ActionNode view for evaluation of a single trigger.
        public ActionNode CreateTriggerView(ActionTriggerSpec spec)
        {
            // Shallow copy: Body, ErrorHandler, Inputs, Outputs, DependentTopics and Triggers are
            // shared by reference with this node. Because Triggers is copied, the view's
            // EffectiveTriggers still returns the full list rather than spec. The execution
            // timestamps are not copied and start at zero.
            return new ActionNode
            {
                Name = Name,
                Description = Description,
                Priority = Priority,
                OriginalCode = OriginalCode,
                Body = Body,
                ErrorHandler = ErrorHandler,
                Disabled = Disabled,
                IsCallable = IsCallable,
                IsRouteEvent = IsRouteEvent,
                RouteMetadata = RouteMetadata,
                Inputs = Inputs,
                Outputs = Outputs,
                DependentTopics = DependentTopics,
                Triggers = Triggers,

                Trigger = spec.Trigger,
                TriggerType = spec.TriggerType,
                Topic = spec.Topic,
                TriggerCondition = spec.TriggerCondition,
                CronTimeZone = spec.CronTimeZone
            };
        }
    }

    /// <summary>
    /// Input parameter of an action, with its type kept as a plain string.
    /// </summary>
    public class ActionParameter
    {
        public string Name { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// Calls another action by name with named arguments; the result values go into the variables
    /// listed in ReturnVariables.
    /// </summary>
    public class CallActionStatement : ASTNode
    {
        public string ActionName { get; set; }
        public Dictionary<string, ASTNode> Arguments { get; set; } = new();
        public List<string> ReturnVariables { get; set; } = new();

        public override IEnumerable<ASTNode> GetChildren()
        {
            // Only the argument values are children, in the dictionary's enumeration order; the
            // argument names and return variable names are strings and are not walked.
            return Arguments.Values;
        }
    }
    /// <summary>
    /// Names of the route, the event and the route type for an action that came from a route event.
    /// </summary>
    public class RouteEventMetadata
    {
        public string RouteName { get; set; }
        public string EventName { get; set; }
        public string RouteType { get; set; }
    }

    /// <summary>
    /// Key is a string; the value node is not exposed through an override here.
    /// </summary>
    public class KeyValuePairNode : ASTNode
    {
        public string Key { get; set; }
        public ASTNode Value { get; set; }
    }
    /// <summary>
    /// Route declaration holding its config blocks, mappings and Sparkplug node and device
    /// declarations.
    /// </summary>
    public class RouteProvider : ASTNode
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; } // "ModbusClient", "AmqQueue", "Kafka", etc.
        public string OriginalCode { get; set; }
        public bool Disabled { get; set; }
        public List<RouteConfig> Configs { get; set; } = new List<RouteConfig>();
        public List<RouteMapping> Mappings { get; set; } = new List<RouteMapping>();

        // Sparkplug node metrics (NBIRTH).
        public List<SparkplugMetricConfig> SparkplugNodeMetrics { get; set; } = new List<SparkplugMetricConfig>();
        // Sparkplug devices (DBIRTH), each with its own metrics.
        public List<SparkplugDeviceConfig> SparkplugDevices { get; set; } = new List<SparkplugDeviceConfig>();

        /// <summary>
        /// Order is configs, mappings, node metrics, then devices. A device then yields its own
        /// metrics, while a mapping's ErrorHandler is not reached through these children.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
            => Configs.Cast<ASTNode>().Concat(Mappings).Concat(SparkplugNodeMetrics).Concat(SparkplugDevices);
    }

    /// <summary>
    /// One configuration block of a route, kept as raw string settings under ConfigType.
    /// </summary>
    public class RouteConfig : ASTNode
    {
        public string ConfigType { get; set; }  // "BROKER" or "QUEUE"
        public Dictionary<string, string> Settings { get; set; } = new();
    }

    /// <summary>
    /// Named mapping; Settings and Blocks hold raw text, and Tags holds the structured per-tag
    /// rows.
    /// </summary>
    public class RouteMapping : ASTNode
    {
        public string Name { get; set; }
        public Dictionary<string, string> Settings { get; set; } = new(); // ModelMapping, TagMapping, etc.
        public Dictionary<string, List<string>> Blocks { get; set; } = new(); // "source", "target", and "publish"
        public List<TalroTix.Routes.OT.OTTag> Tags { get; set; } = new(); // Structured, per-tag rows (OPCUA / S7)
        public List<ASTNode> ErrorHandler { get; set; }
    }

    // A declared Sparkplug metric, used both for node metrics and for device metrics.
    public class SparkplugMetricConfig : ASTNode
    {
        /// <summary>
        /// Metric name; the topic and target members below default to an empty string rather than
        /// null.
        /// </summary>
        public string Name { get; set; }        // Sparkplug metric name
        public string DataType { get; set; } = string.Empty;
        public string SourceTopic { get; set; } = string.Empty; // optional
        public string WriteTopic { get; set; } = string.Empty;  // optional
        public bool Writable { get; set; }
        public string Target { get; set; } = string.Empty;
        public string CommandTopic { get; set; } = string.Empty;
        /// <summary>
        /// Leaf node: every member is a string or a flag.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren() => Enumerable.Empty<ASTNode>();
    }

    // A declared Sparkplug device with its metrics.
    public class SparkplugDeviceConfig : ASTNode
    {
        public string Name { get; set; }
        public List<SparkplugMetricConfig> Metrics { get; set; } = new List<SparkplugMetricConfig>();
        /// <summary>
        /// Returns the live Metrics list, so changes to the result change the device.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren() => Metrics;
    }

    /// <summary>
    /// Represents a single atomic input/output/filter topic dependency used by the Action Scheduler.
    /// </summary>
    public class DependentTopic
    {
        /// <summary>
        /// Topic name as written.
        /// </summary>
        public string TopicName { get; set; }
        public bool IsTrigger { get; set; }
        /// <summary>True for a filter topic of an aggregate predicate.</summary>
        public bool IsAggregateFilter { get; set; }

        /// <summary>
        /// IsAggregateFilter cannot be set through the constructor and starts false.
        /// </summary>
        public DependentTopic(string topicName, bool isTrigger = false)
        {
            TopicName = topicName;
            IsTrigger = isTrigger;
        }
    }
    /// <summary>
    /// Store clause: Condition is the raw text and ConditionExpression the parsed form, and only
    /// the parsed form is a child.
    /// </summary>
    public class StoreDefinition : ASTNode
    {
        public string ConnectionName { get; set; }
        public string TableName { get; set; }
        public string Condition { get; set; }
        public ASTNode ConditionExpression { get; set; }

        public override IEnumerable<ASTNode> GetChildren()
        {
            if (ConditionExpression != null)
                yield return ConditionExpression;
        }
    }

    /// <summary>
    /// Fetch clause made of strings only, so there is nothing for a walker to descend into.
    /// </summary>
    public class FetchDefinition : ASTNode
    {
        public string ConnectionName { get; set; }
        public string TableName { get; set; }
        public string Condition { get; set; }
        public string Columns { get; set; }           // comma-separated source column names
        public string OrderBy { get; set; }           // "colName ASC|DESC" or column ordinal
        public string Limit { get; set; }             // "N" or "[lo,hi]"
    }

    /// <summary>
    /// Model declaration: a base topic, publish settings, store and fetch clauses, and named fields
    /// that can nest.
    /// </summary>
    public class ModelProvider : ASTNode, IModelContainer
    {
        public enum ModelTypeBehaviour
        {
            Default,
            Keep,
            Collapsed
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public string BaseTopic { get; set; }
        public string OriginalCode { get; set; }
        public List<ASTNode> ErrorHandler { get; set; }
        public string ParentModelName { get; set; }
        public List<StoreDefinition> StoreClauses { get; set; } = new List<StoreDefinition>();
        public List<FetchDefinition> FetchClauses { get; set; } = new List<FetchDefinition>();
        /// <summary>
        /// Derived on each read, so renaming the model renames its client id: Name "PUMP" gives
        /// "ModelClient_PUMP", and a null Name gives "ModelClient_".
        /// </summary>
        public string MqttClientID { get => "ModelClient_" + Name; }
        public bool Retain { get; set; } = false;
        public int Qos { get; set; } = 0;

        public ModelTypeBehaviour Behaviour { get; set; } = ModelTypeBehaviour.Default;

        public bool HasConstraintVocabulary { get; set; }

        // Set when the model was explicitly declared.
        public bool IsDeclaredModel { get; set; }

        public TalroTix.Serialization.ModelOutputFormat OutputFormat { get; set; }

        /// <summary>
        /// Keyed by field name with the default comparer, so keys that differ only in case are
        /// separate fields.
        /// </summary>
        public Dictionary<string, ModelField> Fields { get; set; } = new Dictionary<string, ModelField>();
        public List<DependentTopic> DependentTopics { get; set; } = new List<DependentTopic>();

        /// <summary>
        /// A model field; its own Fields dictionary holds sub-fields for nesting. Here MqttClientID
        /// is a stored value, unlike the computed one on ModelProvider.
        /// </summary>
        public class ModelField : ASTNode, IModelContainer
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string MqttClientID { get; set; }
            public ExpressionVarHolder SpecificType { get; set; }

            public ASTNode Value { get; set; }

            public string MappedTopic { get; set; }

            /// <summary>
            /// True when this field holds a nested structure without being a nested model.
            /// </summary>
            public bool IsNested { get; set; } = false;

            public bool IsCollection { get; set; } = false;

            /// <summary>
            /// True when this field was declared explicitly.
            /// </summary>
            public bool IsDeclaredField { get; set; } = false;

            /// <summary>
            /// Name of an already declared model that this field declaration referenced.
            /// </summary>
            public string DeclaredModelName { get; set; }
            public bool isUsedInTrigger { get; set; } = false;

            public string TriggerCondition { get; set; }

            public bool isTypeScripted { get; set; } = false;

            // Flagged true when this field is a trigger field.
            public bool isTrigger { get; set; } = false;

            // Binary protobuf wire serialization. ProtoFieldNumber is the declared field
            // number; ProtoScalar is the concrete scalar kind.
            public int? ProtoFieldNumber { get; set; }
            public TalroTix.Serialization.ProtoScalar ProtoScalar { get; set; }


            // True when the field declaration named a constant default.
            public bool HasExplicitDefault { get; set; } = false;

            // The constant default itself.
            public object DefaultConstant { get; set; } = null;

            public List<TransformationNode> Transformations { get; set; } = new List<TransformationNode>();
            public Dictionary<string, ModelField> Fields { get; set; } = new Dictionary<string, ModelField>();
            public List<TalroTix.Models.FieldConstraint> Constraints { get; set; } = new List<TalroTix.Models.FieldConstraint>();

            public bool IsBinding { get; set; } = false;

            /// <summary>
            /// Yields the Value of each sub-field, not the field's own Value and not the sub-field
            /// nodes, so deeper levels are not reached through this call.
            /// </summary>
            public override IEnumerable<ASTNode> GetChildren()
            {
                // Return all non-null value expressions as children
                return Fields.Values.Select(f => f.Value)
                    .Where(v => v != null);
            }

            /// <summary>
            /// SpecificType starts as a None keyword holder with empty text, so it is non-null
            /// unless set to null later.
            /// </summary>
            public ModelField()
            {
                SpecificType = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.None, "");
            }
        }

        /// <summary>
        /// Field nodes themselves are not yielded, so their transformations and sub-fields are not
        /// reached from here; a field with a null Value adds nothing.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            // Only the root-level Fields children
            return Fields.Values
                .Select(f => f.Value)
                .Where(v => v != null);
        }

    }
}

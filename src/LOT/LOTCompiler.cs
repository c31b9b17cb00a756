/*
 * Defines the syntax-tree node types that the LOT compiler builds for route providers, data
 * models, rules and environment-variable statements. Each type is a plain property bag deriving
 * from ASTNode, and several override GetChildren so that tree walkers reach nested expression or
 * config nodes. Route providers collect configs, mappings and Sparkplug metrics and devices.
 * Models hold named fields that can nest further fields, plus store and fetch clauses. Rules keep
 * an ordered statement list and an optional compiled script.
 */
using TalroTix.Rules;
using TalroTix.Routes.OT;
using TalroTix.Serialization;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json;
using MQTTnet.Protocol;
using static TalroTix.LOT.ModelProvider;

namespace TalroTix.LOT
{
    public class RouteProvider : ASTNode
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        
        public List<RouteConfig> Configs { get; set; } = new();
        public List<RouteMapping> Mappings { get; set; } = new();
        public List<SparkplugMetricConfig> SparkplugNodeMetrics { get; set; } = new();
        public List<SparkplugDeviceConfig> SparkplugDevices { get; set; } = new();
        public string? OriginalCode { get; set; }

        public bool Disabled { get; set; }

        /// <summary>
        /// Yields children in a fixed order: configs, then mappings, then node-level metrics, then
        /// devices. Device metrics are reached only through each device's own GetChildren, and
        /// mapping tags are not part of this sequence.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            // Cast is applied only to the first list; the later Concat calls accept the derived
            // lists because IEnumerable is covariant over these reference types.
            return Configs.Cast<ASTNode>()
                .Concat(Mappings)
                .Concat(SparkplugNodeMetrics)
                .Concat(SparkplugDevices);
        }
    }

    public class RouteConfig : ASTNode
    {
        public string ConfigType { get; set; }
        public Dictionary<string, string> Settings { get; set; } = new();
    }

    public class RouteMapping : ASTNode
    {
        public string Name { get; set; }
        public Dictionary<string, string> Settings { get; set; } = new();
        public Dictionary<string, List<string>> Blocks { get; set; } = new();
        public List<OTTag> Tags { get; set; } = new();
    }
    
    public class SparkplugMetricConfig : ASTNode
    {
        public string Name { get; set; }
        public string DataType { get; set; } = string.Empty;
        public string SourceTopic { get; set; } = string.Empty;
        public string WriteTopic { get; set; } = string.Empty;
        public string Target { get; set; } = string.Empty;
        public string CommandTopic { get; set; } = string.Empty;
        public bool Writable { get; set; }

        /// <summary>
        /// A metric is a leaf node; it has no child nodes.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren() => Enumerable.Empty<ASTNode>();
    }

    public class SparkplugDeviceConfig : ASTNode
    {
        public string Name { get; set; }
        public List<SparkplugMetricConfig> Metrics { get; set; } = new();

        /// <summary>
        /// Exposes the device's metrics so a traversal descends from provider to device to metric.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren() => Metrics.Cast<ASTNode>();
    }

    public class DependentTopic
    {
        public string TopicName { get; set; }
        public bool IsTrigger { get; set; }

        /// <summary>
        /// A topic defaults to not being a trigger unless the caller passes true.
        /// </summary>
        public DependentTopic(string topicName, bool isTrigger = false)
        {
            TopicName = topicName;
            IsTrigger = isTrigger;
        }
    }

    public class StoreDefinition : ASTNode
    {
        public string ConnectionName { get; set; }
        public string TableName { get; set; }
        public string Condition { get; set; }
        public ASTNode? ConditionExpression { get; set; }

        /// <summary>
        /// The raw Condition string is not a child; only the parsed ConditionExpression is yielded,
        /// and nothing is yielded when it is null.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            if (ConditionExpression != null) yield return ConditionExpression;
        }
    }

    public class FetchDefinition : ASTNode
    {
        public string ConnectionName { get; set; }
        public string TableName { get; set; }
        public string Condition { get; set; }
        public string Columns { get; set; }
        public string OrderBy { get; set; }
        public string Limit { get; set; }
    }

    public class ModelProvider: ASTNode, IModelContainer
    {
        /// <summary>
        /// Used by the Behaviour property of a model.
        /// </summary>
        public enum ModelTypeBehaviour
        {
            Default,
            Keep,
            Collapsed,
        }
        /// <summary>
        /// A field can itself hold nested fields through its own Fields dictionary, so models form
        /// a tree keyed by field name.
        /// </summary>
        public class ModelField : ASTNode, IModelContainer
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public Dictionary<string, ModelField> Fields { get; set; } = new Dictionary<string, ModelField>();
            public string MqttClientID { get; set; }
            public ExpressionVarHolder SpecificType { get; set; }
            public ASTNode Value { get; set; }
            public string MappedTopic { get; set; }
            public List<TransformationNode> Transformations { get; set; } = new List<TransformationNode>();
            public bool IsNested { get; set; }
            public bool IsCollection { get; set; }
            public bool IsDeclaredField { get; set; }
            public string DeclaredModelName { get; set; }
            public bool isUsedInTrigger { get; set; }
            public string TriggerCondition { get; set; }
            public bool isTypeScripted { get; set; }
            public bool isTrigger { get; set; }
            public int? ProtoFieldNumber { get; set; }
            public ProtoScalar ProtoScalar { get; set; }

            /// <summary>
            /// Starts SpecificType as a holder with KeywordType.None, so the property is not null
            /// before a type is assigned.
            /// </summary>
            public ModelField()
            {
                SpecificType = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.None, "");
            }

            /// <summary>
            /// Returns the Value expressions of nested fields, skipping null ones, rather than the
            /// nested ModelField nodes themselves. A nested field's own nested fields are therefore
            /// not reached through this method.
            /// </summary>
            public override IEnumerable<ASTNode> GetChildren()
            {
                return Fields.Values.Select(f => f.Value).Where(v => v != null);
            }
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public string BaseTopic { get; set; }
        /// <summary>
        /// Computed on every read from Name, with no setter. For example, a model named Line1 gives
        /// ModelClient_Line1; a null Name gives just the prefix, because C# string concatenation
        /// treats null as empty.
        /// </summary>
        public string MqttClientID
        {
            get
            {
                return "ModelClient_" + Name;
            }
        }

        public string OriginalCode { get; set; }
        public string ParentModelName { get; set; }
        public List<StoreDefinition> StoreClauses { get; set; } = new List<StoreDefinition>();
        public List<FetchDefinition> FetchClauses { get; set; } = new List<FetchDefinition>();
        public Dictionary<string, ModelField> Fields { get; set; } = new Dictionary<string, ModelField>();
        public List<DependentTopic> DependentTopics { get; set; } = new List<DependentTopic>();
        public bool Retain { get; set; }
        public int Qos { get; set; }
        public ModelOutputFormat OutputFormat { get; set; }
        public ModelTypeBehaviour Behaviour { get; set; }
        public bool IsDeclaredModel { get; set; }

        /// <summary>
        /// Like ModelField, this yields only the non-null Value expressions of top-level fields, in
        /// dictionary enumeration order.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            return Fields.Values
                .Select(f => f.Value)
                .Where(v => v != null);
        }        
    }

    public class RuleProvider : ASTNode
    {
        public string Name { get; set; }
        public string? OriginalCode { get; set; }
        public int Priority { get; set; }
        public OperationType Operation { get; set; }
        public string? Topic { get; set; }
        /// <summary>
        /// Statements are kept in the order they appear in the rule body.
        /// </summary>
        public List<ASTNode> Statements { get; set; } = new();
        public LOTScript? CompiledCode { get; set; }
    }

    public class AllowDenyStatement : ASTNode
    {
        public bool IsAllow { get; set; }
    }

    public class CallPythonStatement : ASTNode
    {
        public string ScriptName { get; set; }
        public string FunctionName { get; set; }
        public List<ASTNode> Arguments { get; set; } = new();
        public string? ReturnVariable { get; set; }
        /// <summary>
        /// Only the argument expressions are children; script, function and return names are plain
        /// strings.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren() => Arguments;
    }
    public class EnvSetStatement : ASTNode 
    { 
        public string VarName { get; set; }
        public ASTNode ValueExpression { get; set; } 
        public bool IsSecret { get; set; }

        /// <summary>
        /// A null ValueExpression yields an empty sequence, so walkers never receive a null child.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren() {
            if (ValueExpression != null) return new[] { ValueExpression };
            return Enumerable.Empty<ASTNode>();
        }
    }
    /// <summary>
    /// Carries no expression, so it uses the base GetChildren.
    /// </summary>
    public class EnvDeleteStatement : ASTNode 
    { 
        public string VarName { get; set; }     
        public bool IsSecret { get; set; }
    }

    /// <summary>
    /// Reads a variable by name; IsSecret marks whether the secret store is meant instead of plain
    /// environment values.
    /// </summary>
    public class EnvGetExpression : ASTNode
    {
        public string VarName { get; set; }
        public bool IsSecret { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace TalroTix.Visus
{
    // The LoTV panel model: what LoTVParser builds from DEFINE PANEL source and A2uiCompiler turns
    // into the A2UI messages published under $Visu.

    /// <summary>Publishing state of a panel (WITH STATE); only Published panels are published.</summary>
    public enum VisuState { Draft, Published, Archived }

    /// <summary>Who sees a panel (WITH VISIBILITY); Shared goes with the SHARE lists.</summary>
    public enum VisibilityMode { Private, Public, Shared }

    /// <summary>The component property a binding feeds.</summary>
    public enum BindTarget
    {
        Value, State, Content, Color, Title, Label, Max, Min, Visible, Data, Speed,
        Location, Markers, Trace, SvgText, SvgElement, CssVar
    }

    /// <summary>Where a bound value comes from.</summary>
    public enum BindSource { Topic, Model, Query }

    public enum ActionKind { Publish, Navigate, NavigateBack, InvokeLotAction, TriggerRouteEvent, SetModelField, Conditional }

    /// <summary>Who may interact with a component (WITH INTERACT).</summary>
    public enum InteractScope { None, Public, ForGroup, ForUser }

    /// <summary>What a client is shown when it may not interact (WITH INTERACT_DENY).</summary>
    public enum InteractDenyMode { Hide, Notify }

    /// <summary>One parsed panel.</summary>
    public class PanelDefinition
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string Layout { get; set; }
        public int? Columns { get; set; }
        public int? Rows { get; set; }
        public string Theme { get; set; }
        public VisuState State { get; set; } = VisuState.Draft;
        public VisibilityMode Visibility { get; set; } = VisibilityMode.Private;
        public List<string> SharedGroups { get; set; } = new List<string>();
        public List<string> SharedUsers { get; set; } = new List<string>();
        /// <summary>Every component of the panel, nested ones included; nesting is kept in ParentId and Children.</summary>
        public List<ComponentDefinition> Components { get; set; } = new List<ComponentDefinition>();
        public string SourceText { get; set; }
    }

    /// <summary>The groups or users a component's WITH INTERACT names.</summary>
    public class InteractSpec
    {
        public InteractScope Scope { get; set; } = InteractScope.None;
        public List<string> Groups { get; set; } = new List<string>();
        public List<string> Users { get; set; } = new List<string>();
    }

    /// <summary>One component (ADD COMPONENT / ADD PANEL / section / tab body).</summary>
    public class ComponentDefinition
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string ParentId { get; set; }
        public int? Column { get; set; }
        public int? Row { get; set; }
        public int? ColSpan { get; set; }
        public int? RowSpan { get; set; }
        public Dictionary<string, object> Props { get; set; } = new Dictionary<string, object>();
        public List<DataBinding> Bindings { get; set; } = new List<DataBinding>();
        public List<VisuThreshold> Thresholds { get; set; } = new List<VisuThreshold>();
        public List<VisuEventHandler> EventHandlers { get; set; } = new List<VisuEventHandler>();
        public List<ComponentDefinition> Children { get; set; } = new List<ComponentDefinition>();
        public InteractSpec Interact { get; set; } = new InteractSpec();
        public InteractDenyMode DenyMode { get; set; } = InteractDenyMode.Hide;
    }

    /// <summary>A BIND: where a value comes from, which property it feeds, and how it is shaped.</summary>
    public class DataBinding
    {
        public BindTarget Target { get; set; }
        public BindSource Source { get; set; }
        /// <summary>The topic, model reference or query, by <see cref="Source"/>.</summary>
        public string Reference { get; set; }
        public string JsonPath { get; set; }
        public string AsType { get; set; }
        public string Suffix { get; set; }
        public int? Decimals { get; set; }
        public string Format { get; set; }
        public Dictionary<string, string> Mapping { get; set; }
        public double? RangeMin { get; set; }
        public double? RangeMax { get; set; }
        public double? OutputMin { get; set; }
        public double? OutputMax { get; set; }
        public string OutputUnit { get; set; }
        public string ElementId { get; set; }
        public string Selector { get; set; }
        public string Property { get; set; }
        public string CssVar { get; set; }
        public string LatField { get; set; }
        public string LngField { get; set; }
        public string MarkerIdField { get; set; }
        public string MarkerLabelField { get; set; }
        public string MarkerIconField { get; set; }
        public int? StaleAfter { get; set; }
        public int? TraceDepth { get; set; }
        public string TraceColor { get; set; }
        public int? TraceWidth { get; set; }
        public string SeriesLabel { get; set; }
        public string SeriesColor { get; set; }
        public string SeriesLabelField { get; set; }
    }

    /// <summary>ADD THRESHOLD AT value [WITH COLOR c] [WITH LABEL l].</summary>
    public class VisuThreshold
    {
        public double Value { get; set; }
        public string Color { get; set; }
        public string Label { get; set; }
    }

    /// <summary>ON event [modifier] DO actions.</summary>
    public class VisuEventHandler
    {
        public string Event { get; set; }
        public string EventModifier { get; set; }
        public List<VisuAction> Actions { get; set; } = new List<VisuAction>();
    }

    /// <summary>One action of an event handler; which members count depends on <see cref="Kind"/>.</summary>
    public class VisuAction
    {
        public ActionKind Kind { get; set; }
        public string Topic { get; set; }
        public string PublishValue { get; set; }
        public string TargetPanel { get; set; }
        public string Transition { get; set; }
        public string ActionName { get; set; }
        public Dictionary<string, string> ActionParameters { get; set; } = new Dictionary<string, string>();
        public string RouteName { get; set; }
        public string EventName { get; set; }
        public Dictionary<string, string> RouteParameters { get; set; } = new Dictionary<string, string>();
        public string ModelPath { get; set; }
        public string ModelValue { get; set; }
        public string ConditionTopic { get; set; }
        public string ConditionOperator { get; set; }
        public string ConditionValue { get; set; }
        public List<VisuAction> ThenActions { get; set; }
        public List<VisuAction> ElseActions { get; set; }
    }

    /// <summary>The outcome of <see cref="LoTVParser.Parse"/>: the panel, or the errors that stopped it.</summary>
    public class LoTVParseResult
    {
        public bool Success { get; set; }
        public PanelDefinition Panel { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>One entry of an A2UI surfaceUpdate's component list.</summary>
    public class A2UIComponent
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string ParentId { get; set; }
        public Dictionary<string, object> Props { get; set; } = new Dictionary<string, object>();
        public A2UIChildren Children { get; set; }
        public List<object> EventHandlers { get; set; }
    }

    public class A2UIChildren
    {
        public List<string> ExplicitList { get; set; } = new List<string>();
    }
}

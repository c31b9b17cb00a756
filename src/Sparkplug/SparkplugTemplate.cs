using System;
using System.Collections.Generic;

namespace TalroTix.Sparkplug
{
    /// <summary>Sparkplug B DataSet value (org.eclipse.tahu.protobuf.Payload.DataSet).</summary>
    public sealed record SparkplugDataSet
    {
        /// <summary>
        /// Columns and Types are parallel lists. Each Types entry is a raw protobuf DataType number
        /// for the column at the same index.
        /// </summary>
        public IReadOnlyList<string> Columns { get; init; } = new List<string>();
        public IReadOnlyList<uint> Types { get; init; } = new List<uint>();
        /// <summary>
        /// Each row holds one decoded value per column, in column order.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<object>> Rows { get; init; } = new List<IReadOnlyList<object>>();
    }

    /// <summary>Sparkplug B Template parameter (Payload.Template.Parameter).</summary>
    public sealed record SparkplugTemplateParameter
    {
        public string? Name { get; init; }
        /// <summary>
        /// Type is the raw protobuf DataType number, kept as uint rather than the enum.
        /// </summary>
        public uint Type { get; init; }
        public object? Value { get; init; }
    }

    /// <summary>Sparkplug B Template value: a template definition or instance with its parameters and metrics.</summary>
    public sealed record SparkplugTemplate
    {
        public string? Version { get; init; }
        public string? TemplateRef { get; init; }
        /// <summary>
        /// When true this is a definition; otherwise it is an instance that names its definition
        /// through TemplateRef.
        /// </summary>
        public bool IsDefinition { get; init; }
        public IReadOnlyList<SparkplugTemplateParameter> Parameters { get; init; } = new List<SparkplugTemplateParameter>();
        public IReadOnlyList<SparkplugMetric> Metrics { get; init; } = new List<SparkplugMetric>();
    }
}

using System;
using System.Linq;
using TalroTix.LOT;
using TalroTix.Models;

namespace TalroTix.Visus
{
    /// <summary>A model reference resolved to the topic the model publishes on, and the path of the member in its JSON.</summary>
    public sealed class ModelBindingResolution
    {
        public string Topic { get; init; }
        public string JsonPath { get; init; }
        /// <summary>Set when the binding resolved but something about it looks wrong.</summary>
        public string Warning { get; init; }
    }

    /// <summary>
    /// Resolves a BIND ... TO MODEL reference (<c>Model</c> or <c>Model.field.sub</c>) at compile time
    /// against the deployed LOT models: the model's base topic, with the member part as JSON path.
    /// </summary>
    public static class ModelBindingResolver
    {
        /// <summary>Null when no deployed model has that name, or the model publishes on no topic.</summary>
        public static ModelBindingResolution Resolve(string reference, string asType)
        {
            if (string.IsNullOrWhiteSpace(reference)) return null;
            var segments = reference.Trim().Split('.', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0) return null;

            var model = ModelHandler.FindModel(m => string.Equals(m?.Name, segments[0], StringComparison.OrdinalIgnoreCase));
            if (model == null || string.IsNullOrWhiteSpace(model.BaseTopic)) return null;

            string warning = null;
            IModelContainer node = model;
            for (var i = 1; i < segments.Length; i++)
            {
                var field = node.Fields?.Values.FirstOrDefault(f => string.Equals(f.Name, segments[i], StringComparison.OrdinalIgnoreCase));
                if (field == null)
                {
                    warning = $"model '{model.Name}' declares no field '{string.Join('.', segments, 1, i)}'";
                    break;
                }
                node = field;
            }

            return new ModelBindingResolution
            {
                Topic = model.BaseTopic,
                JsonPath = segments.Length > 1 ? string.Join('.', segments, 1, segments.Length - 1) : null,
                Warning = warning
            };
        }
    }
}

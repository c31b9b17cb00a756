using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using MQTTnet;
using TalroTix.LOT;
using TalroTix.Models;

namespace TalroTix.Serialization
{
    /// <summary>
    /// Protobuf encoding of LOT models: which model a topic carries, and the encode/decode of a
    /// model's field dictionary through a <see cref="DynamicProtoBuilder"/> laid out by
    /// <see cref="ProtoSchemaCache"/>.
    /// </summary>
    public static class ProtobufService
    {
        // Base topic (as the model declares it) -> the model registered for it.
        private static readonly ConcurrentDictionary<string, ModelProvider> _topicSchemas = new(StringComparer.Ordinal);

        /// <summary>Registers (or replaces) the model whose protobuf payloads a base topic carries.</summary>
        public static void RegisterTopicSchema(string baseTopic, ModelProvider model)
        {
            if (string.IsNullOrEmpty(baseTopic) || model == null)
                return;
            _topicSchemas[baseTopic] = model;
            // A (re)registered model is laid out afresh.
            ProtoSchemaCache.Forget(model);
        }

        /// <summary>
        /// The model registered for a topic: the exact base topic first, then a base topic that is a
        /// filter matching it, then the longest base topic it lies under (e.g. "base/protobuf").
        /// Null when none fits.
        /// </summary>
        public static ModelProvider? GetModelForTopic(string topic)
        {
            if (string.IsNullOrEmpty(topic))
                return null;
            if (_topicSchemas.TryGetValue(topic, out var exact))
                return exact;

            ModelProvider? under = null;
            int underLength = -1;
            foreach (var (baseTopic, model) in _topicSchemas)
            {
                if ((baseTopic.Contains('+') || baseTopic.Contains('#')) &&
                    MqttTopicFilterComparer.Compare(topic, baseTopic) == MqttTopicFilterCompareResult.IsMatch)
                    return model;
                if (topic.StartsWith(baseTopic + "/", StringComparison.Ordinal) && baseTopic.Length > underLength)
                {
                    under = model;
                    underLength = baseTopic.Length;
                }
            }
            return under;
        }

        public static byte[] SerializeToProtobuf(ModelProvider model, Dictionary<string, object> data)
        {
            ArgumentNullException.ThrowIfNull(model);
            return ProtoSchemaCache.GetBuilder(model).Serialize(data ?? new Dictionary<string, object>());
        }

        public static Dictionary<string, object> DeserializeFromProtobuf(ModelProvider model, byte[] payload)
        {
            ArgumentNullException.ThrowIfNull(model);
            if (payload == null || payload.Length == 0)
                return new Dictionary<string, object>();
            return ProtoSchemaCache.GetBuilder(model).Deserialize(payload);
        }

        /// <summary>Encodes by model name (generated LOT code); when the model is not registered the
        /// given field types are laid out in their order.</summary>
        public static byte[] SerializeToProtobuf(string modelName, Dictionary<string, ExpressionVarHolder.KeywordType> fieldTypes,
            Dictionary<string, object> data)
        {
            return BuilderFor(modelName, fieldTypes).Serialize(data ?? new Dictionary<string, object>());
        }

        public static Dictionary<string, object> DeserializeFromProtobuf(string modelName,
            Dictionary<string, ExpressionVarHolder.KeywordType> fieldTypes, byte[] payload)
        {
            if (payload == null || payload.Length == 0)
                return new Dictionary<string, object>();
            return BuilderFor(modelName, fieldTypes).Deserialize(payload);
        }

        /// <summary>The raw contents of a length-delimited field (string, bytes or message);
        /// the last occurrence, or the zero-based <paramref name="occurrence"/> of a repeated field.</summary>
        public static bool TryReadLengthDelimitedField(ModelProvider model, byte[] payload, string fieldName,
            out byte[] raw, int? occurrence = null)
        {
            raw = Array.Empty<byte>();
            if (model == null)
                return false;
            return ProtoSchemaCache.GetBuilder(model).TryReadLengthDelimitedField(payload, fieldName, out raw, occurrence);
        }

        /// <summary>The scalar a field is encoded as: the declared one where it fits the LOT type
        /// (float for the double types, the fixed kinds for INT), else Unspecified (the type's default).</summary>
        public static ProtoScalar ResolveProtoScalar(ExpressionVarHolder.KeywordType type, ProtoScalar declared)
        {
            switch (type)
            {
                case ExpressionVarHolder.KeywordType.DOUBLE:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                    return declared == ProtoScalar.Float ? ProtoScalar.Float : ProtoScalar.Unspecified;
                case ExpressionVarHolder.KeywordType.INT:
                    return declared is ProtoScalar.Fixed32 or ProtoScalar.SFixed32 or ProtoScalar.Fixed64 or ProtoScalar.SFixed64
                        ? declared
                        : ProtoScalar.Unspecified;
                default:
                    return ProtoScalar.Unspecified;
            }
        }

        public static ProtobufWireType GetWireType(ExpressionVarHolder.KeywordType type, ProtoScalar declared)
        {
            switch (type)
            {
                case ExpressionVarHolder.KeywordType.DOUBLE:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                    return ResolveProtoScalar(type, declared) == ProtoScalar.Float ? ProtobufWireType.Fixed32 : ProtobufWireType.Fixed64;
                case ExpressionVarHolder.KeywordType.INT:
                    return ResolveProtoScalar(type, declared) switch
                    {
                        ProtoScalar.Fixed32 or ProtoScalar.SFixed32 => ProtobufWireType.Fixed32,
                        ProtoScalar.Fixed64 or ProtoScalar.SFixed64 => ProtobufWireType.Fixed64,
                        _ => ProtobufWireType.Varint
                    };
                case ExpressionVarHolder.KeywordType.BOOL:
                    return ProtobufWireType.Varint;
                default:
                    return ProtobufWireType.LengthDelimited;
            }
        }

        private static DynamicProtoBuilder BuilderFor(string modelName, Dictionary<string, ExpressionVarHolder.KeywordType> fieldTypes)
        {
            var model = ModelHandler.FindModel(m => m?.Name == modelName);
            if (model != null)
                return ProtoSchemaCache.GetBuilder(model);

            var builder = new DynamicProtoBuilder(modelName ?? "Model");
            int number = 1;
            foreach (var (name, type) in fieldTypes ?? new Dictionary<string, ExpressionVarHolder.KeywordType>())
                builder.AddField(name, type, number++);
            return builder;
        }
    }

    /// <summary>
    /// The protobuf field layout of a model, shared by the encoder and the .proto text: fields in
    /// declaration order, numbered 1, 2, 3... unless a field declares PROTO_TAG n. The builder of a
    /// model instance is cached; a redeployed model is a new instance and gets a new builder.
    /// </summary>
    public static class ProtoSchemaCache
    {
        private static readonly ConditionalWeakTable<ModelProvider, DynamicProtoBuilder> _builders = new();

        public static IReadOnlyList<(ModelProvider.ModelField Field, int FieldNumber)> ResolveProtobufFieldLayout(ModelProvider model)
        {
            var layout = new List<(ModelProvider.ModelField Field, int FieldNumber)>();
            if (model?.Fields == null)
                return layout;
            int position = 0;
            foreach (var field in model.Fields.Values)
            {
                position++;
                layout.Add((field, field.ProtoFieldNumber ?? position));
            }
            return layout;
        }

        internal static void Forget(ModelProvider model) => _builders.Remove(model);

        internal static DynamicProtoBuilder GetBuilder(ModelProvider model)
        {
            return _builders.GetValue(model, Build);
        }

        private static DynamicProtoBuilder Build(ModelProvider model)
        {
            var builder = new DynamicProtoBuilder(model.Name ?? "Model");
            // Fields register under their dictionary key, the name the model's data uses.
            var keys = model.Fields.ToDictionary(kv => kv.Value, kv => kv.Key, ReferenceEqualityComparer.Instance);
            foreach (var (field, number) in ResolveProtobufFieldLayout(model))
            {
                var type = field.SpecificType?.Type ?? ExpressionVarHolder.KeywordType.None;
                bool repeated = field.IsCollection || type == ExpressionVarHolder.KeywordType.MODELARRAY;
                string? nested = type is ExpressionVarHolder.KeywordType.MODEL or ExpressionVarHolder.KeywordType.MODELARRAY
                    ? field.DeclaredModelName
                    : null;
                builder.AddField(keys[field], type, number, repeated, nested, field.ProtoScalar);
            }
            return builder;
        }
    }
}

using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalroTix.Agents.Definition;

/// <summary>
/// The resolved form of an agent's <c>OUTPUT_MODEL</c>: the fields it demands, in the order the model declares
/// them, their JSON Schema and the matching prompt instruction. It extracts the object from whatever the model
/// wrote, after stripping a surrounding code fence, and validates it.
///
/// Validation is the useful half. A model that names one field wrong fails by <i>absence</i>, not by parse error:
/// the field just is not there. <see cref="Validate"/> turns that into a problem list.
/// </summary>
public sealed class AgentOutputSchema
{
    private readonly IReadOnlyList<(string Name, string Type, string Format)> _fields;

    private AgentOutputSchema(string modelName, IReadOnlyList<(string Name, string Type, string Format)> fields)
    {
        ModelName = modelName;
        _fields = fields;
        // The schema is built once here, so Schema and PromptInstruction always describe the same
        // fields, in the same order, that Validate checks.
        Schema = BuildSchema(fields);
    }

    /// <summary>The JSON Schema the model's answer must conform to.</summary>
    public JsonElement Schema { get; }
    /// <summary>The model the schema was resolved from.</summary>
    public string ModelName { get; }
    /// <summary>The fields an answer may contain, in model order.</summary>
    public IReadOnlyList<string> FieldNames => [.. _fields.Select(entry => entry.Name)];

    /// <summary>Resolves <paramref name="modelName"/> by looking the model up on the broker.</summary>
    /// <returns>The schema, or <c>null</c> with <paramref name="error"/> saying why the model cannot back one.</returns>
    public static AgentOutputSchema? Resolve(string modelName, out string error)
        => From(Models.ModelHandler.FindModel(model => string.Equals(model.Name, modelName, StringComparison.Ordinal)),
                modelName, out error);

    /// <summary>
    /// Builds the schema from a populated root model.
    /// </summary>
    internal static AgentOutputSchema? From(LOT.ModelProvider? model, string modelName, out string error)
    {
        // From has three ways to fail before any field is read: no model, a model that is not
        // COLLAPSED, or a model with no fields. Each one sets error and returns null.
        if (model is null)
        {
            error = $"OUTPUT_MODEL \"{modelName}\" names no model on this broker.";
            return null;
        }
        // Only a COLLAPSED model maps to one flat JSON object, so any other behaviour is rejected
        // rather than approximated.
        if (model.Behaviour is not LOT.ModelProvider.ModelTypeBehaviour.Collapsed)
        {
            error = $"OUTPUT_MODEL \"{modelName}\" must be a COLLAPSED model (DEFINE MODEL {modelName} COLLAPSED …).";
            return null;
        }
        if (model.Fields.Count == 0)
        {
            error = $"OUTPUT_MODEL \"{modelName}\" has no fields.";
            return null;
        }

        // Fields keep the model's declared order. That order decides the order of "properties" and
        // "required" in the schema and the order of the problems Validate reports.
        var fields = new List<(string Name, string Type, string Format)>(model.Fields.Count);
        foreach (var (name, field) in model.Fields)
        {
            // Any field that would need a nested schema is rejected, including one with sub-fields
            // that is not flagged as nested.
            if (field.IsCollection || field.IsNested || field.Fields.Count > 0)
            {
                error = $"OUTPUT_MODEL \"{modelName}\": field '{name}' is a collection or a nested model, which is not supported yet.";
                return null;
            }
            // Time fields keep their JSON form: TIME_STRING becomes a string with format
            // date-time, and both millisecond and second times become a plain number. An untyped
            // field accepts a string. Any keyword not listed maps to null and is rejected below.
            var (type, format) = field.SpecificType?.Type switch
            {
                null or LOT.ExpressionVarHolder.KeywordType.None
                    or LOT.ExpressionVarHolder.KeywordType.STRING     => ("string", null),   // untyped fields
                LOT.ExpressionVarHolder.KeywordType.INT                   => ("integer", null),
                LOT.ExpressionVarHolder.KeywordType.DOUBLE                => ("number", null),
                LOT.ExpressionVarHolder.KeywordType.BOOL                  => ("boolean", null),
                LOT.ExpressionVarHolder.KeywordType.ARRAY                 => ("array", null),
                LOT.ExpressionVarHolder.KeywordType.OBJECT                => ("object", null),
                LOT.ExpressionVarHolder.KeywordType.TIME_STRING           => ("string", "date-time"),
                LOT.ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS
                    or LOT.ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS => ("number", null),
                _ => (null as string, null as string),
            };
            if (type is null)
            {
                error = $"OUTPUT_MODEL \"{modelName}\": field '{name}' has type {field.SpecificType?.Type}, "
                      + "which is not supported yet.";
                return null;
            }
            fields.Add((name, type, format));
        }

        // error is null only on success, when a schema is returned.
        error = null;
        return new AgentOutputSchema(modelName, fields);
    }

    /// <summary>
    /// Lifts the answer's JSON object out of its code fence, then lists every way it misses the model.
    /// </summary>
    /// <returns>The extracted object as JSON text, or <c>null</c> when it is not valid against the model.</returns>
    public string? Validate(string answer, out IReadOnlyList<string> problems)
    {
        var found = new List<string>();
        problems = found;

        // A null answer is treated as empty text. Empty text fails to parse and is reported as
        // "not JSON" rather than thrown.
        var text = Unfence(answer ?? string.Empty);
        JsonNode? root;
        try { root = JsonNode.Parse(text); }
        catch (JsonException thrown)
        {
            found.Add($"The answer is not JSON: {thrown.Message}");
            return null;
        }
        // This also catches a bare literal such as null, a number or an array, which parse fine
        // but are not one object.
        if (root is not JsonObject obj)
        {
            found.Add("The answer must be one JSON object.");
            return null;
        }

        // Every declared field is checked, and problems are collected instead of stopping at the
        // first one. A missing field is reported once and gets no type check.
        foreach (var (name, type, _) in _fields)
        {
            if (!obj.TryGetPropertyValue(name, out var value)) { found.Add($"Field '{name}' is missing."); continue; }
            if (!Matches(value, type)) found.Add($"Field '{name}' must be {Article(type)} {type}.");
        }
        // Wrong and invented field names are named too, so the whole mismatch is reported at once.
        foreach (var (name, _) in obj)
            if (!_fields.Any(field => string.Equals(field.Name, name, StringComparison.Ordinal)))
                found.Add($"Field '{name}' is not in {ModelName}.");

        // The result is the re-serialised object, not the model's raw text, so fences and
        // surrounding whitespace are gone.
        return found.Count == 0 ? obj.ToJsonString() : null;
    }

    /// <summary>The instruction that tells the model the answer is a typed object, schema included.</summary>
    public string PromptInstruction()
        => $"OUTPUT_MODEL\nYour final answer must be exactly one JSON object, an instance of the model '{ModelName}', "
         + "and nothing else. Every property is required and no other property is allowed. JSON Schema:\n"
         + Schema.GetRawText();

    /// <summary>
    /// The type names must match those produced in From. Any other name never matches.
    /// </summary>
    private static bool Matches(JsonNode? value, string type)
        => type switch
        {
            "string"  => value is JsonValue scalar && scalar.GetValueKind() is JsonValueKind.String,
            "integer" => value is JsonValue number && number.GetValueKind() is JsonValueKind.Number && IsInteger(number),
            "number"  => value is JsonValue number2 && number2.GetValueKind() is JsonValueKind.Number,
            "boolean" => value is JsonValue flag && flag.GetValueKind() is JsonValueKind.True or JsonValueKind.False,
            "array"   => value is JsonArray,
            "object"  => value is JsonObject,
            _         => false,
        };

    /// <summary>
    /// A number counts as an integer when its decimal value has no fraction. For example, 3, 3.0
    /// and 3e0 pass and 2.5 fails. A number outside decimal's range fails to parse and so is never
    /// an integer.
    /// </summary>
    private static bool IsInteger(JsonValue value)
        => decimal.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
           && decimal.Truncate(parsed) == parsed;

    private static string Article(string type) => type is "integer" or "array" or "object" ? "an" : "a";

    /// <summary>Strips the ```` ```json ```` fence a model wraps its answer in.</summary>
    private static string Unfence(string text)
    {
        // The fence is detected only after trimming, so leading blank lines do not hide it.
        var trimmed = text.Trim();
        if (!trimmed.StartsWith("```", StringComparison.Ordinal)) return trimmed;
        // The opening fence must end in a newline; the text after it, such as json, is dropped.
        // For "```json\n{}\n```", open is 7, and the last fence gives back "{}".
        var open = trimmed.IndexOf('\n');
        var close = trimmed.LastIndexOf("```", StringComparison.Ordinal);
        // With no newline, or with no closing fence after the first line (close then finds the
        // opening fence at 0), the text is returned unchanged and left for the JSON parser to
        // reject.
        if (open <= 0 || close <= open) return trimmed;
        return trimmed[(open + 1)..close].Trim();
    }

    /// <summary>
    /// JSON Schema for the model: every field, typed, all of them required, nothing outside them, in model order.
    /// </summary>
    private static JsonElement BuildSchema(IReadOnlyList<(string Name, string Type, string Format)> fields)
    {
        // Every field becomes required and additionalProperties is false, matching what Validate
        // reports as missing or unknown.
        var properties = new JsonObject();
        foreach (var (name, type, format) in fields)
        {
            var property = new JsonObject { ["type"] = type };
            if (format is not null) property["format"] = format;
            properties[name] = property;
        }
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = new JsonArray(fields.Select(field => (JsonNode)field.Name).ToArray()),
            ["additionalProperties"] = false,
        };
        // Detach a copy so nothing else can still reach into these nodes.
        using var document = JsonDocument.Parse(schema.ToJsonString());
        // Clone gives an element that stays valid after the using block disposes the document.
        return document.RootElement.Clone();
    }
}

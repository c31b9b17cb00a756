/*
 * Builds, repairs and checks the JSON Schemas that MCP tools advertise for their input and output.
 * Advertise passes each schema of a tool to SanitizeForClients. That method copies the schema into
 * a mutable JsonNode tree, rewrites it bottom-up through SanitizeNode, then re-parses the result
 * and hands it to AssertSafe. AssertSafe and the private Parse both run Walk, a read-only
 * recursive check that throws ArgumentException on remote $ref, combinators, type arrays,
 * non-object entries in property maps, excess depth or an exceeded time budget. The fixed output
 * schemas below are parsed and checked once, when the static properties are initialized.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Server;

namespace TalroTix.MCP;

/// <summary>
/// Shared JSON Schema handling for MCP tool contracts (advertised and defensive use).
/// </summary>
/// <remarks>
/// Guards against schemas that MCP clients cannot handle: <c>$ref</c> to HTTP, combinators,
/// type unions such as [X,"null"], and boolean property schemas. Advertisement is lenient:
/// boolean property values are rewritten to {"type":"object","description":"JSON object."},
/// [X,"null"] unions collapse to X and combinators are stripped, then strict nested
/// validation still runs.
/// </remarks>
public static class McpJsonSchema
{
    /// <summary>
    /// Deepest nesting Walk accepts; the root is depth 0 and each object or array level adds one,
    /// so in {"properties":{"a":{"type":"string"}}} the value "string" sits at depth 3.
    /// </summary>
    public const int MaxDepth = 8;
    /// <summary>
    /// Budget in milliseconds for a whole AssertSafe walk, counted from its start and checked each
    /// time Walk enters a node.
    /// </summary>
    public const int MaxValidationMs = 50;

    /// <summary>
    /// Replacement for boolean entries in a properties map; it is parsed afresh for each
    /// replacement, so no JsonNode ends up with two parents.
    /// </summary>
    private const string AnyObject = "{ \"type\": \"object\", \"description\": \"JSON object.\" }";

    /// <summary>
    /// Contract for plain command results: only success and timestamp are required, and
    /// additionalProperties true lets tools return fields not listed here.
    /// </summary>
    private const string CommandResultJson =
        """
        {
          "$schema": "https://json-schema.org/draft/2020-12/schema",
          "type": "object",
          "additionalProperties": true,
          "properties": {
            "success": { "type": "boolean" },
            "message": { "type": "string" },
            "error": { "type": "string" },
            "command": { "type": "string" },
            "user": { "type": "string" },
            "execution_time_ms": { "type": "integer" },
            "errors": { "type": "array", "items": { "type": "string" } },
            "warnings": { "type": "array", "items": { "type": "string" } },
            "timestamp": { "type": "string" },
            "required_permission": { "type": "string" }
          },
          "required": ["success", "timestamp"]
        }
        """;

    /// <summary>
    /// Contract for action results; data is declared as an object schema, so it passes Walk's check
    /// on properties entries.
    /// </summary>
    private const string ActionResultJson =
        """
        {
          "$schema": "https://json-schema.org/draft/2020-12/schema",
          "type": "object",
          "additionalProperties": true,
          "properties": {
            "success": { "type": "boolean" },
            "action": { "type": "string" },
            "message": { "type": "string" },
            "data": { "type": "object", "description": "JSON object." },
            "error": { "type": "string" },
            "timestamp": { "type": "string" }
          },
          "required": ["success", "action", "timestamp"]
        }
        """;

    /// <summary>
    /// Paged listing contract: the command-result fields plus items, total, next_cursor and
    /// response_format, with items, total and response_format required alongside success and
    /// timestamp.
    /// </summary>
    private const string PagedResultJson =
        """
        {
          "$schema": "https://json-schema.org/draft/2020-12/schema",
          "type": "object",
          "additionalProperties": true,
          "properties": {
            "success": { "type": "boolean" },
            "message": { "type": "string" },
            "error": { "type": "string" },
            "command": { "type": "string" },
            "user": { "type": "string" },
            "execution_time_ms": { "type": "integer" },
            "errors": { "type": "array", "items": { "type": "string" } },
            "warnings": { "type": "array", "items": { "type": "string" } },
            "timestamp": { "type": "string" },
            "required_permission": { "type": "string" },
            "items": { "type": "array", "items": { "type": "object", "additionalProperties": true } },
            "total": { "type": "integer" },
            "next_cursor": { "type": "string" },
            "response_format": { "type": "string" }
          },
          "required": ["success", "timestamp", "items", "total", "response_format"]
        }
        """;

    /// <summary>
    /// Topic exploration contract; success and timestamp are not declared, and each item must carry
    /// topic, source and schema, with schema typed as an object.
    /// </summary>
    private const string ExploreTopicsJson =
        """
        {
          "$schema": "https://json-schema.org/draft/2020-12/schema",
          "type": "object",
          "additionalProperties": true,
          "properties": {
            "items": {
              "type": "array",
              "items": {
                "type": "object",
                "additionalProperties": true,
                "properties": {
                  "topic": { "type": "string" },
                  "payload": { "type": "string" },
                  "source": { "type": "string" },
                  "last_seen_utc": { "type": "string" },
                  "schema": { "type": "object", "description": "JSON object." }
                },
                "required": ["topic", "source", "schema"]
              }
            },
            "total": { "type": "integer" },
            "next_cursor": { "type": "string" },
            "response_format": { "type": "string" }
          },
          "required": ["items", "total", "response_format"]
        }
        """;

    /// <summary>
    /// Diagnostics contract in which only success is required and the three status maps are opaque
    /// objects.
    /// </summary>
    private const string DiagnoseJson =
        """
        {
          "$schema": "https://json-schema.org/draft/2020-12/schema",
          "type": "object",
          "additionalProperties": true,
          "properties": {
            "success": { "type": "boolean" },
            "connection_status": { "type": "object", "description": "JSON object." },
            "action_errors": { "type": "object", "description": "JSON object." },
            "pending_status": { "type": "object", "description": "JSON object." },
            "errors": { "type": "array", "items": { "type": "string" } }
          },
          "required": ["success"]
        }
        """;

    /// <summary>
    /// Data-source provisioning contract; step is required together with success, and the nested
    /// results are opaque objects.
    /// </summary>
    private const string ProvisionDataSourceJson =
        """
        {
          "$schema": "https://json-schema.org/draft/2020-12/schema",
          "type": "object",
          "additionalProperties": true,
          "properties": {
            "success": { "type": "boolean" },
            "step": { "type": "string" },
            "template": { "type": "string" },
            "add_result": { "type": "object", "description": "JSON object." },
            "connection": { "type": "object", "description": "JSON object." },
            "topics": { "type": "object", "description": "JSON object." },
            "error": { "type": "string" }
          },
          "required": ["success", "step"]
        }
        """;

    /// <summary>
    /// Lot deployment contract; rolled_back is required together with success, and the three list
    /// fields are string arrays.
    /// </summary>
    private const string DeployLotJson =
        """
        {
          "$schema": "https://json-schema.org/draft/2020-12/schema",
          "type": "object",
          "additionalProperties": true,
          "properties": {
            "success": { "type": "boolean" },
            "rolled_back": { "type": "boolean" },
            "rolled_back_removed": { "type": "array", "items": { "type": "string" } },
            "rolled_back_restored": { "type": "array", "items": { "type": "string" } },
            "deployed": { "type": "array", "items": { "type": "string" } },
            "failed_entity": { "type": "string" },
            "error": { "type": "string" },
            "action_errors": { "type": "object", "description": "JSON object." }
          },
          "required": ["success", "rolled_back"]
        }
        """;

    /// <summary>
    /// Checks an already-built schema without changing it; it throws on the first broken rule Walk
    /// finds and returns normally otherwise.
    /// </summary>
    public static void AssertSafe(JsonElement schema)
    {
        // One stopwatch is shared across the whole recursion, so MaxValidationMs bounds the total
        // walk, not each node.
        var sw = Stopwatch.StartNew();
        Walk(schema, depth: 0, sw);
    }

    /// <summary>
    /// Rewrites a tool input schema to the subset every known MCP client accepts.
    /// Boolean property schemas, null-union types and combinators are repaired lexically;
    /// remote $ref and over-deep / slow schemas are still rejected.
    /// </summary>
    public static JsonElement SanitizeForClients(JsonElement schema)
    {
        // JsonNode.Parse returns null for the literal JSON null, which becomes an
        // ArgumentException here; any other value becomes a mutable tree built from a copy of the
        // raw text.
        var root = JsonNode.Parse(schema.GetRawText())
                   ?? throw new ArgumentException("JSON Schema is empty.");
        // The repairs cover booleans under properties, [X,"null"] unions and combinators only.
        SanitizeNode(root);

        // Re-serializing and cloning gives a JsonElement that stays valid after the JsonDocument
        // is disposed at the end of this method.
        using var doc = JsonDocument.Parse(root.ToJsonString());
        var clone = doc.RootElement.Clone();
        // The repairs leave remote $ref, depth, non-boolean scalars under properties, and booleans
        // under patternProperties, $defs or definitions untouched, so any of these still makes
        // this check throw.
        AssertSafe(clone);
        return clone;
    }

    /// <summary>
    /// Sanitise a freshly-built tool's advertised JSON schemas so clients accept
    /// tools/list. Mutates and returns the same tool instance.
    /// </summary>
    public static McpServerTool Advertise(McpServerTool tool)
    {
        // Throws ArgumentNullException for a null tool; the schemas are replaced on
        // tool.ProtocolTool itself, so every holder of this instance sees the sanitized versions.
        ArgumentNullException.ThrowIfNull(tool);
        var proto = tool.ProtocolTool;
        // The input schema is always processed first, so an input schema that cannot be repaired
        // makes Advertise throw before the output schema is touched.
        proto.InputSchema = SanitizeForClients(proto.InputSchema);
        if (proto.OutputSchema is { } output)
            proto.OutputSchema = SanitizeForClients(output);
        return tool;
    }

    /// <summary>
    /// Recursively repairs one node: an object has its own keywords fixed after all its children,
    /// an array only recurses, and scalars or null entries fall through the switch unchanged.
    /// </summary>
    private static void SanitizeNode(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
            {
                // Must be collected before the recursion below, because recursing collapses each
                // property's type array to a single string and IsNullableTypeUnion would then
                // match nothing.
                var optional = CollectNullablePropertyNames(obj);

                // Clients type properties as Record<string, Schema>; booleans
                // fail with "value.properties[prop] is not an object".
                ReplaceBooleanPropertySchemas(obj);

                // Children mutate first so nested Foo|null unions collapse
                // before parent required[] drops a now-optional property.
                foreach (var kvp in obj)
                    SanitizeNode(kvp.Value!);

                CollapseTypeArray(obj);
                StripCombinators(obj);
                // Example: properties {"a":{"type":["string","null"]}} with required ["a","b"]
                // ends with a typed as "string" and required ["b"].
                DropOptionalFromRequired(obj, optional);
                break;
            }
            case JsonArray arr:
                // Schema objects nested inside arrays get the same repairs as any other object.
                foreach (var child in arr)
                    SanitizeNode(child!);
                break;
        }
    }

    /// <summary>Names of properties whose type is an [X,"null"] union; they become
    /// optional once the union is collapsed to X.</summary>
    private static HashSet<string> CollectNullablePropertyNames(JsonObject obj)
    {
        var nullable = new HashSet<string>(StringComparer.Ordinal);
        // Without a properties object there is nothing to make optional, so an empty set is
        // returned.
        if (obj["properties"] is not JsonObject props) return nullable;
        foreach (var kvp in props)
        {
            if (kvp.Value is JsonObject prop && IsNullableTypeUnion(prop))
                nullable.Add(kvp.Key);
        }
        return nullable;
    }

    /// <summary>
    /// True only for a type array holding "null" plus at least one other string; ["null"] alone or
    /// ["string","integer"] give false.
    /// </summary>
    private static bool IsNullableTypeUnion(JsonObject schema)
    {
        if (schema["type"] is not JsonArray types) return false;
        bool hasNull = false, hasValue = false;
        foreach (var item in types)
        {
            // Null array entries count as neither null-type nor value-type.
            var t = item?.GetValue<string>();
            if (t == "null") hasNull = true;
            else if (t != null) hasValue = true;
        }
        return hasNull && hasValue;
    }

    private static void ReplaceBooleanPropertySchemas(JsonObject obj)
    {
        if (obj["properties"] is not JsonObject props) return;
        // Keys are copied to an array first because assigning props[key] while enumerating props
        // would modify the collection being enumerated.
        foreach (var key in props.Select(kvp => kvp.Key).ToArray())
        {
            // Only JSON true and false are replaced; numbers, strings or null under properties
            // stay, and Walk rejects them later.
            if (props[key] is JsonValue value &&
                (value.GetValueKind() == JsonValueKind.True ||
                 value.GetValueKind() == JsonValueKind.False))
            {
                props[key] = JsonNode.Parse(AnyObject);
            }
        }
    }

    /// <summary>
    /// Reduces a type array to one string: ["integer","null"] gives "integer", ["string","integer"]
    /// gives "object", and ["null"] or [] gives "string".
    /// </summary>
    private static void CollapseTypeArray(JsonObject obj)
    {
        if (obj["type"] is not JsonArray types) return;
        string? concrete = null;
        foreach (var item in types)
        {
            var t = item?.GetValue<string>();
            if (t == null || t == "null") continue;
            if (concrete == null) concrete = t;
            else if (!string.Equals(concrete, t, StringComparison.Ordinal))
            {
                concrete = "object"; // heterogeneous union: describe as any JSON object
                break;
            }
        }
        // A single string is written in every case, so no type array survives for Walk to reject.
        obj["type"] = concrete ?? "string";
    }

    /// <summary>
    /// Removes anyOf, oneOf and allOf outright without merging their subschemas into this object,
    /// so the alternatives they listed no longer appear in the advertised schema.
    /// </summary>
    private static void StripCombinators(JsonObject obj)
    {
        bool hadCombinator = obj.ContainsKey("anyOf") ||
                              obj.ContainsKey("oneOf") ||
                              obj.ContainsKey("allOf");
        obj.Remove("anyOf");
        obj.Remove("oneOf");
        obj.Remove("allOf");
        // A combinator-only schema is a loose any-object; ensure a concrete
        // container type survives.
        if (hadCombinator && obj["type"] == null)
            obj["type"] = "object";
    }

    /// <summary>Union-null properties are absent from many JSON objects, so they
    /// are removed from required[].</summary>
    private static void DropOptionalFromRequired(JsonObject obj, HashSet<string> optional)
    {
        // Nothing to do when no property was nullable or this object has no required array.
        if (optional.Count == 0 || obj["required"] is not JsonArray required) return;
        // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
        for (int i = required.Count - 1; i >= 0; i--)
        {
            var name = required[i]?.GetValue<string>();
            if (name != null && optional.Contains(name))
                required.RemoveAt(i);
        }
        // An empty required array is removed entirely, not left as [].
        if (required.Count == 0)
            obj.Remove("required");
    }

    /// <summary>
    /// Used for the built-in output schemas: it parses, clones so the element outlives the
    /// document, and runs Walk so that a broken constant fails when the class is initialized.
    /// </summary>
    private static JsonElement Parse(string json)
    {
        var doc = JsonDocument.Parse(json);
        var root = doc.RootElement.Clone();
        Walk(root, depth: 0, new Stopwatch());
        return root;
    }

    /// <summary>
    /// Read-only recursive check; parentKey carries the name of the keyword whose value is being
    /// walked, so an object knows whether its entries are schemas in a property map.
    /// </summary>
    private static void Walk(JsonElement node, int depth, Stopwatch sw, string? parentKey = null)
    {
        if (sw.ElapsedMilliseconds > MaxValidationMs)
            throw new ArgumentException($"JSON Schema validation exceeded {MaxValidationMs} ms.");
        // With MaxDepth 8, a node reached through nine nested objects or arrays throws.
        if (depth > MaxDepth)
            throw new ArgumentException($"JSON Schema depth exceeds {MaxDepth}.");

        switch (node.ValueKind)
        {
            case JsonValueKind.Object:
                // Only absolute http and https references are rejected; local ones such as
                // "#/$defs/x" pass and are not resolved here.
                if (node.TryGetProperty("$ref", out var refE))
                {
                    var refVal = refE.GetString() ?? "";
                    if (refVal.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                        refVal.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException("External JSON Schema $ref URIs are not dereferenced.");
                    }
                }
                // SanitizeForClients strips these keys; this check only rejects them, wherever
                // they appear.
                if (node.TryGetProperty("anyOf", out _) ||
                    node.TryGetProperty("oneOf", out _) ||
                    node.TryGetProperty("allOf", out _))
                {
                    throw new ArgumentException(
                        "JSON Schema combinators (anyOf/oneOf/allOf) are rejected by Cursor " +
                        "and several MCP clients; a single use drops the entire tools/list catalogue.");
                }
                // A type keyword holding a single string passes; only the array form is refused.
                if (node.TryGetProperty("type", out var typeProp) &&
                    typeProp.ValueKind == JsonValueKind.Array)
                {
                    throw new ArgumentException(
                        "JSON Schema type arrays (e.g. [\"string\",\"null\"]) are rejected by Cursor and Anthropic MCP clients. Use a single type string.");
                }
                // Values directly under `properties` and similar keywords must be
                // object schemas — JSON booleans break clients that type
                // Tool.properties as Record<string, Schema>.
                var propsUnderKeyword = string.Equals(parentKey, "properties", StringComparison.Ordinal) ||
                                        string.Equals(parentKey, "patternProperties", StringComparison.Ordinal) ||
                                        string.Equals(parentKey, "$defs", StringComparison.Ordinal) ||
                                        string.Equals(parentKey, "definitions", StringComparison.Ordinal);
                foreach (var prop in node.EnumerateObject())
                {
                    // Any non-object value directly inside properties, patternProperties, $defs or
                    // definitions throws, including true, false, numbers and strings.
                    if (propsUnderKeyword && prop.Value.ValueKind != JsonValueKind.Object)
                    {
                        throw new ArgumentException(
                            $"JSON Schema property '{prop.Name}' must be an object schema. " +
                            "Boolean subschemas are rejected by MCP clients that type Tool.properties " +
                            "as a map of objects (Cursor, Claude Desktop, 2025-11-25).");
                    }
                    // Entries of a property map pass null as parentKey, so a property literally
                    // named "properties" is not mistaken for the keyword; other entries pass their
                    // own key down.
                    Walk(prop.Value, depth + 1, sw, propsUnderKeyword ? null : prop.Name);
                }
                break;
            case JsonValueKind.Array:
                // Arrays forward the parentKey they received, so their elements keep the context
                // of the keyword that holds the array.
                foreach (var child in node.EnumerateArray())
                    Walk(child, depth + 1, sw, parentKey);
                break;
        }
    }

    /// <summary>
    /// Each schema below is parsed and checked once, when the class is initialized; later reads
    /// return the same cloned element.
    /// </summary>
    public static JsonElement CommandResult { get; } = Parse(CommandResultJson);

    public static JsonElement ActionResult { get; } = Parse(ActionResultJson);

    public static JsonElement PagedResult { get; } = Parse(PagedResultJson);

    public static JsonElement ExploreTopics { get; } = Parse(ExploreTopicsJson);

    public static JsonElement Diagnose { get; } = Parse(DiagnoseJson);

    public static JsonElement ProvisionDataSource { get; } = Parse(ProvisionDataSourceJson);

    public static JsonElement DeployLot { get; } = Parse(DeployLotJson);
}

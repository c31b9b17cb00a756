using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace TalroTix.MCP
{
    /// <summary>
    /// Input / output JSON Schema helpers for MCP.
    /// </summary>
    /// <remarks>
    /// <para>
    /// MCP clients type <c>Tool.properties</c> as a map of <b>schema objects</b>
    /// (<c>{type, description, ...}</c>), not as a map of booleans. JSON Schema
    /// core spec 2020-12 allows boolean subschemas — but Cursor, Anthropic
    /// Claude Desktop, and several other MCP consumers reject the entire
    /// <c>tools/list</c> response when any property schema is a boolean, so
    /// the single tool fails to advertise. Symptom: "Client closed" with
    /// <c>code: -32600, message: Invalid request parameters, data: "Expected
    /// union value"</c>.
    /// </para>
    /// <para>
    /// Two layers of defence are applied here:
    /// </para>
    /// <list type="number">
    ///   <item>
    ///     <description>
    ///       <b>Fail-fast validation</b> — <see cref="AssertSafe"/> catches
    ///       boolean property schemas, <c>anyOf</c> / <c>oneOf</c> /
    ///       <c>allOf</c>, and array <c>type</c> values at <b>build time</b>
    ///       (e.g. on server startup or in <c>tools/list</c>). Refusing to
    ///       advertise the catalogue at all is preferable to silently
    ///       dropping the whole list when a client refuses to parse one of
    ///       many tools.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       <b>Presentation-layer scrub</b> — <see cref="SanitizeForClients"/>
    ///       expands boolean property schemas into a permissive object form
    ///       (<c>{"type":"object","description":"JSON object."}</c>),
    ///       collapses single-entry / nullable <c>type</c> arrays to a
    ///       primitive, strips boolean-union combinators (<c>anyOf</c> /
    ///       <c>oneOf</c> / <c>allOf</c>) and drops <c>required</c> entries
    ///       for nullable (optional) properties. Apply this when
    ///       <b>emitting</b> <c>tools/list</c> so every client sees a flat,
    ///       predictable object schema.
    ///     </description>
    ///   </item>
    /// </list>
    /// </remarks>
    public static class McpJsonSchema
    {
        /// <summary>Max object nesting depth accepted inside an input/output schema.</summary>
        public const int MaxDepth = 8;

        /// <summary>Wall-clock budget (ms) for schema traversal (fail-closed).</summary>
        public const int MaxValidationMs = 50;

        /// <summary>
        /// Schema used when projecting a boolean property subschema (<c>true</c> /
        /// <c>false</c>) onto the client-visible <c>tools/list</c> response.
        /// </summary>
        private const string AnyObject = """{ "type": "object", "description": "JSON object." }""";
        private const string CommandResultJson = """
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

        private const string ActionResultJson = """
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

        private const string PagedResultJson = """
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

        private const string ExploreTopicsJson = """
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

        private const string DiagnoseJson = """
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

        private const string ProvisionDataSourceJson = """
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

        private const string DeployLotJson = """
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

        private const string StorageLocationJson = """
{
  "type": "object",
  "additionalProperties": true,
  "properties": {
    "path": { "type": "string" },
    "writable": { "type": "boolean" },
    "error": { "type": "string" },
    "free_bytes": { "type": "integer" }
  },
  "required": ["path", "writable"]
}
""";

        private const string StorageLocationsJson = """
{
  "$schema": "https://json-schema.org/draft/2020-12/schema",
  "type": "object",
  "additionalProperties": true,
  "properties": {
    "os": { "type": "string" },
    "container": { "type": "boolean" },
    "data_path": {
  "type": "object",
  "additionalProperties": true,
  "properties": {
    "path": { "type": "string" },
    "writable": { "type": "boolean" },
    "error": { "type": "string" },
    "free_bytes": { "type": "integer" }
  },
  "required": ["path", "writable"]
},
    "storage_root": {
  "type": "object",
  "additionalProperties": true,
  "properties": {
    "path": { "type": "string" },
    "writable": { "type": "boolean" },
    "error": { "type": "string" },
    "free_bytes": { "type": "integer" }
  },
  "required": ["path", "writable"]
},
    "restrict_to_storage_root": { "type": "boolean" },
    "recommended_storage_dir": { "type": "string" },
    "recommended_resolved_path": { "type": "string" },
    "example": { "type": "string" },
    "notes": { "type": "array", "items": { "type": "string" } }
  },
  "required": ["os", "container", "data_path", "storage_root", "recommended_storage_dir", "example"]
}
""";

        private const string RunConnectorJson = """
{
  "$schema": "https://json-schema.org/draft/2020-12/schema",
  "type": "object",
  "additionalProperties": true,
  "properties": {
    "route": { "type": "string" },
    "event": { "type": "string" },
    "outcome": { "type": "string", "enum": ["result", "timeout", "no_destination", "fired"] },
    "source_topic": { "type": "string" },
    "destination_topic": { "type": "string" },
    "topic": { "type": "string" },
    "payload": { "type": "string" },
    "payload_bytes": { "type": "integer" },
    "truncated": { "type": "boolean" },
    "elapsed_ms": { "type": "integer" },
    "message": { "type": "string" }
  },
  "required": ["route", "event", "outcome", "message"]
}
""";

        private const string QueryConnectorJson = """
{
  "$schema": "https://json-schema.org/draft/2020-12/schema",
  "type": "object",
  "additionalProperties": true,
  "properties": {
    "success": { "type": "boolean" },
    "note": { "type": "string" },
    "row_count": { "type": "integer" },
    "truncated": { "type": "boolean" },
    "rows": { "type": "array", "items": { "type": "object", "description": "JSON object." } },
    "result_chars": { "type": "integer" },
    "preview": { "type": "string" }
  },
  "required": ["success"]
}
""";

        // ------------------------------------------------------------------
        // Public entry points
        // ------------------------------------------------------------------

        /// <summary>
        /// Fail-fast guard: rejects schema shapes unsupported by Cursor and
        /// several other MCP clients (boolean property schemas, union
        /// combinators, union <c>type</c> arrays, excessive depth, or
        /// traversal past the time budget). Call at build / startup time so
        /// the <c>tools/list</c> catalogue can never ship with an
        /// unacceptable schema.
        /// </summary>
        public static void AssertSafe(JsonElement schema)
        {
            var sw = Stopwatch.StartNew();
            Walk(schema, depth: 0, sw);
        }

        /// <summary>
        /// Projects a boolean-tolerant schema authored for internal validation
        /// into the client-safe shape expected by <c>tools/list</c> consumers
        /// (Cursor, Claude Desktop, 2025-11-25 <c>Tool.properties</c> typed
        /// <c>map[string, object]</c>):
        /// <list type="bullet">
        ///   <item><description>
        ///     Boolean property schemas (<c>"foo": true</c>,
        ///     <c>"bar": false</c>) are replaced with a permissive
        ///     object projection (<c>{"type":"object","description":"JSON object."}</c>).
        ///   </description></item>
        ///   <item><description>
        ///     Nullable type unions (<c>["string","null"]</c>,
        ///     <c>["object","null"]</c>) collapse to the non-null primitive.
        ///   </description></item>
        ///   <item><description>
        ///     Single-entry type arrays collapse to that entry.
        ///   </description></item>
        ///   <item><description>
        ///     Unions with more than one non-null type (e.g.
        ///     <c>["string","integer"]</c>) fall back to
        ///     <c>"type":"object"</c>; arrays holding only <c>null</c>
        ///     become <c>"type":"string"</c>.
        ///   </description></item>
        ///   <item><description>
        ///     <c>anyOf</c> / <c>oneOf</c> / <c>allOf</c> at any level are
        ///     stripped; if the containing object no longer has a
        ///     <c>type</c>, a fallback <c>"type":"object"</c> is inserted.
        ///   </description></item>
        ///   <item><description>
        ///     <c>required</c> entries matching properties that originated
        ///     as nullable unions are dropped so the client does not demand
        ///     a value it cannot produce.
        ///   </description></item>
        /// </list>
        /// </summary>
        public static JsonElement SanitizeForClients(JsonElement schema)
        {
            // Re-parsing from raw text gives a mutable tree detached from the caller's element, so
            // the input schema is left untouched; a JSON "null" root parses to null and is refused
            // here.
            var root = JsonNode.Parse(schema.GetRawText())
                ?? throw new ArgumentException("JSON Schema is empty.");
            // Sanitising mutates the tree in place; the result is then turned back into an element
            // so callers keep working with JsonElement.
            SanitizeNode(root);
            // The document owns pooled buffers and is disposed at scope end, so the root must be
            // cloned before it is returned.
            using var doc = JsonDocument.Parse(root.ToJsonString());
            // Clone detaches the element from the disposed document; returning RootElement
            // directly would hand back a dead reference.
            var clone = doc.RootElement.Clone();
            // Extra guarantee: the sanitised output must also pass
            // AssertSafe, otherwise this function has a bug and regressed.
            AssertSafe(clone);
            // Any failure in AssertSafe surfaces as an ArgumentException from this call, not a
            // silently broken schema.
            return clone;
        }

        /// <summary>
        /// Returns the given <see cref="McpServerTool"/> after its backing
        /// <see cref="Tool"/>'s <see cref="Tool.InputSchema"/> and
        /// <see cref="Tool.OutputSchema"/> have been sanitised for
        /// external MCP consumers.
        /// </summary>
        public static McpServerTool Advertise(McpServerTool tool)
        {
            // ProtocolTool is mutated in place, so the same instance is returned and any other
            // holder of it sees the sanitised schemas.
            ArgumentNullException.ThrowIfNull(tool);

            var protocol = tool.ProtocolTool;
            protocol.InputSchema = SanitizeForClients(protocol.InputSchema);
            // Output schema is optional; input schema is always sanitised.
            if (protocol.OutputSchema is { } output)
            {
                protocol.OutputSchema = SanitizeForClients(output);
            }
            return tool;
        }

        private static void SanitizeNode(JsonNode node)
        {
            if (node is JsonObject obj)
            {
                // Nullable names must be collected before children are sanitised, because
                // CollapseTypeArray on each child turns ["string","null"] into "string" and the
                // union would no longer be visible.
                var optional = CollectNullablePropertyNames(obj);
                // Boolean properties are replaced before recursion so the new object schemas are
                // also walked.
                ReplaceBooleanPropertySchemas(obj);

                foreach (var kv in obj)
                {
                    if (kv.Value is { } child) SanitizeNode(child);
                }

                // Runs after the children so a property's own union is still intact when its
                // parent gathered the nullable names above.
                CollapseTypeArray(obj);
                StripCombinators(obj);
                // Uses the set gathered before recursion; only direct properties of this object
                // are considered, not nested ones.
                DropOptionalFromRequired(obj, optional);
            }
            else if (node is JsonArray arr)
            {
                foreach (var item in arr)
                {
                    if (item is { } child) SanitizeNode(child);
                }
            }
        }

        /// <summary>
        /// Properties declared optional through a nullable type union
        /// (<c>type: ["string","null"]</c>).
        /// Dropping them from <c>required</c> keeps clients from demanding
        /// values they cannot produce.
        /// </summary>
        private static HashSet<string> CollectNullablePropertyNames(JsonObject obj)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            if (obj["properties"] is not JsonObject props) return names;

            foreach (var kv in props)
            {
                if (kv.Value is JsonObject child && IsNullableTypeUnion(child))
                {
                    names.Add(kv.Key);
                }
            }
            return names;
        }

        private static bool IsNullableTypeUnion(JsonObject schema)
        {
            if (schema["type"] is not JsonArray arr) return false;
            bool hasNull = false;
            bool hasNonNull = false;
            foreach (var entry in arr)
            {
                // GetValue<string> throws if an entry is not a string, e.g. a number inside a type
                // array.
                var name = entry?.GetValue<string>();
                if (name == "null") hasNull = true;
                else if (name is not null) hasNonNull = true;
            }
            // Needs both kinds: ["null"] alone or ["string"] alone is not treated as optional.
            return hasNull && hasNonNull;
        }

        private static void ReplaceBooleanPropertySchemas(JsonObject obj)
        {
            if (obj["properties"] is not JsonObject props) return;

            // ToArray snapshots the pairs because assigning into props while enumerating it would
            // invalidate the enumerator.
            foreach (var kv in props.ToArray())
            {
                // Only bare JSON values are boolean subschemas; object schemas are left for the
                // recursive pass.
                if (kv.Value is not JsonValue value) continue;

                switch (value.GetValueKind())
                {
                    case JsonValueKind.True:
                        // Each replacement parses a fresh node, because one JsonNode cannot have
                        // two parents.
                        props[kv.Key] = JsonNode.Parse(AnyObject);
                        break;
                    case JsonValueKind.False:
                        // A false schema (no value allowed) is widened to the same permissive
                        // object as true, so the client no longer sees the prohibition.
                        props[kv.Key] = JsonNode.Parse(AnyObject);
                        break;
                }
            }
        }

        private static void CollapseTypeArray(JsonObject obj)
        {
            if (obj["type"] is not JsonArray arr) return;

            // Null entries are skipped; the first non-null type wins unless a different one
            // follows. Example: ["string","null"] gives "string", ["integer","integer"] gives
            // "integer", ["string","integer"] gives "object".
            string? resolved = null;
            foreach (var entry in arr)
            {
                var name = entry?.GetValue<string>();
                if (name is null || name == "null") continue;

                if (resolved is null)
                {
                    resolved = name;
                    continue;
                }

                if (!string.Equals(resolved, name, StringComparison.Ordinal))
                {
                    resolved = "object";
                    break;
                }
            }

            // No non-null entry, as in ["null"] or [], falls back to "string".
            obj["type"] = resolved ?? "string";
        }

        private static void StripCombinators(JsonObject obj)
        {
            // Presence is checked before removal so the fallback type is added only where a
            // combinator actually stood.
            bool hadCombinator =
                obj.ContainsKey("anyOf") ||
                obj.ContainsKey("oneOf") ||
                obj.ContainsKey("allOf");

            obj.Remove("anyOf");
            obj.Remove("oneOf");
            obj.Remove("allOf");

            // A schema that had an explicit type keeps it; only type-less ones get "object".
            if (hadCombinator && obj["type"] is null)
            {
                obj["type"] = "object";
            }
        }

        private static void DropOptionalFromRequired(
            JsonObject obj,
            HashSet<string> optional)
        {
            // No nullable properties means nothing to drop, so the required array is left as is.
            if (optional.Count == 0)
                return;
            if (obj["required"] is not JsonArray arr)
                return;

            // Walks backwards so RemoveAt does not shift the indices still to be visited.
            for (int i = arr.Count - 1; i >= 0; i--)
            {
                var name = arr[i]?.GetValue<string>();
                if (name is not null && optional.Contains(name))
                {
                    arr.RemoveAt(i);
                }
            }

            // An empty required array is removed entirely rather than left as [].
            if (arr.Count == 0)
            {
                obj.Remove("required");
            }
        }

        // ------------------------------------------------------------------
        // Validator
        // ------------------------------------------------------------------

        private static JsonElement Parse(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var clone = doc.RootElement.Clone();
            // Built-in schemas pass the same shape and depth checks as sanitised ones, without the
            // time budget; a bad constant throws while the static properties below are
            // initialised, which fails the type initialiser.
            Walk(clone, depth: 0, new Stopwatch());
            return clone;
        }

        private static void Walk(JsonElement node, int depth, Stopwatch sw, string? parentKey = null)
        {
            // The budget is checked at every node, so a large schema stops with an exception
            // rather than continuing (fail-closed); timing depends on the machine, so a schema
            // near the limit may pass on one host and fail on another.
            if (sw.ElapsedMilliseconds > MaxValidationMs)
                throw new ArgumentException($"JSON Schema validation exceeded {MaxValidationMs} ms.");
            // Depth counts every object and array level, not only nested properties:
            // root.properties.name is already depth 2.
            if (depth > MaxDepth)
                throw new ArgumentException($"JSON Schema depth exceeds {MaxDepth}.");

            if (node.ValueKind == JsonValueKind.Object)
            {
                if (node.TryGetProperty("$ref", out var refEl))
                {
                    // A $ref that is not a string would make GetString throw; a null JSON value
                    // becomes an empty string and passes.
                    var r = refEl.GetString() ?? "";
                    // Only absolute http(s) references are rejected; local refs such as
                    // "#/$defs/x" pass through untouched.
                    if (r.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                        r.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("External JSON Schema $ref URIs are not dereferenced.");
                }

                if (node.TryGetProperty("anyOf", out _) || node.TryGetProperty("oneOf", out _) || node.TryGetProperty("allOf", out _))
                    throw new ArgumentException(
                        "JSON Schema combinators (anyOf/oneOf/allOf) are rejected by Cursor and several " +
                        "MCP clients; a single use drops the entire tools/list catalogue.");

                if (node.TryGetProperty("type", out var typeProp) && typeProp.ValueKind == JsonValueKind.Array)
                    throw new ArgumentException(
                        "JSON Schema type arrays (e.g. [\"string\",\"null\"]) are rejected by Cursor " +
                        "and Anthropic MCP clients. Use a single type string.");

                // These keywords hold maps of name to subschema, so every value under them must
                // itself be an object schema.
                bool mapOfProperties = string.Equals(parentKey, "properties", StringComparison.Ordinal) ||
                                       string.Equals(parentKey, "patternProperties", StringComparison.Ordinal) ||
                                       string.Equals(parentKey, "$defs", StringComparison.Ordinal) ||
                                       string.Equals(parentKey, "definitions", StringComparison.Ordinal);

                foreach (var prop in node.EnumerateObject())
                {
                    // Under a map keyword any non-object value is refused, not only booleans: a
                    // string or number there throws too.
                    if (mapOfProperties && prop.Value.ValueKind != JsonValueKind.Object)
                        throw new ArgumentException(
                            $"JSON Schema property '{prop.Name}' must be an object schema. " +
                            "Boolean subschemas are rejected by MCP clients that type Tool.properties as a map of objects (Cursor, Claude Desktop, 2025-11-25).");
                    // The key is passed as parentKey so the child knows whether it is itself a
                    // property map; keys inside a map are names, not keywords, so none is passed.
                    Walk(prop.Value, depth + 1, sw, mapOfProperties ? null : prop.Name);
                }
            }
            else if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in node.EnumerateArray())
                    Walk(item, depth + 1, sw, parentKey);
            }
        }

        // ------------------------------------------------------------------
        // Pre-built schemas for MCP tool results
        // ------------------------------------------------------------------

        /// <summary>Output schema for command-line results (commands.*, licensing.*).</summary>
        public static JsonElement CommandResult { get; } = Parse(CommandResultJson);

        /// <summary>Output schema for ActionResult-style tools.</summary>
        public static JsonElement ActionResult { get; } = Parse(ActionResultJson);

        /// <summary>Output schema for paged list tools.</summary>
        public static JsonElement PagedResult { get; } = Parse(PagedResultJson);

        /// <summary>Output schema for connector-source explore.</summary>
        public static JsonElement ExploreTopics { get; } = Parse(ExploreTopicsJson);

        /// <summary>Output schema for broker.diagnose.</summary>
        public static JsonElement Diagnose { get; } = Parse(DiagnoseJson);

        /// <summary>Output schema for data-source provisioning.</summary>
        public static JsonElement ProvisionDataSource { get; } = Parse(ProvisionDataSourceJson);

        /// <summary>Output schema for deploy_lot.</summary>
        public static JsonElement DeployLot { get; } = Parse(DeployLotJson);

        /// <summary>Output schema for storage path discovery.</summary>
        public static JsonElement StorageLocations { get; } = Parse(StorageLocationsJson);

        /// <summary>Output schema for run_connector (bounded pull / push probe or manual invoke).</summary>
        public static JsonElement RunConnector { get; } = Parse(RunConnectorJson);

        /// <summary>Output schema for query_connector (read-only SQL probe).</summary>
        public static JsonElement QueryConnector { get; } = Parse(QueryConnectorJson);
    }
}

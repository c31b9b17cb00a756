using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using TalroTix.A2UI;

namespace TalroTix.Capabilities;

/// <summary>
/// Renders an A2UI 1.0 surface from components the caller authors, bound to MQTT topics.
///
/// Design:
///  - A surface carries the caller's components, a data model holding one initial value per
///    binding, and the basic catalogue id.
///  - The data model is a plain object, so a bound value is read at its JSON Pointer
///    (<c>/tank1/level</c>).
///  - One calrorel_bindings extension in the surface metadata carries every topic binding.
///  - Structure, profile and bindings are validated before the values are snapshotted.
/// </summary>
public sealed class RenderSurfaceCapability
{
    public RenderSurfaceCapability(
        ITopicCatalog topics,
        Func<string, bool> canRead,
        TimeProvider? clock = null)
    {
        _topics = topics ?? throw new ArgumentNullException(nameof(topics));
        _canRead = canRead ?? throw new ArgumentNullException(nameof(canRead));
        _clock = clock ?? TimeProvider.System;
    }

    public const int MaxComponents = 200;

    /// <summary>Bindings per surface, exact and wildcard together.</summary>
    public const int MaxBindings = 50;

    /// <summary>Total topics a surface's wildcard bindings may match when rendered.</summary>
    public const int MaxWildcardTopics = 500;

    /// <summary>Wildcard bindings per surface.</summary>
    public const int MaxWildcardBindings = 10;

    /// <summary>Size budget for the data model, in UTF-8 bytes.</summary>
    public const int MaxSnapshotBytes = 64 * 1024;

    /// <summary>Size budget for the components fragment.</summary>
    public const int MaxRequestFragmentBytes = 256 * 1024;

    /// <summary>Size budget for the caller's initial data model, twice the data model budget.
    /// Checked on the raw text, before it is parsed.</summary>
    public const int MaxRequestDataBytes = MaxSnapshotBytes * 2;

    public const string BindingsExtension = "calrorel_bindings";
    public const string SnapshotAtExtension = "calrorel_snapshot_at";
    public const string TitleExtension = "calrorel_title";

    private const int MaxTitleLength = 200;
    private const int SummaryValueChars = 120;

    /// <summary>
    /// Components that accept user input. Their data-model path may not overlap a binding:
    /// a live value there would overwrite the user's edit.
    /// </summary>
    public static readonly IReadOnlySet<string> InputComponents = new HashSet<string>(StringComparer.Ordinal)
    {
        "TextField", "Slider", "CheckBox", "ChoicePicker", "DateTimeInput"
    };

    private readonly ITopicCatalog _topics;
    private readonly Func<string, bool> _canRead;
    private readonly TimeProvider _clock;

    public RenderSurfaceResult Execute(RenderSurfaceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The id is "cf-" followed by the first 12 hex digits of a GUID. Even a failed request
        // carries one, so every error names a surface.
        var surfaceId = "cf-" + Guid.NewGuid().ToString("N")[..12];

        var title = (request.Title ?? "").Trim();
        if (title.Length == 0)
            return Invalid(surfaceId, "/title", "title is required.");
        if (title.Length > MaxTitleLength)
            return Invalid(surfaceId, "/title", $"title is longer than {MaxTitleLength} characters.");

        if (request.Components is not { ValueKind: JsonValueKind.Array } components)
            return Invalid(surfaceId, "/createSurface/components", "components must be an array of A2UI 1.0 components.");

        var componentsProblem = TooLargeFragment(components, "/createSurface/components", "components",
            MaxRequestFragmentBytes);
        if (componentsProblem is not null)
            return Invalid(surfaceId, componentsProblem.Path, componentsProblem.Message);

        // Duplicate keys are rejected before JsonNode.Parse, which would otherwise either throw or
        // keep only one of the values.
        if (DuplicateKey(components, "/createSurface/components") is {} componentsDuplicate)
            return Invalid(surfaceId, componentsDuplicate.Path, componentsDuplicate.Message);

        // The structure is owned here: parse it into its own JsonNodes so it can be embedded
        // in the message envelope without touching the caller's element.
        var componentNodes = (JsonArray)JsonNode.Parse(components.GetRawText())!;
        if (componentNodes.Count == 0)
            return Invalid(surfaceId, "/createSurface/components", "components is empty; one component must have id \"root\".");
        if (componentNodes.Count > MaxComponents)
            return Invalid(surfaceId, "/createSurface/components", $"{componentNodes.Count} components; the limit is {MaxComponents}.");

        // Topology is checked before the schema, so id and reference errors come with the messages
        // that say how to fix them.
        var topologyIssue = CheckTopology(componentNodes);
        if (topologyIssue is not null)
            return Invalid(surfaceId, topologyIssue.Path, topologyIssue.Message);

        JsonObject dataModel;
        if (request.Data is { ValueKind: JsonValueKind.Object } data)
        {
            var dataProblem = TooLargeFragment(data, "/createSurface/dataModel", "data",
                MaxRequestDataBytes);
            if (dataProblem is not null)
                return Invalid(surfaceId, dataProblem.Path, dataProblem.Message);

            if (DuplicateKey(data, "/createSurface/dataModel") is {} dataDuplicate)
                return Invalid(surfaceId, dataDuplicate.Path, dataDuplicate.Message);
            dataModel = (JsonObject)JsonNode.Parse(data.GetRawText())!;
        }
        else if (request.Data is null or { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null })
        {
            dataModel = [];
        }
        else
        {
            return Invalid(surfaceId, "/createSurface/dataModel", "data must be a JSON object.");
        }

        var parsed = ParseBindings(request.Bindings, out var bindingsNode, out var bindings);
        if (parsed is not null)
            return Invalid(surfaceId, parsed.Path, parsed.Message);

        // The time is taken once, before the values are read, and the same stamp goes into the
        // message and the summary.
        var snapshotAt = _clock.GetUtcNow().UtcDateTime.ToString(
            "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

        var message = new JsonObject
        {
            // The version belongs to the envelope, not the component fragment.
            ["version"] = "1.0",
            ["createSurface"] = new JsonObject
            {
                ["surfaceId"] = surfaceId,
                ["catalogId"] = "https://a2ui.org/specification/v1_0/catalogs/basic/catalog.json",
                ["components"] = componentNodes,
                ["dataModel"] = dataModel,
                ["metadata"] = new JsonObject
                {
                    ["extensions"] = new JsonObject
                    {
                        [TitleExtension] = title,
                        [BindingsExtension] = bindingsNode,
                        [SnapshotAtExtension] = snapshotAt
                    }
                }
            }
        };

        // Validated against the A2UI 1.0 basic catalogue schema; the first issue's path is
        // reported together with up to three messages.
        var issues = A2uiSchemas.ValidateCreateSurface(message);
        // Schema validation runs on the whole envelope, bindings extension included, so the
        // bindings are checked against the catalogue as they will be sent.
        if (issues.Count > 0)
            return Invalid(surfaceId, issues[0].Path, Describe(issues));

        // The overlap check comes after the schema check, so it only resolves paths in a surface
        // that is structurally valid.
        if (CheckInputBindings(componentNodes, bindings) is {} bound)
            return Invalid(surfaceId, bound.Path, bound.Message);

        if (CheckProfile(componentNodes, request.Profile) is {} profile)
            return Invalid(surfaceId, profile.Path, profile.Message);

        var errors = new List<string>(bindings.Count);
        // Topics are read only after every static check passes, so an invalid surface never
        // touches the catalogue or triggers permission checks.
        if (Snapshot(surfaceId, bindings, dataModel, errors) is {} snapshot)
            return snapshot;

        var summary = new StringBuilder()
            .Append(CultureInfo.InvariantCulture, $"Rendered surface \"{title}\" ({componentNodes.Count} component{(componentNodes.Count == 1 ? "" : "s")}, surface {surfaceId}).")
            .Append(" The client shows it to the user and keeps bound values live,")
            .Append(" so there is no need to repeat the values in text.");
        // Every binding adds a line to the list, so the header appears exactly when at least one
        // binding exists.
        if (errors.Count > 0)
            summary.Append('\n')
                .Append(CultureInfo.InvariantCulture, $"Bound values at {snapshotAt}:");
        foreach (var error in errors)
            summary.Append('\n').Append(error);

        return new RenderSurfaceResult { Message = message, Summary = summary.ToString() };
    }

    /// <summary>
    /// Validates and snapshots a bindings object on its own: the same binding rules as
    /// render_surface, returning just the data model read now and the time it was read.
    /// </summary>
    public RenderSurfaceResult ExecuteValues(JsonElement? bindingsElement)
    {
        // Unlike Execute, this refuses absent or null bindings, because there is nothing else to
        // return.
        if (bindingsElement is not { ValueKind: JsonValueKind.Object })
            return Invalid("values", BindingsPath(null),
                "bindings must be an object mapping a JSON Pointer to { \"topic\", \"json_path\"? }.");

        var problem = ParseBindings(bindingsElement, out _, out var bindings);
        if (problem is not null)
            return Invalid("values", problem.Path, problem.Message);

        var dataModel = new JsonObject();
        var errors = new List<string>(bindings.Count);
        var snapshotAt = _clock.GetUtcNow().UtcDateTime.ToString(
            "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        // The data model starts empty here, so only the bound values count toward the 64 KB
        // budget.
        if (Snapshot("values", bindings, dataModel, errors) is {} snapshot)
            return snapshot;

        return new RenderSurfaceResult
        {
            Message = new JsonObject
            {
                ["dataModel"] = dataModel,
                ["snapshot_at"] = snapshotAt
            },
            Summary = $"{bindings.Count} binding{(bindings.Count == 1 ? "" : "s")} read at {snapshotAt}."
        };
    }

    /// <summary>
    /// Checks the caller's bindings against the topic access and size budgets and snapshots
    /// them into the data model, adding one summary line per binding.
    /// </summary>
    private RenderSurfaceResult? Snapshot(
        string surfaceId,
        List<Binding> bindings,
        JsonObject dataModel,
        List<string> errors)
    {
        // Exact bindings are readable or not as a whole; a wildcard is readable for the topics
        // it matches, and checked one by one while the data model is built below.
        foreach (var binding in bindings)
        {
            // Exact topics are checked before anything is read, so an unreadable topic fails the
            // whole surface as PERMISSION_DENIED. A wildcard instead drops the topics it may not
            // read, without saying so.
            if (!binding.Wildcard && !_canRead(binding.Topic))
                return Failure(surfaceId, "PERMISSION_DENIED",
                    $"Binding '{binding.Pointer}' names topic '{binding.Topic}', which this MCP caller may not read. Remove it or bind a topic you can read (explore_topics lists them).");
        }

        // Size budget first against the caller's own data, so a surface the caller sent too
        // large is reported as such.
        var size = JsonBytes(dataModel);
        // This check runs before any topic is read, so a caller's data model already over 64 KB is
        // refused without any catalogue lookups.
        if (size > MaxSnapshotBytes)
            return TooLarge(surfaceId, size);

        var expanded = 0;
        foreach (var binding in bindings)
        {
            JsonNode? value;
            string detail;
            if (binding.Wildcard)
            {
                // A JSON array of every topic the caller may read that the filter matches, with
                // the JSON path applied per topic. A filter matching nothing yields an empty array.
                var matches = ExpandWildcard(binding, ref expanded, MaxSnapshotBytes - size,
                    out var overLimit, out var overBudget);
                if (overLimit)
                    return Invalid(surfaceId, BindingsPath(binding.Pointer) + "/topic",
                        $"Wildcard bindings match more than {MaxWildcardTopics} readable topics in total; narrow '{binding.Topic}'.");
                // The expander stops once the list passes the remaining budget, so the size of
                // the partial list is not known.
                if (overBudget)
                    return TooLarge(surfaceId, null);
                value = matches;
                detail = matches.Count == 0 ? "no readable topics match yet (empty list)" : $"{matches.Count} topic{(matches.Count == 1 ? "" : "s")}";
            }
            else
            {
                var snapshot = _topics.Get(binding.Topic);
                value = ReadValue(snapshot?.Payload, binding.JsonPath, out var unusable);
                // An absent payload means the topic holds no retained value, as against a held
                // payload that is not usable JSON.
                detail = snapshot?.Payload is null ? "no value held by the broker yet (null)" : unusable ? "the held payload is not usable JSON (null)" : Shorten(value?.ToJsonString(ReadableJson) ?? "null");
            }
            WriteAt(dataModel, binding.Segments, value);
            errors.Add($"- {binding.Pointer} ← {binding.Topic}" +
                       $"{(binding.JsonPath is null ? "" : " [" + binding.JsonPath + "]")}: {detail}");
            // An upper estimate of what this binding adds: its value, its pointer and the
            // property's quotes and colon.
            size += JsonBytes(value) + Encoding.UTF8.GetByteCount(binding.Pointer) + 4;
            if (size > MaxSnapshotBytes)
            {
                // The estimate can overstate the result, so measure the actual data model
                // before refusing, and continue from that figure.
                size = JsonBytes(dataModel);
                if (size > MaxSnapshotBytes)
                    return TooLarge(surfaceId, size);
            }
        }

        // The exact size of the data model as built.
        size = JsonBytes(dataModel);
        if (size > MaxSnapshotBytes)
            return TooLarge(surfaceId, size);
        return null;
    }

    /// <summary>
    /// An input component whose data-model path overlaps a path a binding writes: the live
    /// value would overwrite what the user has typed, or the user's input the live value.
    /// Reported as a validation failure, since the fix is to give the input its own path.
    ///
    /// Paths are compared unescaped, so "/a~1b" and "/a/b" are the same. A relative path
    /// resolves against the enclosing List template's path, with "." and ".." segments.
    /// </summary>
    private static A2uiValidationIssue? CheckInputBindings(JsonArray components, List<Binding> bindings)
    {
        if (bindings.Count == 0)
            return null;

        var bases = TemplateBases(components);

        for (var index = 0; index < components.Count; index++)
        {
            if (components[index] is not JsonObject component
                || component["component"] is not JsonValue typeNode
                || typeNode.GetValueKind() != JsonValueKind.String
                || !InputComponents.Contains(typeNode.GetValue<string>())
                || component["value"] is not JsonObject value
                || value["@path"] is not JsonValue pathNode
                || pathNode.GetValueKind() != JsonValueKind.String)
                continue;

            var id = component["id"]?.ToString() ?? "?";
            var typed = pathNode.GetValue<string>();

            // An unparsable or unresolvable path is left for the schema validation to reject.
            List<string>? inputPath;
            if (typed.StartsWith('/'))
            {
                if (!TryParsePointer(typed, out var absolute))
                    continue;
                inputPath = absolute;
            }
            else
            {
                // A component that cannot be reached from "root" has no recorded base, so its
                // relative path resolves from the data-model root.
                inputPath = ResolveRelative(bases.GetValueOrDefault(id) ?? [], typed);
                if (inputPath is null)
                    continue;
            }

             foreach (var binding in bindings)
            {
                // The paths overlap when either one contains the other: a binding on "/a" and an
                // input on "/a/b" clash, and so do a binding on "/a/b" and an input on "/a".
                if (!IsPrefix(binding.Segments, inputPath) && !IsPrefix(inputPath, binding.Segments))
                    continue;

                var quality = typed.StartsWith('/') ? "" : " (in its List template, '" + ToPointer(inputPath) + "')";
                return new A2uiValidationIssue(
                    $"/createSurface/components/{index}/value",
                    $"{typeNode.GetValue<string>()} '{id}' writes to '{typed}'{quality}, which overlaps " +
                    $"binding '{binding.Pointer}' (topic '{binding.Topic}'); the live value " +
                    "would overwrite the user's input, or the input the live value. " +
                    "Give the input its own data-model path outside every binding.");
            }
        }

        return null;
    }

    /// <summary>
    /// Each component's enclosing template path: empty for the root, a List template's path
    /// plus an any-item segment for the List's template component, and so on through nested
    /// templates. This is what a relative data path resolves against.
    ///
    /// Walks the tree from "root" over every component indexed by id; each component is
    /// visited once, so the walk is bounded even when the tree is not well formed.
    /// </summary>
    private static Dictionary<string, List<string>> TemplateBases(JsonArray components)
    {
        var byId = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var node in components)
        {
            if (node is JsonObject component && component["id"] is JsonValue idNode
                && idNode.TryGetValue<string>(out var id))
                byId.TryAdd(id, component);
        }

        var bases = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Without "root" there is no tree to walk; every input then resolves relative to the empty
        // base.
        if (!byId.ContainsKey("root"))
            return bases;

        var stack = new Stack<(string component, List<string> @base)>();
        stack.Push(("root", []));

        while (stack.Count > 0)
        {
            var (id, @base) = stack.Pop();
            // A component keeps the first path it is reached with.
            if (!bases.TryAdd(id, @base) || !byId.TryGetValue(id, out var component))
                continue;

            foreach (var (field, child) in ChildReferences(component))
            {
                // Only a List template changes the path; every other container passes its own
                // path down.
                var childBase = @base;
                if (field == "/children/componentId" && component["children"] is JsonObject template
                    && template["path"] is JsonValue pathNode && pathNode.TryGetValue<string>(out var typed))
                {
                    List<string>? templatePath;
                    // A List template path can be absolute, or relative to the enclosing template;
                    // an unparsable one leaves the child with its parent's base, and schema
                    // validation reports it.
                    templatePath = typed.StartsWith('/')
                        ? TryParsePointer(typed, out var absolute) ? absolute : null
                        : ResolveRelative(@base, typed);
                    if (templatePath is not null)
                        childBase = [.. templatePath, AnyItem];
                }

                stack.Push((child, childBase));
            }
        }

        return bases;
    }

    private static List<string>? ResolveRelative(List<string> @base, string relative)
    {
        var resolved = new List<string>(@base);
        foreach (var raw in relative.Split('/'))
        {
            // Empty segments come from leading, trailing or doubled slashes and are skipped, so
            // "a//b" resolves like "a/b"; "." stays where it is.
            if (raw.Length == 0 || raw == ".")
                continue;
            if (raw == "..")
            {
                // One above the root does not exist.
                if (resolved.Count == 0)
                    return null;
                resolved.RemoveAt(resolved.Count - 1);
            }
            else
            {
                // "~1" is replaced before "~0", so "~01" becomes "~1" and not "/".
                resolved.Add(raw.Replace("~1", "/", StringComparison.Ordinal)
                    .Replace("~0", "~", StringComparison.Ordinal));
            }
        }
        return resolved;
    }

    /// <summary>
    /// The segment standing for any item of a List template's array.
    /// </summary>
    private const string AnyItem = "\0*";

    private static string ToPointer(IReadOnlyList<string> segments)
    {
        var pointer = new StringBuilder();
        foreach (var segment in segments)
            pointer.Append('/').Append(segment == AnyItem ? "*" : EscapePointer(segment));
        // An empty segment list is shown as "/", the root.
        return pointer.Length == 0 ? "/" : pointer.ToString();
    }

    private static bool IsPrefix(IReadOnlyList<string> prefix, IReadOnlyList<string> path)
    {
        // A longer prefix can never be contained, so the check is only ever made in one direction;
        // callers test both orders.
        if (prefix.Count > path.Count)
            return false;
        for (var i = 0; i < prefix.Count; i++)
        {
            // An any-item segment matches whatever the other path holds at that position.
            if (prefix[i] != AnyItem && path[i] != AnyItem
                && !string.Equals(prefix[i], path[i], StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Every component type and catalogue function used must be in the render profile.
    /// A component without "catalogId" uses the basic catalogue.
    /// </summary>
    internal static A2uiValidationIssue? CheckProfile(JsonArray components, A2uiProfile profile)
    {
        // The mcp-app profile gets its own messages naming the components that are available
        // instead.
        var mcpApp = profile.Name == "mcp-app";
        for (var i = 0; i < components.Count; i++)
        {
            if (components[i] is not JsonObject component)
                continue;

            // A non-string "component", such as a number, is treated like a missing one and
            // reported as having no type.
            var type = component["component"] is { } typeNode && typeNode.GetValueKind() == JsonValueKind.String
                ? component["component"]!.GetValue<string>() : null;
            var catalog = component["catalogId"] is { } c && c.GetValueKind() == JsonValueKind.String
                ? component["catalogId"]!.GetValue<string>() : "https://a2ui.org/specification/v1_0/catalogs/basic/catalog.json";
            var id = component["id"]?.ToString() ?? "?";

            if (string.IsNullOrEmpty(type))
                return new A2uiValidationIssue($"/createSurface/components/{i}/component",
                    $"Component '{id}' has no component type. Set \"component\" to a component name, e.g. \"Text\".");

            if (!profile.AllowsComponent(catalog, type))
                return new A2uiValidationIssue($"/createSurface/components/{i}/component",
                    mcpApp
                        ? $"{type} '{id}' is not available in this client: surfaces shown in an MCP Apps " +
                          "host use the mcp-app profile (Calrorel, display and input components; no image, " +
                          "video or audio URLs). Use Text, Value, Gauge, Indicator, RealtimeChart or Table instead."
                        : $"{type} '{id}' is not in the {profile.Name} render profile.");

            if (FindDisallowedCall(component, profile, $"/createSurface/components/{i}") is {} call)
                return new A2uiValidationIssue(call.Path,
                    mcpApp
                        ? $"Component '{id}' calls {call.Function}, which surfaces shown in an MCP Apps " +
                          "host may not use (mcp-app profile). Show a link as Text instead."
                        : $"Component '{id}' calls {call.Function}, which the {profile.Name} render profile does not evaluate.");
        }

        return null;
    }

    /// <summary>
    /// A function call the profile does not allow, with the path where it is used, so the
    /// message names the component to fix.
    /// </summary>
    private sealed record DisallowedCall(string Path, string Function);

    /// <summary>
    /// Searches the whole component, not a fixed list of fields: a call may sit at any depth
    /// of a dynamic value, so every object and array is walked.
    /// </summary>
    private static DisallowedCall? FindDisallowedCall(JsonNode? node, A2uiProfile profile, string path)
    {
        switch (node)
        {
            case JsonObject obj:
                // Both spellings name a function.
                foreach (var key in (string[])["@call", "call"])
                {
                    // A name is allowed when it matches exactly or ignoring case, so "formatDate"
                    // and "FORMATDATE" are treated the same.
                    if (obj[key] is JsonValue { } value && value.GetValueKind() == JsonValueKind.String
                        && value.GetValue<string>() is {} name
                        && !profile.Functions.Contains(name)
                        && !profile.Functions.Any(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase)))
                        return new DisallowedCall(path, name);
                }
                // The walk goes on into the call object's own arguments, so a disallowed call
                // nested inside an allowed one is still found.
                foreach (var (key, child) in obj)
                    if (FindDisallowedCall(child, profile, path + "/" + EscapePointer(key)) is {} found)
                        return found;
                return null;
            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++)
                    if (FindDisallowedCall(arr[i], profile, path + "/" + i.ToString(CultureInfo.InvariantCulture)) is {} found)
                        return found;
                return null;
            default:
                return null;
        }
    }

    // Lists every topic a wildcard binding matches that the caller may read, sorted, with the
    // JSON path applied per topic. A topic the caller may not read is left out without saying
    // so. Sets overLimit when the surface's wildcards together match more than
    // MaxWildcardTopics, and overBudget when the list outgrows the remaining byte budget.
    private JsonArray ExpandWildcard(Binding binding, ref int expanded, long budget, out bool overLimit, out bool overBudget)
    {
        overLimit = false;
        overBudget = false;

        // Only topics under the filter's literal prefix are fetched; a filter whose first level
        // is a wildcard lists the whole catalogue.
        var literalPrefix = SurfaceValues.LiteralPrefix(binding.Topic);
        // A null prefix asks the catalogue for every topic.
        var candidates = _topics.List(literalPrefix.Length == 0 ? null : literalPrefix);
        var matched = new List<TopicSnapshot>();
        foreach (var snapshot in candidates)
        {
            // Topics the filter does not match are skipped. Topics the caller may not read are
            // also skipped, and they do not count toward the allowance.
            if (!SurfaceValues.Matches(binding.Topic, snapshot.Topic) || !_canRead(snapshot.Topic))
                continue;
            matched.Add(snapshot);
            // Checked while matching, so a filter that matches too many topics stops early;
            // every wildcard in the same surface shares the one surface-wide allowance.
            if (matched.Count > MaxWildcardTopics || expanded + matched.Count > MaxWildcardTopics)
            {
                overLimit = true;
                return [];
            }
        }

        // The allowance is charged only on success, and a failed expansion ends the render anyway.
        expanded += matched.Count;
        // An ordinal sort makes the list order stable across renders whatever order the catalogue
        // returns.
        matched.Sort((a, b) => string.CompareOrdinal(a.Topic, b.Topic));

        var matches = new JsonArray();
        // The brackets and one comma per entry are counted along with the entries.
        var estimate = 2L;
        foreach (var snapshot in matched)
        {
            var value = ReadValue(snapshot.Payload, binding.JsonPath, out _);
            var entry = new JsonObject { ["topic"] = snapshot.Topic, ["value"] = value };
            estimate += JsonBytes(entry) + 1;
            if (estimate > budget)
            {
                overBudget = true;
                return [];
            }
            matches.Add(entry);
        }
        return matches;
    }

    /// <summary>
    /// Bytes a node occupies when serialised, measured as UTF-8 since
    /// <see cref="MaxSnapshotBytes"/> is a byte budget.
    /// </summary>
    private static long JsonBytes(JsonNode? node) => Encoding.UTF8.GetByteCount(node?.ToJsonString() ?? "null");

    /// <summary>
    /// Walks every node of a selected value so that it is fully built before it is kept.
    /// </summary>
    private static void Materialise(JsonNode? node)
    {
        // An explicit stack keeps deeply nested payloads from exhausting the call stack.
        var pending = new Stack<JsonNode>();
        if (node is not null)
            pending.Push(node);

        while (pending.Count > 0)
        {
            switch (pending.Pop())
            {
                case JsonObject obj:
                    foreach (var (_, child) in obj)
                        if (child is not null)
                            pending.Push(child);
                    break;
                case JsonArray arr:
                    foreach (var child in arr)
                        if (child is not null)
                            pending.Push(child);
                    break;
                default:
                    continue;
            }
        }
    }

    /// <returns>The value at the path, or null when there is no payload, the payload is unusable
    /// JSON or the path selects nothing. <paramref name="unusable"/> is set when the payload or
    /// path could not be read, so a caller can say which of the cases a null is.</returns>
    internal static JsonNode? ReadValue(string? payload, string? jsonPath, out bool unusable)
    {
        unusable = false;
        if (payload is null)
            return null;
        try
        {
            // Extraction may return nodes that are built lazily, so the value is walked here,
            // inside the try, and any parse failure is caught here and not later when it is
            // serialised.
            var value = SurfaceValues.Extract(payload, jsonPath);
            Materialise(value);
            return value;
        }
        // The exception text is not echoed: it may contain the caller-chosen payload.
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or JsonException)
        {
            unusable = true;
            return null;
        }
    }

    /// <summary>
    /// The null size is used when the expander stopped partway and the exact size is not known, and
    /// the message then says "over" the limit.
    /// </summary>
    private static RenderSurfaceResult TooLarge(string surfaceId, long? size) => Invalid(
        surfaceId, "/createSurface/dataModel",
        (size is { } bytes ? $"The data model is {bytes / 1024} KB" : $"The data model is over {MaxSnapshotBytes / 1024} KB") +
        $"; the limit is {MaxSnapshotBytes / 1024} KB. Bind fewer or smaller values (json_path selects part of a payload).");

    /// <summary>
    /// Parses the bindings object into pointer and topic pairs; absent or null bindings yield
    /// none.
    /// </summary>
    private static A2uiValidationIssue? ParseBindings(
        JsonElement? bindingsElement, out JsonObject bindingsNode, out List<Binding> bindings)
    {
        bindingsNode = [];
        bindings = [];

        if (bindingsElement is not { } bindingsValue
            || bindingsValue.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;

        if (bindingsValue.ValueKind != JsonValueKind.Object)
            return new A2uiValidationIssue(BindingsPath(null),
                "bindings must be an object mapping a JSON Pointer to { \"topic\", \"json_path\"? }.");

        if (TooLargeFragment(bindingsValue, BindingsPath(null), "bindings", MaxRequestFragmentBytes) is {} tooLarge)
            return tooLarge;

        if (DuplicateKey(bindingsValue, BindingsPath(null)) is {} duplicate)
            return duplicate;

        // Parsed into nodes that go into the message envelope built in Execute.
        bindingsNode = (JsonObject)JsonNode.Parse(bindingsValue.GetRawText())!;
        if (bindingsNode.Count > MaxBindings)
            return new A2uiValidationIssue(BindingsPath(null),
                $"{bindingsNode.Count} bindings; the limit is {MaxBindings}.");

        // Validation stops at the first bad binding, in the property order of the caller's object.
        foreach (var (pointer, binding) in bindingsNode)
        {
            // A JSON null value is passed through as-is and rejected by ParseBinding as not being
            // an object.
            var spec = ParseBinding(pointer, binding!, out var problem);
            if (spec is null)
                return problem;
            bindings.Add(spec);
        }

        var wildcards = bindings.FindAll(b => b.Wildcard);
        // The reported path names the first wildcard over the limit, in the caller's order; for
        // example, with 12 wildcards, the eleventh.
        if (wildcards.Count > MaxWildcardBindings)
            return new A2uiValidationIssue(BindingsPath(wildcards[MaxWildcardBindings].Pointer) + "/topic",
                $"{wildcards.Count} wildcard bindings; the limit is {MaxWildcardBindings}. Bind fewer topic filters, " +
                "or use one filter for related topics.");

        return null;
    }

    private static Binding? ParseBinding(string pointer, JsonNode spec, out A2uiValidationIssue? problem)
    {
        problem = null;
        if (!TryParsePointer(pointer, out var segments))
        {
            problem = new A2uiValidationIssue(BindingsPath(pointer),
                $"'{pointer}' is not a JSON Pointer into the data model. Use a path such as \"/tank1/level\" (not \"/\").");
            return null;
        }

        if (spec is not JsonObject fields)
        {
            problem = new A2uiValidationIssue(BindingsPath(pointer),
                "A binding must be an object { \"topic\": string, \"json_path\"?: string }.");
            return null;
        }

        foreach (var (key, _) in fields)
        {
            if (key is not ("topic" or "json_path"))
            {
                problem = new A2uiValidationIssue(BindingsPath(pointer) + "/" + EscapePointer(key),
                    $"Unknown binding field '{key}'. A binding has only \"topic\" and \"json_path\".");
                return null;
            }
        }

        // The topic is trimmed, so " a/b " binds "a/b"; a non-string topic counts as missing.
        var topic = fields["topic"] is JsonValue topicNode && topicNode.TryGetValue<string>(out var topicText)
            ? topicText.Trim() : null;
        if (string.IsNullOrEmpty(topic) || !SurfaceValues.IsValidFilter(topic))
        {
            problem = new A2uiValidationIssue(BindingsPath(pointer) + "/topic",
                "topic must be an MQTT topic or topic filter (+ and # only as whole levels, # last).");
            return null;
        }

        string? jsonPath = null;
        if (fields["json_path"] is { } pathField)
        {
            if (pathField is not JsonValue pathNode || !pathNode.TryGetValue<string>(out var pathText)
                || !SurfaceValues.TryParsePath(pathText, out _))
            {
                problem = new A2uiValidationIssue(BindingsPath(pointer) + "/json_path",
                    "json_path must be a string such as \"$.level\", \"values[0].temp\" or \"status\".");
                return null;
            }
            // A blank json_path means the whole payload, and it is stored as null so the summary
            // shows no path.
            jsonPath = string.IsNullOrWhiteSpace(pathText) ? null : pathText.Trim();
        }

        return new Binding(
            pointer, segments, topic, jsonPath, SurfaceValues.IsWildcard(topic));
    }

    /// <summary>
    /// Parses a JSON Pointer (RFC 6901) into data-model segments. The root pointer is rejected:
    /// the data model is an object, and binding the whole root is not a binding at all.
    /// </summary>
    internal static bool TryParsePointer(string pointer, out List<string> segments)
    {
        segments = [];
        if (string.IsNullOrEmpty(pointer) || pointer[0] != '/' || pointer == "/")
            return false;

        foreach (var raw in pointer[1..].Split('/'))
        {
            // An empty segment such as "/a//b" or a trailing "/" is refused, so every segment
            // names a property.
            if (raw.Length == 0)
                return false;
            // A "~" not forming ~0 or ~1 is an invalid escape.
            if (raw.Replace("~1", "", StringComparison.Ordinal).Replace("~0", "", StringComparison.Ordinal).Contains('~', StringComparison.Ordinal))
                return false;
            // The same order as in ResolveRelative: "~1" is replaced first, so "~01" unescapes to
            // "~1".
            segments.Add(raw.Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal));
        }
        return true;
    }

    private static void WriteAt(JsonObject root, IReadOnlyList<string> segments, JsonNode? value)
    {
        var node = root;
        // Intermediate objects are created on demand, and a non-object value already at an
        // intermediate segment is replaced by an object. Because of this, a later binding can
        // overwrite an earlier one, or part of the caller's data.
        for (var i = 0; i < segments.Count - 1; i++)
        {
            if (node[segments[i]] is not JsonObject child)
            {
                child = new JsonObject();
                node[segments[i]] = child;
            }
            node = child;
        }
        // TryParsePointer refuses the root pointer, so segments always holds at least one entry
        // here.
        node[segments[^1]] = value;
    }

    /// <summary>
    /// Component ids must be unique and every child reference must name one in the fragment.
    /// "root" is where the surface starts. Each component is rendered under a single parent
    /// only: a component referenced from two places would be drawn twice.
    /// </summary>
    private static A2uiValidationIssue? CheckTopology(JsonArray components)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < components.Count; index++)
        {
            if (components[index] is not JsonObject component)
                return new A2uiValidationIssue($"/createSurface/components/{index}", "Each component must be an object.");
            if (component["id"] is not JsonValue idNode || !idNode.TryGetValue<string>(out var id) || id.Length == 0)
            {
                // Says what to write instead, with the component's own type filled in.
                var type = component["component"] is JsonValue typeNode && typeNode.TryGetValue<string>(out var typed)
                    ? typed : "component";
                return new A2uiValidationIssue($"/createSurface/components/{index}/id",
                    $"Component {index} ({type}) has no 'id'. Every component needs a unique string id, " +
                    $"e.g. {{\"id\": \"{type.ToLowerInvariant()}1\", \"component\": \"{type}\", …}}; the top one is \"root\".");
            }
            if (!ids.Add(id))
                return new A2uiValidationIssue($"/createSurface/components/{index}/id", $"Duplicate component id '{id}'.");
        }
        if (!ids.Contains("root"))
            return new A2uiValidationIssue("/createSurface/components", "No component has id \"root\"; the surface renders from it.");

        // The first reference owns the child, so a second one can name both places.
        var seen = new Dictionary<string, (string Owner, string Path)>(StringComparer.Ordinal);
        for (var index = 0; index < components.Count; index++)
        {
            // CheckTopology's first loop already guarantees that every entry is an object with a
            // non-empty string id, so these casts hold.
            var component = (JsonObject)components[index]!;
            var id = component["id"]!.GetValue<string>();
            foreach (var (field, child) in ChildReferences(component))
            {
                var path = $"/createSurface/components/{index}{field}";
                if (!ids.Contains(child))
                    return new A2uiValidationIssue(path, $"Child '{child}' is not a component in this surface.");
                // "root" must have no parent; without this check, a reference back to root would
                // form a cycle.
                if (child == "root")
                    return new A2uiValidationIssue(path,
                        $"'{id}' references 'root' at {field[1..]}, but 'root' is the top of the surface and cannot be a child. Point '{id}' at another component.");
                if (seen.TryGetValue(child, out var earlier))
                {
                    var detail = earlier.Owner == id
                        ? $"'{id}' references '{child}' twice ({earlier.Path[1..]} and {field[1..]}). " +
                          "A component is rendered once per reference; list it once."
                        : $"Component '{child}' has two parents: '{earlier.Owner}' ({earlier.Path[1..]}) and '{id}' ({field[1..]}). " +
                          "Each component is rendered under one parent only, so it would show twice; keep one reference and " +
                          "remove the other (a Button's label is its child only, not also a sibling in the Row).";
                    return new A2uiValidationIssue(path, detail);
                }
                // Only the first reference is recorded, because the second one returns at once.
                seen[child] = (id, field);
            }
        }

        return null;
    }

    /// <summary>Every component reference a component makes, with the JSON Pointer naming
    /// where it was found, in field order: single child/trigger/content, then children array
    /// or template componentId, then tabs.</summary>
    private static IEnumerable<(string Field, string Id)> ChildReferences(JsonObject component)
    {
        // The order here fixes which reference counts as first, and so which one is named as the
        // owner in a two-parents message.
        foreach (var field in (string[])["child", "trigger", "content"])
            if (component[field] is JsonValue node && node.TryGetValue<string>(out var id))
                yield return ("/" + field, id);

        switch (component["children"])
        {
            case JsonArray { } list:
                for (var i = 0; i < list.Count; i++)
                    if (list[i] is JsonValue { } node && node.TryGetValue<string>(out var id))
                        yield return ($"/children/{i}", id);
                break;
            case JsonObject { } template:
                if (template["componentId"] is JsonValue { } templateNode && templateNode.TryGetValue<string>(out var templateId))
                    yield return ("/children/componentId", templateId);
                break;
        }

        if (component["tabs"] is JsonArray tabs)
            for (var i = 0; i < tabs.Count; i++)
                if (tabs[i] is JsonObject { } tab && tab["child"] is JsonValue { } node && node.TryGetValue<string>(out var id))
                    yield return ($"/tabs/{i}/child", id);
    }

    // Pointers into the bindings extension the surface carries, for validation messages;
    // "~" and "/" are escaped per RFC 6901 so the pointer names the property exactly.
    private static string BindingsPath(string? pointer)
        => "/createSurface/metadata/extensions/" + BindingsExtension + (pointer is null ? "" : "/" + EscapePointer(pointer));

    private static string EscapePointer(string token)
        => token.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);

    private static string Describe(IReadOnlyList<A2uiValidationIssue> issues)
    {
        var sb = new StringBuilder();
        // At most three issues are quoted; for example, with five issues the text ends "(and 2
        // more)".
        var shown = Math.Min(issues.Count, 3);
        for (var i = 0; i < shown; i++)
        {
            if (i > 0) sb.Append("; ");
            sb.Append(issues[i].Path).Append(": ").Append(issues[i].Message);
        }
        if (issues.Count > shown)
            sb.Append(CultureInfo.InvariantCulture, $" (and {issues.Count - shown} more)");
        return sb.ToString();
    }

    /// <summary>
    /// The text is cut at 120 UTF-16 chars, which can split a surrogate pair; it is only used in
    /// summary text.
    /// </summary>
    private static string Shorten(string json)
        => json.Length <= SummaryValueChars ? json : json[..SummaryValueChars] + "…";

    private static RenderSurfaceResult Invalid(string surfaceId, string path, string message)
    {
        var error = new JsonObject
        {
            ["version"] = "1.0",
            ["error"] = new JsonObject
            {
                ["code"] = "VALIDATION_FAILED",
                ["surfaceId"] = surfaceId,
                ["path"] = path,
                ["message"] = message
            }
        };
        // The summary repeats the error object as text for hosts that only read the summary.
        return new RenderSurfaceResult { IsError = true, Error = error, Summary = error.ToJsonString(ReadableJson) };
    }

    private static RenderSurfaceResult Failure(string surfaceId, string code, string message)
    {
        var error = new JsonObject
        {
            ["version"] = "1.0",
            ["error"] = new JsonObject
            {
                ["code"] = code,
                ["message"] = message,
                ["surfaceId"] = surfaceId
            }
        };
        return new RenderSurfaceResult { IsError = true, Error = error, Summary = error.ToJsonString(ReadableJson) };
    }

    // Shared writer for messages an MCP host or model reads as text; keeps non-ASCII and
    // HTML-ish characters readable instead of escaped.
    private static readonly JsonSerializerOptions ReadableJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private struct DuplicateKeyFrame
    {
        public bool IsObject;
        public JsonElement.ObjectEnumerator Properties;

        public JsonElement.ArrayEnumerator Items;
        public int ItemIndex;

        /// <summary>
        /// Set on a new object frame so the key set of its depth is reset before its first
        /// property: a key seen in one sibling object is a different property in the next.
        /// </summary>
        public bool FreshSeen;

        public string? Name;
        public int Index;

        /// <summary>
        /// Also the factory for the root, so the entry conditions live in one place.
        /// </summary>
        public static DuplicateKeyFrame For(JsonElement element, string? name, int index) =>
            element.ValueKind == JsonValueKind.Object
                ? new DuplicateKeyFrame
                {
                    IsObject = true,
                    Properties = element.EnumerateObject(),
                    FreshSeen = true,
                    Name = name,
                    Index = index
                }
                : new DuplicateKeyFrame
                {
                    Items = element.EnumerateArray(),
                    ItemIndex = -1,
                    Name = name,
                    Index = index
                };
    }

    /// <summary>
    /// Finds the first property name repeated within one object of the fragment, walking it
    /// without recursion, and reports its pointer with a bounded echo of the key.
    /// </summary>
    internal static A2uiValidationIssue? DuplicateKey(JsonElement element, string basePath)
    {
        // Any other value cannot repeat a key; the caller's validation handles a scalar where
        // an object or array is required.
        if (element.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
            return null;

        // One frame per nesting level; the array doubles when the fragment nests deeper.
        var stack = new DuplicateKeyFrame[8];
        var seen = new List<HashSet<string>>();
        var top = 0;
        stack[0] = DuplicateKeyFrame.For(element, null, -1);
        while (top >= 0)
        {
            // The frame is taken by reference so that advancing its enumerator and index updates
            // the copy on the stack; a struct copy would restart the enumeration on every pass.
            ref var frame = ref stack[top];
            JsonElement child;
            string? childName = null;
            var childIndex = -1;

            if (frame.IsObject)
            {
                if (!frame.Properties.MoveNext())
                {
                    top--;
                    continue;
                }

                var property = frame.Properties.Current;
                childName = property.Name;

                // Sets are created lazily, one per depth, the first time an object at that depth
                // yields a property.
                while (seen.Count <= top)
                    seen.Add(new HashSet<string>(StringComparer.Ordinal));

                // The key sets are kept per depth and reused, so a new object at a depth must
                // reset the set it inherits from its previous sibling before checking its first
                // property; without this, "a" in one sibling object would be reported as a
                // duplicate of "a" in the next.
                if (frame.FreshSeen)
                {
                    // A large set is replaced rather than cleared, so its capacity is not kept.
                    if (seen[top].Count > MaxEchoedKeyLength)
                        seen[top] = new HashSet<string>(StringComparer.Ordinal);
                    else
                        seen[top].Clear();
                    frame.FreshSeen = false;
                }

                if (!seen[top].Add(childName))
                {
                    // Only the first 64 characters of the key are echoed, so a request with a very
                    // long key gets a short message back.
                    var echoed = childName.Length > MaxEchoedKeyLength
                        ? childName[..MaxEchoedKeyLength] + "…" : childName;
                    return new A2uiValidationIssue(
                        PointerTo(stack, top, basePath) + "/" + EscapePointer(childName),
                        $"Property '{echoed}' appears more than once in the same object; " +
                        "give each property once.");
                }

                child = property.Value;
            }
            else
            {
                if (!frame.Items.MoveNext())
                {
                    top--;
                    continue;
                }

                childIndex = ++frame.ItemIndex;
                child = frame.Items.Current;
            }

            if (child.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
            {
                // The frame reference above is not used again after the resize, so growing the
                // array here cannot leave a stale reference in use.
                if (++top == stack.Length)
                    Array.Resize(ref stack, stack.Length * 2);
                stack[top] = DuplicateKeyFrame.For(child, childName, childIndex);
            }
        }

        return null;
    }

    private static string PointerTo(DuplicateKeyFrame[] frames, int top, string basePath)
    {
        var path = new StringBuilder(basePath);
        // Level 0 is the fragment itself, already named by basePath, so the pointer starts at
        // level 1. An object member contributes its escaped name and an array item its index, for
        // example "/createSurface/components/3/value".
        for (var level = 1; level <= top; level++)
        {
            path.Append('/');
            if (frames[level].Name is { } name)
                path.Append(EscapePointer(name));
            else
                path.Append(frames[level].Index.ToString(CultureInfo.InvariantCulture));
        }
        return path.ToString();
    }

    /// <summary>
    /// Refuses a fragment whose raw UTF-8 text is larger than <paramref name="maxBytes"/>,
    /// measured on the element's existing buffer before anything is parsed or copied.
    /// </summary>
    internal static A2uiValidationIssue? TooLargeFragment(
        JsonElement element, string path, string what, int maxBytes)
    {
        // The length is read from the raw UTF-8 already held by the element, so an oversized
        // fragment is refused before GetRawText or JsonNode.Parse copies it.
        var length = JsonMarshal.GetRawUtf8Value(element).Length;
        return length <= maxBytes
            ? null
            : new A2uiValidationIssue(path, $"{what} is {length / 1024} KB; the limit is {maxBytes / 1024} KB.");
    }

    /// <summary>
    /// Echoes only a bounded prefix of a duplicated key back to the caller, so the validation
    /// result does not scale with the request it refused.
    /// </summary>
    private const int MaxEchoedKeyLength = 64;

    private sealed record Binding(string Pointer, IReadOnlyList<string> Segments, string Topic, string? JsonPath, bool Wildcard);
}

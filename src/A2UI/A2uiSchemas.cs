using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Json.Pointer;
using Json.Schema;

namespace TalroTix.A2UI;

/// <summary>
/// The A2UI 1.0 wire schemas, compiled for the .NET JSON Schema (2020-12) engine and exposed
/// as the checks the rest of the broker needs.
/// <para>
/// <see cref="ValidateCreateSurface"/> — is this message one a client should act on, and if
/// not, *why*? Errors carry the path to the failing part so an agent or a human can fix the
/// exact field rather than guess. Checking is split by level. First the envelope, so a field
/// the envelope does not define is refused instead of silently dropped. Then, once that part
/// is clean, each component is proven to *be* one that its catalog defines with exactly its
/// approved properties, and against its own schema. A typo'd component reports the components
/// that *do* exist.
/// </para>
/// </summary>
public static class A2uiSchemas
{
    /// <summary>The A2UI protocol version these schemas implement.</summary>
    public const string ProtocolVersion = "1.0";

    /// <summary>The A2UI "basic catalog" — the components a generic renderer understands.</summary>
    public const string BasicCatalogId =
        "https://a2ui.org/specification/v1_0/catalogs/basic/catalog.json";

    /// <summary>
    /// This broker's own catalog.
    /// </summary>
    public const string CalrorelCatalogId =
        "https://calrorel.org/a2ui/catalogs/calrorel/v1/catalog.json";

    // The base the spec's JSON files are published under, and the id of its common types.
    private const string SpecBase = "https://a2ui.org/specification/v1_0/";
    private const string CommonTypesId = "https://a2ui.org/specification/v1_0/common_types.json";

    // The id the bound catalog document is registered under; its $defs forward to the catalog
    // that is being checked against.
    private const string BoundCatalogUri =
        SpecBase + "catalog.json";

    private const string ResourcePrefix = "TalroTix.A2UI.";

    // common_types.json spells identifiers with \p{XID_Start} and \p{XID_Continue}, which .NET's
    // regular expressions do not know. Before the schema is read, that pattern is swapped for
    // one written with the Unicode categories .NET does support.
    private const string XidPattern = @"^[\\p{XID_Start}_][\\p{XID_Continue}]*$";
    private const string DotNetIdentifierPattern =
        @"^[\\p{L}\\p{Nl}_][\\p{L}\\p{Nl}\\p{Mn}\\p{Mc}\\p{Nd}\\p{Pc}]*$";

    // What a List's 'children' takes; also tells CheckBindingSyntax where a template is allowed.
    private const string ChildListHint =
        "an array of component ids, or a template {\"path\", \"componentId\"}";

    // Read once: the schemas and per-property hints are derived on first use.
    private static readonly Lazy<Loaded> State = new(Load);

    /// <summary>
    /// The A2UI <see cref="CalrorelCatalogId"/> catalog, exactly as embedded in this assembly.
    /// </summary>
    public static string CalrorelCatalogJson => State.Value.CalrorelCatalogText;

    /// <summary>Catalogs this library ships a schema for.</summary>
    public static IReadOnlyCollection<string> CatalogIds => State.Value.Catalogs.Keys;

    /// <summary>
    /// The component names a catalog defines.
    /// </summary>
    public static IReadOnlyCollection<string> ComponentNames(string catalogId) =>
        State.Value.Catalogs.TryGetValue(catalogId, out CatalogState catalog)
            ? catalog.ComponentNames
            : [];

    /// <summary>
    /// Resources are named ResourcePrefix plus the file name. A missing one throws at load time
    /// rather than producing an empty schema.
    /// </summary>
    internal static string ReadResource(string fileName)
    {
        Assembly assembly = typeof(A2uiSchemas).Assembly;
        using Stream stream = assembly.GetManifestResourceStream(ResourcePrefix + fileName)
            ?? throw new InvalidOperationException(
                $"Embedded A2UI resource '{fileName}' is missing.");
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Check that <paramref name="message"/> is a well formed A2UI <c>createSurface</c> and
    /// that every one of its components is one that its catalog defines, with exactly the
    /// properties that catalog gives it. Returns the problems as a list that is empty when the
    /// message is standard.
    /// </summary>
    /// <remarks>
    /// Agents write components from memory of other renderers, and several spellings that are
    /// natural there are not A2UI:
    /// <list type="bullet">
    /// <item>properties the component does not take, or required ones left out</item>
    /// <item><c>"path": …</c> where <c>"@path": …</c> is required (the <c>path</c> form
    /// is only valid as a <c>List</c> template, in <c>children</c>)</item>
    /// <item>a <c>Text</c> variant other than <c>body</c> or <c>caption</c></item>
    /// <item>a <c>RealtimeChart</c> with both or neither of <c>value</c> and <c>series</c></item>
    /// </list>
    /// Each is rejected here with the property that was wrong and what the component does
    /// accept. Anything else is reported as the component's schema reports it.
    /// </remarks>
    public static IReadOnlyList<A2uiValidationIssue> ValidateCreateSurface(JsonObject message)
    {
        ArgumentNullException.ThrowIfNull(message);
        Loaded state = State.Value;
        List<A2uiValidationIssue> issues = [];
        // One gate serialises every check: the evaluators and their option registries are shared
        // by all callers, so two messages are never evaluated at the same time.
        lock (state.Gate)
        {
            // 1. The envelope. This runs before, and settles, the nested check below: a value
            // already known to be wrong is not worth elaborating on.
            Collect(state.Envelope.Schema.Evaluate(message, state.Envelope.Options), "", issues);
            // Any envelope error ends the check here. Components are only examined once the
            // envelope is clean, so an agent first gets the outer mistakes and is not also told
            // about their consequences further in.
            if (issues.Count > 0)
            {
                return issues;
            }

            // 2. The components, each against its catalog.
            if (message["createSurface"] is not JsonObject surface ||
                surface["components"] is not JsonArray components)
            {
                return issues;
            }

            string defaultCatalog = (string?)surface["catalogId"] ?? BasicCatalogId;
            for (int i = 0; i < components.Count; i++)
            {
                // Entries that are not objects are skipped. Anything the envelope refuses has
                // already been reported above.
                if (components[i] is not JsonObject component)
                {
                    continue;
                }

                string at = $"/createSurface/components/{i}";
                // A component that names its own catalog is checked against that one.
                string catalogId = component["catalogId"] is JsonValue lit &&
                    lit.TryGetValue(out string? litId) ? litId : defaultCatalog;
                if (!state.Catalogs.TryGetValue(catalogId, out CatalogState? catalog))
                {
                    issues.Add(new A2uiValidationIssue(at + "/catalogId",
                        $"Unknown catalog '{catalogId}'. Use {BasicCatalogId} (the default) " +
                        $"or {CalrorelCatalogId}."));
                    continue;
                }

                // A component without a string id is named by its index, so it can still be
                // pointed at, e.g. "#3".
                string label = component["id"] is JsonValue idValue &&
                    idValue.TryGetValue(out string? id) ? id : $"#{i}";
                string? name = component["component"] is JsonValue typeValue &&
                    typeValue.TryGetValue(out string? n) ? n : null;
                if (name is null)
                {
                    issues.Add(new A2uiValidationIssue(at + "/component",
                        $"Component '{label}' has no 'component' type. Name one from catalog " +
                        $"{catalogId}: {string.Join(", ", catalog.ComponentNames)}."));
                    continue;
                }
                if (!catalog.Components.TryGetValue(name, out JsonSchema? schema))
                {
                    issues.Add(new A2uiValidationIssue(at + "/component",
                        $"Unknown component '{name}' (id '{label}') in catalog {catalogId}. " +
                        $"Components there: {string.Join(", ", catalog.ComponentNames)}."));
                    continue;
                }

                ComponentShape shape = catalog.Shapes[name];
                string describe = $"{name} '{label}'";
                // The common mistakes are told wrong *and told what to write*; only when none
                // of them applies is the component run against its schema.
                A2uiValidationIssue? mistake = CheckShape(component, shape, describe, at) ??
                    CheckBindingSyntax(component, shape, describe, at) ??
                    CheckTextVariant(component, name, describe, at) ??
                    CheckChartSeries(component, name, describe, at);
                if (mistake is not null)
                {
                    issues.Add(mistake);
                    continue;
                }
                // Remember where this component's issues start, so only they are reworded and
                // earlier components' messages are left alone.
                int issueStart = issues.Count;
                Collect(schema.Evaluate(component, catalog.Options), at, issues);
                // Those issues are nested several levels into a component, so each is reworded
                // to name the component and the property it is about.
                for (int k = issueStart; k < issues.Count; k++)
                {
                    issues[k] = issues[k] with
                    {
                        Message = Locate(issues[k], shape, describe, at)
                    };
                }
            }
        }
        return issues;
    }

    // Properties every component may carry, whatever its catalog. CheckShape and
    // CheckBindingSyntax pass over them.
    private static readonly FrozenSet<string> CommonProperties = FrozenSet.ToFrozenSet(
        new[] { "id", "component", "catalogId", "accessibility", "metadata" },
        StringComparer.Ordinal);

    /// <summary>Required properties that are missing and properties the component does not
    /// take, in one issue that lists what the component does take.</summary>
    private static A2uiValidationIssue? CheckShape(
        JsonObject component, ComponentShape shape, string label, string at)
    {
        List<string>? missing = null;
        foreach (string required in shape.Required)
        {
            if (!component.ContainsKey(required))
            {
                missing ??= new List<string>();
                missing.Add(required);
            }
        }

        List<string>? unknown = null;
        foreach (KeyValuePair<string, JsonNode?> property in component)
        {
            string key = property.Key;
            if (!CommonProperties.Contains(key) && !shape.Hints.ContainsKey(key))
            {
                unknown ??= new List<string>();
                unknown.Add(key);
            }
        }

        if (missing is null && unknown is null)
        {
            return null;
        }

        StringBuilder text = new();
        if (missing is not null)
        {
            for (int n = 0; n < missing.Count; n++)
            {
                // Missing properties read as "Row 'r1' requires 'children' (hint); it also
                // requires 'x'", each with its hint when the catalog gives one.
                text.Append(n == 0 ? label + " requires " : "; it also requires ")
                    .Append('\'').Append(missing[n]).Append('\'');
                if (shape.Hints.TryGetValue(missing[n], out string? hint) && hint is not null)
                {
                    text.Append(" (").Append(hint).Append(')');
                }
            }
        }

        if (unknown is not null)
        {
            // When something was also missing, the unknown list continues the same sentence after
            // "; " rather than repeating the label.
            text.Append(missing is null ? label + ": " : "; ");
            for (int p = 0; p < unknown.Count; p++)
            {
                text.Append(p == 0 ? "" : ", ").Append('\'').Append(unknown[p]).Append('\'');
            }
            text.Append(unknown.Count == 1 ? " is" : " are")
                .Append(" not allowed on ").Append(shape.Name)
                .Append(" (").Append(shape.Name).Append(" takes: ")
                .Append(string.Join(", ", shape.Properties)).Append(')');

            // The catalog is asked whether the component has 'child' or 'children', so the advice
            // fits the component rather than its name.
            if (unknown.Contains("children") && shape.Hints.ContainsKey("child"))
            {
                text.Append(". A ").Append(shape.Name)
                    .Append(" has one child; to show several, put them in a Column and make that the child");
            }
            else if (unknown.Contains("child") && shape.Hints.ContainsKey("children"))
            {
                text.Append(". A ").Append(shape.Name).Append(" lists its children in 'children'");
            }

            if (shape.Name == "RealtimeChart" &&
                unknown.Exists(k => k is "values" or "datasets" or "lines" or "data"))
            {
                text.Append(". For several lines in one chart use 'series': [{\"label\": \"Main\", \"value\": {\"@path\": \"/main\"}}, …], one entry per line");
            }

            if (unknown.Exists(k => k is "title" or "name" or "caption" or "header") &&
                shape.Hints.ContainsKey("label"))
            {
                text.Append(". Put the caption in 'label'");
            }
        }

        text.Append('.');
        // The issue points at the first unknown property if there is one, otherwise at the first
        // missing one. At least one list is non-null by this point, so the null-forgiving access
        // holds.
        string path = at + "/" + (unknown?[0] ?? missing![0]);
        return new A2uiValidationIssue(path, text.ToString());
    }

    /// <summary>A Text only has the variants "body" and "caption".</summary>
    private static A2uiValidationIssue? CheckTextVariant(
        JsonObject component, string name, string label, string at)
    {
        if (name != "Text" ||
            component["variant"] is not JsonValue value ||
            !value.TryGetValue(out string? variant) ||
            variant is "body" or "caption")
        {
            return null;
        }

        return new A2uiValidationIssue(at + "/variant",
            label + ", 'variant': " + Quote(variant) +
            " is not a Text variant; use \"body\" or \"caption\" (body is the default). " +
            "There is no heading variant: the surface's title is its heading, and a Calrorel " +
            "component's 'label' captions it.");
    }

    /// <summary>A RealtimeChart takes exactly one of 'value' and 'series'.</summary>
    private static A2uiValidationIssue? CheckChartSeries(
        JsonObject component, string name, string label, string at)
    {
        if (name != "RealtimeChart")
        {
            return null;
        }

        bool hasValue = component.ContainsKey("value");
        bool hasSeries = component.ContainsKey("series");
        if (hasValue && hasSeries)
        {
            return new A2uiValidationIssue(at + "/series",
                label + " has both 'value' and 'series'; give one. Move the single value into " +
                "series as another {\"label\", \"value\"} entry, or drop series.");
        }
        if (!hasValue && !hasSeries)
        {
            return new A2uiValidationIssue(at + "/value",
                label + " requires 'value' (a number or {\"@path\": …}) for one line, or " +
                "'series' ([{\"label\": …, \"value\": {\"@path\": …}}, …]) for several lines.");
        }
        return null;
    }

    /// <summary>The first binding in the component written with the wrong path key.</summary>
    private static A2uiValidationIssue? CheckBindingSyntax(
        JsonObject component, ComponentShape shape, string label, string at)
    {
        foreach (KeyValuePair<string, JsonNode?> property in component)
        {
            string key = property.Key;
            JsonNode? value = property.Value;
            if (CommonProperties.Contains(key) || value is null)
            {
                continue;
            }

            // Only a property whose hint is exactly ChildListHint, a 'children' of type ChildList,
            // may hold a template. Comparing the hint string ties this to the Hint switch below.
            bool isTemplateSlot = shape.Hints.TryGetValue(key, out string? hint) &&
                hint == ChildListHint;
            A2uiValidationIssue? mistake = FindBindingMistake(
                value, isTemplateSlot, at + "/" + key, label + ", '" + key + "'");
            if (mistake is not null)
            {
                return mistake;
            }
        }
        return null;
    }

    /// <summary>A value binding is <c>{"@path": …}</c>; only a List template in
    /// <c>children</c> is <c>{"path": …, "componentId": …}</c>.</summary>
    private static A2uiValidationIssue? FindBindingMistake(
        JsonNode node, bool isTemplateSlot, string path, string where)
    {
        if (node is JsonArray array)
        {
            for (int i = 0; i < array.Count; i++)
            {
                JsonNode? item = array[i];
                if (item is null)
                {
                    continue;
                }
                // Array items are never template slots. A template is the whole 'children' value,
                // never an element of it, so the flag is dropped when recursing.
                A2uiValidationIssue? mistake = FindBindingMistake(item, false, $"{path}/{i}", where);
                if (mistake is not null)
                {
                    return mistake;
                }
            }
            return null;
        }

        if (node is not JsonObject obj)
        {
            return null;
        }

        string? plainPath = obj["path"] is JsonValue plainValue &&
            plainValue.TryGetValue(out string? plain) ? plain : null;
        string? atPath = obj["@path"] is JsonValue atValue &&
            atValue.TryGetValue(out string? bound) ? bound : null;
        string? componentId = obj["componentId"] is JsonValue idValue &&
            idValue.TryGetValue(out string? id) ? id : null;

        // A template written with "@path" instead of "path" is caught only in a template slot and
        // only when "componentId" is also there. The message echoes the agent's own values back in
        // the corrected form.
        if (isTemplateSlot && atPath is not null && componentId is not null && plainPath is null)
        {
            return new A2uiValidationIssue(path,
                $"{where}: a List template is {{\"path\": {Quote(atPath)}, \"componentId\": {Quote(componentId)}}} " +
                "(\"path\", no @). The @ belongs only on value bindings such as {\"@path\": \"value\"}.");
        }

        // Outside a template slot, a bare "path" with no "@path" is the common mistake. The extra
        // sentence about templates is added only when a componentId shows the agent meant a
        // template.
        if (!isTemplateSlot && plainPath is not null && atPath is null)
        {
            string template = componentId is null
                ? ""
                : " A {\"path\", \"componentId\"} template only goes in a List's 'children'.";
            return new A2uiValidationIssue(path,
                where + ": write the binding as {\"@path\": " + Quote(plainPath) +
                "} (with the @). \"path\" without the @ is only for a List template in 'children'." +
                template);
        }

        // The object itself is fine, so its members are searched in turn. Depth-first, the first
        // mistake found is the one returned.
        foreach (KeyValuePair<string, JsonNode?> property in obj)
        {
            if (property.Value is null)
            {
                continue;
            }
            A2uiValidationIssue? mistake = FindBindingMistake(
                property.Value, false, path + "/" + property.Key, where);
            if (mistake is not null)
            {
                return mistake;
            }
        }
        return null;
    }

    /// <summary>
    /// Backslashes are escaped before quotes. The other order would double the backslashes just
    /// added in front of quotes.
    /// </summary>
    private static string Quote(string text) =>
        "\"" + text.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";

    /// <summary>Rewords a schema issue inside a component to name the component, the property
    /// it is about and, where known, what that property takes.</summary>
    private static string Locate(
        A2uiValidationIssue issue, ComponentShape shape, string label, string at)
    {
        // Strip the component's own path plus its slash. With at "/createSurface/components/2" and
        // issue path "/createSurface/components/2/label/@path", rest is "label/@path". An issue on
        // the component itself leaves rest empty.
        string rest = issue.Path.Length > at.Length ? issue.Path.Substring(at.Length + 1) : "";
        if (rest.Length == 0)
        {
            return label + ": " + issue.Message;
        }

        int slash = rest.IndexOf('/', StringComparison.Ordinal);
        // The first segment is the property the hint is looked up by. For "label/@path" the
        // property is "label" and the remainder, " at /@path", is kept so the exact place is still
        // given.
        string property = slash < 0 ? rest : rest.Substring(0, slash);
        string hint = shape.Hints.TryGetValue(property, out string? text) && text is not null
            ? " (" + text + ")"
            : "";
        string within = slash < 0 ? "" : " at " + rest.Substring(slash);
        return $"{label}, '{property}'{hint}{within}: {issue.Message}";
    }

    /// <summary>The failing places of <paramref name="results"/>, one issue per instance path,
    /// deepest first.</summary>
    private static void Collect(
        EvaluationResults results, string prefix, List<A2uiValidationIssue> issues)
    {
        if (results.IsValid)
        {
            return;
        }

        List<A2uiValidationIssue> all = [];
        Walk(results, prefix, all);

        // A "false schema" error only says a property is not allowed; prefer any real reason.
        List<A2uiValidationIssue> reasons = all.FindAll(
            i => !i.Message.Contains("false schema", StringComparison.OrdinalIgnoreCase));
        List<A2uiValidationIssue> shown = reasons.Count > 0
            ? reasons
            : all.ConvertAll(i => i with
            {
                Message = "Not a property of this component (A2UI components allow only the properties their catalog defines)."
            });

        // Messages are grouped by instance path and de-duplicated, so one location yields one
        // issue with its distinct reasons joined by " / ".
        Dictionary<string, List<string>> byPath = new(StringComparer.Ordinal);
        foreach (A2uiValidationIssue issue in shown)
        {
            if (!byPath.TryGetValue(issue.Path, out List<string>? messages))
            {
                byPath[issue.Path] = messages = [];
            }
            if (!messages.Contains(issue.Message))
            {
                messages.Add(issue.Message);
            }
        }

        List<string> paths = new(byPath.Keys);
        // Deeper paths, those with more '/', come first, so the most specific failure leads.
        // List.Sort is not stable, so paths of equal depth keep no particular order.
        paths.Sort((a, b) => b.Count(c => c == '/').CompareTo(a.Count(c => c == '/')));
        foreach (string path in paths)
        {
            issues.Add(new A2uiValidationIssue(path, string.Join(" / ", byPath[path])));
        }

        // An invalid result that yielded no located errors still produces one issue, at "/" for
        // the envelope or at the component's path.
        if (paths.Count == 0)
        {
            issues.Add(new A2uiValidationIssue(prefix.Length == 0 ? "/" : prefix,
                "Does not match the A2UI 1.0 schema."));
        }
    }

    private static void Walk(
        EvaluationResults node, string prefix, List<A2uiValidationIssue> issues)
    {
        if (node.HasErrors)
        {
            // InstanceLocation is a JSON Pointer relative to the evaluated value. Prefixing the
            // component path makes it absolute within the message, e.g.
            // "/createSurface/components/0" + "/label".
            string location = node.InstanceLocation.ToString();
            foreach (KeyValuePair<string, string> error in node.Errors!)
            {
                issues.Add(new A2uiValidationIssue(prefix + location, error.Value));
            }
        }

        // Only failing details are walked. Valid branches of an allOf or anyOf would add nothing
        // but noise.
        if (!node.HasDetails)
        {
            return;
        }

        foreach (EvaluationResults detail in node.Details)
        {
            if (!detail.IsValid)
            {
                Walk(detail, prefix, issues);
            }
        }
    }

    /// <summary>The properties <c>definition</c> adds, the <c>"required"</c> of every branch it
    /// carries, and a hint for each property, following <c>$ref</c>s and <c>allOf</c>
    /// branches.</summary>
    private static ComponentShape BuildShape(
        string name, JsonObject? definition, JsonObject? localDefs, JsonObject? commonDefs)
    {
        List<string> properties = [];
        List<string> required = [];
        Dictionary<string, string?> hints = new(StringComparer.Ordinal);
        Advance(definition);
        return new ComponentShape(name, properties, required,
            hints.ToFrozenDictionary(StringComparer.Ordinal));

        void Advance(JsonObject? part)
        {
            if (part is null)
            {
                return;
            }

            // A $ref is followed before the part's own properties, so referenced properties are
            // recorded first. The hints.ContainsKey check then keeps the first definition of a
            // property and its hint when a later branch repeats it.
            if (part["$ref"] is JsonValue reference && reference.TryGetValue(out string? pointer))
            {
                Advance(Resolve(pointer, localDefs, commonDefs));
            }

            if (part["properties"] is JsonObject partProperties)
            {
                foreach (KeyValuePair<string, JsonNode?> property in partProperties)
                {
                    string key = property.Key;
                    JsonNode? schema = property.Value;
                    // 'component' is left out because it is the type discriminator, already
                    // handled as a common property and by the catalog lookup.
                    if (key == "component" || hints.ContainsKey(key))
                    {
                        continue;
                    }
                    properties.Add(key);
                    hints[key] = Hint(schema as JsonObject, localDefs, commonDefs);
                }
            }

            if (part["required"] is JsonArray partRequired)
            {
                foreach (JsonNode? one in partRequired)
                {
                    // Required names are de-duplicated across branches, and 'component' is
                    // excluded for the same reason as above.
                    if (one is JsonValue value && value.TryGetValue(out string? key) &&
                        key != "component" && !required.Contains(key))
                    {
                        required.Add(key);
                    }
                }
            }

            if (part["allOf"] is JsonArray branches)
            {
                foreach (JsonNode? branch in branches)
                {
                    Advance(branch as JsonObject);
                }
            }
        }
    }

    private static JsonObject? Resolve(
        string reference, JsonObject localDefs, JsonObject commonDefs)
    {
        // Only "$defs" references resolve. A pointer starting with "#/$defs/" is local to the
        // catalog, and any other prefix is looked up in common_types. For example,
        // "common_types.json#/$defs/DynamicString" gives commonDefs["DynamicString"]. Anything
        // else yields null, so that branch contributes nothing.
        int at = reference.IndexOf("#/$defs/", StringComparison.Ordinal);
        if (at < 0)
        {
            return null;
        }
        JsonObject? defs = at == 0 ? localDefs : commonDefs;
        // Either defs object may be null, for example when common_types has no $defs. The lookup
        // then yields null rather than throwing.
        return defs?[reference[(at + "#/$defs/".Length) ..]] as JsonObject;
    }

    /// <summary>The one-line form an agent must write for <paramref name="schema"/>'s property,
    /// when it is one of the dynamic-value vocabularies everything binds with; otherwise what
    /// the schema itself says can go there.</summary>
    private static string? Hint(
        JsonObject? schema, JsonObject localDefs, JsonObject commonDefs)
    {
        if (schema is null)
        {
            return null;
        }

        // A reference is named by the last segment of its pointer.
        if (schema["$ref"] is JsonValue referenceNode &&
            referenceNode.TryGetValue(out string? reference))
        {
            // The type is named by the pointer's last segment: "…#/$defs/DynamicNumber" gives
            // "DynamicNumber". The names in the switch are the spec's shared types, and any other
            // reference is resolved and described from its own schema.
            string name = reference[(reference.LastIndexOf('/') + 1) ..];
            return name switch
            {
                "Child" => "a single component id",
                "ChildList" => ChildListHint,
                "DynamicString" => "a string or {\"@path\": …}",
                "DynamicNumber" => "a number or {\"@path\": …}",
                "DynamicBoolean" => "a boolean or {\"@path\": …}",
                "DynamicValue" => "any JSON value or {\"@path\": …}",
                "DynamicStringList" => "an array of strings or {\"@path\": …}",
                "Action" => """{"event": {"name": …, "context"?: {…}}}""",
                "Weight" => null,
                _ => Hint(Resolve(reference, localDefs, commonDefs), localDefs, commonDefs)
            };
        }

        // An enum names its choices.
        if (schema["enum"] is JsonArray choices)
        {
            // The enum choices are shown in JSON form as the schema lists them.
            return "one of: " + string.Join(", ", choices.Select(v => v?.ToString()));
        }

        string? type = schema["type"] is JsonValue t && t.TryGetValue(out string? tv) ? tv : null;
        JsonObject? items = schema["items"] as JsonObject;
        if (items?["$ref"] is JsonValue itemsRef && itemsRef.TryGetValue(out string? itemsPath))
        {
            items = Resolve(itemsPath, localDefs, commonDefs);
        }
        // An array whose items, directly or through a $ref, are objects with properties is
        // described by their keys, e.g. an array of {"label", "value"}.
        if (type == "array" && items?["properties"] is JsonObject itemProperties)
        {
            return "an array of {" + string.Join(", ", itemProperties.Select(p => "\"" + p.Key + "\"")) + "}";
        }
        return type switch
        {
            "array" or "object" or "integer" => "an " + type,
            null => null,
            _ => $"a {type}"
        };
    }

    /// <summary>Options with common_types.json and the bound catalog document registered, so
    /// that the spec's references resolve.</summary>
    private static EvaluationOptions NewOptions(string commonTypesText, string boundCatalogText)
    {
        // Hierarchical output keeps nested results, so Walk can reach every failing location.
        EvaluationOptions options = new()
        {
            // Nested results, so Walk can reach every failing location.
            OutputFormat = OutputFormat.Hierarchical,
            AllowReferencesIntoUnknownKeywords = true
        };
        options.SchemaRegistry.Register(JsonSchema.FromText(commonTypesText));
        options.SchemaRegistry.Register(JsonSchema.FromText(boundCatalogText));
        return options;
    }

    private static Loaded Load()
    {
        // The identifier pattern is replaced in the raw text before any parse, because the schema
        // engine would reject \p{XID_…}. The match is ordinal and exact, so any other spelling of
        // the pattern is left as it is.
        string commonTypes = ReadResource("common_types.json")
            .Replace(XidPattern, DotNetIdentifierPattern, StringComparison.Ordinal);
        string envelope = ReadResource("agent_to_renderer.json");
        string basicCatalog = ReadResource("basic_catalog.json");
        string calrorelCatalog = ReadResource("calrorel_catalog.json");

        // The envelope does not look into components: for it, any object is a component.
        EvaluationOptions options = NewOptions(commonTypes, $$"""
            { "$schema": "https://json-schema.org/draft/2020-12/schema",
              "$id": "{{BoundCatalogUri}}",
              "$defs": { "anyComponent": { "type": "object", "additionalProperties": true },
                         "anyFunction": true } }
            """);

        // The envelope is registered with its own options so its references to itself resolve.
        JsonSchema shapes = JsonSchema.FromText(envelope);
        options.SchemaRegistry.Register(shapes);

        // Both catalogs are built inside Load, so the first call pays for all of them. Since the
        // Lazy above caches a failure, a bad embedded resource keeps throwing on every later use.
        Dictionary<string, CatalogState> catalogs = new(StringComparer.Ordinal)
        {
            [BasicCatalogId] = LoadCatalog(commonTypes, basicCatalog, BasicCatalogId),
            [CalrorelCatalogId] = LoadCatalog(commonTypes, calrorelCatalog, CalrorelCatalogId),
        };

        return new Loaded
        {
            Gate = new object(),
            Envelope = new Evaluator(shapes, options),
            Catalogs = catalogs.ToFrozenDictionary(StringComparer.Ordinal),
            CalrorelCatalogText = calrorelCatalog
        };
    }

    /// <summary>
    /// One catalog: its options, with common_types.json and the bound catalog registered, one
    /// schema per component, and the shape each component's checks are worded from.
    /// </summary>
    private static CatalogState LoadCatalog(
        string commonTypesText, string catalogText, string catalogId)
    {
        // Each catalog gets its own options and a bound document under the same BoundCatalogUri.
        // The spec's references to the bound catalog therefore land on this catalog's anyComponent
        // and anyFunction.
        string bound = $$"""
            { "$schema": "https://json-schema.org/draft/2020-12/schema",
              "$id": "{{BoundCatalogUri}}",
              "$defs": { "anyComponent": { "$ref": "{{catalogId}}#/$defs/anyComponent" },
                         "anyFunction": { "$ref": "{{catalogId}}#/$defs/anyFunction" } } }
            """;
        EvaluationOptions options = NewOptions(commonTypesText, bound);
        JsonSchema schema = JsonSchema.FromText(catalogText);
        options.SchemaRegistry.Register(schema);
        JsonSchema common = JsonSchema.FromText(commonTypesText);
        // The catalog's relative references to common_types.json resolve beside the catalog.
        options.SchemaRegistry.Register(new Uri(new Uri(catalogId), "common_types.json"), common);

        List<string> names = [];
        Dictionary<string, ComponentShape> shapes = new(StringComparer.Ordinal);

        // Each component's shape, read straight from the catalog's JSON.
        JsonNode? catalogDocument = JsonNode.Parse(catalogText);
        JsonObject? commonDefs = JsonNode.Parse(commonTypesText)?["$defs"] as JsonObject;
        JsonObject? componentsNode = catalogDocument?["components"] as JsonObject;
        if (componentsNode is not null)
        {
            foreach (KeyValuePair<string, JsonNode?> pair in componentsNode)
            {
                string component = pair.Key;
                JsonNode? definition = pair.Value;
                names.Add(component);
                // Each shape is built from the raw JSON, with the catalog's $defs for local
                // references and common_types' $defs for the rest. catalogDocument is non-null
                // here because componentsNode came from it.
                shapes[component] = BuildShape(component, definition as JsonObject,
                    catalogDocument!["$defs"] as JsonObject, commonDefs);
            }
        }
        Dictionary<string, JsonSchema> schemas = new(StringComparer.Ordinal);
        foreach (string component in names)
        {
            // One schema per component, under its own $id: the common component properties
            // plus the catalog's definition, closed with unevaluatedProperties.
            string id = $"urn:calrorel:a2ui:component:{Uri.EscapeDataString(catalogId)}:{component}";
            // unevaluatedProperties, unlike additionalProperties, sees through the allOf. A
            // property known to neither the common part nor the catalog's definition is refused.
            // The third branch keeps "Surface" from passing as a component.
            schemas[component] = JsonSchema.FromText($$"""
                { "$schema": "https://json-schema.org/draft/2020-12/schema",
                  "$id": "{{id}}",
                  "allOf": [
                    { "$ref": "{{CommonTypesId}}#/$defs/ComponentCommon" },
                    { "$ref": "{{catalogId}}#/components/{{component}}" },
                    { "type": "object", "properties": { "component": { "not": { "const": "Surface" } } } }
                  ],
                  "unevaluatedProperties": false }
                """);
        }

        return new CatalogState(
            options,
            schemas.ToFrozenDictionary(StringComparer.Ordinal),
            shapes.ToFrozenDictionary(StringComparer.Ordinal),
            names);
    }

    private sealed record Evaluator(JsonSchema Schema, EvaluationOptions Options);

    /// <summary>One catalog, prepared: <see cref="Components"/> is the checks themselves,
    /// <see cref="Shapes"/> what the errors are worded from, and <see cref="ComponentNames"/>
    /// is <c>ComponentNames</c>' answer without recomputing it on every message.</summary>
    private sealed record CatalogState(
        EvaluationOptions Options,
        FrozenDictionary<string, JsonSchema> Components,
        FrozenDictionary<string, ComponentShape> Shapes,
        IReadOnlyCollection<string> ComponentNames);

    private sealed class Loaded
    {
        public required object Gate { get; init; }
        public required Evaluator Envelope { get; init; }
        public required FrozenDictionary<string, CatalogState> Catalogs { get; init; }
        public required string CalrorelCatalogText { get; init; }
    }

    /// <summary>One component's JSON shape, enough to tell an unknown property from a known
    /// one, and to say what the property wants when an agent gets it wrong. <paramref
    /// name="Name"/> is the component as the catalog spells it, so errors can say which object
    /// refused the property.</summary>
    private sealed record ComponentShape(
        string Name,
        IReadOnlyList<string> Properties,
        IReadOnlyList<string> Required,
        FrozenDictionary<string, string?> Hints);
}

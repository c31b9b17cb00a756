/*
 * Turns a panel definition into three compact JSON envelopes joined by newlines: a flat component
 * list, the data bindings grouped by component, and a render start that names the root. Compile
 * drives the three builders in that fixed order and collects every warning in one shared list. It
 * also counts model bindings that could not be resolved through a shared counter passed by
 * reference. Event handlers are written twice, once as a long-form handler array and once as short
 * per-event action props. SVG markup props are cleaned and string literals for known numeric keys
 * become JSON numbers before serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TalroTix.Visus;

/// <summary>
/// Compiles a <see cref="PanelDefinition"/> into an A2UI envelope JSON.
///
/// Output format is a sequential sequence of JSON objects, one per line:
///   1. <c>surfaceUpdate</c>       — full component list (flat, with id/type/props/children)
///   2. <c>dataModelUpdate</c>     — data bindings per component
///   3. <c>beginRendering</c>      — panel root is now visible
/// </summary>
public static class A2UICompiler
{
    public static (string Envelope, List<string> Warnings, int UnresolvedModelBindings) Compile(PanelDefinition panel)
    {
        // A null panel fails at once, before any builder runs, so no partial output or warnings
        // come back.
        if (panel == null) throw new ArgumentNullException(nameof(panel));

        // Every builder adds to this one list, so warnings appear in build order: component and
        // SVG warnings first, then binding warnings.
        var warnings = new List<string>();
        // Only BuildBindingEntry increments this, once for each model binding whose reference did
        // not resolve; topic and query bindings never change it.
        int unresolvedModelBindings = 0;

        // Each builder returns one unindented JSON object, and AppendLine puts one per line in the
        // surfaceUpdate, dataModelUpdate, beginRendering order.
        var sb = new StringBuilder();

        // 1) surfaceUpdate — full component list
        sb.AppendLine(BuildSurfaceUpdate(panel, warnings));

        // 2) dataModelUpdate — bindings
        sb.AppendLine(BuildDataModelUpdate(panel, warnings, ref unresolvedModelBindings));

        // 3) beginRendering
        sb.AppendLine(BuildBeginRendering(panel));

        // TrimEnd drops the newline left by the last AppendLine, so the envelope ends with the
        // closing brace of beginRendering.
        return (sb.ToString().TrimEnd(), warnings, unresolvedModelBindings);
    }

    public static bool HasModelBindings(PanelDefinition panel)
    {
        // A null panel counts as having no model bindings rather than throwing, unlike Compile.
        if (panel == null) return false;
        // The == true comparison turns a null Components list into false; each component's
        // Bindings list is read without a null check.
        return panel.Components?.Any(c =>
            c.Bindings.Any(b => b.Source == BindSource.Model)) == true;
    }

    // ─── surfaceUpdate ──────────────────────────────────────────────

    private static string BuildSurfaceUpdate(PanelDefinition panel, List<string> warnings)
    {
        // The root id is built the same way in BuildComponent and BuildBeginRendering; for a panel
        // named "main" all three give "main-root", and they must stay in step.
        var rootId = panel.Name + "-root";
        // Only components whose ParentId is null are listed as root children; nested components
        // are reached through their parent's own children list.
        var rootComp = new A2UIComponent
        {
            Id = rootId,
            Type = "panel",
            Props = BuildRootProps(panel),
            Children = new A2UIChildren
            {
                ExplicitList = panel.Components
                    .Where(c => c.ParentId == null)
                    .Select(c => c.Id)
                    .ToList()
            }
        };

        // The list holds object so the serializer writes each entry by its runtime type.
        var components = new List<object>();
        // The synthetic root always comes first, followed by every component in definition order,
        // whatever its nesting depth.
        components.Add(rootComp);

        foreach (var comp in panel.Components)
        {
            // Nested components are emitted flat here too; parent and child links travel only
            // through parentId and the children lists.
            var a2uiComp = BuildComponent(comp, panel, warnings);
            components.Add(a2uiComp);
        }

        var envelope = new
        {
            surfaceUpdate = new
            {
                surfaceId = panel.Name,
                components
            }
        };

        // Named properties of A2UIComponent are camel-cased by the shared options, and null
        // members such as a missing children list are left out.
        return Serialize(envelope);
    }

    private static Dictionary<string, object> BuildRootProps(PanelDefinition panel)
    {
        // Each prop is added only when set, so an empty panel gives an empty props object rather
        // than null fields.
        var props = new Dictionary<string, object>();
        if (!string.IsNullOrEmpty(panel.Title)) props["title"] = panel.Title;
        if (!string.IsNullOrEmpty(panel.Layout)) props["layout"] = panel.Layout;
        if (panel.Columns.HasValue) props["columns"] = panel.Columns.Value;
        if (panel.Rows.HasValue) props["rows"] = panel.Rows.Value;
        if (!string.IsNullOrEmpty(panel.Theme))
        {
            // The theme is matched without regard to case: "Dark" is written as "dark", while any
            // value other than light or dark is dropped with no warning.
            var themeLower = panel.Theme.ToLowerInvariant();
            if (themeLower == "light" || themeLower == "dark")
                props["theme"] = themeLower;
        }
        return props;
    }

    private static A2UIComponent BuildComponent(ComponentDefinition comp, PanelDefinition panel, List<string> warnings)
    {
        // A component with no type becomes a "card", and one with a null or empty ParentId is
        // attached to the panel root.
        var a2uiComp = new A2UIComponent
        {
            Id = comp.Id,
            Type = comp.Type ?? "card",
            ParentId = string.IsNullOrEmpty(comp.ParentId) ? panel.Name + "-root" : comp.ParentId,
            Props = BuildComponentProps(comp, warnings),
            Children = comp.Children.Count > 0
                ? new A2UIChildren { ExplicitList = comp.Children.Select(c => c.Id).ToList() }
                : null
        };

        // Style props for grid placement
        if (comp.Column.HasValue) a2uiComp.Props["column"] = comp.Column.Value;
        // These grid props are written after the authored props, so they replace an authored prop
        // with the same key.
        if (comp.Row.HasValue) a2uiComp.Props["row"] = comp.Row.Value;
        if (comp.ColSpan.HasValue) a2uiComp.Props["colSpan"] = comp.ColSpan.Value;
        if (comp.RowSpan.HasValue) a2uiComp.Props["rowSpan"] = comp.RowSpan.Value;

        // Interaction scope/deny metadata
        if (comp.Interact.Scope != InteractScope.None)
        {
            // Interaction metadata appears only when a scope other than None is set; the deny mode
            // is written only inside it.
            a2uiComp.Props["interact"] = BuildInteractMeta(comp);
        }

        // Thresholds
        if (comp.Thresholds.Count > 0)
        {
            // Each threshold always carries its value; color and label are added only when they
            // are non-empty.
            a2uiComp.Props["thresholds"] = comp.Thresholds.Select(t =>
            {
                var obj = new Dictionary<string, object>
                {
                    ["value"] = t.Value
                };
                if (!string.IsNullOrEmpty(t.Color)) obj["color"] = t.Color;
                if (!string.IsNullOrEmpty(t.Label)) obj["label"] = t.Label;
                return obj;
            }).ToList();
        }

        // Full event handlers
        var eventHandlerList = BuildEventHandlersList(comp.EventHandlers);
        // The long-form array is attached only when at least one handler produced an entry, so
        // components without handlers omit the field.
        if (eventHandlerList.Count > 0)
        {
            a2uiComp.EventHandlers = eventHandlerList;
        }

        // Event actions — resolve action kinds to concrete shapes
        foreach (var handler in comp.EventHandlers)
        {
            // Each handler also becomes a short prop keyed by event name; two handlers that map to
            // the same key leave only the later one's actions.
            var eventKey = MapEventKey(handler.Event);
            // Returns null when the handler has no actions or its only action is of an unknown
            // kind, and then no prop is written.
            var actionObj = BuildActionObject(handler.Actions);
            if (actionObj != null)
            {
                a2uiComp.Props[eventKey] = actionObj;
            }
        }

        return a2uiComp;
    }

    private static Dictionary<string, object> BuildComponentProps(ComponentDefinition comp, List<string> warnings)
    {
        // Builds a new dictionary rather than reusing comp.Props, so sanitizing and coercion leave
        // the definition's own values as they were.
        var props = new Dictionary<string, object>();
        // The svg type check ignores case; for every other component type, inline and source props
        // go through coercion like any other prop.
        var isSvg = string.Equals(comp.Type, "svg", StringComparison.OrdinalIgnoreCase);

        foreach (var kv in comp.Props)
        {
            // SVG source markup is sanitized at compile time: scripts,
            // event-handler attributes and external references are removed
            // here rather than rejected later.
            if (isSvg && kv.Value is string markup && IsSvgMarkupProp(kv.Key))
            {
                // Only string values reach the sanitizer; a non-string inline or source value on
                // an SVG component falls through to coercion.
                var cleaned = SanitizeSvgProp(comp, kv.Key, markup, warnings);
                // A null result means the prop was removed, and the sanitizer has already added
                // the warning that says why.
                if (cleaned == null)
                {
                    continue; // could not be recovered as SVG, removed entirely
                }

                props[kv.Key] = cleaned;
                continue;
            }

            // Coerce string-valued numeric/bool literals to real JSON scalars
            // by property key, so a numeric string such as "45" reaches the
            // wire as 45. Only known scalar keys are coerced; other props stay
            // strings. Values with unit suffixes ("200px") or unparsable
            // tokens are left untouched.
            props[kv.Key] = CoercePropValue(kv.Key, kv.Value);
        }

        return props;
    }

    /// <summary>
    /// Props whose value can carry SVG markup and therefore need sanitizing:
    /// the authored <c>inline</c> markup and the <c>source</c> prop.
    /// </summary>
    private static bool IsSvgMarkupProp(string key) =>
        key.Equals("inline", StringComparison.OrdinalIgnoreCase)
        || key.Equals("source", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sanitizes the markup carried by an SVG <c>inline</c> / <c>source</c> prop
    /// and returns a compliant value, or null when the prop should be dropped.
    /// <c>data:</c> URLs are decoded and sanitized; web URLs and bare paths
    /// pass through; other URL schemes are dropped.
    /// </summary>
    private static string SanitizeSvgProp(ComponentDefinition comp, string key, string value, List<string> warnings)
    {
        // Leading whitespace is ignored only when choosing the branch; markup and pass-through
        // values are returned untrimmed.
        var trimmed = value.TrimStart();
        string markup;

        // A value that starts with '<' is taken as inline markup and sanitized as written.
        if (trimmed.StartsWith('<'))
        {
            markup = value;
        }
        else if (trimmed.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            // Only image/svg+xml data URLs decode; any other media type, or a bad base64 payload,
            // yields null.
            markup = DecodeSvgDataUrl(trimmed);
            if (markup == null)
            {
                warnings.Add($"Component '{comp.Id}': {key.ToUpperInvariant()} is a data: URL that is not SVG; it was removed.");
                return null;
            }
        }
        else
        {
            // A web URL or a bare path: the renderer loads that asset itself.
            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith('/')
                || !trimmed.Contains(':'))
            {
                return value;
            }

            warnings.Add($"Component '{comp.Id}': {key.ToUpperInvariant()} uses an unsupported URL scheme; it was removed.");
            return null;
        }

        // SvgSanitizer reports the kinds of content it stripped into this list; an empty list
        // means nothing was removed.
        var removed = new List<string>();
        var sanitized = SvgSanitizer.Sanitize(markup, removed);

        if (removed.Count > 0)
        {
            // Distinct keeps the warning short when the same kind of content was removed many
            // times.
            warnings.Add(
                $"Component '{comp.Id}': removed unsafe SVG content from {key.ToUpperInvariant()}: " +
                $"{string.Join(", ", removed.Distinct())}. Keep SVG to shapes, text, <style> and local url(#id) references.");
        }

        // Decoded data URLs are returned as sanitized markup, not re-encoded, so the prop value
        // changes form from URL to markup.
        return sanitized;
    }

    /// <summary>
    /// Decodes an SVG data URL back to its markup, handling both the
    /// <c>;base64</c> transport encoding and percent-encoded plain form.
    /// Returns null when the URL does not carry SVG.
    /// </summary>
    private static string DecodeSvgDataUrl(string dataUrl)
    {
        // The header ends at the first comma; a URL with no comma has no payload and is rejected.
        var comma = dataUrl.IndexOf(',');
        if (comma < 0) return null;

        var header = dataUrl.Substring(0, comma);
        // The media-type check ignores case but matches only a prefix, so parameters such as
        // ";charset=utf-8" after it are accepted.
        if (!header.StartsWith("data:image/svg+xml", StringComparison.OrdinalIgnoreCase)) return null;

        var payload = dataUrl.Substring(comma + 1);

        try
        {
            // A header ending in ";base64" is base64-decoded as UTF-8; anything else is
            // percent-decoded, so "data:image/svg+xml,<svg/>" gives "<svg/>".
            return header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
                ? Encoding.UTF8.GetString(Convert.FromBase64String(payload))
                : Uri.UnescapeDataString(payload);
        }
        catch (FormatException)
        {
            // Convert.FromBase64String throws FormatException for malformed input; the caller
            // treats the resulting null like a non-SVG URL.
            return null;
        }
    }

    /// <summary>
    /// Key-typed literal coercion: numeric-expecting keys get a real number,
    /// the boolean <c>markdown</c> prop gets a real boolean.
    /// </summary>
    private static object CoercePropValue(string key, object value)
    {
        // Numbers, booleans and objects already typed by the parser are kept as they are; only
        // strings are candidates for coercion.
        if (value is not string s)
            return value; // not a string literal: leave as-is

        // Boolean props expected as real JSON booleans.
        if (key == "markdown" && bool.TryParse(s, out var markdownBool))
            return markdownBool;

        // Keys match with case: "width" is coerced, but "Width" stays a string.
        switch (key)
        {
            case "min":
            case "max":
            case "decimals":
            case "rotation":
            case "opacity":
            case "width":
            case "height":
            case "zIndex":
            case "zoom":
            case "yMin":
            case "yMax":
            case "centerLat":
            case "centerLon":
            case "await_timeout":
            case "x":
            case "y":
            {
                // Parsing uses the invariant culture, so "0.5" is read with a dot as the decimal
                // mark on any machine; the Float style also accepts exponents such as "1e3".
                if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var num))
                {
                    // Whole values within int range become int: "45" gives 45, "1e3" gives 1000,
                    // and "0.5" stays the double 0.5.
                    return num == Math.Truncate(num) && num >= int.MinValue && num <= int.MaxValue
                        ? (object)(int)num
                        : num;
                }
                // Unparsable text such as "200px" or "auto" keeps its original string.
                return value;
            }
            default:
                return value;
        }
    }

    private static Dictionary<string, object> BuildInteractMeta(ComponentDefinition comp)
    {
        // Enum names are lowercased, so a scope named Groups would go out as "groups".
        var meta = new Dictionary<string, object>
        {
            ["scope"] = comp.Interact.Scope.ToString().ToLowerInvariant(),
            ["denyMode"] = comp.DenyMode.ToString().ToLowerInvariant()
        };
        // The group and user lists are added only when non-empty, and are passed as they are
        // without copying.
        if (comp.Interact.Groups.Count > 0) meta["groups"] = comp.Interact.Groups;
        if (comp.Interact.Users.Count > 0) meta["users"] = comp.Interact.Users;
        return meta;
    }

    private static string MapEventKey(string evt)
    {
        // Matching ignores case, so "click" and "Click" both give "onClick"; unlisted events get
        // "on" plus the first character in upper case and the rest in lower case, so "PINCH_ZOOM"
        // gives "onPinch_zoom".
        return evt?.ToUpperInvariant() switch
        {
            "CLICK" => "onClick",
            "CHANGE" => "onChange",
            "TOGGLE" => "onToggle",
            "SHOW" => "onShow",
            "HIDE" => "onHide",
            "MOUNT" => "onMount",
            "UNMOUNT" => "onUnmount",
            "ENABLE" => "onEnable",
            "DISABLE" => "onDisable",
            "VALUE_CHANGE" => "onValueChange",
            "STATE_CHANGE" => "onStateChange",
            "HOVER_START" => "onHoverStart",
            "HOVER_END" => "onHoverEnd",
            "DOUBLE_CLICK" => "onDoubleClick",
            "LONG_PRESS" => "onLongPress",
            "RIGHT_CLICK" => "onRightClick",
            "FOCUS" => "onFocus",
            "BLUR" => "onBlur",
            "DROP" => "onDrop",
            "DRAG_START" => "onDragStart",
            "DRAG_END" => "onDragEnd",
            "KEY_PRESS" => "onKeyPress",
            "THRESHOLD_BREACH" => "onThreshold_breach",
            "THRESHOLD_CLEAR" => "onThreshold_clear",
            "SELECT" => "onSelect",
            "ROW_CLICK" => "onRowClick",
            "ROW_DOUBLE_CLICK" => "onRowDoubleClick",
            "CREATE" => "onCreate",
            "UPDATE" => "onUpdate",
            "DELETE" => "onDelete",
            "SORT" => "onSort",
            "FILTER" => "onFilter",
            "PAGE_CHANGE" => "onPageChange",
            "SCAN" => "onScan",
            "MARKER_CLICK" => "onMarkerClick",
            _ => "on" + char.ToUpperInvariant(evt[0]) + evt.Substring(1).ToLowerInvariant()
        };
    }

    /// <summary>
    /// Builds the short action format: a single action object
    /// for one action, or an array of action objects for multiple actions.
    /// </summary>
    private static object BuildActionObject(List<VisuAction> actions)
    {
        if (actions == null || actions.Count == 0) return null;
        // A single action is returned as a bare object, not a one-item array; it can still be null
        // if its kind is unknown.
        if (actions.Count == 1)
        {
            return BuildSingleAction(actions[0]);
        }

        // With two or more actions, unknown kinds are skipped; the list is returned only if at
        // least one action survived.
        var list = new List<object>();
        foreach (var a in actions)
        {
            var obj = BuildSingleAction(a);
            if (obj != null) list.Add(obj);
        }
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Builds the client's <c>EventHandler[]</c> array.
    /// Each entry is <c>{ event, modifier?, actions: EventHandlerAction[] }</c>.
    /// </summary>
    private static List<object> BuildEventHandlersList(List<VisuEventHandler> handlers)
    {
        var list = new List<object>();
        // A null handler list gives an empty list, which BuildComponent treats the same as no
        // handlers.
        if (handlers == null) return list;
        foreach (var h in handlers)
        {
            var entry = BuildEventHandlerEntry(h);
            if (entry != null) list.Add(entry);
        }
        return list;
    }

    private static Dictionary<string, object> BuildEventHandlerEntry(VisuEventHandler handler)
    {
        // Handlers with no event name are dropped, as are those whose actions all failed to build.
        if (handler == null || string.IsNullOrEmpty(handler.Event)) return null;

        var actions = BuildEventHandlerActions(handler.Actions);
        if (actions.Count == 0) return null;

        // The event name is upper-cased for the long form, while MapEventKey builds the
        // camel-cased short key from the same name.
        var entry = new Dictionary<string, object>
        {
            ["event"] = handler.Event.ToUpperInvariant(),
            ["actions"] = actions
        };

        // The modifier is applied last, so its keyCode, key or threshold fields are added beside
        // event and actions.
        ApplyEventHandlerModifier(handler, entry);
        return entry;
    }

    private static void ApplyEventHandlerModifier(VisuEventHandler handler, Dictionary<string, object> entry)
    {
        // Without a modifier nothing is added; events other than key and threshold events ignore
        // any modifier they have.
        if (string.IsNullOrEmpty(handler.EventModifier)) return;

        var eventUpper = handler.Event?.ToUpperInvariant();
        var modifier = handler.EventModifier.Trim();

        if (eventUpper == "KEY_PRESS" || eventUpper == "KEY_DOWN" || eventUpper == "KEY_UP")
        {
            if (modifier.StartsWith("KEY_CODE", StringComparison.OrdinalIgnoreCase))
            {
                // "KEY_CODE 13" splits into two parts and gives keyCode 13; a missing or
                // non-integer code adds nothing.
                var parts = modifier.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var keyCode))
                {
                    // Written as a JSON number, not a string, because it was parsed as an int.
                    entry["keyCode"] = keyCode;
                }
            }
            else
            {
                // Treat as bare key name, e.g. BIND "Escape" -> key: "Escape"
                entry["key"] = StripQuotes(modifier);
            }
        }
        else if (eventUpper == "THRESHOLD_BREACH" || eventUpper == "THRESHOLD_CLEAR")
        {
            // "AT 75.5" gives threshold 75.5 using invariant parsing; a threshold modifier that
            // does not start with AT is ignored.
            if (modifier.StartsWith("AT", StringComparison.OrdinalIgnoreCase))
            {
                var parts = modifier.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var threshold))
                {
                    entry["threshold"] = threshold;
                }
            }
        }
    }

    private static string StripQuotes(string value)
    {
        // Null or empty values are returned unchanged.
        if (string.IsNullOrEmpty(value)) return value;
        // Only a matching pair of double quotes at both ends is removed: "\"Escape\"" gives
        // Escape, while a lone quote character is kept as is.
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
            return value.Substring(1, value.Length - 2);
        return value;
    }

    private static List<object> BuildEventHandlerActions(List<VisuAction> actions)
    {
        var list = new List<object>();
        // A null action list gives an empty list; for the then branch of a conditional that means
        // an empty array in the output.
        if (actions == null) return list;
        foreach (var a in actions)
        {
            var obj = BuildEventHandlerAction(a);
            if (obj != null) list.Add(obj);
        }
        return list;
    }

    private static object BuildEventHandlerAction(VisuAction a)
    {
        if (a == null) return null;
        // Long-form actions are dictionaries, so their keys are written exactly as typed; unknown
        // kinds give null and are dropped by the caller.
        return a.Kind switch
        {
            ActionKind.Publish => new Dictionary<string, object>
            {
                ["type"] = "publish",
                ["topic"] = a.Topic,
                ["value"] = ResolvePublishValue(a.PublishValue)
            },
            ActionKind.Navigate => BuildEventHandlerNavigateAction(a),
            ActionKind.NavigateBack => new Dictionary<string, object>
            {
                ["type"] = "navigate",
                ["back"] = true
            },
            ActionKind.InvokeLotAction => new Dictionary<string, object>
            {
                ["type"] = "invoke_lot_action",
                ["name"] = a.ActionName,
                ["parameters"] = a.ActionParameters.Count > 0
                    ? ResolveParameters(a.ActionParameters)
                    : new Dictionary<string, object>()
            },
            ActionKind.TriggerRouteEvent => new Dictionary<string, object>
            {
                ["type"] = "trigger_route_event",
                ["route"] = a.RouteName,
                ["event"] = a.EventName,
                ["parameters"] = a.RouteParameters.Count > 0
                    ? ResolveParameters(a.RouteParameters)
                    : new Dictionary<string, object>()
            },
            ActionKind.SetModelField => BuildEventHandlerSetModelFieldAction(a),
            ActionKind.Conditional => BuildEventHandlerConditionalAction(a),
            _ => null
        };
    }

    /// <summary>
    /// Unlike the short form, the long form leaves the operator as written and resolves the
    /// condition value only through placeholder and boolean mapping.
    /// </summary>
    private static Dictionary<string, object> BuildEventHandlerConditionalAction(VisuAction a)
    {
        var entry = new Dictionary<string, object>
        {
            ["type"] = "conditional",
            ["condition"] = new Dictionary<string, object>
            {
                ["topic"] = a.ConditionTopic,
                ["operator"] = a.ConditionOperator,
                ["value"] = ResolvePublishValue(a.ConditionValue)
            },
            ["then"] = BuildEventHandlerActions(a.ThenActions)
        };
        // The else branch is omitted when null or empty, while then is always written, even as an
        // empty array.
        if (a.ElseActions?.Count > 0)
        {
            entry["else"] = BuildEventHandlerActions(a.ElseActions);
        }
        return entry;
    }

    private static Dictionary<string, object> BuildEventHandlerNavigateAction(VisuAction a)
    {
        var entry = new Dictionary<string, object>
        {
            ["type"] = "navigate",
            ["targetSurface"] = a.TargetPanel,
            ["transition"] = a.Transition
        };
        // Parameters appear only when some are set, so a navigate action without them has no
        // parameters key.
        if (a.ActionParameters.Count > 0)
        {
            entry["parameters"] = ResolveParameters(a.ActionParameters);
        }
        return entry;
    }

    private static Dictionary<string, object> BuildEventHandlerSetModelFieldAction(VisuAction a)
    {
        // The path splits at the first dot only: "pump1.speed.max" gives model "pump1" and field
        // "speed.max", and "pump1" alone gives an empty field.
        var parts = (a.ModelPath ?? "").Split('.', 2);
        var modelId = parts.Length > 0 ? parts[0] : a.ModelPath;
        var fieldName = parts.Length > 1 ? parts[1] : "";
        return new Dictionary<string, object>
        {
            ["type"] = "set_model_field",
            ["model"] = modelId,
            ["field"] = fieldName,
            ["value"] = ResolvePublishValue(a.ModelValue)
        };
    }

    private static object BuildSingleAction(VisuAction a)
    {
        if (a == null) return null;
        return a.Kind switch
        {
            ActionKind.Publish => new
            {
                type = "publish",
                topic = a.Topic,
                value = ResolvePublishValue(a.PublishValue)
            },
            ActionKind.Navigate => new
            {
                type = "navigate",
                targetSurface = a.TargetPanel,
                transition = a.Transition,
                parameters = a.ActionParameters.Count > 0
                    ? ResolveParameters(a.ActionParameters)
                    : null
            },
            ActionKind.NavigateBack => new
            {
                type = "navigate",
                back = true
            },
            ActionKind.InvokeLotAction => BuildInvokeLotActionAsPublish(a),
            ActionKind.TriggerRouteEvent => new
            {
                type = "trigger_route_event",
                route = a.RouteName,
                @event = a.EventName,
                parameters = a.RouteParameters.Count > 0
                    ? ResolveParameters(a.RouteParameters)
                    : new Dictionary<string, object>()
            },
            ActionKind.SetModelField => BuildSetModelFieldAction(a),
            ActionKind.Conditional => new
            {
                type = "conditional",
                condition = new
                {
                    topic = a.ConditionTopic,
                    @operator = NormalizeConditionOperator(a.ConditionOperator),
                    value = ResolveConditionValue(a.ConditionValue)
                },
                then = BuildActionObject(a.ThenActions),
                @else = a.ElseActions?.Count > 0 ? BuildActionObject(a.ElseActions) : null
            },
            _ => null
        };
    }

    /// <summary>
    /// Unlike the long form, the short form sends no invoke action type; the client sees only a
    /// publish to the action's invoke topic.
    /// </summary>
    private static object BuildInvokeLotActionAsPublish(VisuAction a)
    {
        // In the short form, an action invocation becomes a plain publish. For example, an action
        // named "Reset" publishes to "$SYS/Calrorel/Actions/Reset/Invoke". The value is the
        // parameters serialized as a JSON string, or "{}" when there are none.
        var topic = "$SYS/Calrorel/Actions/" + a.ActionName + "/Invoke";
        // The parameters are serialized with default options into a JSON string, so the published
        // value is text, not a nested object.
        var value = a.ActionParameters.Count > 0
            ? JsonSerializer.Serialize(ResolveParameters(a.ActionParameters))
            : "{}";
        return new
        {
            type = "publish",
            topic,
            value
        };
    }

    private static object BuildSetModelFieldAction(VisuAction a)
    {
        // Same split as the long form: everything after the first dot becomes the field name.
        var parts = (a.ModelPath ?? "").Split('.', 2);
        var modelId = parts.Length > 0 ? parts[0] : a.ModelPath;
        var fieldName = parts.Length > 1 ? parts[1] : "";
        return new
        {
            type = "set_model_field",
            model = modelId,
            field = fieldName,
            value = ResolvePublishValue(a.ModelValue)
        };
    }

    private static string NormalizeConditionOperator(string op)
    {
        // "==" and any casing of "equals" become "equals"; other operators pass through unchanged,
        // and null becomes an empty string.
        var upper = op?.ToUpperInvariant();
        return upper switch
        {
            "EQUALS" or "==" => "equals",
            _ => op ?? ""
        };
    }

    private static object ResolveConditionValue(string raw)
    {
        if (raw == null) return null;
        // Whole numbers are tried first so "42" becomes the integer 42; "3.5" fails that and
        // becomes the double 3.5.
        if (long.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var intVal))
            return intVal;
        if (double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dblVal))
            return dblVal;
        // Non-numeric text goes on to placeholder and boolean mapping, so "true" becomes true and
        // "value" becomes "{{VALUE}}".
        return ResolvePublishValue(raw);
    }

    private static object ResolvePublishValue(string raw)
    {
        if (raw == null) return null;
        // Keywords ignore case and become client placeholders: "value" and "VALUE" both give
        // "{{VALUE}}"; numeric text such as "42" stays a string here.
        return raw.ToUpperInvariant() switch
        {
            "VALUE" => "{{VALUE}}",
            "STATE" => "{{STATE}}",
            "TIMESTAMP" => "{{TIMESTAMP}}",
            "PAYLOAD" => "{{PAYLOAD}}",
            "TRUE" => true,
            "FALSE" => false,
            _ => raw
        };
    }

    private static Dictionary<string, object> ResolveParameters(Dictionary<string, string> raw)
    {
        var result = new Dictionary<string, object>();
        // Each parameter value is resolved the same way as a publish value, so "state" becomes
        // "{{STATE}}" and "false" becomes false.
        foreach (var kv in raw)
        {
            result[kv.Key] = ResolvePublishValue(kv.Value);
        }
        return result;
    }

    // ─── dataModelUpdate (bindings) ──────────────────────────────────

    private static string BuildDataModelUpdate(PanelDefinition panel, List<string> warnings, ref int unresolvedModelBindings)
    {
        var bindings = new List<object>();

        foreach (var comp in panel.Components)
        {
            // A component's entries are collected first so components whose bindings were all
            // omitted do not appear at all.
            var compBindings = new List<object>();
            foreach (var b in comp.Bindings)
            {
                // The counter is passed on by reference so that unresolved model bindings reach
                // Compile's result.
                var entry = BuildBindingEntry(b, comp.Id, warnings, ref unresolvedModelBindings);
                if (entry != null)
                    compBindings.Add(entry);
            }
            if (compBindings.Count > 0)
                bindings.Add(new { componentId = comp.Id, bindings = compBindings });
        }

        // The bindings array can be empty when no component has a usable binding; the envelope is
        // written anyway.
        var envelope = new
        {
            dataModelUpdate = new
            {
                surfaceId = panel.Name,
                bindings
            }
        };

        return Serialize(envelope);
    }

    /// <summary>Wire-normalized metric-shape hint: lowercase.</summary>
    private static string WireAsType(string asType) => asType?.ToLowerInvariant();

    private static object BuildBindingEntry(DataBinding binding, string componentId, List<string> warnings, ref int unresolvedModelBindings)
    {
        // The wire property name is fixed by the target alone, before the source is looked at.
        var propertyName = MapBindTargetToProperty(binding);

        switch (binding.Source)
        {
            case BindSource.Topic:
                return BuildTopicBindingEntry(binding, propertyName);

            case BindSource.Model:
                // Resolution maps a model reference to a concrete topic and JSON path; a null
                // result means the model is not known.
                var resolution = ModelBindingResolver.Resolve(binding.Reference, binding.AsType);
                if (resolution == null)
                {
                    // The binding is left out instead of failing the compile; the count and
                    // warning are how the caller learns of it.
                    unresolvedModelBindings++;
                    warnings.Add($"Component '{componentId ?? "?"}': model '{binding.Reference}' not found — binding omitted. " +
                                 "Deploy the LOT model before the panel, or redeploy after adding the model.");
                    return null;
                }
                // A resolved binding can still carry a warning, which is reported with the
                // reference it came from.
                if (!string.IsNullOrEmpty(resolution.Warning))
                {
                    warnings.Add($"Component '{componentId ?? "?"}': {resolution.Warning} (reference '{binding.Reference}').");
                }

                // After cloning, a model binding is written exactly like a topic binding, so the
                // client never sees the model reference.
                var cloned = CloneBindingAsTopic(binding, resolution);
                return BuildTopicBindingEntry(cloned, propertyName);

            case BindSource.Query:
                // Query bindings carry only property, query text and the lowercased type hint; no
                // JSON path or formatting fields.
                return new
                {
                    property = propertyName,
                    query = binding.Reference,
                    as_type = WireAsType(binding.AsType)
                };

            default:
                // Unknown sources produce no entry and no warning.
                return null;
        }
    }

    /// <summary>
    /// Every field is copied except three: the source becomes Topic, the reference becomes the
    /// resolved topic, and an authored JSON path takes precedence over the resolved one.
    /// </summary>
    private static DataBinding CloneBindingAsTopic(DataBinding binding, ModelBindingResolution resolution) =>
        new DataBinding
        {
            Target = binding.Target,
            Source = BindSource.Topic,
            Reference = resolution.Topic,
            JsonPath = !string.IsNullOrEmpty(binding.JsonPath) ? binding.JsonPath : resolution.JsonPath,
            AsType = binding.AsType,
            LatField = binding.LatField,
            LngField = binding.LngField,
            MarkerIdField = binding.MarkerIdField,
            MarkerLabelField = binding.MarkerLabelField,
            MarkerIconField = binding.MarkerIconField,
            TraceDepth = binding.TraceDepth,
            TraceColor = binding.TraceColor,
            TraceWidth = binding.TraceWidth,
            SeriesLabel = binding.SeriesLabel,
            SeriesColor = binding.SeriesColor,
            SeriesLabelField = binding.SeriesLabelField,
            StaleAfter = binding.StaleAfter,
            ElementId = binding.ElementId,
            Selector = binding.Selector,
            Property = binding.Property,
            CssVar = binding.CssVar,
            Mapping = binding.Mapping,
            RangeMin = binding.RangeMin,
            RangeMax = binding.RangeMax,
            OutputMin = binding.OutputMin,
            OutputMax = binding.OutputMax,
            OutputUnit = binding.OutputUnit,
            Suffix = binding.Suffix,
            Decimals = binding.Decimals,
            Format = binding.Format
        };

    /// <summary>True when the topic is a filter pattern with MQTT wildcards, which the client cannot subscribe.</summary>
    private static bool IsWildcardTopic(string topic) => topic != null && (topic.Contains('+') || topic.Contains('#'));

    /// <summary>Builds the wire entry for a topic-backed binding (target decides shape).</summary>
    private static object BuildTopicBindingEntry(DataBinding binding, string propertyName)
    {
        // Only a filter pattern is carried on the wire (null otherwise).
        bool? wildcard = IsWildcardTopic(binding.Reference) ? true : (bool?)null;

        // The target picks which binding fields reach the wire; fields that belong to other
        // targets are not written.
        switch (binding.Target)
        {
            case BindTarget.Location:
                // The property routed for this target is "location".
                return new { property = propertyName, type = "location", value = binding.Reference, json_path = binding.JsonPath, lat_field = binding.LatField, lng_field = binding.LngField, wildcard };
            // A markers entry adds marker field names and the stale-after setting to the location
            // fields.
            case BindTarget.Markers:
                return new { property = propertyName, type = "markers", value = binding.Reference, json_path = binding.JsonPath, lat_field = binding.LatField, lng_field = binding.LngField, marker_id_field = binding.MarkerIdField, marker_label_field = binding.MarkerLabelField, marker_icon_field = binding.MarkerIconField, stale_after = binding.StaleAfter, wildcard };
            case BindTarget.Trace:
                return new { property = propertyName, type = "trace", value = binding.Reference, json_path = binding.JsonPath, lat_field = binding.LatField, lng_field = binding.LngField, trace_depth = binding.TraceDepth, trace_color = binding.TraceColor, trace_width = binding.TraceWidth, series_label = binding.SeriesLabel, series_color = binding.SeriesColor, series_label_field = binding.SeriesLabelField, wildcard };
            // For SVG text, componentId holds the element id and value holds the topic.
            case BindTarget.SvgText:
                return new { property = propertyName, type = "svgText", componentId = binding.ElementId, value = binding.Reference, json_path = binding.JsonPath, suffix = binding.Suffix, decimals = binding.Decimals, format = binding.Format, wildcard };
            // For SVG elements, componentId holds the selector, value holds the property name, and
            // the topic moves to its own topic field.
            case BindTarget.SvgElement:
                return new { property = propertyName, type = "svgElement", componentId = binding.Selector, value = binding.Property, topic = binding.Reference, json_path = binding.JsonPath, mapping = binding.Mapping, range_min = binding.RangeMin, range_max = binding.RangeMax, output_min = binding.OutputMin, output_max = binding.OutputMax, output_unit = binding.OutputUnit, wildcard };
            // For CSS variables, componentId holds the variable name, and the range and output
            // fields drive value mapping.
            case BindTarget.CssVar:
                return new { property = propertyName, type = "cssVar", componentId = binding.CssVar, value = binding.Reference, json_path = binding.JsonPath, as_type = WireAsType(binding.AsType), mapping = binding.Mapping, range_min = binding.RangeMin, range_max = binding.RangeMax, output_min = binding.OutputMin, output_max = binding.OutputMax, output_unit = binding.OutputUnit, wildcard };
            default:
                // Scalar targets such as value, color or visible share this shape with the type
                // hint and display formatting.
                return new { property = propertyName, value = binding.Reference, json_path = binding.JsonPath, as_type = WireAsType(binding.AsType), suffix = binding.Suffix, decimals = binding.Decimals, format = binding.Format, wildcard };
        }
    }

    /// <summary>
    /// Canonical mapping of a binding's target to the dataModelUpdate
    /// "property" wire field.
    /// </summary>
    private static string MapBindTargetToProperty(DataBinding binding)
    {
        // Most targets map to their own lowercased name, while the SVG and CSS targets build
        // compound names: "text:temp1", "element:#valve:fill", "css:--level".
        return binding.Target switch
        {
            BindTarget.Value => "value",
            BindTarget.State => "state",
            BindTarget.Content => "content",
            BindTarget.Color => "color",
            BindTarget.Title => "title",
            BindTarget.Label => "label",
            BindTarget.Max => "max",
            BindTarget.Min => "min",
            BindTarget.Visible => "visible",
            BindTarget.Data => "data",
            BindTarget.Speed => "speed",
            BindTarget.Location => "location",
            BindTarget.Markers => "markers",
            BindTarget.Trace => "trace",
            BindTarget.SvgText => "text:" + binding.ElementId,
            BindTarget.SvgElement => "element:" + binding.Selector + ":" + binding.Property,
            BindTarget.CssVar => "css:" + binding.CssVar,
            _ => "value"
        };
    }

    // ─── beginRendering ──────────────────────────────────────────────

    private static string BuildBeginRendering(PanelDefinition panel)
    {
        // Must equal the root id used in BuildSurfaceUpdate, or the client would be told to render
        // a component that was never sent.
        var rootId = panel.Name + "-root";
        var envelope = new
        {
            beginRendering = new
            {
                surfaceId = panel.Name,
                root = rootId,
            }
        };
        // Serialized with the same options, so this envelope also takes a single line.
        return Serialize(envelope);
    }

    // ─── helpers ─────────────────────────────────────────────────────

    private static string Serialize(object obj) =>
        JsonSerializer.Serialize(obj, _json);

    /// <summary>
    /// No indentation keeps each envelope on one line, which the newline-separated format needs;
    /// nulls are skipped, and camel case applies to property names but not to dictionary keys, so
    /// dictionary props keep their authored spelling.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}

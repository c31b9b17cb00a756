/*
 * Routes incoming MQTT publishes from panel clients into server-side work. Action invoke topics
 * and route trigger topics are matched by regex. Topics of the form
 * '$Visu/.../Interact/<component>' are parsed and checked against the sender's recorded panel view
 * subscriptions, the panel's component definition and its interact scope. A passing interaction is
 * mapped to an event handler whose action list is then executed. View subscriptions live in a
 * shared static per-client map, so a client's interactions are acted on only after the register
 * method has recorded the matching view. Action values are built from the interaction value by
 * placeholder substitution, and route triggers get the caller's client id as a parameter.
 */
using TalroTix.Actions;
using TalroTix.LOT;
using TalroTix.Models;
using TalroTix.Routes;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.Users;
using MQTTnet.Server;
using System.Buffers;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalroTix.Visus;

public static class VisuInteractionHandler
{
    /// <summary>
    /// Sender id for Denied messages and source name in log entries, distinct from the client that
    /// triggered the work.
    /// </summary>
    private const string ClientId = "VisuInteractionHandler";

    /// <summary>
    /// Group 1 is the action name; 'Run' and 'Invoke' both match, in any letter case, e.g.
    /// '$SYS/.../Actions/Start/run'.
    /// </summary>
    private static readonly Regex ActionInvokeTopic = new(
        "^\\$SYS/Calrorel/Actions/([^/]+)/(Run|Invoke)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Group 1 is the route name and group 2 the event name, each a single non-empty topic level.
    /// </summary>
    private static readonly Regex RouteTriggerTopic = new(
        "^\\$SYS/Calrorel/Routes/([^/]+)/Events/([^/]+)/Trigger$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Maps a client id to the set of panel view topics that client registered. The inner
    /// dictionary serves as a concurrent set whose byte value is unused, and both levels compare
    /// case-insensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _panelViewSubscriptions =
        new(StringComparer.OrdinalIgnoreCase);

    public static void RegisterPanelViewSubscription(string clientId, string viewTopic)
    {
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(viewTopic))
            return;
        // Only topics shaped like a panel view are recorded, e.g. '$Visu/Public/P1' or
        // '$Visu/Groups/G1/P1'; deeper topics such as interact topics are ignored.
        if (!TryParsePanelViewTopic(viewTopic, out _))
            return;

        ConcurrentDictionary<string, byte> subs = _panelViewSubscriptions.GetOrAdd(
            clientId, _ => new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase));
        // Setting by indexer makes a repeated registration of the same view a no-op.
        subs[viewTopic] = 0;
    }

    public static void UnregisterPanelViewSubscription(string clientId, string viewTopic)
    {
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(viewTopic))
            return;

        if (_panelViewSubscriptions.TryGetValue(clientId, out ConcurrentDictionary<string, byte>? subs))
        {
            subs.TryRemove(viewTopic, out _);
            // Removing the client entry once its last view is gone keeps the map from holding
            // empty sets.
            if (subs.IsEmpty)
                _panelViewSubscriptions.TryRemove(clientId, out _);
        }
    }

    /// <summary>
    /// Drops every recorded view of the client in one step.
    /// </summary>
    public static void ClearClientSubscriptions(string clientId)
    {
        if (!string.IsNullOrWhiteSpace(clientId))
            _panelViewSubscriptions.TryRemove(clientId, out _);
    }

    /// <summary>
    /// Interactions are acted on only when this returns true for the view part of the interact
    /// topic.
    /// </summary>
    internal static bool HasPanelViewSubscription(string clientId, string viewTopic)
    {
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(viewTopic))
            return false;
        return _panelViewSubscriptions.TryGetValue(clientId, out ConcurrentDictionary<string, byte>? subs)
               && subs.ContainsKey(viewTopic);
    }

    /// <summary>
    /// Returns true when the topic belongs to this class, even if the request is then refused or
    /// dropped. Checks run in order: action invoke regex, then route trigger regex, then interact
    /// topic, so a topic matching an earlier form is never tested against a later one.
    /// </summary>
    public static bool TryHandlePublish(InterceptingPublishEventArgs context, MQTTUser user)
    {
        string topic = context.ApplicationMessage.Topic;
        if (string.IsNullOrEmpty(topic))
            return false;

        // The payload is copied once; its text form goes to the action and route handlers, and the
        // raw bytes go to the interact path.
        byte[] payloadBytes = context.ApplicationMessage.Payload.ToArray();
        string payload = payloadBytes.Length == 0
            ? string.Empty
            : Encoding.UTF8.GetString(payloadBytes);

        if (TryParseActionInvokeTopic(topic, out string? actionName))
            return HandleActionInvoke(actionName!, payload, user, context.ClientId);

        if (TryParseRouteTriggerTopic(topic, out string? routeName, out string? eventName))
            return HandleRouteTrigger(routeName!, eventName!, payload, user, context.ClientId);

        // Cheap string checks run before the full parse; a '$Visu/' topic without '/Interact/'
        // returns false.
        return topic.StartsWith("$Visu/", StringComparison.OrdinalIgnoreCase)
               && topic.Contains("/Interact/", StringComparison.OrdinalIgnoreCase)
               && TryHandleInteractPublish(topic, payloadBytes, user, context.ClientId);
    }

    /// <summary>
    /// Once the topic parses, every outcome returns true, including silent drops for an unknown
    /// panel, component, payload or event.
    /// </summary>
    public static bool TryHandleInteractPublish(
        string topic,
        ReadOnlySpan<byte> payload,
        MQTTUser user,
        string clientId)
    {
        if (!TryParseInteractTopic(topic, out InteractTopicInfo info))
            return false;

        // The client must have registered the matching view: an interaction on
        // '$Visu/Public/P1/Interact/b1' needs '$Visu/Public/P1'.
        if (!HasPanelViewSubscription(clientId, info.ViewTopic))
            return true;

        if (!VisusHandler.TryGetPanel(info.PanelId, out PanelMeta? meta) || meta?.Definition == null)
            return true;

        ComponentDefinition? component = null;
        foreach (ComponentDefinition c in meta.Definition.Components)
        {
            if (string.Equals(c.Id, info.ComponentId, StringComparison.OrdinalIgnoreCase))
            {
                component = c;
                break;
            }
        }
        if (component == null)
            return true;

        if (!TryParseInteractPayload(payload, out InteractPayloadDto? dto))
            return true;

        // A denial is reported only in Notify mode and only when the payload carried a session id;
        // otherwise it is silent.
        if (!IsInteractAllowed(component, user))
        {
            if (component.DenyMode == InteractDenyMode.Notify && !string.IsNullOrWhiteSpace(dto!.Session))
                PublishDenied(info.PanelId, info.ComponentId, dto.Session!);
            return true;
        }

        // SUBMIT and SELECT arrive here as CHANGE, so a component's CHANGE handler also serves
        // them.
        string? mappedEvent = MapPayloadActionToEvent(dto!.Action);
        if (mappedEvent == null)
            return true;

        VisuEventHandler? handler = null;
        // The first handler whose event matches wins; later handlers for the same event are not
        // run.
        foreach (VisuEventHandler h in component.EventHandlers)
        {
            if (string.Equals(h.Event, mappedEvent, StringComparison.OrdinalIgnoreCase))
            {
                handler = h;
                break;
            }
        }
        if (handler == null)
            return true;

        // The value is formatted once and shared by every action of the handler.
        string interactionValue = FormatInteractionValue(dto.Value);
        ExecuteActions(handler.Actions, interactionValue, clientId);
        return true;
    }

    /// <summary>
    /// Runs actions in list order. Conditional actions call back in here for their branches, so
    /// nested conditionals recurse; a null or empty list does nothing.
    /// </summary>
    internal static void ExecuteActions(
        IReadOnlyList<VisuAction> actions,
        string interactionValue,
        string clientId)
    {
        if (actions == null || actions.Count == 0)
            return;

        foreach (VisuAction action in actions)
            ExecuteAction(action, interactionValue, clientId);
    }

    private static void ExecuteAction(VisuAction action, string interactionValue, string clientId)
    {
        // Kinds not listed fall through without effect.
        switch (action.Kind)
        {
            case ActionKind.SetModelField:
                ExecuteSetModelField(action, interactionValue, clientId);
                break;

            case ActionKind.Publish:
                if (!string.IsNullOrWhiteSpace(action.Topic))
                {
                    string publishValue = ResolveActionValue(action.PublishValue, interactionValue);
                    // Sent at QoS 1, not retained, with the triggering client's id as sender.
                    StationRuntime.SendPublishOfTopic(action.Topic!, publishValue, clientId, 1, false);
                }
                break;

            case ActionKind.InvokeLotAction:
                // Runs the action by name only; the interaction value is not passed on.
                if (!string.IsNullOrWhiteSpace(action.ActionName))
                    ActionHandler.RunAction(action.ActionName!);
                break;

            case ActionKind.TriggerRouteEvent:
                if (!string.IsNullOrWhiteSpace(action.RouteName)
                    && !string.IsNullOrWhiteSpace(action.EventName)
                    && MayTriggerFromOutside(action.RouteName!, action.EventName!, clientId))
                {
                    // Parameters come from the action's configured templates, not from the
                    // payload, and client_id is then overwritten.
                    Dictionary<string, object> parameters = ResolveParameters(action.RouteParameters, interactionValue);
                    RunAsPublisher(parameters, clientId);
                    RouteEventController.ExecuteEvent(action.RouteName!, action.EventName!, parameters);
                }
                break;

            case ActionKind.Conditional:
                // A missing condition topic evaluates to false, so ElseActions run.
                if (EvaluateCondition(action, interactionValue))
                    ExecuteActions(action.ThenActions, interactionValue, clientId);
                else if (action.ElseActions?.Count > 0)
                    ExecuteActions(action.ElseActions, interactionValue, clientId);
                break;

            // Navigation has no server-side effect here.
            case ActionKind.Navigate:
            case ActionKind.NavigateBack:
                break;
        }
    }

    private static void ExecuteSetModelField(VisuAction action, string interactionValue, string clientId)
    {
        // Splits at the first dot only: 'Pump.Speed.Max' gives model 'Pump' and field 'Speed.Max'.
        // A path without a dot leaves the field empty, and nothing is written.
        string[] parts = (action.ModelPath ?? "").Split('.', 2);
        string modelName = parts.Length > 0 ? parts[0] : action.ModelPath!;
        string fieldName = parts.Length > 1 ? parts[1] : "";

        if (string.IsNullOrWhiteSpace(modelName) || string.IsNullOrWhiteSpace(fieldName))
            return;

        // The write topic and its QoS and retain settings come from the model's provider.
        if (!ModelHandler.TryResolveFieldWriteTopic(modelName, fieldName, out string writeTopic, out ModelProvider provider))
        {
            Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                ClientId,
                "SetModelField",
                $"Cannot resolve write topic for model '{modelName}' field '{fieldName}'.");
            return;
        }

        if (provider.Behaviour == ModelProvider.ModelTypeBehaviour.Collapsed)
        {
            Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                ClientId,
                "SetModelField",
                $"SET MODEL on collapsed model '{modelName}' is not supported yet.");
            return;
        }

        string resolvedValue = ResolveActionValue(action.ModelValue, interactionValue);
        // Unlike the Publish action, QoS and retain follow the provider here.
        StationRuntime.SendPublishOfTopic(writeTopic, resolvedValue, clientId, provider.Qos, provider.Retain);
    }

    /// <summary>
    /// None and Public allow anyone, even a null user. ForUser matches the user name
    /// case-insensitively against the list. ForGroup allows when any configured group is among the
    /// user's groups, and any other scope denies.
    /// </summary>
    internal static bool IsInteractAllowed(ComponentDefinition comp, MQTTUser? user)
    {
        if (comp == null)
            return false;

        return comp.Interact.Scope switch
        {
            InteractScope.None => true,
            InteractScope.Public => true,
            InteractScope.ForUser => user != null && ContainsIgnoreCase(comp.Interact.Users, user.UserName),
            InteractScope.ForGroup => user?.Groups != null
                                      && comp.Interact.Groups.Exists(g => ContainsIgnoreCase(user.Groups, g)),
            _ => false
        };
    }

    /// <summary>
    /// Linear case-insensitive search; a null list or value gives false.
    /// </summary>
    private static bool ContainsIgnoreCase(IReadOnlyList<string>? items, string value)
    {
        if (items == null || value == null)
            return false;
        foreach (string item in items)
        {
            if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts '$Visu/Public/&lt;panel&gt;/Interact/&lt;component&gt;' (5 levels) and
    /// '$Visu/Users|Groups/&lt;name&gt;/&lt;panel&gt;/Interact/&lt;component&gt;' (6 levels). E.g.
    /// '$Visu/Groups/G1/P1/Interact/b1' gives panel 'P1', component 'b1' and view
    /// '$Visu/Groups/G1/P1'.
    /// </summary>
    internal static bool TryParseInteractTopic(string topic, out InteractTopicInfo info)
    {
        info = default;
        if (string.IsNullOrWhiteSpace(topic))
            return false;

        string[] parts = topic.Split('/');
        if (parts.Length < 5 || !parts[0].Equals("$Visu", StringComparison.OrdinalIgnoreCase))
            return false;

        // The first 'Interact' level found must be the second-to-last one.
        int interactIndex = Array.FindIndex(parts, p => p.Equals("Interact", StringComparison.OrdinalIgnoreCase));
        if (interactIndex < 0 || interactIndex != parts.Length - 2)
            return false;

        string componentId = parts[parts.Length - 1];
        if (string.IsNullOrWhiteSpace(componentId))
            return false;

        string panelId;
        string viewTopic;

        if (parts[1].Equals("Public", StringComparison.OrdinalIgnoreCase) && interactIndex == 3)
        {
            panelId = parts[2];
            // The view topic is the levels before 'Interact', the same shape
            // TryParsePanelViewTopic accepts at registration.
            viewTopic = string.Join("/", parts[..3]);
        }
        else if ((parts[1].Equals("Users", StringComparison.OrdinalIgnoreCase)
                  || parts[1].Equals("Groups", StringComparison.OrdinalIgnoreCase))
                 && interactIndex == 4)
        {
            panelId = parts[3];
            viewTopic = string.Join("/", parts[..4]);
        }
        else
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(panelId))
            return false;

        info = new InteractTopicInfo
        {
            PanelId = panelId,
            ComponentId = componentId,
            ViewTopic = viewTopic
        };
        return true;
    }

    /// <summary>
    /// Requires an exact length: Public needs 3 levels and Users or Groups need 4. The panel id is
    /// the last level and must not be blank.
    /// </summary>
    internal static bool TryParsePanelViewTopic(string topic, out string? panelId)
    {
        panelId = null;
        if (string.IsNullOrWhiteSpace(topic))
            return false;

        string[] parts = topic.Split('/');
        if (parts.Length < 3 || !parts[0].Equals("$Visu", StringComparison.OrdinalIgnoreCase))
            return false;

        if (parts[1].Equals("Public", StringComparison.OrdinalIgnoreCase) && parts.Length == 3)
        {
            panelId = parts[2];
            return !string.IsNullOrWhiteSpace(panelId);
        }

        if ((parts[1].Equals("Users", StringComparison.OrdinalIgnoreCase)
             || parts[1].Equals("Groups", StringComparison.OrdinalIgnoreCase))
            && parts.Length == 4)
        {
            panelId = parts[3];
            return !string.IsNullOrWhiteSpace(panelId);
        }

        return false;
    }

    /// <summary>
    /// A whitespace-only name fails even when the regex matches.
    /// </summary>
    internal static bool TryParseActionInvokeTopic(string topic, out string? actionName)
    {
        actionName = null;
        if (string.IsNullOrEmpty(topic))
            return false;

        Match m = ActionInvokeTopic.Match(topic);
        if (!m.Success)
            return false;

        actionName = m.Groups[1].Value;
        return !string.IsNullOrWhiteSpace(actionName);
    }

    internal static bool TryParseRouteTriggerTopic(string topic, out string? routeName, out string? eventName)
    {
        routeName = null;
        eventName = null;
        if (string.IsNullOrEmpty(topic))
            return false;

        Match m = RouteTriggerTopic.Match(topic);
        if (!m.Success)
            return false;

        routeName = m.Groups[1].Value;
        eventName = m.Groups[2].Value;
        return !string.IsNullOrWhiteSpace(routeName) && !string.IsNullOrWhiteSpace(eventName);
    }

    /// <summary>
    /// Interact payload shape, e.g. {"action":"click","value":42,"session":"s1"}; Value is kept as
    /// a raw JSON element.
    /// </summary>
    private sealed class InteractPayloadDto
    {
        public string? Action { get; set; }
        public JsonElement? Value { get; set; }
        public string? Session { get; set; }
    }

    /// <summary>
    /// Any decode or JSON error returns false instead of throwing. Property names match
    /// case-insensitively, and a literal JSON null gives a null dto and false.
    /// </summary>
    private static bool TryParseInteractPayload(ReadOnlySpan<byte> payload, out InteractPayloadDto? dto)
    {
        dto = null;
        try
        {
            string json = Encoding.UTF8.GetString(payload);
            dto = JsonSerializer.Deserialize<InteractPayloadDto>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            return dto != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Trims and upper-cases the action. SUBMIT and SELECT collapse to CHANGE, and unknown names
    /// pass through upper-cased, e.g. ' hover ' gives 'HOVER'. A blank action gives null, which
    /// drops the interaction.
    /// </summary>
    internal static string? MapPayloadActionToEvent(string? action)
    {
        if (string.IsNullOrWhiteSpace(action))
            return null;

        return action.Trim().ToUpperInvariant() switch
        {
            "CLICK" => "CLICK",
            "CHANGE" => "CHANGE",
            "TOGGLE" => "TOGGLE",
            "SUBMIT" => "CHANGE",
            "SELECT" => "CHANGE",
            "SCAN" => "SCAN",
            "DOUBLE_CLICK" => "DOUBLE_CLICK",
            "LONG_PRESS" => "LONG_PRESS",
            "RIGHT_CLICK" => "RIGHT_CLICK",
            "KEY_PRESS" => "KEY_PRESS",
            "DROP" => "DROP",
            "DRAG_START" => "DRAG_START",
            "DRAG_END" => "DRAG_END",
            "FOCUS" => "FOCUS",
            "BLUR" => "BLUR",
            _ => action.Trim().ToUpperInvariant()
        };
    }

    /// <summary>
    /// Strings are unquoted, numbers keep their raw text so 1.50 stays '1.50', and booleans are
    /// lowercase. Null or absent values give empty, and objects and arrays stay raw JSON.
    /// </summary>
    internal static string FormatInteractionValue(JsonElement? value)
    {
        if (value == null || !value.HasValue)
            return string.Empty;

        JsonElement el = value.Value;
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString() ?? string.Empty,
            JsonValueKind.Number => el.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => string.Empty,
            _ => el.GetRawText()
        };
    }

    /// <summary>
    /// An empty template yields the interaction value. Otherwise only the first placeholder kind
    /// found, checked in the order {{VALUE}}, {{STATE}}, {{PAYLOAD}}, is replaced, at every
    /// occurrence: 'set:{{VALUE}}' with '5' gives 'set:5'. Without placeholders, the whole template
    /// is compared against keywords case-insensitively.
    /// </summary>
    internal static string ResolveActionValue(string? raw, string interactionValue)
    {
        if (string.IsNullOrEmpty(raw))
            return interactionValue ?? string.Empty;

        if (raw.Contains("{{VALUE}}", StringComparison.Ordinal))
            return raw.Replace("{{VALUE}}", interactionValue ?? string.Empty, StringComparison.Ordinal);
        if (raw.Contains("{{STATE}}", StringComparison.Ordinal))
            return raw.Replace("{{STATE}}", interactionValue ?? string.Empty, StringComparison.Ordinal);
        if (raw.Contains("{{PAYLOAD}}", StringComparison.Ordinal))
            return raw.Replace("{{PAYLOAD}}", interactionValue ?? string.Empty, StringComparison.Ordinal);

        switch (raw.ToUpperInvariant())
        {
            case "VALUE":
            case "STATE":
            case "PAYLOAD":
                return interactionValue ?? string.Empty;
            case "TIMESTAMP":
                // ISO 8601 round-trip format in UTC.
                return DateTime.UtcNow.ToString("o");
            case "TRUE":
                return "true";
            case "FALSE":
                return "false";
            default:
                // Any other text is used literally.
                return raw;
        }
    }

    /// <summary>
    /// Each template value is resolved against the interaction value. Keys are case-insensitive,
    /// and a null map gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, object> ResolveParameters(
        Dictionary<string, string>? raw,
        string interactionValue)
    {
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (raw == null)
            return result;

        foreach (KeyValuePair<string, string> kv in raw)
            result[kv.Key] = ResolveActionValue(kv.Value, interactionValue);
        return result;
    }

    /// <summary>
    /// Compares the payload known for the condition topic, or empty if none, with the resolved
    /// expected value. E.g. a null operator means EQUALS, and ' on ' equals 'ON' after trimming.
    /// CONTAINS does not trim, and an unknown operator falls back to equality.
    /// </summary>
    private static bool EvaluateCondition(VisuAction action, string interactionValue)
    {
        if (string.IsNullOrWhiteSpace(action.ConditionTopic))
            return false;

        string current = ScriptManager.TryGetTopicPayload(action.ConditionTopic!, out string? payload)
            ? payload!
            : string.Empty;

        string expected = ResolveActionValue(action.ConditionValue, interactionValue);
        string op = (action.ConditionOperator ?? "EQUALS").ToUpperInvariant();

        return op switch
        {
            "EQUALS" or "==" or "=" => string.Equals(current.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase),
            "NOT_EQUALS" or "!=" => !string.Equals(current.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase),
            "CONTAINS" => current.Contains(expected, StringComparison.OrdinalIgnoreCase),
            _ => string.Equals(current.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Sends {panel, component, reason:'no_permission'} to '$Visu/Session/&lt;session&gt;/Denied'
    /// at QoS 0, not retained, with this handler as sender.
    /// </summary>
    private static void PublishDenied(string panelId, string componentId, string sessionId)
    {
        string payload = JsonSerializer.Serialize(new
        {
            panel = panelId,
            component = componentId,
            reason = "no_permission"
        });
        StationRuntime.SendPublishOfTopic(
            "$Visu/Session/" + sessionId + "/Denied",
            payload,
            ClientId,
            0,
            false);
    }

    /// <summary>
    /// Either the action-run right or the publish right on the '/Invoke' topic allows the call, so
    /// requests sent to '/Run' are also checked against the '/Invoke' form. Always returns true, so
    /// a refused or failed invoke still counts as handled.
    /// </summary>
    private static bool HandleActionInvoke(string actionName, string payload, MQTTUser user, string clientId)
    {
        string invokeTopic = "$SYS/Calrorel/Actions/" + actionName + "/Invoke";
        bool mayInvoke = PermissionRules.CheckPermission(OperationType.ActionManagementRun, user, null, clientId, null)
                         || PermissionRules.CheckPermission(OperationType.Publish, user, invokeTopic, clientId, null);

        if (!mayInvoke)
        {
            Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                ClientId,
                "HandleActionInvoke",
                $"Permission denied for user '{user?.UserName}' to invoke action '{actionName}'.",
                "User: {User}, Action: {Action}",
                user?.UserName ?? "unknown",
                actionName);
            return true;
        }

        // A failure is logged only; nothing is sent back to the client.
        Commands.CommandResult result = ActionHandler.RunActionFromVisuInvoke(actionName, payload, clientId);
        if (!result.Success)
        {
            Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                ClientId,
                "HandleActionInvoke",
                "Failed to invoke action '" + actionName + "': " + result.Message,
                "Action: {Action}",
                actionName);
        }

        return true;
    }

    /// <summary>
    /// A refused trigger also returns true. The properties of the payload's JSON object become
    /// parameters, then client_id is overwritten.
    /// </summary>
    internal static bool HandleRouteTrigger(string routeName, string eventName, string payload, MQTTUser user, string clientId)
    {
        if (!MayTriggerFromOutside(routeName, eventName, clientId))
            return true;

        Dictionary<string, object?> parameters = ParseJsonParameters(payload);
        RunAsPublisher(parameters, clientId);
        RouteEventController.ExecuteEvent(routeName, eventName, parameters);
        return true;
    }

    /// <summary>
    /// Why an outside client may not trigger this event, or null when it may.
    /// Agent routes are asked on their own task or interaction topics, and
    /// <c>_</c>-events are raised by the broker itself.
    /// </summary>
    internal static string? ExternalTriggerRefusal(string routeName, string eventName)
    {
        if (!string.IsNullOrEmpty(eventName) && eventName[0] == '_')
            return "event '" + eventName + "' is raised by the broker and cannot be triggered";
        if (RouteHandler.IsAgentRoute(routeName))
            return "'" + routeName + "' is an agent; ask it on its task or interaction topic";
        return null;
    }

    /// <summary>
    /// Logs the refusal reason together with route, event and client before returning false.
    /// </summary>
    private static bool MayTriggerFromOutside(string routeName, string eventName, string clientId)
    {
        string? refusal = ExternalTriggerRefusal(routeName, eventName);
        if (refusal is not null)
        {
            Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                ClientId,
                "RouteTrigger",
                $"Refused trigger of {routeName}.{eventName} from '{clientId}': {refusal}.",
                "Route: {Route}, Event: {Event}",
                routeName,
                eventName);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Sets the <c>client_id</c> parameter to the triggering client, overriding any
    /// value supplied in the payload.
    /// </summary>
    private static void RunAsPublisher(Dictionary<string, object?> parameters, string? clientId)
    {
        parameters["client_id"] = clientId ?? string.Empty;
    }

    /// <summary>
    /// Reads the top-level properties of a JSON object. Integers become long and other numbers
    /// double, e.g. {"n":3,"x":2.5} gives 3L and 2.5; nested objects and arrays stay raw JSON text.
    /// A blank, non-object or malformed payload gives an empty dictionary.
    /// </summary>
    internal static Dictionary<string, object?> ParseJsonParameters(string? payload)
    {
        var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(payload))
            return parameters;

        try
        {
            using JsonDocument doc = JsonDocument.Parse(payload);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return parameters;

            foreach (JsonProperty prop in doc.RootElement.EnumerateObject())
            {
                parameters[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString(),
                    JsonValueKind.Number => prop.Value.TryGetInt64(out long l) ? l : prop.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Null => null,
                    _ => prop.Value.GetRawText()
                };
            }
        }
        catch (JsonException)
        {
        }

        return parameters;
    }

    /// <summary>
    /// Parts of a parsed interact topic; ViewTopic is the prefix used for the subscription check.
    /// </summary>
    internal readonly struct InteractTopicInfo
    {
        public string PanelId { get; init; }
        public string ComponentId { get; init; }
        public string ViewTopic { get; init; }
    }
}

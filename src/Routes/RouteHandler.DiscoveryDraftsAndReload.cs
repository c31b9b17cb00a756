/*
 * Vets an unsaved connector draft written in LOT before discovery probes or browses it, and
 * reapplies ENV and SECRET changes to running connectors. PrepareDraft walks fixed stages (parse,
 * tier, resolve, config, request). It stops at the first failure with a stage and message, and
 * fills the DiscoveryReply with the route type, warnings, unresolved names and a secret scrubber
 * that the failure text and audit details pass through. ProbeDraftAsync turns a prepared draft
 * into a BrowseOutcome. For reloads, StartSettingReload subscribes once to change events,
 * QueueSettingReload batches references behind a single debounce timer, and FlushSettingReloads
 * hands each batch to ApplySettingChanges, which plans and applies a per-route action under a gate
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Commands;
using TalroTix.Licensing;
using TalroTix.LOT;
using TalroTix.LOT.Validation;
using TalroTix.Routes.Discovery;
using TalroTix.Station;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes;

public static partial class RouteHandler
{
    // Turns LOT text into a validated draft route, or null with the failing stage and a message.
    private static RouteProvider? PrepareDraft(string lot, DiscoveryReply reply, bool browse, out string stage, out string message)
    {
        // Stage stays "parse" until a later check reassigns it, so the agent check, parser errors,
        // parser exceptions and the not-a-connector check all report parse.
        stage = "parse";
        message = "";

        // An agent definition is refused before tokenizing, so it never reaches the route parser.
        if (DefineAgentStart.IsMatch(lot))
        {
            message = "DEFINE AGENT blocks are agents, not connectors.";
            return null;
        }

        RouteProvider? route;
        try
        {
            var parser = new ASTParser(new Lexer().Tokenize(lot)) { ValidationMode = true };
            var script = parser.Parse(lot, ParseType.Route);
            // The parser records its own diagnostics, so the real reason is read from those.
            var broken = parser.ValidationDiagnostics.FirstOrDefault(d => d.Severity == "error");
            // Only the first error-severity diagnostic is reported; warnings do not stop
            // preparation.
            if (broken != null)
            {
                message = ParseFailure(broken.Line, broken.Column, broken.Code);
                return null;
            }
            // A null script or a non-route RunActions leaves route null, which the next check
            // reports as not a connector definition.
            route = script?.RunActions as RouteProvider;
        }
        catch (Exception ex)
        {
            // A LotSyntaxException keeps its line, column and code; any other exception gets a
            // generic sentence and its own text is not shown.
            message = ex is LotSyntaxException lotSyntaxException
                ? ParseFailure(lotSyntaxException.Line, lotSyntaxException.Column, lotSyntaxException.Code)
                : "The connector definition could not be parsed. Validate it in the editor for details.";
            return null;
        }

        if (route is null || string.IsNullOrWhiteSpace(route.Name) || string.IsNullOrWhiteSpace(route.Type))
        {
            message = "Not a connector definition: start with DEFINE CONNECTOR <name> WITH TYPE <type>.";
            return null;
        }

        // IsAdvancedRouteType matches the canonical types, so the gate runs after ResolveCanonicalType.
        route.Type = RouteTemplates.ResolveCanonicalType(route.Type);
        // RouteType is recorded before the license gate, so an audit of a tier failure names the
        // type; parse failures leave it null and audit as "(unknown type)".
        reply.RouteType = route.Type;
        if (RouteTemplates.IsAdvancedRouteType(route.Type)
            && !TierLimits.AdvancedRoutesEnabled)
        {
            stage = "tier";
            message = $"Connector type '{route.Type}' requires a Growth or Enterprise license.";
            return null;
        }

        // Unknown setting names are a warning, not a failure.
        var unknown = DiscoveryConfigCheck.UnknownSettings(route);
        // Unknown settings only add a warning to the reply, and preparation continues.
        if (unknown.Count > 0)
        {
            reply.Warnings.Add(DiscoveryConfigCheck.UnknownWarning(unknown));
        }

        // Reserved names are checked before unset ones, so a reserved name that is also unset is
        // reported as reserved.
        var reserved = ReservedEnvReferences(route);
        if (reserved.Count > 0)
        {
            stage = "resolve";
            message = ReservedMessage(reserved);
            return null;
        }

        var unresolved = UnresolvedReferences(route);
        // Assigned even when empty, so a draft that passes here carries an empty list unless the
        // template check replaces it.
        reply.Unresolved = unresolved;
        if (unresolved.Count > 0)
        {
            stage = "resolve";
            message = UnsetMessage(unresolved);
            return null;
        }

        // The scrubber exists before config validation so the config failure message below is
        // scrubbed.
        reply.Scrubber = SecretScrubber.From(route);
        var validation = new CommandResult { Success = true };
        try
        {
            // Full configuration validation runs only for draft-probe types or types with a
            // browser; every other type keeps the initial successful result. A throwing validator
            // becomes one recorded error.
            if (DraftProbeTypes.Contains(route.Type)
                || TalroTix.Routes.Discovery.ConnectorBrowsers.For(route.Type) != null)
            {
                ValidateRouteConfigurationCore(route, validation, true);
            }
        }
        catch (Exception ex)
        {
            validation.Success = false;
            validation.Errors.Add(ex.Message);
        }
        // The host check runs only when validation has passed: always for a probe, and for a
        // browse only when the type has a browser.
        if (validation.Success && (!browse || TalroTix.Routes.Discovery.ConnectorBrowsers.For(route.Type) != null))
        {
            var missingHost = DiscoveryConfigCheck.MissingHost(route);
            if (missingHost != null)
            {
                validation.Success = false;
                validation.Errors.Add(missingHost);
            }
        }
        if (!validation.Success)
        {
            stage = "config";
            message = reply.Scrubber.Scrub(ConfigFailure(validation));
            return null;
        }

        // Pairs each settings dictionary from AllSettings with a copy taken now, before
        // ResolveAllRouteSettings runs, so SecondReferences can compare the two afterwards.
        var before = SecretScrubber.AllSettings(route).Select(s => (original: s, resolved: new Dictionary<string, string>(s))).ToList();

        ResolveAllRouteSettings(route);
        reply.Scrubber.AddDerived(route);

        var hop = SecondReferences(before);
        if (hop.Count > 0)
        {
            stage = "resolve";
            message = $"A GET ENV or GET SECRET value is itself a GET ENV or GET SECRET reference. Discovery resolves a value once: keep the value itself.";
            return null;
        }

        // The same reservation can enter through a template instead of a connector setting.
        var references = DiscoveryTemplates.References(route).ToList();
        // Only ENV templates are tested against the reserved prefix, case-insensitively, matching
        // the check on setting values; secrets are never reserved.
        var templateReserved = references.Where(t => !t.Secret && t.Name.StartsWith(ReservedEnvPrefix, StringComparison.OrdinalIgnoreCase))
            .Select(t => DiscoveryTemplates.Describe(t.Secret, t.Name)).ToList();
        if (templateReserved.Count > 0)
        {
            stage = "resolve";
            message = ReservedMessage(templateReserved);
            return null;
        }

        // Templates that do not resolve on this broker, reported together.
        var missing = references.Where(t => t.Secret ? !Station.EnvManager.IsSecretSet(t.Name) : !EnvSet(t.Name))
            .Select(t => DiscoveryTemplates.Describe(t.Secret, t.Name)).ToList();
        if (missing.Count > 0)
        {
            // Replaces the list from the settings check with the described template names.
            reply.Unresolved = missing;
            stage = "resolve";
            message = UnsetMessage(missing);
            return null;
        }

        // Template values join the scrubber only once every template is known to resolve.
        reply.Scrubber.AddTemplateValues(route);

        // The OPC UA check receives the reply's warnings list; a returned refusal is a
        // config-stage failure.
        var identityRefusal = DiscoveryConfigCheck.OpcUaSecurityRefusal(route, reply.Warnings);
        if (identityRefusal != null)
        {
            stage = "config";
            message = identityRefusal;
            return null;
        }
        // Address checks come last, after every value is resolved, and both report stage
        // "request".
        if (DiscoveryTargets.AnyForbidden(route))
        {
            stage = "request";
            message = "Discovery does not connect to link-local or cloud instance metadata addresses.";
            return null;
        }
        var resolveRefusal = DiscoveryTargets.ResolveRefusal(route);
        if (resolveRefusal != null)
        {
            stage = "request";
            message = resolveRefusal;
            return null;
        }
        // On success stage is still "parse" and message empty; callers rely on the non-null route.
        return route;
    }

    // Every failure the validator recorded, as one set of sentences. Distinct keeps a message recorded twice from appearing twice.
    private static string ConfigFailure(Commands.CommandResult validation)
    {
        var parts = validation.Errors.Where(e => !string.IsNullOrWhiteSpace(e)).Distinct(StringComparer.Ordinal).ToList();
        // The validator's Message is used only when no error text was recorded.
        if (parts.Count == 0 && !string.IsNullOrWhiteSpace(validation.Message))
        {
            parts.Add(validation.Message);
        }
        if (parts.Count == 0)
        {
            parts.Add("The connector configuration is not valid.");
        }
        // Errors ["Port missing.", "", "Port missing.", "Host bad"] become "Configuration: Port
        // missing. Host bad." Distinct runs before trimming, so "x" and "x." would both appear as
        // "x.".
        return $"Configuration: {string.Join(" ", parts.Select(p => p.TrimEnd('.') + "."))}";
    }

    private static string ParseFailure(int line, int column, string? code)
    {
        return $"Line {line}, column {column}: the connector definition could not be parsed{(string.IsNullOrEmpty(code) ? "" : $" ({code})")}. Validate it in the editor for details.";
    }

    private static string ReservedMessage(IEnumerable<string> names)
        => $"Discovery does not read the broker's own {ReservedEnvPrefix}* settings: {string.Join(", ", names)}. Keep the value under another name with KEEP ENV.";

    private static string UnsetMessage(IEnumerable<string> names)
        => $"No value on this broker: {string.Join(", ", names)}. Keep it with KEEP ENV or KEEP SECRET, or set it in the broker's environment.";

    internal static bool EnvSet(string name)
        => Station.EnvManager.IsEnvSet(name);

    // Settings whose value was itself a credential reference that resolution changed.
    private static List<string> SecondReferences(List<(Dictionary<string, string> original, Dictionary<string, string> resolved)> before)
    {
        var found = new List<string>();
        foreach (var (original, resolved) in before)
        {
            foreach (var (name, value) in original)
            {
                // A value counts when it reads as a credential reference after trimming leading
                // space, and the paired dictionary lacks the name or holds a different string.
                if (IsCredentialReference(value?.TrimStart())
                    && (!resolved.TryGetValue(name, out var now) || !string.Equals(now, value, StringComparison.Ordinal)))
                {
                    found.Add(name);
                }
            }
        }
        return found;
    }

    /// <summary>
    /// Collects reserved-prefix ENV reads from setting values and templates, described for users
    /// and listed once each.
    /// </summary>
    internal static List<string> ReservedEnvReferences(RouteProvider draft)
    {
        var names = new List<string>();
        void Note(string described)
        {
            if (!names.Contains(described, StringComparer.Ordinal))
            {
                names.Add(described);
            }
        }
        foreach (var settings in SecretScrubber.AllSettings(draft))
        {
            foreach (var value in settings.Values)
            {
                // Setting values count only in the "ENV:" form, matched case-insensitively after
                // leading whitespace.
                if (string.IsNullOrEmpty(value) || !value.TrimStart().StartsWith("ENV:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // "  env: NAME " trims to "env: NAME", drops four characters and trims again to
                // "NAME", described as GET ENV "NAME".
                var name = value.TrimStart().Substring(4).Trim();
                if (name.StartsWith(ReservedEnvPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    Note($"GET ENV \"{name}\"");
                }
            }
        }
        foreach (var (secret, reference) in DiscoveryTemplates.References(draft))
        {
            if (!secret && reference.StartsWith(ReservedEnvPrefix, StringComparison.OrdinalIgnoreCase))
            {
                Note(DiscoveryTemplates.Describe(secret, reference));
            }
        }
        return names;
    }

    // A parse-stage failure has no endpoint.
    internal static string DiscoveryAuditDetails(DiscoveryReply reply, string? clientId)
    {
        // The existing scrubber masks the endpoint; 300 characters is the message cap, so a
        // 301-character message is cut to 300 plus "...".
        var endpoint = reply.AuditEndpoint == null ? "(not resolved)" : reply.Scrubber.Scrub(reply.AuditEndpoint);
        var message = reply.LastMessage ?? "";
        if (message.Length > 300)
        {
            message = message[..300] + "...";
        }
        var client = string.IsNullOrEmpty(clientId) ? "" : $", client {clientId}";
        // For example: Discovery of an unsaved REST_API connector, endpoint (not resolved), stage
        // parse, client c1: message.
        return $"Discovery of an unsaved {reply.RouteType ?? "(unknown type)"} connector, endpoint {endpoint}, stage {reply.LastStage}{client}: {message}";
    }

    private static void RecordDiscoveryAudit(bool browse, DiscoveryReply reply, bool success)
    {
        // The audit names the dispatcher command that matches the request: browse or probe.
        var commandName = browse ? nameof(LotCommandDispatcher.BrowseConnector) : nameof(LotCommandDispatcher.ProbeConnector);
        var clientId = Commands.CommandCallerContext.ClientId;
        var details = DiscoveryAuditDetails(reply, clientId);
        try
        {
            // The client endpoint lookup and the log write sit inside the try; the details are
            // built before it, so the event below still fires when logging throws.
            var sourceIp = TalroTix.MQTT.MqttService.ClientEndpointOf(clientId) ?? "unknown";
            AuditLogger.LogOperation(commandName, "Commands", "CLI",
                LotCommandDispatcher.CurrentRequestingUser, sourceIp, success, details);
        }
        catch (Exception)
        {
            // Auditing must never turn a discovery outcome into a failure.
        }
        DiscoveryAudited?.Invoke(commandName, details, success);
    }

    internal static List<string> UnresolvedReferences(RouteProvider draft)
    {
        var unresolved = new List<string>();
        foreach (var settings in SecretScrubber.AllSettings(draft))
        {
            foreach (var value in settings.Values)
            {
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }
                string? reference = null;
                // Prefixes match case-insensitively without trimming, and the report uses
                // upper-case prefixes: an unset "env:HOST" is listed as "ENV:HOST", once however
                // often it appears.
                if (value.StartsWith("ENV:", StringComparison.OrdinalIgnoreCase)
                    && !EnvSet(value.Substring(4)))
                {
                    reference = $"ENV:{value.Substring(4)}";
                }
                else if (value.StartsWith("SECRET:", StringComparison.OrdinalIgnoreCase)
                    && !Station.EnvManager.IsSecretSet(value.Substring(7)))
                {
                    reference = $"SECRET:{value.Substring(7)}";
                }
                if (reference != null && !unresolved.Contains(reference, StringComparer.Ordinal))
                {
                    unresolved.Add(reference);
                }
            }
        }
        return unresolved;
    }

    // Whether a draft connects over TCP. Any route outside the MODBUS family counts as TCP; a Modbus route whose settings do not parse counts as TCP unless its type is the serial one.
    private static bool ModbusDraftIsTcp(RouteProvider draft)
    {
        if (!draft.Type.StartsWith("MODBUS", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        try
        {
            // A Modbus draft uses the connection type from its parsed config.
            return TalroTix.Routes.OT.ModbusClient.GetModbusConfig(draft).ConnectionType
                == TalroTix.Routes.OT.ModbusConnectionType.TCP;
        }
        catch (Exception)
        {
            // When the config does not parse, only MODBUS_SERIAL counts as not TCP; any other
            // MODBUS-prefixed type counts as TCP.
            return !draft.Type.Equals("MODBUS_SERIAL", StringComparison.OrdinalIgnoreCase);
        }
    }

    private static async Task<Discovery.BrowseOutcome> ProbeDraftAsync(RouteProvider draft, Discovery.IConnectorBrowser browser, Discovery.BrowseRequest request, System.Threading.CancellationToken cancellationToken)
    {
        // A browser that can probe its own connection answers the draft itself.
        if (browser is IConnectorProber prober)
        {
            return await prober.ProbeAsync(draft, request, cancellationToken).ConfigureAwait(false);
        }
        // Otherwise the generic connection test is read through JSON: a missing success counts as
        // failure, and a missing message gets a default matching the outcome.
        JObject tested = JObject.FromObject(TestRouteConnectionByType(draft));
        var success = tested.Value<bool?>("success") ?? false;
        var message = tested.Value<string>("message") ?? (success ? "Connected." : "Connection failed.");
        // A REST server that answered with any status is reachable.
        if (!success
            && RestStatusCode(draft, tested) is int { } status)
        {
            success = true;
            message = RestStatusMessage(status);
        }
        return new Discovery.BrowseOutcome
        {
            Stage = success ? "done" : "connect",
            Reachable = success,
            Endpoint = browser is Discovery.ModbusConnectorBrowser
                ? Discovery.ModbusConnectorBrowser.EndpointOf(draft, TalroTix.Routes.OT.ModbusClient.GetModbusConfig(draft))
                : Discovery.DiscoveryEndpoint.Describe(draft),
            Message = message
        };
    }

    // The status a REST_API base-address response carried, if any.
    private static int? RestStatusCode(RouteProvider draft, JObject tested)
    {
        if (!draft.Type.Equals("REST_API", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Status is read from the "tested" object; missing, zero or negative gives null, so only a
        // real HTTP answer makes a REST_API draft reachable.
        var status = tested["tested"]?.Value<int?>("statusCode");
        return status is > 0 ? status : null;
    }

    internal static string RestStatusMessage(int status)
    {
        // A defined status gains its enum name: 404 gives "Server reachable. The base address
        // answered 404 NotFound.", 599 just "answered 599."; 401 and 403 get the authentication
        // sentence.
        var reason = Enum.IsDefined(typeof(System.Net.HttpStatusCode), status) ? $" {(System.Net.HttpStatusCode)status}" : "";
        return status is 401 or 403
            ? $"Server reachable; it requires authentication at the base address ({status}{reason}). The probe is unauthenticated: browse to try the connector's auth."
            : $"Server reachable. The base address answered {status}{reason}.";
    }

    public static void StartSettingReload()
    {
        // The exchange sets the flag atomically, so only the first call attaches the handlers and
        // repeated calls cannot double every reload.
        if (Interlocked.Exchange(ref _settingReloadStarted, 1) == 1)
        {
            return;
        }
        // Changes become "ENV:name" and "SECRET:name", the form SettingsReading matches against
        // setting values.
        Station.EnvManager.EnvChanged += name => QueueSettingReload(EnvReference(name));
        Station.EnvManager.SecretChanged += name => QueueSettingReload(SecretReference(name));
    }

    internal static string EnvReference(string name) => $"ENV:{name}";

    internal static string SecretReference(string name) => $"SECRET:{name}";

    // Changes arriving close together are applied in one pass once the debounce expires.
    private static void QueueSettingReload(string reference)
    {
        lock (_pendingSettingReferences)
        {
            _pendingSettingReferences.Add(reference);
            // One timer is created lazily, idle at first; each queued change pushes its due time
            // back by the debounce, so a burst fires once after it goes quiet.
            _settingReloadTimer ??= new Timer(_ => FlushSettingReloads(), null, Timeout.Infinite, Timeout.Infinite);
            _settingReloadTimer.Change(SettingReloadDebounce, Timeout.InfiniteTimeSpan);
        }
    }

    private static void FlushSettingReloads()
    {
        string[] references;
        lock (_pendingSettingReferences)
        {
            // The batch is taken and cleared under the lock, so changes arriving while it is
            // applied wait for the next timer pass.
            references = _pendingSettingReferences.ToArray();
            _pendingSettingReferences.Clear();
        }
        if (references.Length == 0)
        {
            return;
        }
        try
        {
            // Applied outside the pending lock so new changes can still queue; a failure is logged
            // and the timer thread waits for the log write.
            ApplySettingChanges(references);
        }
        catch (Exception ex)
        {
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteHandler",
                "Applying an ENV/SECRET change to connectors failed", ex.Message).Wait();
        }
    }

    internal static IReadOnlyDictionary<string, SettingReloadAction> ApplySettingChanges(IReadOnlyCollection<string> references)
    {
        var actions = new Dictionary<string, SettingReloadAction>(StringComparer.OrdinalIgnoreCase);
        // No references, or MQTT blocked by the license, returns an empty result and touches no
        // connector.
        if (references.Count == 0 || LicenseManager.IsMqttBlocked)
        {
            return actions;
        }
        // References compare case-insensitively, so "ENV:Host" matches "env:host".
        var changed = new HashSet<string>(references, StringComparer.OrdinalIgnoreCase);
        // The gate keeps whole reload passes from running at once.
        lock (_settingReloadGate)
        {
            var restarted = false;
            foreach (var route in SnapshotRoutes())
            {
                var plan = PlanSettingReload(route, changed);
                switch (plan.Action)
                {
                    case SettingReloadAction.Restart:
                        if (!RestartConnector(route, plan.Fresh, plan.Settings))
                        {
                            // A failed restart records nothing for that route and does not trigger
                            // the routing rebuild.
                            continue;
                        }
                        restarted = true;
                        break;
                    case SettingReloadAction.RefreshCredentials:
                        RefreshConnectorCredentials(route.Name, plan.Settings);
                        break;
                    case SettingReloadAction.Held:
                        HoldSettingChange(route.Name, plan.Settings);
                        break;
                    case SettingReloadAction.None:
                        continue;
                }
                // The result maps route name to action only for routes that were acted on.
                actions[route.Name] = plan.Action;
            }
            if (restarted)
            {
                // Topic routing is rebuilt once per pass, and only when at least one restart
                // succeeded.
                ScriptManager.RebuildTopicRoutingMap();
                ScriptManager.RegisterTopics();
            }
        }
        return actions;
    }

    // Every setting, in configs and mappings, whose value is one of the given references.
    internal static List<string> SettingsReading(RouteProvider route, IReadOnlySet<string> references)
    {
        var found = new List<string>();
        foreach (var config in route.Configs)
        {
            AddReading(found, config.ConfigType, config.Settings, references);
        }
        foreach (var mapping in route.Mappings)
        {
            AddReading(found, mapping.Name, mapping.Settings, references);
        }
        return found;
    }

    private static void AddReading(List<string> found, string? owner, Dictionary<string, string>? settings, IReadOnlySet<string> references)
    {
        if (settings is null)
        {
            return;
        }
        foreach (var (setting, value) in settings)
        {
            if (value is not null && references.Contains(value))
            {
                // A match on setting PORT in owner ROUTE_CONFIG is listed as "ROUTE_CONFIG.PORT";
                // an empty owner lists just PORT.
                found.Add(string.IsNullOrEmpty(owner) ? setting : $"{owner}.{setting}");
            }
        }
    }

    // Fixed settings in the fresh parse that read a changed reference and whose resolved value differs from the running route's.
    private static List<string> ChangedFixedSettings(RouteProvider running, RouteProvider fresh, IReadOnlySet<string> references)
    {
        var changed = new List<string>();
        // Fresh and running entries are paired by position; a missing running entry gives null
        // settings, so a setting counts as changed unless its resolved value is also null.
        for (var index = 0; index < fresh.Configs.Count; index++)
        {
            var config = fresh.Configs[index];
            AddChanged(changed, config.ConfigType, config.Settings,
                running.Configs.ElementAtOrDefault(index)?.Settings, references);
        }
        for (var index = 0; index < fresh.Mappings.Count; index++)
        {
            var mapping = fresh.Mappings[index];
            AddChanged(changed, mapping.Name, mapping.Settings,
                running.Mappings.ElementAtOrDefault(index)?.Settings, references);
        }
        return changed;
    }

    private static void AddChanged(List<string> changed, string? owner, Dictionary<string, string>? settings,
        Dictionary<string, string>? runningSettings, IReadOnlySet<string> references)
    {
        if (settings is null)
        {
            return;
        }
        foreach (var (setting, stored) in settings)
        {
            // Values that are not a changed reference, and settings read on use, are never
            // reported.
            if (stored is null || !references.Contains(stored) || IsReadOnUse(setting))
            {
                continue;
            }
            string? runningValue = null;
            runningSettings?.TryGetValue(setting, out runningValue);
            // The running value is compared ordinally with the fresh stored reference after
            // resolution.
            if (!string.Equals(runningValue, ResolveConfigValue(stored), StringComparison.Ordinal))
            {
                changed.Add(string.IsNullOrEmpty(owner) ? setting : $"{owner}.{setting}");
            }
        }
    }

    // Credential settings are read on use, so they are not fixed values.
    private static bool IsReadOnUse(string setting)
    {
        // Only the last dotted segment is looked up: "auth.password" is checked as "password".
        var tail = setting.LastIndexOf('.');
        return DeferredCredentialSettings.Contains(tail >= 0 ? setting[(tail + 1)..] : setting);
    }

    // The route's own HOT_RELOAD setting when it holds a boolean, otherwise the type's default.
    internal static bool HotReloadEnabled(RouteProvider route)
    {
        // A non-boolean or missing value falls back to the type's default: off for types in
        // HotReloadOffByDefault, on for the rest.
        if (TryReadHotReload(route, out var enabled, out _) && enabled.HasValue)
        {
            return enabled.Value;
        }
        return !HotReloadOffByDefault.Contains(route.Type ?? string.Empty);
    }

    // False only when the setting is present but does not read as a boolean.
    private static bool TryReadHotReload(RouteProvider route, out bool? value, out string raw)
    {
        value = null;
        raw = string.Empty;
        var settings = route.Configs?.FirstOrDefault(c => string.Equals(c.ConfigType, "ROUTE_CONFIG", StringComparison.Ordinal))?.Settings;
        // No ROUTE_CONFIG, or no HOT_RELOAD in it, returns true with a null value.
        if (settings is null || !settings.ContainsKey(HotReloadSetting))
        {
            return true;
        }
        // The resolved value is trimmed and stripped of quotes, so "\"TRUE\"" becomes TRUE, which
        // bool.TryParse accepts regardless of case.
        raw = (GetResolvedSetting(settings, HotReloadSetting) ?? string.Empty).Trim().Trim('"');
        if (bool.TryParse(raw, out var parsed))
        {
            value = parsed;
            return true;
        }
        return false;
    }

    private static string? HotReloadAsWritten(RouteProvider route, string resolved)
    {
        // Reads the same ROUTE_CONFIG settings as TryReadHotReload and asks SettingAsWritten for
        // the form of the resolved value as written.
        var settings = route.Configs?.FirstOrDefault(c => string.Equals(c.ConfigType, "ROUTE_CONFIG", StringComparison.Ordinal))?.Settings;
        return SettingAsWritten(settings, HotReloadSetting, resolved);
    }
}

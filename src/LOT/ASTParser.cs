/*
 * Turns a lexer token list into the AST node for one LOT script. Parse scans the tokens and, at
 * each DEFINE, hands off to the definition parser for the requested ParseType; it then applies the
 * DISABLE directive to the node it got back. Route and agent definitions become a RouteProvider:
 * ParseRouteComponents dispatches each ADD entry to the config, event, mapping or Sparkplug
 * parsers, and ParseConfigEntries reads the TO key value lines inside a config. Every method
 * shares one cursor (_position) that only ConsumeToken advances. Each block parser consumes its
 * own INDENT and the DEDENT that closes it, so the caller resumes on the token after the block.
 * Small helpers decide when a keyword token may stand in as a name.
 */
using TalroTix.LOT.Validation;
using TalroTix.Rules;
using Newtonsoft.Json;

namespace TalroTix.LOT;

public partial class ASTParser
{
    /// <summary>
    /// The list the constructor received, stored by reference; NormalizeBracedVariableName changes
    /// a token's Type in place, so the change is visible to anyone else holding these Token
    /// objects.
    /// </summary>
    private List<Token> _tokens;
    /// <summary>
    /// Index of the current token. It may run past the end of the list, in which case CurrentToken
    /// and PeekToken return null instead of throwing.
    /// </summary>
    private int _position;
    private OperationType? _ruleBodyOperation;
    private int _validationCount;
    /// <summary>
    /// Cleared before each route component in ParseRouteComponents, so a value left by the previous
    /// ADD block does not carry into the next one.
    /// </summary>
    private bool _suppressCascade;
    private Token _parentModelToken;

    private const int MaxValidationDiagnostics = 50;

    /// <summary>True while parsing inside an ON ERROR: handler.</summary>
    private bool _inOnErrorHandler;

    /// <summary>
    /// True while parsing an action whose body contains an OPERATION ... TRY ... CATCH block.
    /// </summary>
    private bool _tryCatchAllowed;

    /// <summary>Number of SWITCH blocks parsed in the rule-body action currently being parsed.</summary>
    private int _switchCount;

    /// <summary>Enclosing WHILE loops while parsing an action.</summary>
    private int _loopDepth;

    /// <summary>Example TRIGGER declaration used in parser hints.</summary>
    internal const string TriggerHintExample = "TRIGGER \"MyDB\" TO PAYLOAD FOR \"ReadSensors\"";

    private const string InterpolationOpen = "${";

    // Escaped literal dollar sign.
    private const string EscapedDollar = "\\$";

    /// <summary>
    /// Counter: ≥ 1 whenever interpolation is suppressed.
    /// </summary>
    private int _interpolationSuppressed;

    internal List<LotDiagnostic> ValidationDiagnostics { get; } = new();
    internal List<LotDiagnostic> ParseWarnings { get; } = new();

    /// <summary>
    /// When true, the parse carries on past a statement that fails and keeps reporting
    /// further problems instead of aborting at the first one.
    /// </summary>
    internal bool ValidationMode { get; set; }

    /// <summary>
    /// Resolves a model a rule references by name. Null until a caller wires one.
    /// </summary>
    internal Func<string, ModelProvider> ModelResolver { get; set; }

    /// <summary>
    /// Source lines of the script being parsed.
    /// </summary>
    private string[] _sourceLines = Array.Empty<string>();
    /// <summary>
    /// Set to the route or agent name as soon as its identifier is read, so the name is available
    /// while that definition's body is parsed.
    /// </summary>
    private string _currentEntityName = "";
    /// <summary>
    /// Taken from the parseType argument of Parse at the start of each parse.
    /// </summary>
    private ParseType _currentParseType = ParseType.Unknown;

    private int _lastRecoveryPosition = -1;
    private int _lastDiagnosticLine = -1;
    /// <summary>
    /// Ordinal comparer: names are matched case-sensitively and without culture rules.
    /// </summary>
    private readonly HashSet<string> _actionLocals = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Parsing starts at position 0 of the given list.
    /// </summary>
    public ASTParser(List<Token> tokens)
    {
        _tokens = tokens;
    }

    /// <summary>
    /// Returns null past the end of input; the loops in this class test for null to stop cleanly at
    /// end of input.
    /// </summary>
    public Token CurrentToken => _position < _tokens.Count ? _tokens[_position] : null;

    /// <summary>
    /// One-token lookahead that does not move the cursor; NormalizeBracedVariableName uses it to
    /// see whether a closing curly bracket follows.
    /// </summary>
    public Token PeekToken()
    {
        return _position + 1 < _tokens.Count ? _tokens[_position + 1] : null;
    }

    /// <summary>
    /// No bounds check is needed, because reading past the end through CurrentToken or PeekToken
    /// yields null.
    /// </summary>
    public void ConsumeToken()
    {
        _position++;
    }


    /// <summary>
    /// Scans every token. At each DEFINE it calls the definition parser matching parseType, which
    /// advances the cursor through the whole definition. If there are several definitions,
    /// runActions keeps the last one, and for ParseType values not listed here a DEFINE is simply
    /// skipped. After the scan, models and rules reject DISABLE outright, while actions and route
    /// providers get their Disabled flag from the directive. Example: a route script containing a
    /// DISABLE line returns a RouteProvider with Disabled set.
    /// </summary>
    public Script Parse(string originalCode, ParseType parseType)
    {
        _currentParseType = parseType;
        // A null source is treated as empty, so Split yields a single empty line rather than
        // throwing.
        _sourceLines = (originalCode ?? "").Split('\n');
        ASTNode start = null;
        ASTNode runActions = null;
        ASTNode trigger = null;

        while (CurrentToken != null)
        {
            if (CurrentToken.Type == TokenType.DEFINE)
            {
                if (parseType == ParseType.Rule)
                {
                    runActions = ParseRuleDefinition(originalCode);
                }
                else if (parseType == ParseType.Model)
                {
                    runActions = ParseModelDefinition(originalCode);
                }
                else if (parseType == ParseType.Route)
                {
                    runActions = ParseRouteDefinition(originalCode);
                }
                else if (parseType == ParseType.Action)
                {
                    runActions = ParseActionDefinition(originalCode);
                }
                else if (parseType == ParseType.Agent)
                {
                    runActions = ParseAgentDefinition(originalCode);
                }
            }
            // Runs after a definition parser returns as well, so the token right after a parsed
            // definition is skipped along with every non-DEFINE token.
            ConsumeToken();
        }

        // Checked after the tokens are parsed, so a model or rule carrying DISABLE fails even when
        // its body is otherwise valid.
        if (parseType == ParseType.Model || parseType == ParseType.Rule)
        {
            if (LotDisableDirective.HasDirective(originalCode))
            {
                throw new Exception($"DISABLE is supported on actions, connectors and agents only; remove the DISABLE line from this {(parseType == ParseType.Model ? "model" : "rule")}.");
            }
        }
        // Agents are also RouteProvider nodes (Type AGENT_DEFINITION), so they take the second
        // branch and get the flag the same way connectors do.
        if (runActions is ActionNode action) action.Disabled = LotDisableDirective.IsDisabled(originalCode);
        else if (runActions is RouteProvider connector) connector.Disabled = LotDisableDirective.IsDisabled(originalCode);

        return new Script() { Start = start, RunActions = runActions, Trigger = trigger };
    }




    public ASTNode ParseRouteDefinition(string originalCode)
    {
        // Parse calls this only when the current token is DEFINE, so it is consumed without
        // checking.
        ConsumeToken(); // DEFINE
        ExpectToken(TokenType.ROUTE);
        ConsumeToken();

        var routeName = ExpectToken(TokenType.IDENTIFIER).Value;
        _currentEntityName = routeName;
        ConsumeToken();

        ExpectToken(TokenType.TO);
        ConsumeToken();
        ExpectToken(TokenType.TYPE);
        ConsumeToken();

        string typeName;
        
        // MCP and LLM are lexed as their own keyword tokens, so they must be matched here; the
        // IDENTIFIER fallback below would reject them.
        if (CurrentToken.Type == TokenType.MCP)
        {
            typeName = "MCP";
            ConsumeToken();
        }
        else if (CurrentToken.Type == TokenType.LLM)
        {
            typeName = "LLM";
            ConsumeToken();
        }
        else if (CurrentToken.Type == TokenType.AGENT)
        {
            throw new Exception($"Route '{routeName}': TYPE AGENT was removed. Define the model as a TYPE LLM connector and the agent as DEFINE AGENT … USES LLM CONNECTOR (see docs/guides/lot/lot-def-agents.md).");
        }
        else
        {
            typeName = ExpectToken(TokenType.IDENTIFIER).Value;
            ConsumeToken();
        }

        // Compared case-insensitively, so "agent_definition" is rejected too; that type name is
        // the one ParseAgentDefinition assigns itself.
        if (typeName.Equals("AGENT_DEFINITION", StringComparison.OrdinalIgnoreCase))
            throw new Exception($"Route '{routeName}': {"AGENT_DEFINITION"} is internal; use DEFINE AGENT.");

        if (typeName.Equals("AGENT_V2", StringComparison.OrdinalIgnoreCase))
            throw new Exception($"Route '{routeName}': AGENT_V2 was replaced by DEFINE AGENT … USES LLM CONNECTOR (see docs/guides/lot/lot-def-agents.md).");

        var route = new RouteProvider()
        {
            Name = routeName,
            Type = typeName,
            OriginalCode = originalCode,
        };

        // The body is optional at this point, but a route with no indented block then has no
        // configs or mappings and fails the check below.
        if (CurrentToken?.Type == TokenType.INDENT)
        {
            ConsumeToken();
            ParseRouteComponents(route);
        }

        // Fail loud on an empty (header-only) route body.
        bool hasConfig = route.Configs is { Count: > 0 };
        bool hasMapping = route.Mappings is { Count: > 0 };
        if (!hasConfig && !hasMapping)
        {
            throw Syntax(
                $"Route '{routeName}' has an empty body. Routes must have at least one configuration block (ADD CONFIG, ADD MAPPING, or ADD EVENT). " +
                "Please check your LOT syntax - invalid syntax may have been ignored by the parser.");
        }

        return route;
    }

    /// <summary>
    /// Agent: <c>DEFINE AGENT &lt;name&gt;</c>, <c>USES LLM CONNECTOR &lt;c&gt;</c>, optional agent config entries, then
    /// <c>ADD TOOL "&lt;n&gt;"</c> blocks. Produces a single <c>RouteProvider</c> with <c>Type == "AGENT_DEFINITION"</c>
    /// whose first <see cref="RouteConfig"/> has <c>ConfigType == "AGENT"</c> and holds <c>LLM_ROUTE</c>.
    /// </summary>
    public ASTNode ParseAgentDefinition(string originalCode)
    {
        // Reads the fixed header token by token: the IDENTIFIER USES, then the LLM and ROUTE
        // tokens, then the connector name. The rest of the body goes into a single AGENT config,
        // and LLM_ROUTE is written only after the body has been parsed.
        ConsumeToken(); // DEFINE
        ExpectToken(TokenType.AGENT);
        ConsumeToken();

        var agentName = ExpectToken(TokenType.IDENTIFIER).Value;
        _currentEntityName = agentName;
        ConsumeToken();

        // The body is mandatory because the USES header itself lives inside the indented block.
        if (CurrentToken?.Type != TokenType.INDENT)
        {
            throw new Exception($"Agent '{agentName}' has an empty body. It must start with USES LLM CONNECTOR (or ROUTE) <connector>.");
        }
        ConsumeToken(); // into indented block

        // Header: USES LLM CONNECTOR <llm-connector-name>
        if (!(CurrentToken?.Type == TokenType.IDENTIFIER && string.Equals(CurrentToken.Value, "USES", StringComparison.OrdinalIgnoreCase)))
        {
            throw new Exception($"Agent '{agentName}' must start with USES LLM CONNECTOR (or ROUTE) <connector>, got {CurrentToken?.Type} '{CurrentToken?.Value}'.");
        }
        ConsumeToken();
        ExpectToken(TokenType.LLM);
        ConsumeToken();
        ExpectToken(TokenType.ROUTE);
        ConsumeToken();
        var llmName = ExpectToken(TokenType.IDENTIFIER).Value;
        ConsumeToken();

        // Build one agent container route. Its first config is the agent CONFIG with LLM_ROUTE; subsequent
        // configs from `ADD TOOL "<n>"` blocks are appended into `route.Configs`.
        var route = new RouteProvider
        {
            Name = agentName,
            Type = "AGENT_DEFINITION",
            OriginalCode = originalCode,
        };

        // Added before the body is parsed, so it always sits at index 0 of Configs and each tool
        // config from ParseAgentTool is appended after it.
        var config = new RouteConfig { ConfigType = "AGENT" };
        route.Configs.Add(config);

        // An empty block is legal: consume the DEDENT that closes it right away.
        if (CurrentToken?.Type == TokenType.DEDENT)
        {
            ConsumeToken();
        }
        else
        {
            ParseConfigEntries(config, route, parseNestedAdd: ParseAgentTool);
        }

        // Checked only after the whole body has been read, so an LLM_ROUTE entry anywhere in the
        // agent's own config is rejected; tool blocks hold their own Settings and are not checked
        // here.
        if (config.Settings.ContainsKey("LLM_ROUTE"))
        {
            throw new Exception($"Agent '{agentName}': {"LLM_ROUTE"} is set by USES LLM CONNECTOR (or ROUTE); remove the WITH {"LLM_ROUTE"} line.");
        }

        // Written last from the header, so the connector name always comes from USES. Example: a
        // header ending in connector MainLlm yields Settings["LLM_ROUTE"] = "MainLlm".
        config.Settings["LLM_ROUTE"] = llmName;

        return route;
    }

    /// <summary>
    /// Parses one <c>ADD TOOL "&lt;tool-name&gt;"</c> block into a <c>RouteConfig</c> with
    /// <c>ConfigType == "TOOL"</c> and <c>Settings["NAME"]</c> set to the tool name.
    /// </summary>
    private void ParseAgentTool(RouteProvider agent)
    {
        // We're past `ADD`. The agent-body dispatch consumed it before delegating.
        if (CurrentToken?.Type != TokenType.IDENTIFIER || !string.Equals(CurrentToken.Value, "TOOL", StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception($"Agent '{agent.Name}': expected TOOL after ADD, got {CurrentToken?.Type} '{CurrentToken?.Value}'.");
        }
        ConsumeToken();

        // The name is only stripped of surrounding quote characters with Trim, not passed through
        // UnquoteLotString, so any escape sequences in it are kept as written.
        var toolName = ExpectToken(TokenType.STRING).Value.Trim('"');
        ConsumeToken();

        var tool = new RouteConfig { ConfigType = "TOOL" };

        // The tool body is optional; without it the tool carries only NAME. The body is parsed
        // without a route or delegate, so an ADD line inside a tool fails at the TO check in
        // ParseConfigEntries.
        if (CurrentToken?.Type == TokenType.INDENT)
        {
            ConsumeToken();
            ParseConfigEntries(tool);
        }

        // NAME comes only from the ADD TOOL string, in the same way LLM_ROUTE comes only from the
        // agent header.
        if (tool.Settings.ContainsKey("NAME"))
        {
            throw new Exception($"Agent '{agent.Name}': tool \"{toolName}\" is named by ADD TOOL; remove the {"WITH"} {"NAME"} line.");
        }

        tool.Settings["NAME"] = toolName;
        // Appended after the agent's AGENT config, keeping that config first in Configs.
        agent.Configs.Add(tool);
    }

    /// <summary>
    /// Reads route body entries until DEDENT. Each entry must begin with ADD, and the token after
    /// ADD selects the parser: config tokens (EVENT is handled separately), MAPPING, METRIC or
    /// DEVICE. In ValidationMode a LotSyntaxException from one entry is caught, the broken entry is
    /// skipped, and parsing continues with the next one. Any other exception type, or any failure
    /// outside ValidationMode, propagates to the caller.
    /// </summary>
    private void ParseRouteComponents(RouteProvider route)
    {
        while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
        {
            // In validation mode, keep parsing the same block past a broken ADD block
            // so that one error is reported once.
            int tokenStartPosition = _position;
            // The saved start position lets the recovery below tell whether the failed entry
            // consumed any tokens.
            _suppressCascade = false;
            try
            {
                if (CurrentToken.Type == TokenType.ADD)
                {
                    ConsumeToken();
                    // ConfigTokens is tested first, so EVENT is caught here if it belongs to that
                    // set.
                    if (ConfigTokens.Contains(CurrentToken.Type))
                    {
                        if (CurrentToken.Type == TokenType.EVENT)
                            ParseRouteEvent(route);
                        else
                            ParseRouteConfig(route);
                    }
                    else if (CurrentToken.Type == TokenType.MAPPING)
                    {
                        ParseRouteMapping(route);
                    }
                    else if (CurrentToken.Type == TokenType.METRIC)
                    {
                        route.SparkplugNodeMetrics.Add(ParseSparkplugMetric());
                    }
                    else if (CurrentToken.Type == TokenType.DEVICE)
                    {
                        ParseSparkplugDevice(route);
                    }
                    else
                    {
                        throw Syntax($"Unexpected token {CurrentToken.Type} in route components.");
                    }
                }
                else
                {
                    throw Syntax($"Unexpected token {CurrentToken.Type} in route components.");
                }
            }
            catch (LotSyntaxException) when (ValidationMode)
            {
                // Step past the broken block to the next ADD, DEDENT or DEFINE.
                if (_position <= tokenStartPosition && CurrentToken != null)
                    ConsumeToken();
                // Recovery only runs in ValidationMode. When the failure consumed nothing, for
                // example a body line that does not start with ADD, one token is skipped first.
                // Without that skip, a failure sitting on an ADD, DEDENT or DEFINE token would
                // never move the cursor and the outer loop would spin forever. Example: "ADD FOO
                // x" fails on FOO after ADD was consumed, so FOO and x are skipped and parsing
                // resumes at the next ADD.
                while (CurrentToken != null && CurrentToken.Type != TokenType.ADD && CurrentToken.Type != TokenType.DEDENT && CurrentToken.Type != TokenType.DEFINE)
                    ConsumeToken();
            }
        }

        // ExpectToken throws the readable syntax error if the route body is unterminated.
        ExpectToken(TokenType.DEDENT);
        ConsumeToken();
    }

    /// <summary>
    /// The token's enum name becomes ConfigType; for example a SPARKPLUG_CONFIG token gives
    /// "SPARKPLUG_CONFIG", the string ParseConfigEntries compares against. The config is added only
    /// when it has an indented block. ROUTE_CONFIG may appear without a block and then records
    /// nothing, while any other config type without a block is a syntax error.
    /// </summary>
    private void ParseRouteConfig(RouteProvider route)
    {
        var indentType = CurrentToken.Type;
        ConsumeToken();

        var config = new RouteConfig()
        {
            ConfigType = indentType.ToString()
        };

        if (CurrentToken.Type == TokenType.INDENT)
        {
            ConsumeToken();
            ParseConfigEntries(config, route);
            route.Configs.Add(config);
            return;
        }
        else if (indentType != TokenType.ROUTE_CONFIG)
        {
            throw Syntax($"Expected an indented block after {indentType}.");
        }
    }

    /// <summary>
    /// Reads config lines until DEDENT, then consumes that DEDENT. When a delegate is given (agent
    /// bodies), every ADD line goes to it. In Sparkplug configs, ADD METRIC and ADD DEVICE lines go
    /// into the route's own Sparkplug lists, not into this config. Every other line is "TO key
    /// value": keyword tokens map to fixed key names and any other key is the identifier text. The
    /// value is a scalar, a GET ENV/SECRET reference, or an indented ADD list stored as JSON text.
    /// A repeated key overwrites the earlier value.
    /// </summary>
    private void ParseConfigEntries(RouteConfig config, RouteProvider route = null, Action<RouteProvider> parseNestedAdd = null)
    {
        while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
        {
            // Tested before the Sparkplug branch, so with a delegate present an ADD is never
            // treated as a metric or device.
            if (route != null && parseNestedAdd != null && CurrentToken.Type == TokenType.ADD)
            {
                ConsumeToken(); // consume 'ADD'
                parseNestedAdd(route);
            }
            else
            {
                // Applies only when a route is passed in; non-ADD lines in Sparkplug configs fall
                // through to the normal TO parsing below.
                if (route != null && (config.ConfigType == "SPARKPLUG_CONFIG" || config.ConfigType == "SPARKPLUG_HOST_CONFIG"))
                {
                    if (CurrentToken.Type == TokenType.ADD)
                    {
                        ConsumeToken();
                        if (CurrentToken.Type == TokenType.METRIC)
                        {
                            route.SparkplugNodeMetrics.Add(ParseSparkplugMetric());
                            continue;
                        }
                        else if (CurrentToken.Type == TokenType.DEVICE)
                        {
                            ParseSparkplugDevice(route);
                            continue;
                        }
                        else
                        {
                            throw Syntax($"Expected METRIC or DEVICE after ADD in {config.ConfigType}, got {CurrentToken.Type} {CurrentToken.Value}");
                        }
                    }
                }

                // Any line that is not an ADD handled above must start with TO, so ADD lines in
                // other configs fail here.
                ExpectToken(TokenType.TO);
                ConsumeToken();

                string key;
                if (CurrentToken.Type == TokenType.MODEL)
                {
                    key = "MODEL";
                    ConsumeToken();
                }
                else if (config.ConfigType == "FILE_STORAGE_CONFIG" && CurrentToken.Type == TokenType.FORMAT)
                {
                    key = "FORMAT";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.SOURCE_TOPIC)
                {
                    key = "SOURCE_TOPIC";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.DESTINATION_TOPIC)
                {
                    key = "DESTINATION_TOPIC";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.ENDPOINT)
                {
                    key = "ENDPOINT";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.METHOD)
                {
                    key = "METHOD";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.ADDRESS)
                {
                    key = "ADDRESS";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.CLIENT_ID)
                {
                    key = "CLIENT_ID";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.HEADERS)
                {
                    key = "HEADERS";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.COV_LIFETIME)
                {
                    key = "COV_LIFETIME";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.COV_CONFIRMED)
                {
                    key = "COV_CONFIRMED";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.ALARMS_TOPIC)
                {
                    key = "ALARMS_TOPIC";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.ALARM_TOPIC)
                {
                    key = "ALARM_TOPIC";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.BODY)
                {
                    key = "BODY";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.DESCRIPTION)
                {
                    key = "DESCRIPTION";
                    ConsumeToken();
                }
                else
                {
                    // Keyword tokens with no branch above are rejected here, because only
                    // IDENTIFIER is accepted as a free-form key.
                    var keyword = ExpectToken(TokenType.IDENTIFIER);
                    key = keyword.Value;
                    ConsumeToken();
                }

                // Per-key STRING overrides: `SERVER_ENV "<env-var-name>"`
                // / `SERVER_HEADER "<http-header-name>"`.
                // The target name (env var / HTTP header) is the secondary value — stored
                // as part of the settings key. Only these two keys use this form; everything else
                // either takes a single bare/quoted value or a multi-line INDENT block.
                if (key == "SERVER_ENV" || key == "SERVER_HEADER")
                {
                    ExpectToken(TokenType.STRING);
                    var secondary = CurrentToken.Value.Trim('"');
                    ConsumeToken();
                    string v;
                    if (CurrentToken.Type == TokenType.GET)
                    {
                        v = ParseGetEnvSecretConfigValue();
                    }
                    else if (CurrentToken.Type == TokenType.STRING || CurrentToken.Type == TokenType.IDENTIFIER
                        || CurrentToken.Type == TokenType.NUMBER)
                    {
                        v = UnquoteLotString(CurrentToken.Value);
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.TRUE)
                    {
                        v = "true";
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.FALSE)
                    {
                        v = "false";
                        ConsumeToken();
                    }
                    else
                    {
                        throw Syntax($"Expected a value (STRING, NUMBER, TRUE/FALSE, or GET ENV/SECRET) after {key} \"{secondary}\", got {CurrentToken.Type} '{CurrentToken.Value}'.");
                    }
                    config.Settings[key + ":" + secondary] = v;
                }
                else
                {

                    // Every branch below either assigns a value, stores and continues, or throws.
                    string value = "";
                    if (CurrentToken.Type == TokenType.INDENT)
                    {
                        ConsumeToken();

                        // Each line is ADD "name" "value", and the result is stored as a JSON
                        // object. A repeated header name keeps its last value. Example: ADD
                        // "Accept" "text/plain" gives {"Accept":"text/plain"}.
                        if (key == "DEFAULT_HEADERS")
                        {
                            var headers = new Dictionary<string, string>();
                            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                            {
                                if (CurrentToken.Type == TokenType.ADD)
                                {
                                    ConsumeToken();
                                    if (CurrentToken.Type == TokenType.STRING)
                                    {
                                        var headerName = UnquoteLotString(CurrentToken.Value);
                                        ConsumeToken();

                                        if (CurrentToken.Type == TokenType.STRING)
                                        {
                                            var headerValue = UnquoteLotString(CurrentToken.Value);
                                            ConsumeToken();
                                            headers[headerName] = headerValue;
                                        }
                                        else
                                        {
                                            throw Syntax($"Expected header value after header name '{headerName}' in DEFAULT_HEADERS block: {CurrentToken.Type} {CurrentToken.Value}");
                                        }
                                    }
                                    else
                                    {
                                        throw Syntax($"Expected header name in DEFAULT_HEADERS block: {CurrentToken.Type} {CurrentToken.Value}");
                                    }
                                }
                                else
                                {
                                    throw Syntax($"Expected ADD in DEFAULT_HEADERS block, got: {CurrentToken.Type} {CurrentToken.Value}");
                                }
                            }
                            ExpectToken(TokenType.DEDENT);
                            ConsumeToken();
                            value = JsonConvert.SerializeObject(headers);
                        }
                        else
                        {
                            // Each line is ADD followed by a STRING (unescaped) or an IDENTIFIER
                            // (kept as written), and the result is stored as a JSON array.
                            // Example: ADD "a" then ADD b gives ["a","b"].
                            var values = new List<string>();
                            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                            {
                                if (CurrentToken.Type == TokenType.ADD)
                                {
                                    ConsumeToken();
                                    if (CurrentToken.Type == TokenType.STRING)
                                    {
                                        // Unescape so a regex value like "(?P<x>\d+)" keeps its backslash
                                        var unquoted = UnquoteLotString(CurrentToken.Value);
                                        ConsumeToken();
                                        values.Add(unquoted);
                                    }
                                    else if (CurrentToken.Type == TokenType.IDENTIFIER)
                                    {
                                        var unquoted = CurrentToken.Value;
                                        ConsumeToken();
                                        values.Add(unquoted);
                                    }
                                    else
                                    {
                                        throw Syntax($"Unexpected token after ADD in {key} block: {CurrentToken.Type} {CurrentToken.Value}");
                                    }
                                }
                                else
                                {
                                    throw Syntax($"Expected ADD in {key} block, got: {CurrentToken.Type} {CurrentToken.Value}");
                                }
                            }
                            ExpectToken(TokenType.DEDENT);
                            ConsumeToken();
                            value = JsonConvert.SerializeObject(values);
                        }
                        // The block consumed its own DEDENT, so continue skips the shared
                        // ConsumeToken below.
                        config.Settings[key] = value;
                        continue;
                    }
                    else if (CurrentToken.Type == TokenType.IDENTIFIER)
                    {
                        // The token type is already known here, so ExpectToken only returns the
                        // token; Trim removes any quote characters at its ends.
                        var tokenValue = ExpectToken(TokenType.IDENTIFIER);
                        value = tokenValue.Value.Trim('"');
                    }
                    else if (CurrentToken.Type == TokenType.STRING)
                    {
                        // The string is unescaped, then a case-insensitive true or false is folded
                        // to lower case, so "TRUE" is stored as "true", the same text the TRUE and
                        // FALSE keyword branches store.
                        var tokenValue = ExpectToken(TokenType.STRING);
                        value = UnquoteLotString(tokenValue.Value);
                        
                        // Handle boolean-like strings for generic configs
                        if (value.Equals("true", StringComparison.OrdinalIgnoreCase))
                            value = "true";
                        else if (value.Equals("false", StringComparison.OrdinalIgnoreCase))
                            value = "false";
                    }
                    else if (CurrentToken.Type == TokenType.NUMBER)
                    {
                        var tokenValue = ExpectToken(TokenType.NUMBER);
                        value = tokenValue.Value.Trim('"');
                    }
                    else if (CurrentToken.Type == TokenType.TRUE)
                    {
                        ExpectToken(TokenType.TRUE);
                        value = "true";
                    }
                    else if (CurrentToken.Type == TokenType.FALSE)
                    {
                        ExpectToken(TokenType.FALSE);
                        value = "false";
                    }
                    else if (CurrentToken.Type == TokenType.GET)
                    {
                        // ParseGetEnvSecretConfigValue consumes through the trailing STRING, so
                        // continue skips the shared ConsumeToken below.
                        value = ParseGetEnvSecretConfigValue();
                        config.Settings[key] = value;
                        continue;
                    }
                    else
                    {
                        throw Syntax($"Unexpected token type {CurrentToken.Type} with value '{CurrentToken.Value}' in configuration. Expected IDENTIFIER, STRING, NUMBER, TRUE, FALSE, GET ENV/SECRET, or indented block.");
                    }

                    // Single-token values were only checked by ExpectToken, not consumed, so this
                    // one call advances past them for every scalar branch.
                    ConsumeToken();
                    config.Settings[key] = value;
                }
            }
        }
        // ExpectToken throws the readable syntax error if the block is unterminated.
        ExpectToken(TokenType.DEDENT);
        ConsumeToken();
    }

    /// <summary>
    /// Parses <c>GET ENV "NAME"</c> or <c>GET SECRET "NAME"</c> in a config value and
    /// returns <c>ENV:NAME</c> / <c>SECRET:NAME</c>. Consumes the trailing STRING.
    /// </summary>
    private string ParseGetEnvSecretConfigValue()
    {
        // Only a reference string is built here; the variable or secret is not looked up. Example:
        // GET ENV "HOST" returns "ENV:HOST" and GET SECRET "KEY" returns "SECRET:KEY". The cursor
        // is left after the name string, which callers rely on when they skip their own consume.
        ConsumeToken(); // GET
        if (CurrentToken.Type != TokenType.ENV && CurrentToken.Type != TokenType.SECRET)
        {
            throw Syntax($"Expected ENV or SECRET after GET in config setting, got {CurrentToken.Type} '{CurrentToken.Value}'.");
        }
        var isSecret = CurrentToken.Type == TokenType.SECRET;
        ConsumeToken();
        ExpectToken(TokenType.STRING);
        // The name is stripped of quotes with Trim but not unescaped.
        var varName = CurrentToken.Value.Trim('"');
        ConsumeToken(); // consume STRING
        return isSecret ? $"SECRET:{varName}" : $"ENV:{varName}";
    }

    /// <summary>
    /// Reads a Sparkplug metric or device name, either as a quoted string (so paths
    /// such as "Demo/PLC" can be used) or as an identifier.
    /// </summary>
    private string ParseSparkplugNameToken()
    {
        // The null-conditional check keeps end of input away from the STRING branch; anything that
        // is neither STRING nor IDENTIFIER is handed to ExpectToken, which reports the mismatch.
        if (CurrentToken?.Type == TokenType.STRING)
        {
            var value = CurrentToken.Value.Trim('"');
            ConsumeToken();
            return value;
        }

        var tokenValue = ExpectToken(TokenType.IDENTIFIER);
        ConsumeToken();
        return tokenValue.Value;
    }

    /// <summary>
    /// Requires an indented block of "TO attribute "value"" lines, each value a STRING. A repeated
    /// attribute overwrites the earlier one. The method consumes METRIC, the name, the block and
    /// its DEDENT, leaving the cursor on the next entry.
    /// </summary>
    private SparkplugMetricConfig ParseSparkplugMetric()
    {
        // We are currently sitting at "METRIC"; ADD was consumed by the caller.
        ExpectToken(TokenType.METRIC);
        ConsumeToken(); // consume METRIC
        
        var metricName = ParseSparkplugNameToken();

        var metric = new SparkplugMetricConfig { Name = metricName };

        ExpectToken(TokenType.INDENT);
        ConsumeToken();

        while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
        {
            // Attributes are written as TO DATA_TYPE / SOURCE_TOPIC / WRITE_TOPIC / WRITABLE / TARGET / COMMAND_TOPIC "<value>".
            ExpectToken(TokenType.TO);
            ConsumeToken();

            // DATA_TYPE and TYPE both set DataType, just as WRITE_TOPIC and DESTINATION_TOPIC both
            // set WriteTopic further down.
            if (CurrentToken.Type == TokenType.DATA_TYPE || CurrentToken.Type == TokenType.TYPE) // TYPE treated softly if needed, but DATA_TYPE is preferred
            {
                ConsumeToken();
                metric.DataType = ExpectToken(TokenType.STRING).Value.Trim('"');
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.SOURCE_TOPIC)
            {
                ConsumeToken();
                metric.SourceTopic = ExpectToken(TokenType.STRING).Value.Trim('"');
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.WRITE_TOPIC || CurrentToken.Type == TokenType.DESTINATION_TOPIC)
            {
                ConsumeToken();
                metric.WriteTopic = ExpectToken(TokenType.STRING).Value.Trim('"');
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.WRITABLE)
            {
                ConsumeToken();
                var wvalue = ExpectToken(TokenType.STRING).Value.Trim('"').ToLower();
                // The value is lower-cased first, so "TRUE" and "1" make the metric writable,
                // while anything else, such as "yes", leaves it not writable.
                metric.Writable = wvalue == "true" || wvalue == "1";
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.Equals("TARGET", StringComparison.OrdinalIgnoreCase))
            {
                // TARGET has no token type of its own; it arrives as an IDENTIFIER and is matched
                // case-insensitively.
                ConsumeToken();
                metric.Target = ExpectToken(TokenType.STRING).Value.Trim('"');
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.COMMAND_TOPIC)
            {
                ConsumeToken();
                metric.CommandTopic = ExpectToken(TokenType.STRING).Value.Trim('"');
                ConsumeToken();
            }
            else
            {
                throw Syntax($"Unknown {"METRIC"} attribute: {CurrentToken.Type} {CurrentToken.Value}");
            }
        }

        // Consume the METRIC block's terminating DEDENT.
        ExpectToken(TokenType.DEDENT);
        ConsumeToken();

        return metric;
    }

    /// <summary>
    /// Parses an EoN-style Sparkplug device block. Device name may be quoted (e.g. an Ignition
    /// tag-path) or unquoted (e.g. Modbus_PLC).
    /// </summary>
    private void ParseSparkplugDevice(RouteProvider route)
    {
        // A device body may hold only ADD METRIC entries, each parsed by ParseSparkplugMetric with
        // the cursor on METRIC.
        ExpectToken(TokenType.DEVICE);
        ConsumeToken();

        var deviceName = ParseSparkplugNameToken();

        var device = new SparkplugDeviceConfig { Name = deviceName };

        ExpectToken(TokenType.INDENT);
        ConsumeToken();

        while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
        {
            ExpectToken(TokenType.ADD);
            ConsumeToken();
            if (CurrentToken.Type != TokenType.METRIC)
            {
                throw Syntax($"Expected METRIC inside DEVICE '{device.Name}', got {CurrentToken.Type}.");
            }

            device.Metrics.Add(ParseSparkplugMetric());
        }

        // Consume the DEVICE block's terminating DEDENT.
        ExpectToken(TokenType.DEDENT);
        ConsumeToken();

        // Added only after its whole block has parsed, so a failure inside the device leaves the
        // route without a partial device.
        route.SparkplugDevices.Add(device);
    }

    /// <summary>
    /// The mapping name must be an IDENTIFIER, and an indented block is required. The mapping joins
    /// the route only after ParseMappingEntries has consumed the block and its DEDENT.
    /// </summary>
    private void ParseRouteMapping(RouteProvider route)
    {
        ExpectToken(TokenType.MAPPING);
        ConsumeToken();
        var mappingName = ExpectToken(TokenType.IDENTIFIER).Value;
        ConsumeToken();

        var mapping = new RouteMapping()
        {
            Name = mappingName
        };

        if (CurrentToken.Type == TokenType.INDENT)
        {
            ConsumeToken();
            ParseMappingEntries(mapping);
            route.Mappings.Add(mapping);
            return;
        }
        else
        {
            throw Syntax("Expected an indented block after MAPPING " + mappingName + ".");
        }
    }

    /// <summary>
    /// Reads mapping lines until DEDENT. An ADD line must be ADD TAG and is passed to
    /// ParseTagDefinition with the cursor on TAG. A TO line sets a key: EVERY takes a number and a
    /// unit, and other keys take a STRING, a GET ENV/SECRET reference, or an indented list of ADD
    /// "value" lines. Scalars go into Settings and lists into Blocks.
    /// </summary>
    private void ParseMappingEntries(RouteMapping mapping)
    {
        while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
        {
            if (CurrentToken.Type == TokenType.ADD)
            {
                ConsumeToken();
                if (CurrentToken.Type == TokenType.TAG)
                {
                    ParseTagDefinition(mapping); // Pass to TAG/DEVICE handler
                }
                else
                {
                    throw Syntax($"Expected TAG after ADD, got {CurrentToken.Type} {CurrentToken.Value}");
                }
            }
            else
            {
                ExpectToken(TokenType.TO);
                ConsumeToken();
                string key;
                if (CurrentToken.Type == TokenType.EVERY)
                {
                    // Example: TO EVERY 5 SECONDS stores Settings["EVERY"] = "5 SECONDS"; the unit
                    // is any identifier and is not checked here.
                    key = "EVERY";
                    ConsumeToken();
                    var number = ExpectToken(TokenType.NUMBER).Value;
                    ConsumeToken();
                    var unit = ExpectToken(TokenType.IDENTIFIER).Value;
                    ConsumeToken();
                    mapping.Settings[key] = $"{number} {unit}";
                }
                else
                {
                    Token valueToken;
                    // Accept SOURCE_TOPIC and DESTINATION_TOPIC as valid keys (other keywords are rejected)
                    if (CurrentToken.Type == TokenType.SOURCE_TOPIC || CurrentToken.Type == TokenType.DESTINATION_TOPIC)
                    {
                        valueToken = CurrentToken;
                        ConsumeToken();
                    }
                    else
                    {
                        valueToken = ExpectToken(TokenType.IDENTIFIER);
                        ConsumeToken();
                    }

                    // The key is the token's own text, so for SOURCE_TOPIC and DESTINATION_TOPIC
                    // it is the keyword as written, unlike ParseConfigEntries, which maps keyword
                    // tokens to fixed key names.
                    key = valueToken.Value;
                    if (CurrentToken.Type == TokenType.STRING)
                    {
                        var tokenValue = ExpectToken(TokenType.STRING);
                        // Unescape the quoted string value
                        string cfgValue = UnquoteLotString(tokenValue.Value);
                        ConsumeToken();
                        mapping.Settings[key] = cfgValue;
                    }
                    else if (CurrentToken.Type == TokenType.GET)
                    {
                        mapping.Settings[key] = ParseGetEnvSecretConfigValue();
                    }
                    else if (CurrentToken.Type == TokenType.INDENT)
                    {
                        ConsumeToken();
                        var values = new List<string>();
                        while (CurrentToken.Type != TokenType.DEDENT)
                        {
                            ExpectToken(TokenType.ADD);
                            ConsumeToken();
                            var tokenValue = ExpectToken(TokenType.STRING);
                            values.Add(UnquoteLotString(tokenValue.Value));  // unquote so "p-${n}" is inserted as p-${n}
                            ConsumeToken();
                        }
                        // A list value is kept as a List<string> in Blocks rather than serialized
                        // to JSON text as ParseConfigEntries does; a repeated key replaces the
                        // earlier list.
                        mapping.Blocks[key] = values;
                        ExpectToken(TokenType.DEDENT);
                        ConsumeToken();
                    }
                    else
                    {
                        throw Syntax($"Unexpected token after key '{key}': {CurrentToken.Type} {CurrentToken.Value}");
                    }
                }
            }
        }

        // ExpectToken throws the readable syntax error if the block is unterminated.
        ExpectToken(TokenType.DEDENT);
        ConsumeToken();
    }

    /// <summary>
    /// Reads a tag name: an IDENTIFIER, a STRING (a tag path that cannot be lexed as one
    /// identifier), or a keyword usable as a name. Returns the unquoted name and consumes it.
    /// </summary>
    private string ParseTagNameToken()
    {
        // At end of input, ExpectToken is left to report the missing name.
        if (CurrentToken == null) return ExpectToken(TokenType.IDENTIFIER).Value;
        if (CurrentToken.Type == TokenType.STRING)
        {
            // A quoted tag path is only stripped of quote characters with Trim, not unescaped.
            var raw = CurrentToken.Value.Trim('"');
            ConsumeToken();
            return raw;
        }
        // Keywords whose text is a plain word pass as names. Example: in ADD TAG METHOD, the
        // METHOD token is accepted and the tag name is "METHOD".
        if (CurrentToken.Type == TokenType.IDENTIFIER || IsKeywordUsableAsTagName(CurrentToken))
        {
            var value = CurrentToken.Value;
            ConsumeToken();
            return value;
        }
        return ExpectToken(TokenType.IDENTIFIER).Value;
    }

    /// <summary>
    /// A braced <c>${Name}</c> whose name is a LOT keyword is lexed as that keyword.
    /// When the current token is followed by a closing curly bracket and its text is a
    /// plain word, it is re-read as an IDENTIFIER.
    /// </summary>
    private void NormalizeBracedVariableName()
    {
        // Looks only at the current token and the one after it; the opening part of the reference
        // is not inspected here. The change is written into the shared Token object, so later
        // reads of this position see an IDENTIFIER. Example: a MODEL token followed by the closing
        // curly bracket becomes an IDENTIFIER whose value is still "MODEL".
        Token token = CurrentToken;
        if (token == null || token.Type == TokenType.IDENTIFIER)
            return;
        // A name followed by anything else before the closing bracket keeps its keyword type.
        if (PeekToken()?.Type != TokenType.RIGHT_CURLY_BRACKET)
            return; // not shaped as ${name}

        if (!IsKeywordShapedName(token))
            return;

        token.Type = TokenType.IDENTIFIER;
    }

    /// <summary>
    /// True when the token's text is a plain word (letter or underscore, then letters,
    /// digits or underscores) and its type is not one that carries its own meaning.
    /// </summary>
    private static bool IsKeywordShapedName(Token token)
    {
        // The listed types are rejected regardless of their text, so a TRUE token followed by the
        // closing bracket stays a literal.
        switch (token.Type)
        {
            // INDENT and DEDENT carry no value; TRUE and FALSE carry literal values;
            // STRING and NUMBER are values, not names.
            case TokenType.INDENT:
            case TokenType.DEDENT:
            case TokenType.TRUE:
            case TokenType.FALSE:
            case TokenType.STRING:
            case TokenType.NUMBER:
               return false;
        }

        if (string.IsNullOrEmpty(token.Value))
            return false;
        // char.IsLetter accepts any Unicode letter, not only ASCII. Examples: "MODEL" and "_x1"
        // pass, "2x" fails on its first character and "a-b" fails inside the loop.
        if (!char.IsLetter(token.Value[0]) && token.Value[0] != '_')
            return false; // not a word at all, e.g. a structural token
        for (int i = 1; i < token.Value.Length; i++)
        {
            if (!char.IsLetterOrDigit(token.Value[i]) && token.Value[i] != '_')
                return false;
        }
        return true;
    }

    /// <summary>
    /// Keywords whose text is a plain word can be used as tag names, except structural
    /// and value tokens.
    /// </summary>
    private static bool IsKeywordUsableAsTagName(Token token)
    {
        // Uses the same plain-word test as IsKeywordShapedName but rejects more types: ADD, TO,
        // MAPPING and TAG keep their structural meaning and are never read as tag names.
        // IDENTIFIER also passes this test, though ParseTagNameToken accepts it before calling
        // here.
        switch (token.Type)
        {
            case TokenType.ADD:
            case TokenType.INDENT:
            case TokenType.DEDENT:
            case TokenType.TRUE:
            case TokenType.FALSE:
            case TokenType.TO:
            case TokenType.STRING:
            case TokenType.NUMBER:
            case TokenType.MAPPING:
            case TokenType.TAG:
                return false;
        }

        // An empty or missing value cannot be a name, so such tokens are rejected before any
        // character is examined.
        if (string.IsNullOrEmpty(token.Value))
            return false;
        if (!char.IsLetter(token.Value[0]) && token.Value[0] != '_')
            return false;
        for (int i = 1; i < token.Value.Length; i++)
        {
            char c = token.Value[i];
            if (!char.IsLetterOrDigit(c) && c != '_')
                return false;
        }
        return true;
    }
}

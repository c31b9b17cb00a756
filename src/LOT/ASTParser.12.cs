/*
 * Turns a lexed LOT token list into AST nodes. Parse scans for DEFINE and hands off to the
 * definition parser for the requested ParseType, then applies DISABLE handling to the result. The
 * route and agent parsers build a RouteProvider from nested INDENT/DEDENT blocks, each entry being
 * an ADD sub-block or a "TO key value" setting stored as strings in RouteConfig or RouteMapping
 * dictionaries. Every method shares one cursor, _position, over _tokens and consumes exactly the
 * tokens it recognises, including its own closing DEDENT, so callers depend on where each callee
 * leaves the cursor. In validation mode, syntax errors inside route components are caught and
 * parsing skips ahead to the next ADD, DEDENT or DEFINE.
 */
using System;
using System.Collections.Generic;
using Serilog;
using TalroTix.LOT.Validation;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        /// <summary>
        /// Token stream read by every parse method; the constructor stores the caller's list as
        /// given.
        /// </summary>
        private List<Token> _tokens;
        /// <summary>
        /// Index of the current token. ConsumeToken is the only code here that moves it, and it may
        /// run past the end of the list, which CurrentToken reports as null.
        /// </summary>
        private int _position;
        /// <summary>
        /// Set to the route or agent name as soon as ParseRouteDefinition or ParseAgentDefinition
        /// reads it.
        /// </summary>
        private string _currentEntityName = "";
        /// <summary>
        /// Recorded by Parse before any definition parser runs.
        /// </summary>
        private ParseType _currentParseType = ParseType.Unknown;
        /// <summary>
        /// Source text split on '\n' by Parse; stays empty until Parse is called, and lines keep
        /// any trailing '\r'.
        /// </summary>
        private string[] _sourceLines = Array.Empty<string>();

        internal const string TriggerHintExample = "TRIGGER \"MyDB\" TO PAYLOAD FOR \"ReadSensors\"";

        /// <summary>Collected diagnostics when parsing runs in validation mode (<see cref="ValidationMode"/>).</summary>
        internal List<TalroTix.LOT.Validation.LotDiagnostic> ValidationDiagnostics { get; } = new();
        /// <summary>When true, syntax errors are recorded and parsing continues instead of throwing.</summary>
        internal bool ValidationMode { get; set; }
        private int _validationCount;
        /// <summary>
        /// Reset to false at the start of every route component in ParseRouteComponents.
        /// </summary>
        private bool _suppressCascade;
        private const int MaxValidationDiagnostics = 50;
        /// <summary>Resolves another agent's definition for its model reference (validation mode only).</summary>
        internal Func<string, ModelProvider> ModelResolver { get; set; }
        private Token _parentModelToken;

        /// <summary>
        /// The parser starts at position 0; Parse is the entry point that walks the whole list
        /// once.
        /// </summary>
        public ASTParser(List<Token> tokens)
        {
            _tokens = tokens;
        }

        private int _lastRecoveryPosition = -1;
        private int _lastDiagnosticLine = -1;

        /// <summary>
        /// Null past the end of the list; every loop in this class treats null as end of input, so
        /// loops stop instead of indexing out of range.
        /// </summary>
        public Token CurrentToken => _position < _tokens.Count ? _tokens[_position] : null;

        /// <summary>
        /// One-token lookahead without moving the cursor; null when the current token is the last
        /// one or the cursor is already past the end.
        /// </summary>
        public Token PeekToken()
        {
            return _position + 1 < _tokens.Count ? _tokens[_position + 1] : null;
        }

        /// <summary>
        /// The position is incremented even when it is already past the end, so extra calls are
        /// harmless and CurrentToken keeps returning null.
        /// </summary>
        public void ConsumeToken()
        {
            if (_position < _tokens.Count)
            {
                var token = _tokens[_position];
            }
            _position++;
        }

        /// <summary>
        /// Walks the whole token list. Each DEFINE is handed to the parser for parseType, and that
        /// parser consumes its own definition; the ConsumeToken at the bottom of the loop then
        /// skips the token it stopped on. If several DEFINEs appear, the last parsed node wins. A
        /// ParseType without a branch leaves runActions null. Start and Trigger are never set here,
        /// so the Script carries null for both.
        /// </summary>
        public Script Parse(string originalCode, ParseType parseType)
        {
            _currentParseType = parseType;
            // A null source is treated as empty text, so the split yields a single empty line
            // rather than throwing.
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
                        // Rule, Model and Action parsing live outside this file; they receive the
                        // full source so the node can keep it.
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
                // Runs after a definition parser too, so the token right after a definition
                // (usually its closing DEDENT or end of input) is skipped here.
                ConsumeToken();
            }

            // The DISABLE check runs only after parsing completes. A model or rule that carries
            // the directive is therefore rejected even though it parsed successfully.
            if (parseType == ParseType.Model || parseType == ParseType.Rule)
            {
                if (LotDisableDirective.HasDirective(originalCode))
                {
                    throw new Exception("DISABLE is supported on actions, connectors and agents only; remove the DISABLE line from this " + (parseType == ParseType.Model ? "model." : "rule."));
                }
            }

            // Agents are RouteProviders too, so the Disabled flag reaches routes, agents and
            // actions. Any other node type ignores the directive.
            if (runActions is ActionNode actionNode)
            {
                actionNode.Disabled = LotDisableDirective.IsDisabled(originalCode);
            }
            else if (runActions is RouteProvider routeNode)
            {
                routeNode.Disabled = LotDisableDirective.IsDisabled(originalCode);
            }

            // Return the script with start, runActions, and trigger.
            return new Script { Start = start, RunActions = runActions, Trigger = trigger };
        }

        /// <summary>
        /// Expects "DEFINE ROUTE &lt;name&gt; TO TYPE &lt;type&gt;" followed by an optional
        /// indented body. For example, TYPE MCP gives Type "MCP", while an identifier such as TYPE
        /// Foo gives Type "Foo" exactly as written. The body must produce at least one config or
        /// mapping, or the route is rejected.
        /// </summary>
        public ASTNode ParseRouteDefinition(string originalCode)
        {
            // The caller leaves the cursor on DEFINE, so it is skipped here without a check.
            ConsumeToken(); // consume DEFINE
            ExpectToken(TokenType.ROUTE);
            ConsumeToken(); // consume ROUTE
            
            // ExpectToken only returns the token; the cursor moves on the following ConsumeToken
            // call.
            string name = ExpectToken(TokenType.IDENTIFIER).Value;
            _currentEntityName = name;
            ConsumeToken();
            
            ExpectToken(TokenType.TO);
            ConsumeToken();
            
            ExpectToken(TokenType.TYPE);
            ConsumeToken();
            
            string routeType;
            // MCP and LLM are lexer keywords, so they need their own branches. AGENT is rejected
            // outright, and any other type must be a plain identifier.
            if (CurrentToken.Type == TokenType.MCP)
            {
                routeType = "MCP";
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.LLM)
            {
                routeType = "LLM";
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.AGENT)
            {
                throw new Exception($"Route '{name}': TYPE AGENT was removed. Define the model as a TYPE LLM connector and the agent as DEFINE AGENT … USES LLM CONNECTOR (see docs/guides/lot/lot-agents.md).");
            }
            else
            {
                // The identifier text is kept with its original casing; the reserved-name checks
                // below compare case-insensitively, so "agent_v2" is rejected as well.
                routeType = ExpectToken(TokenType.IDENTIFIER).Value;
                ConsumeToken();
            }

            if (string.Equals(routeType, "AGENT_DEFINITION", StringComparison.OrdinalIgnoreCase))
                throw new Exception($"Route '{name}': AGENT_DEFINITION is internal; use DEFINE AGENT.");

            if (string.Equals(routeType, "AGENT_V2", StringComparison.OrdinalIgnoreCase))
                throw new Exception($"Route '{name}': AGENT_V2 was replaced by DEFINE AGENT … USES LLM CONNECTOR (see docs/guides/lot/lot-agents.md).");
            
            var route = new RouteProvider 
            { 
                Name = name, 
                Type = routeType,
                OriginalCode = originalCode
            };
            
            // Without an INDENT the route has no body and fails the emptiness check below.
            if (CurrentToken?.Type == TokenType.INDENT)
            {
                ConsumeToken(); // consume INDENT
                ParseRouteComponents(route);
            }

            // Syntax validation: a route must declare at least one CONFIG or MAPPING.
            bool hasConfig  = route.Configs  != null && route.Configs.Count  > 0;
            // Only Configs and Mappings are counted. A route whose body holds nothing but ADD
            // METRIC or ADD DEVICE entries still fails this check.
            bool hasMapping = route.Mappings != null && route.Mappings.Count > 0;
            if (!hasConfig && !hasMapping)
            {
                throw Syntax($"Route '{name}' has an empty body. Routes must have at least one configuration block (ADD CONFIG, ADD MAPPING, or ADD EVENT). Please check your LOT syntax - invalid syntax may have been ignored by the parser.");
            }
            
            return route;
        }

        /// <summary>
        /// Parses <c>DEFINE AGENT &lt;name&gt;</c> followed by an indented block that starts with
        /// <c>USES LLM ROUTE &lt;connector&gt;</c> and may hold further settings and ADD TOOL blocks.
        /// The result is a RouteProvider of internal type <c>AGENT_DEFINITION</c> carrying an AGENT
        /// config whose LLM_ROUTE is the connector.
        /// </summary>
        public ASTNode ParseAgentDefinition(string originalCode)
        {
            // The caller leaves the cursor on DEFINE, so it is skipped without a check.
            ConsumeToken(); // consume DEFINE
            ExpectToken(TokenType.AGENT);
            ConsumeToken(); // consume AGENT
            
            string name = ExpectToken(TokenType.IDENTIFIER).Value;
            _currentEntityName = name;
            ConsumeToken();

            // An agent must have a body, because the USES line inside it is mandatory.
            if (CurrentToken?.Type != TokenType.INDENT)
            {
                throw new Exception($"Agent '{name}' has an empty body. It must start with USES LLM CONNECTOR (or ROUTE) <connector>.");
            }
            ConsumeToken(); // consume INDENT

            // USES is not a keyword token. It is matched by identifier text, case-insensitively,
            // so "uses" is accepted too.
            if (CurrentToken?.Type != TokenType.IDENTIFIER
                || !string.Equals(CurrentToken.Value, "USES", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception($"Agent '{name}' must start with USES LLM CONNECTOR (or ROUTE) <connector>, got {CurrentToken?.Type} '{CurrentToken?.Value}'.");
            }
            ConsumeToken(); // consume USES

            // After USES the parser requires the LLM token and then the ROUTE token, in that
            // order, before the connector name.
            ExpectToken(TokenType.LLM);
            ConsumeToken();
            ExpectToken(TokenType.ROUTE);
            ConsumeToken();
            // The connector becomes the agent's LLM_ROUTE.
            string workflowRoute = ExpectToken(TokenType.IDENTIFIER).Value;
            ConsumeToken();

            var agent = new RouteProvider 
            { 
                Name = name,
                Type = "AGENT_DEFINITION",
                OriginalCode = originalCode
            };
            
            // The AGENT config is added before any tools, so it is always Configs[0] and every
            // TOOL config follows it.
            var agentConfig = new RouteConfig { ConfigType = "AGENT" };
            agent.Configs.Add(agentConfig);
            
            // A DEDENT right after the USES line means the agent has no further settings; the
            // empty AGENT config still gets LLM_ROUTE below.
            if (CurrentToken?.Type == TokenType.DEDENT)
            {
                ConsumeToken(); // consume DEDENT
            }
            else
            {
                // ParseAgentTool is passed in as the handler for ADD inside this block. ADD TOOL
                // entries therefore become separate TOOL configs on the agent, while TO entries
                // land in agentConfig. This call also consumes the closing DEDENT.
                ParseConfigEntries(agentConfig, agent, ParseAgentTool);
            }

            // LLM_ROUTE comes from the USES line only.
            if (agentConfig.Settings.ContainsKey("LLM_ROUTE"))
                throw new Exception($"Agent '{name}': LLM_ROUTE is set by USES LLM CONNECTOR (or ROUTE); remove the WITH LLM_ROUTE line.");
            // Set only after the duplicate check, so the USES connector is the only source of this
            // setting.
            agentConfig.Settings["LLM_ROUTE"] = workflowRoute;

            return agent;
        }
        
        /// <summary>
        /// Called with the cursor just after ADD. It expects TOOL (matched by identifier text) and
        /// then a quoted name. For example, ADD TOOL "lookup" gives a TOOL config with NAME
        /// "lookup". The settings block is optional; without one, the tool carries only NAME.
        /// </summary>
        private void ParseAgentTool(RouteProvider agent)
        {
            if (CurrentToken?.Type != TokenType.IDENTIFIER
                || !string.Equals(CurrentToken.Value, "TOOL", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception($"Agent '{agent.Name}': expected TOOL after ADD, got {CurrentToken?.Type} '{CurrentToken?.Value}'.");
            }
            ConsumeToken(); // consume TOOL
            
            // Only a STRING is accepted as the tool name. Surrounding double quotes are trimmed,
            // but nothing inside is unescaped.
            string toolName = ExpectToken(TokenType.STRING).Value.Trim('\"');
            ConsumeToken();
            
            var toolConfig = new RouteConfig { ConfigType = "TOOL" };
            
            if (CurrentToken?.Type == TokenType.INDENT)
            {
                ConsumeToken();
                // No route or handler is passed, so an ADD inside a tool block is not treated as a
                // sub-block and fails the TO check in ParseConfigEntries.
                ParseConfigEntries(toolConfig);
            }
            
            if (toolConfig.Settings.ContainsKey("NAME"))
                throw new Exception($"Agent '{agent.Name}': tool \"{toolName}\" is named by ADD TOOL; remove the WITH NAME line.");
            toolConfig.Settings["NAME"] = toolName;
            // Tools are appended in source order after the AGENT config.
            agent.Configs.Add(toolConfig);
        }
        
        /// <summary>
        /// Reads ADD statements until the block's DEDENT and then consumes that DEDENT. A body that
        /// is not ADD-led raises a syntax error.
        /// </summary>
        private void ParseRouteComponents(RouteProvider route)
        {
            // Inside an INDENT/DEDENT block — parse components until the matching
            // DEDENT (the lexer depth fix keeps blocks balanced).
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                // The start position lets recovery tell whether the failed statement consumed
                // anything.
                int parseStart = _position;
                _suppressCascade = false;
                // In validation mode a LotSyntaxException from any nested parser is swallowed. At
                // least one token is skipped so the loop cannot stall on the same token, then
                // tokens are discarded up to the next statement boundary. Outside validation mode
                // the exception propagates out of the whole parse.
                try
                {
                if (CurrentToken.Type == TokenType.ADD)
                    {
                        ConsumeToken(); // consume ADD
                        
                        // ConfigTokens decides which keywords start a config block. EVENT is one
                        // of them but has its own parser.
                        if (ConfigTokens.Contains(CurrentToken.Type))
                        {
                            if (CurrentToken.Type == TokenType.EVENT)
                            {
                                ParseRouteEvent(route);
                            }
                            else
                            {
                                ParseRouteConfig(route);
                            }
                        }
                        else if (CurrentToken.Type == TokenType.MAPPING)
                        {
                            ParseRouteMapping(route);
                        }
                        else if (CurrentToken.Type == TokenType.METRIC)
                        {
                            // Metrics added directly under the route go to the node-level list;
                            // metrics inside a DEVICE go to that device instead.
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
                    // In validation mode, skip this broken statement and keep parsing.
                    if (_position <= parseStart && CurrentToken != null)
                        ConsumeToken();
                    // Stops at ADD (next statement), DEDENT (end of block) or DEFINE. Reaching
                    // null ends both loops and leaves ExpectToken below to report the missing
                    // DEDENT.
                    while (CurrentToken != null && CurrentToken.Type != TokenType.ADD
                                                && CurrentToken.Type != TokenType.DEDENT && CurrentToken.Type != TokenType.DEFINE) { ConsumeToken(); }
                    continue;
                }
            }
            
            // Reached only when the loop sees DEDENT or runs out of tokens; in the second case the
            // closing check fails on a null token.
            ExpectToken(TokenType.DEDENT);
            ConsumeToken();
        }
        
        /// <summary>
        /// The config type string is the enum member name of the keyword; for example, a
        /// ROUTE_CONFIG token gives ConfigType "ROUTE_CONFIG". A config is added to the route only
        /// when it has an indented block.
        /// </summary>
        private void ParseRouteConfig(RouteProvider route)
        {
            var configType = CurrentToken.Type;
            ConsumeToken();
            
            var config = new RouteConfig { ConfigType = configType.ToString() };
            
            if (CurrentToken.Type == TokenType.INDENT)
            {
                ConsumeToken();
                // The route is passed so Sparkplug configs can accept ADD METRIC and ADD DEVICE
                // entries.
                ParseConfigEntries(config, route);
                route.Configs.Add(config);
            }
            else if (configType != TokenType.ROUTE_CONFIG)
            {
                // ROUTE_CONFIG is the only config keyword allowed without a block, and in that
                // case nothing is added to the route.
                throw Syntax($"Expected an indented block after {configType}.");
            }
        }
        
        /// <summary>
        /// Reads "TO &lt;key&gt; &lt;value&gt;" entries until DEDENT and then consumes it. Values
        /// are stored as strings; a repeated key overwrites the earlier value. Nested ADD is
        /// honoured only when a route and a handler are supplied (agent tools) or when the config
        /// is a Sparkplug config with a route.
        /// </summary>
        private void ParseConfigEntries(RouteConfig config, RouteProvider route = null, Action<RouteProvider> parseNestedAdd = null)
        {
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                // Support 'ADD TOOL "name"' sub-blocks inside AGENT config when parseNestedAdd is provided
                if (route != null && parseNestedAdd != null && CurrentToken.Type == TokenType.ADD)
                {
                    ConsumeToken(); // consume ADD
                    parseNestedAdd(route);
                    continue;
                }

                // Support 'ADD METRIC' and 'ADD DEVICE' sub-blocks inside SPARKPLUG_CONFIG / SPARKPLUG_HOST_CONFIG
                if (route != null && (config.ConfigType == "SPARKPLUG_CONFIG" || config.ConfigType == "SPARKPLUG_HOST_CONFIG"))
                {
                    if (CurrentToken.Type == TokenType.ADD)
                    {
                        ConsumeToken(); // consume ADD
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
                        throw Syntax($"Expected METRIC or DEVICE after ADD in {config.ConfigType}, got {CurrentToken.Type} {CurrentToken.Value}");
                    }
                }

                // Every remaining entry must start with TO.
                ExpectToken(TokenType.TO);
                ConsumeToken();
                
                // FORMAT is used by 'TO FORMAT' inside FILE_STORAGE_CONFIG blocks.
                // Accept it here so the key is parsed rather than rejected as unexpected.
                string key;
                // These keys reach the parser as keyword tokens, so each one is mapped back to a
                // fixed name. FORMAT is recognised this way only in FILE_STORAGE_CONFIG; elsewhere
                // a FORMAT token goes to the identifier fallback and fails there.
                if (CurrentToken.Type == TokenType.MODEL) { key = "MODEL"; ConsumeToken(); }
                else if (config.ConfigType == "FILE_STORAGE_CONFIG" && CurrentToken.Type == TokenType.FORMAT) { key = "FORMAT"; ConsumeToken(); }
                else if (CurrentToken.Type == TokenType.SOURCE_TOPIC) { key = "SOURCE_TOPIC"; ConsumeToken(); }
                else if (CurrentToken.Type == TokenType.DESTINATION_TOPIC) { key = "DESTINATION_TOPIC"; ConsumeToken(); }
                else if (CurrentToken.Type == TokenType.ENDPOINT) { key = "ENDPOINT"; ConsumeToken(); }
                else if (CurrentToken.Type == TokenType.METHOD) { key = "METHOD"; ConsumeToken(); }
                else if (CurrentToken.Type == TokenType.ADDRESS) { key = "ADDRESS"; ConsumeToken(); }
                else if (CurrentToken.Type == TokenType.CLIENT_ID) { key = "CLIENT_ID"; ConsumeToken(); }
                else if (CurrentToken.Type == TokenType.HEADERS) { key = "HEADERS"; ConsumeToken(); }
                else if (CurrentToken.Type == TokenType.COV_LIFETIME) { key = "COV_LIFETIME"; ConsumeToken(); }
                else if (CurrentToken.Type == TokenType.COV_CONFIRMED) { key = "COV_CONFIRMED"; ConsumeToken(); }
                else if (CurrentToken.Type == TokenType.ALARMS_TOPIC) { key = "ALARMS_TOPIC"; ConsumeToken(); }
                else if (CurrentToken.Type == TokenType.ALARM_TOPIC) { key = "ALARM_TOPIC"; ConsumeToken(); }
                else if (CurrentToken.Type == TokenType.BODY) { key = "BODY"; ConsumeToken(); }
                else if (CurrentToken.Type == TokenType.DESCRIPTION) { key = "DESCRIPTION"; ConsumeToken(); }
                else
                {
                    // Any other key must be a plain identifier and is stored exactly as written,
                    // so casing matters for lookups.
                    var identifierToken = ExpectToken(TokenType.IDENTIFIER);
                    key = identifierToken.Value;
                    ConsumeToken();
                }
                
                // Handle SERVER_ENV "NAME" <value> — the key is followed by a STRING
                // for the env-var name and then the value. Merge both into one setting
                // key so the protocol can look it up as "SERVER_ENV:ENV_NAME".
                if (key == "SERVER_ENV")
                {
                    // Example: TO SERVER_ENV "PORT" 8080 stores Settings["SERVER_ENV:PORT"] =
                    // "8080", and TO SERVER_ENV "HOST" GET ENV "H" stores "ENV:H". Several
                    // SERVER_ENV lines can coexist because each one gets its own merged key.
                    ExpectToken(TokenType.STRING);
                    string envName = CurrentToken.Value.Trim('\"');
                    ConsumeToken();
                    // Value can be STRING, NUMBER, TRUE/FALSE, or GET ENV/SECRET
                    string envValue;
                    if (CurrentToken.Type == TokenType.GET)
                    {
                        envValue = ParseGetEnvSecretConfigValue();
                    }
                    else if (CurrentToken.Type == TokenType.STRING
                        || CurrentToken.Type == TokenType.IDENTIFIER
                        || CurrentToken.Type == TokenType.NUMBER)
                    {
                        envValue = CurrentToken.Value.Trim('\"');
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.TRUE) { envValue = "true"; ConsumeToken(); }
                    else if (CurrentToken.Type == TokenType.FALSE) { envValue = "false"; ConsumeToken(); }
                    else
                    {
                        throw Syntax($"Expected a value (STRING, NUMBER, TRUE/FALSE, or GET ENV/SECRET) after {key} \"{envName}\", got {CurrentToken.Type} '{CurrentToken.Value}'.");
                    }
                    // Store under a merged key the protocol can detect.
                    config.Settings["SERVER_ENV:" + envName] = envValue;
                    // Each value branch above has already consumed its tokens, so the shared
                    // ConsumeToken at the end of the loop is skipped.
                    continue;
                }

                string value;
                // An indented value is a list of ADD lines, serialised to a JSON string so it
                // still fits the string settings dictionary.
                if (CurrentToken.Type == TokenType.INDENT)
                {
                    ConsumeToken();
                    
                    // DEFAULT_HEADERS becomes a JSON object. For example, ADD "Accept"
                    // "text/plain" gives {"Accept":"text/plain"}. A repeated header name keeps the
                    // last value, and UnquoteLotString is used here instead of the plain quote
                    // trimming used elsewhere.
                    if (key == "DEFAULT_HEADERS")
                    {
                        var headers = new Dictionary<string, string>();
                        while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                        {
                            if (CurrentToken.Type == TokenType.ADD)
                            {
                                ConsumeToken(); // consume ADD
                                if (CurrentToken.Type == TokenType.STRING)
                                {
                                    string headerName = UnquoteLotString(CurrentToken.Value);
                                    ConsumeToken();
                                    if (CurrentToken.Type == TokenType.STRING)
                                    {
                                        string headerValue = UnquoteLotString(CurrentToken.Value);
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
                        value = Newtonsoft.Json.JsonConvert.SerializeObject(headers);
                    }
                    else
                    {
                        // Any other block key becomes a JSON array. For example, ADD "a" and then
                        // ADD b gives ["a","b"]. Quoted items lose their quotes, identifiers are
                        // kept as written, and an empty block gives "[]".
                        var list = new List<string>();
                        while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                        {
                            if (CurrentToken.Type == TokenType.ADD)
                            {
                                ConsumeToken(); // consume ADD
                                if (CurrentToken.Type == TokenType.STRING)
                                {
                                    string itemValue = CurrentToken.Value.Trim('\"');
                                    ConsumeToken();
                                    list.Add(itemValue);
                                }
                                else if (CurrentToken.Type == TokenType.IDENTIFIER)
                                {
                                    string itemValue = CurrentToken.Value;
                                    ConsumeToken();
                                    list.Add(itemValue);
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
                        value = Newtonsoft.Json.JsonConvert.SerializeObject(list);
                    }
                    // The block path consumes its own DEDENT, so it stores the value and skips the
                    // shared ConsumeToken further down.
                    config.Settings[key] = value;
                    continue;
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER)
                {
                    // ExpectToken only reads the token; the shared ConsumeToken after the branches
                    // advances past it.
                    var valueToken = ExpectToken(TokenType.IDENTIFIER);
                    value = valueToken.Value.Trim('\"');
                }
                else if (CurrentToken.Type == TokenType.STRING)
                {
                    var valueToken = ExpectToken(TokenType.STRING);
                    value = valueToken.Value.Trim('\"');
                    // Quoted booleans in any casing are normalised, so "TRUE" and a bare TRUE both
                    // store "true".
                    if (value.Equals("true", StringComparison.OrdinalIgnoreCase)) value = "true";
                    else if (value.Equals("false", StringComparison.OrdinalIgnoreCase)) value = "false";
                }
                else if (CurrentToken.Type == TokenType.NUMBER)
                {
                    // The number's text is stored unchanged; no numeric parsing or range check
                    // happens here.
                    var valueToken = ExpectToken(TokenType.NUMBER);
                    value = valueToken.Value.Trim('\"');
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
                    // Handle GET ENV "NAME" and GET SECRET "NAME" inside config blocks
                    value = ParseGetEnvSecretConfigValue();
                    config.Settings[key] = value;
                    continue;
                }
                else
                {
                    throw Syntax($"Unexpected token type {CurrentToken.Type} with value '{CurrentToken.Value}' in configuration. Expected IDENTIFIER, STRING, NUMBER, TRUE, FALSE, GET ENV/SECRET, or indented block.");
                }
                
                // The single advance shared by the IDENTIFIER, STRING, NUMBER, TRUE and FALSE
                // branches, each of which only looked at its token.
                ConsumeToken();
                
                config.Settings[key] = value;
            }
            
            // The loop exits on DEDENT or end of input; a missing DEDENT fails here.
            ExpectToken(TokenType.DEDENT);
            ConsumeToken();
        }

        /// <summary>
        /// Parses <c>GET ENV "NAME"</c> or <c>GET SECRET "NAME"</c> inside config blocks.
        /// Returns "ENV:NAME" or "SECRET:NAME" as the value string.
        /// </summary>
        private string ParseGetEnvSecretConfigValue()
        {
            // The caller leaves the cursor on GET. For example, GET ENV "HOST" returns "ENV:HOST",
            // and the cursor ends up just past the name string.
            ConsumeToken(); // consume GET
            if (CurrentToken.Type != TokenType.ENV && CurrentToken.Type != TokenType.SECRET)
            {
                throw Syntax($"Expected ENV or SECRET after GET in config setting, got {CurrentToken.Type} '{CurrentToken.Value}'.");
            }
            bool isSecret = CurrentToken.Type == TokenType.SECRET;
            ConsumeToken(); // consume ENV or SECRET
            ExpectToken(TokenType.STRING);
            string varName = CurrentToken.Value.Trim('\"');
            ConsumeToken(); // consume STRING
            return isSecret ? "SECRET:" + varName : "ENV:" + varName;
        }
        
        /// <summary>
        /// Expects METRIC, a name, and a mandatory indented block of "TO &lt;attribute&gt;
        /// &lt;string&gt;" lines. Every attribute value must be a quoted string, a repeated
        /// attribute overwrites the earlier one, and an empty block gives a metric with only its
        /// Name set.
        /// </summary>
        private SparkplugMetricConfig ParseSparkplugMetric()
        {
            ExpectToken(TokenType.METRIC);
            ConsumeToken();
            
            string name = ParseSparkplugNameToken();
            var metric = new SparkplugMetricConfig { Name = name };
            
            ExpectToken(TokenType.INDENT);
            ConsumeToken();
            
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                ExpectToken(TokenType.TO);
                ConsumeToken();
                
                // DATA_TYPE and TYPE are synonyms, as are WRITE_TOPIC and DESTINATION_TOPIC below.
                if (CurrentToken.Type == TokenType.DATA_TYPE || CurrentToken.Type == TokenType.TYPE)
                {
                    ConsumeToken();
                    metric.DataType = ExpectToken(TokenType.STRING).Value.Trim('\"');
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.SOURCE_TOPIC)
                {
                    ConsumeToken();
                    metric.SourceTopic = ExpectToken(TokenType.STRING).Value.Trim('\"');
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.WRITE_TOPIC || CurrentToken.Type == TokenType.DESTINATION_TOPIC)
                {
                    ConsumeToken();
                    metric.WriteTopic = ExpectToken(TokenType.STRING).Value.Trim('\"');
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.WRITABLE)
                {
                    ConsumeToken();
                    // Lower-cased before comparison, so "TRUE", "true" and "1" make the metric
                    // writable; any other string, including "yes", makes it read-only.
                    string val = ExpectToken(TokenType.STRING).Value.Trim('\"').ToLower();
                    metric.Writable = (val == "true" || val == "1");
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.Equals("TARGET", StringComparison.OrdinalIgnoreCase))
                {
                    ConsumeToken();
                    metric.Target = ExpectToken(TokenType.STRING).Value.Trim('\"');
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.COMMAND_TOPIC)
                {
                    ConsumeToken();
                    metric.CommandTopic = ExpectToken(TokenType.STRING).Value.Trim('\"');
                    ConsumeToken();
                }
                else
                {
                    throw Syntax($"Unknown METRIC attribute: {CurrentToken.Type} {CurrentToken.Value}");
                }
            }
            
            ExpectToken(TokenType.DEDENT);
            ConsumeToken();
            
            return metric;
        }

        /// <summary>
        /// A DEVICE block may contain only ADD METRIC entries. Its metrics are kept on the device,
        /// not on the route's node-level list, and the device is added to the route only after its
        /// closing DEDENT is consumed.
        /// </summary>
        private void ParseSparkplugDevice(RouteProvider route)
        {
            ExpectToken(TokenType.DEVICE);
            ConsumeToken();

            string name = ParseSparkplugNameToken();
            var device = new SparkplugDeviceConfig { Name = name };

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

            ExpectToken(TokenType.DEDENT);
            ConsumeToken();

            route.SparkplugDevices.Add(device);
        }

        private string ParseSparkplugNameToken()
        {
            if (CurrentToken?.Type == TokenType.STRING)
            {
                string quoted = CurrentToken.Value.Trim('\"');
                ConsumeToken();
                return quoted;
            }

            string name = ExpectToken(TokenType.IDENTIFIER).Value;
            ConsumeToken();
            return name;
        }

        /// <summary>
        /// A mapping needs an identifier name and an indented block; it is added to the route only
        /// after its entries parse, so a failed mapping never appears in Mappings.
        /// </summary>
        private void ParseRouteMapping(RouteProvider route)
        {
            ExpectToken(TokenType.MAPPING);
            ConsumeToken();
            
            var identifierToken = ExpectToken(TokenType.IDENTIFIER);
            string name = identifierToken.Value;
            ConsumeToken();
            
            var mapping = new RouteMapping { Name = name };
            
            if (CurrentToken.Type == TokenType.INDENT)
            {
                ConsumeToken();
                ParseMappingEntries(mapping);
                route.Mappings.Add(mapping);
            }
            else
            {
                throw Syntax($"Expected an indented block after MAPPING {name}.");
            }
        }
        
        /// <summary>
        /// Each line is either ADD TAG, handled by ParseTagDefinition, or "TO &lt;key&gt;
        /// &lt;value&gt;". Scalar values go to Settings and ADD lists go to Blocks, so the same key
        /// can appear in either dictionary depending on the form used.
        /// </summary>
        private void ParseMappingEntries(RouteMapping mapping)
        {
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                if (CurrentToken.Type == TokenType.ADD)
                {
                    ConsumeToken(); // consume ADD
                    if (CurrentToken.Type == TokenType.TAG)
                    {
                        ParseTagDefinition(mapping);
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
                    // Example: TO EVERY 5 seconds stores Settings["EVERY"] = "5 seconds". The
                    // number and the unit identifier are joined with a single space and the unit
                    // is not validated.
                    if (CurrentToken.Type == TokenType.EVERY)
                    {
                        key = "EVERY";
                        ConsumeToken();
                        
                        var numToken = ExpectToken(TokenType.NUMBER);
                        ConsumeToken();
                        
                        var unitToken = ExpectToken(TokenType.IDENTIFIER);
                        ConsumeToken();
                        
                        mapping.Settings[key] = numToken.Value + " " + unitToken.Value;
                    }
                    else
                    {
                        // Topic keys (SOURCE_TOPIC / DESTINATION_TOPIC) arrive as keyword tokens the
                        // lexer promotes from their text; other option names are plain identifiers.
                        Token nameToken;
                        // Topic keys are kept under their token text, so the key is whatever the
                        // source wrote, not a fixed constant.
                        if (CurrentToken.Type == TokenType.SOURCE_TOPIC || CurrentToken.Type == TokenType.DESTINATION_TOPIC)
                        {
                            nameToken = CurrentToken;
                            ConsumeToken();
                        }
                        else
                        {
                            nameToken = ExpectToken(TokenType.IDENTIFIER);
                            ConsumeToken();
                        }
                        key = nameToken.Value;
                        
                        // Only string, GET and block values are accepted here; unlike config
                        // entries, a bare number or identifier after the key raises a syntax
                        // error.
                        if (CurrentToken.Type == TokenType.STRING)
                        {
                            var valueToken = ExpectToken(TokenType.STRING);
                            string value = valueToken.Value.Trim('\"');
                            ConsumeToken();
                            mapping.Settings[key] = value;
                        }
                        else if (CurrentToken.Type == TokenType.GET)
                            {
                                mapping.Settings[key] = ParseGetEnvSecretConfigValue();
                            }
                            else if (CurrentToken.Type == TokenType.INDENT)
                            {
                                ConsumeToken();
                                // Multi-line values like HEADERS are represented as a block
                                // Each item starts with ADD
                                List<string> blockValues = new();
                                // Every item must be ADD followed by a string, and the items are
                                // kept as a plain string list rather than serialised to JSON as
                                // config blocks are.
                                while (CurrentToken.Type != TokenType.DEDENT)
                                {
                                    ExpectToken(TokenType.ADD);
                                    ConsumeToken(); // consume ADD
                                    var valToken = ExpectToken(TokenType.STRING);
                                    blockValues.Add(valToken.Value.Trim('\"'));
                                    ConsumeToken();
                                }
                                
                                // Block values are kept in the mapping's Blocks dictionary.
                                mapping.Blocks[key] = blockValues;
                                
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
            
            ExpectToken(TokenType.DEDENT);
            ConsumeToken();
        }
        
        /// <summary>
        /// Accepts a quoted string (quotes trimmed), an identifier, or a keyword whose text looks
        /// like a name. When none of these match, including at end of input, ExpectToken raises the
        /// error for a missing identifier.
        /// </summary>
        private string ParseTagNameToken()
        {
            if (CurrentToken == null)
            {
                return ExpectToken(TokenType.IDENTIFIER).Value;
            }

            if (CurrentToken.Type == TokenType.STRING)
            {
                string quoted = CurrentToken.Value.Trim('\"');
                ConsumeToken();
                return quoted;
            }

            if (CurrentToken.Type == TokenType.IDENTIFIER || IsKeywordUsableAsTagName(CurrentToken))
            {
                string value = CurrentToken.Value;
                ConsumeToken();
                return value;
            }

            return ExpectToken(TokenType.IDENTIFIER).Value;
        }

        /// <summary>
        /// Example: in {COV_CONFIRMED}, COV_CONFIRMED is followed by '}', so its token is retyped
        /// to IDENTIFIER. The change is made in place on the shared token list, so later reads of
        /// the same token see an identifier. Tokens already IDENTIFIER, not followed by '}', or not
        /// name-shaped are left alone.
        /// </summary>
        private void NormalizeBracedVariableName()
        {
            var token = CurrentToken;
            if (token == null || token.Type == TokenType.IDENTIFIER)
            {
                return;
            }

            // Template variables like {COV_CONFIRMED} often collide with keywords.
            // Treat identifier-shaped tokens before '}' as variable names.
            var nextToken = PeekToken();
            if (nextToken?.Type != TokenType.RIGHT_CURLY_BRACKET)
            {
                return;
            }

            if (!IsKeywordShapedName(token))
            {
                return;
            }

            token.Type = TokenType.IDENTIFIER;
        }

        /// <summary>
        /// Structural and literal token types never count as names. Otherwise the text must start
        /// with a letter or underscore and continue with letters, digits or underscores: "_x1"
        /// passes, "9a" and "a-b" do not. char.IsLetter accepts any Unicode letter.
        /// </summary>
        private static bool IsKeywordShapedName(Token token)
        {
            switch (token.Type)
            {
                case TokenType.INDENT:
                case TokenType.DEDENT:
                case TokenType.Unknown:
                case TokenType.Error:
                case TokenType.STRING:
                case TokenType.NUMBER:
                    return false;
            }

            if (string.IsNullOrEmpty(token.Value))
            {
                return false;
            }

            if (!char.IsLetter(token.Value[0]) && token.Value[0] != '_')
            {
                return false;
            }

            for (int i = 1; i < token.Value.Length; i++)
            {
                if (!char.IsLetterOrDigit(token.Value[i]) && token.Value[i] != '_')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same text-shape rule as IsKeywordShapedName, but the excluded types differ:
        /// TRUE, FALSE, TO, ADD, MAPPING and TAG can never be tag names, while Unknown and Error
        /// are not excluded here.
        /// </summary>
        private static bool IsKeywordUsableAsTagName(Token token)
        {
            switch (token.Type)
            {
                case TokenType.INDENT:
                case TokenType.DEDENT:
                case TokenType.TRUE:
                case TokenType.FALSE:
                case TokenType.TO:
                case TokenType.STRING:
                case TokenType.NUMBER:
                case TokenType.ADD:
                case TokenType.MAPPING:
                case TokenType.TAG:
                    return false;
            }

            if (string.IsNullOrEmpty(token.Value))
            {
                return false;
            }

            if (!char.IsLetter(token.Value[0]) && token.Value[0] != '_')
            {
                return false;
            }

            for (int i = 1; i < token.Value.Length; i++)
            {
                char c = token.Value[i];
                if (!char.IsLetterOrDigit(c) && c != '_')
                {
                    return false;
                }
            }

            return true;
        }
    }
}

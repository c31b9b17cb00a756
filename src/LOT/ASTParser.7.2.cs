/*
 * Builds a list of hint strings that describe what may follow the token the parser has just
 * consumed. GetTokenContextSuggestions reads shared parser state: the token list _tokens, the
 * cursor _position, CurrentToken and _currentParseType. It assigns none of these, so it can be
 * called at any point once tokens exist. A DEDENT at the cursor returns bracket hints straight
 * away. Otherwise one switch on the previous token's type appends fixed explanations, examples
 * and, for many keywords, an inline reference line from LOTDocReference. A cursor at zero, or a
 * previous token type with no case, yields an empty list.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        /// <summary>
        /// Returns a new list on every call. Entries appear in the order of the Add calls: in most
        /// cases a plain "Expected" line comes first, then examples, then a reference line. A
        /// caller shows each entry as a separate hint.
        /// </summary>
        private List<string> GetTokenContextSuggestions()
        {
            // Stays empty when no case below matches. An empty result therefore means no context
            // hint is available for this token, not that the method failed.
            var suggestions = new List<string>();
            
            // At _position 0 nothing has been consumed, so there is no previous token to inspect
            // and the empty list is returned. This guard also keeps the _position-1 index below
            // from ever becoming -1.
            if (_position > 0)
            {
                // The choice keys on the token just behind the cursor, not the one under it. For
                // example, after DEFINE has been consumed, _position points past it, so lastToken
                // is DEFINE and the DEFINE case runs.
                var lastToken = _tokens[_position-1];
                
                // Special case for missing ')' - when we hit DEDENT after an expression
                if (CurrentToken?.Type == TokenType.DEDENT)
                {
                    // The early return means that whenever the cursor sits on a DEDENT, the switch
                    // never runs and these two bracket hints replace whatever lastToken would have
                    // produced. If CurrentToken is null, the ?. makes the test false and control
                    // falls through to the switch.
                    suggestions.Add("Missing closing parenthesis ')' to complete the expression");
                    suggestions.Add("Check if all parentheses, braces, and brackets are properly closed");
                    return suggestions;
                }
                    
                // Each case appends its own fixed strings and then breaks. Several labels share
                // one body in some places, but no body falls into another. Any token type without
                // a label leaves the list empty.
                switch (lastToken.Type)
                {
                    case TokenType.DEFINE:
                        // DEFINE must be followed by the block kind, so this hint lists the block
                        // keywords. It treats CONNECTOR and ROUTE as interchangeable spellings.
                        suggestions.Add("Expected: MODEL, ACTION, CONNECTOR (or ROUTE), AGENT, or RULE keyword");
                        // Inside these literals, \" is an escaped quote, so the hint text shows
                        // the block name wrapped in real double quotes, exactly as the user would
                        // type it.
                        suggestions.Add("Example: DEFINE ACTION \"MyAction\"");
                        suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/concepts#the-four-building-blocks");
                        break;
                        
                    case TokenType.MODEL:
                        // MODEL may be followed either by the model's name or, inside a model
                        // body, by a field type. That is why both alternatives appear in one line.
                        suggestions.Add("Expected: a name string for the model, or field type (STRING, INT, DOUBLE, BOOL, ARRAY)");
                        // The reference line is looked up by a key string and then formatted. A
                        // case that uses this pattern depends on the key matching an entry in
                        // LOTDocReference, so renaming a key means changing it here as well.
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DEFINE_MODEL")));
                        break;
                        
                    case TokenType.ACTION:
                        suggestions.Add("Expected: a name string for the action");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DEFINE_ACTION")));
                        break;
                        
                    case TokenType.ROUTE:
                        // The connector block is reached through the ROUTE token. There is no
                        // separate CONNECTOR label in this switch, so ROUTE is the case that
                        // serves connector definitions.
                        suggestions.Add("Expected: a name for the connector");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DEFINE_ROUTE")));
                        break;
                        
                    case TokenType.RULE:
                        suggestions.Add("Expected: a name string for the rule");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DEFINE_RULE")));
                        break;
                        
                    case TokenType.PUBLISH:
                        // PUBLISH has two forms, and each gets one example. The inline reference
                        // that follows is keyed to the topic form only.
                        suggestions.Add("Expected: TOPIC keyword for topic publishing, or MODEL keyword for model publishing");
                        suggestions.Add("Example: PUBLISH TOPIC \"my/topic\" MESSAGE \"value\"");
                        suggestions.Add("Example: PUBLISH MODEL \"MyModel\" TO \"output\" WITH field1 = value1");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("PUBLISH_TOPIC")));
                        break;
                        
                    case TokenType.KEEP:
                        // KEEP branches three ways: TOPIC, ENV and SECRET. One example is added
                        // per branch, but the inline reference is the KEEP_TOPIC entry alone.
                        suggestions.Add("Expected: TOPIC keyword for retained publishing, ENV keyword to persist env var, or SECRET keyword to persist secret");
                        suggestions.Add("Example: KEEP TOPIC \"my/topic\" MESSAGE \"value\"");
                        suggestions.Add("Example: KEEP ENV \"VAR_NAME\" WITH expression");
                        suggestions.Add("Example: KEEP SECRET \"SECRET_NAME\" WITH expression");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("KEEP_TOPIC")));
                        break;
                        
                    case TokenType.TOPIC:
                        // TOPIC accepts either a quoted path or the POSITION keyword. Once
                        // POSITION has been read, the next hint comes from the POSITION case
                        // below.
                        suggestions.Add("Expected: a string in quotes containing the topic path, or POSITION keyword");
                        suggestions.Add("Example: TOPIC \"sensor/temperature\"");
                        suggestions.Add("Example: TOPIC POSITION 2");
                        suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/actions/syntax#entities");
                        break;
                        
                    case TokenType.POSITION:
                        // Positions are 1-based. For a topic path such as a/b/c, POSITION 2
                        // selects b, and POSITION 1 selects a.
                        suggestions.Add("Expected: a number indicating the topic segment position (1-based)");
                        suggestions.Add("Example: TOPIC POSITION 2  // extracts second segment from topic path");
                        break;
                        
                    case TokenType.SET:
                        // The AS type is optional and tied to hoisted SET variables. Both examples
                        // place AS at the end of the statement, after the value expression.
                        suggestions.Add("Expected: variable name followed by TO/WITH and value expression; optional AS type for hoisted SET variables");
                        suggestions.Add("Example: SET \"myVar\" WITH GET TOPIC \"sensor/temp\" AS DOUBLE");
                        suggestions.Add("Example: SET \"counter\" WITH {counter} + 1 AS INT");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("SET")));
                        break;
                        
                    case TokenType.GET:
                        // GET has six sub-forms, and each gets one example line. This case
                        // therefore adds eight entries in total and uses a documentation line
                        // instead of an inline reference.
                        suggestions.Add("Expected: TOPIC, JSON, PROTOBUF, ENV, SECRET, or MODEL keyword");
                        suggestions.Add("Example: GET TOPIC \"sensor/temp\" AS DOUBLE");
                        suggestions.Add("Example: GET JSON \"data.value\" IN PAYLOAD AS DOUBLE");
                        suggestions.Add("Example: GET PROTOBUF \"field\" IN PAYLOAD AS DOUBLE USING MODEL \"MyModel\"");
                        suggestions.Add("Example: GET ENV \"DB_HOST\"");
                        suggestions.Add("Example: GET SECRET \"DB_PASSWORD\"");
                        suggestions.Add("Example: GET MODEL \"SensorData\" FROM \"MyDB\"");
                        suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/actions/operations#get-topic");
                        break;
                        
                    case TokenType.TO:
                        // TO appears in many different statements and the switch checks only one
                        // token back. The hint lists the possible alternatives and gives no single
                        // example.
                        suggestions.Add("Expected: TYPE, CSV, value, topic, or configuration setting");
                        break;
                        
                    case TokenType.TYPE:
                        // The route type names are one hand-written literal. Nothing here derives
                        // the list from TokenType, so a new route type does not show up in this
                        // hint unless the string is edited.
                        suggestions.Add("Expected: route type - POSTGRESQL, MYSQL, MARIADB, SQLSERVER, MONGODB, OPENSEARCH, CRATEDB, SNOWFLAKE, FILE_STORAGE, MQTT_BRIDGE, MQTT_CLUSTER, REST_API, MCP, LLM, AGENT, MODBUS_TCP, MODBUS_SERIAL, SIEMENS_S7, OPCUA, ALLEN_BRADLEY, ADS, ETHERNETIP, FINS, EMAIL, BARCODE");
                        suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/routes/overview#available-route-types");
                        break;
                        
                    case TokenType.ENV:
                        // Only the last token is checked, not what came before ENV. The same hint
                        // and examples therefore serve GET ENV, KEEP ENV and DELETE ENV.
                        suggestions.Add("Expected: variable name string in quotes");
                        suggestions.Add("Example: GET ENV \"DB_HOST\"");
                        suggestions.Add("Example: KEEP ENV \"COUNTER\" WITH {count} + 1");
                        suggestions.Add("Example: DELETE ENV \"OLD_VAR\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("GET_ENV")));
                        break;

                    case TokenType.SECRET:
                        // SECRET works like ENV. One hint covers the read, persist and delete
                        // forms, because the keyword before SECRET is never inspected.
                        suggestions.Add("Expected: secret name string in quotes");
                        suggestions.Add("Example: GET SECRET \"DB_PASSWORD\"");
                        suggestions.Add("Example: KEEP SECRET \"API_KEY\" WITH \"sk-abc123\"");
                        suggestions.Add("Example: DELETE SECRET \"OLD_KEY\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("GET_SECRET")));
                        break;

                    case TokenType.DELETE:
                        // DELETE accepts only ENV or SECRET. Its two examples mirror the delete
                        // examples shown under the ENV and SECRET cases.
                        suggestions.Add("Expected: ENV or SECRET keyword");
                        suggestions.Add("Example: DELETE ENV \"OLD_VAR\"");
                        suggestions.Add("Example: DELETE SECRET \"OLD_KEY\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DELETE")));
                        break;

                    case TokenType.IF:
                        // IF hints do not consult _currentParseType, unlike the AGENT, ADD and FOR
                        // cases. Rules and actions therefore get the same condition hint here.
                        suggestions.Add("Expected: a condition expression (comparison, boolean, or CONTAINS)");
                        suggestions.Add("Example: IF {temp} > 30 THEN");
                        suggestions.Add("Example: IF PAYLOAD EQUALS \"on\" THEN");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("IF_THEN_ELSE")));
                        break;

                    case TokenType.THEN:
                        // After THEN, the parser expects an indented block on the following lines
                        // rather than more tokens on the same line. The hint lists statement
                        // keywords that can start that block.
                        suggestions.Add("Expected: an indented statement block (PUBLISH, SET, KEEP, CALL, etc.)");
                        suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/actions/operations#control-flow");
                        break;

                    case TokenType.ELSE:
                        // ELSE and ELSE_IF are separate token types. A bare ELSE is told that IF
                        // may follow, while ELSE_IF, handled next, asks directly for a condition.
                        suggestions.Add("Expected: an indented statement block, or IF for ELSE IF chains");
                        suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/actions/operations#control-flow");
                        break;

                    case TokenType.ELSE_IF:
                        suggestions.Add("Expected: a condition expression followed by THEN");
                        suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/actions/operations#control-flow");
                        break;

                    case TokenType.UNTIL:
                        // UNTIL and LOOP share the LOOP_UNTIL reference key. A hint after either
                        // keyword therefore points at the same loop documentation.
                        suggestions.Add("Expected: a condition expression that ends the loop");
                        suggestions.Add("Example: UNTIL {counter} == 10");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("LOOP_UNTIL")));
                        break;

                    case TokenType.LOOP:
                        suggestions.Add("Expected: an indented statement block followed by UNTIL condition");
                        // In C# source, \\n is an escaped backslash, so the text holds a literal
                        // backslash followed by n rather than a line break. The whole loop example
                        // stays one list entry.
                        suggestions.Add("Example: LOOP\\n    SET i TO {i} + 1\\nUNTIL {i} == 10");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("LOOP_UNTIL")));
                        break;

                    case TokenType.SWITCH:
                        // SWITCH takes the expression that CASE values are compared with. The
                        // example uses the same literal \\n form to show the nested CASE and
                        // DEFAULT lines.
                        suggestions.Add("Expected: an expression to match against CASE values");
                        suggestions.Add("Example: SWITCH {status}\\n    CASE \"on\" THEN ...\\n    DEFAULT THEN ...");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("SWITCH_CASE")));
                        break;

                    case TokenType.CASE:
                        // CASE needs a value and then THEN. This case gives no inline reference;
                        // only SWITCH carries the SWITCH_CASE key.
                        suggestions.Add("Expected: a value to match, followed by THEN keyword");
                        suggestions.Add("Example: CASE \"active\" THEN");
                        break;

                    case TokenType.DEFAULT:
                        // DEFAULT takes no value of its own, so the hint asks only for THEN and
                        // the block that follows.
                        suggestions.Add("Expected: THEN keyword followed by default statement block");
                        break;
                        
                    case TokenType.CALL:
                    case TokenType.INVOKE:
                        // CALL and INVOKE share one body, so both list the same five call targets
                        // and end with the CALL reference line.
                        suggestions.Add("Expected: ACTION, MCP, LLM, AGENT, or PYTHON keyword");
                        suggestions.Add("Example: CALL ACTION \"MyAction\" WITH x = 10 RETURN result");
                        suggestions.Add("Example: CALL MCP \"MyMcp.search\"\\n    WITH (query = \"test\")\\n    RETURN AS {r}");
                        suggestions.Add("Example: CALL LLM \"MyLlm.generate\"\\n    WITH (prompt = \"Hello\")\\n    RETURN AS {answer}");
                        suggestions.Add("Example: CALL PYTHON \"utils.calculate\"\\n    WITH ({value})\\n    RETURN AS {result}");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL")));
                        break;

                    case TokenType.MCP:
                        // This hint points out that the tool is named inside the quoted string
                        // after a dot, not by a keyword. Both the WITH and RETURN parts go on
                        // indented lines.
                        suggestions.Add("Expected: \"<connector>.<tool>\" in quotes (there is no TOOL keyword), then WITH and RETURN on indented lines");
                        suggestions.Add("Example: CALL MCP \"MyMcp.search\"\\n    WITH (query = \"test\")\\n    RETURN AS {result}");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL_MCP")));
                        break;

                    case TokenType.LLM:
                        // LLM follows the same quoted connector-dot-method pattern as MCP. In
                        // addition, it names the methods accepted after the dot.
                        suggestions.Add("Expected: \"<connector>.<method>\" in quotes (there is no METHOD keyword), then WITH and RETURN on indented lines");
                        suggestions.Add("Supported methods: generate, chat, clear_history");
                        suggestions.Add("Example: CALL LLM \"MyLlm.generate\"\\n    WITH (prompt = \"Hello\")\\n    RETURN AS {answer}");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL_LLM")));
                        break;

                    case TokenType.AGENT:
                        // AGENT has two meanings. When _currentParseType is ParseType.Agent, it
                        // follows DEFINE and names the agent being declared. Under any other parse
                        // type, it follows CALL and needs a quoted agent and method. For example,
                        // DEFINE AGENT while parsing an agent block takes the first branch.
                        if (_currentParseType == ParseType.Agent)
                        {
                            suggestions.Add("Expected: the agent name, then USES LLM CONNECTOR (or ROUTE) <connector> on the next line");
                            suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DEFINE_AGENT")));
                        }
                        else
                        {
                            // This is the call form. The method list here differs from the LLM
                            // one, and the example shows PAYLOAD passed as the task argument.
                            suggestions.Add("Expected: \"<agent>.<method>\" in quotes, then an indented WITH (...) block");
                            suggestions.Add("Supported methods: execute, clear_history");
                            suggestions.Add("Example: CALL AGENT \"Planner.execute\"\\n    WITH (task = PAYLOAD)\\n    RETURN AS {result}");
                            suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL_AGENT")));
                        }
                        break;

                    case TokenType.PYTHON:
                        // PYTHON expects a quoted script-dot-function target. Its argument list in
                        // the example is positional, with no name before the value.
                        suggestions.Add("Expected: \"script.function\" string in quotes, then WITH and RETURN on indented lines");
                        suggestions.Add("Example: CALL PYTHON \"utils.calculate\"\\n    WITH ({value})\\n    RETURN AS {result}");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL_PYTHON")));
                        break;

                    case TokenType.TRIGGER:
                        // TRIGGER has three parts in a fixed order: the route name, then TO with
                        // the data, then FOR with the event name.
                        suggestions.Add("Expected: route name string, then TO <data>, then FOR the event name");
                        suggestions.Add("Example: TRIGGER \"MyDB\" TO PAYLOAD FOR \"ReadSensors\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("TRIGGER")));
                        break;

                    case TokenType.FILTER:
                        // FILTER needs a source and then USING REGEX. The USING and REGEX cases
                        // further down supply the hints for the later steps.
                        suggestions.Add("Expected: source (PAYLOAD, RESULT, or expression) followed by USING REGEX \"pattern\"");
                        suggestions.Add("Example: FILTER PAYLOAD USING REGEX \"[0-9]+\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("FILTER")));
                        break;

                    case TokenType.REPLACE:
                        // REPLACE takes three parts in this order: the find string, WITH and the
                        // replacement, then IN and the source.
                        suggestions.Add("Expected: find string, followed by WITH replacement string and IN source");
                        suggestions.Add("Example: REPLACE \"old\" WITH \"new\" IN RESULT");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("REPLACE")));
                        break;

                    case TokenType.TRIM:
                        // TRIM is complete on its own. Rather than an expectation, this case
                        // explains what the operation does.
                        suggestions.Add("TRIM takes no arguments. It removes leading/trailing whitespace from the current value");
                        break;

                    case TokenType.SPLIT:
                        // After SPLIT, the hint asks for TO CSV. The CSV case below then covers
                        // the optional SEPARATOR and HEADERS settings.
                        suggestions.Add("Expected: TO CSV keyword, optionally with SEPARATOR and HEADERS");
                        suggestions.Add("Example: SPLIT PAYLOAD TO CSV SEPARATOR \",\" HEADERS PRESENT");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("SPLIT_CSV")));
                        break;

                    case TokenType.CSV:
                        // SEPARATOR and HEADERS are both optional. HEADERS takes one of the two
                        // words shown, PRESENT or NONE.
                        suggestions.Add("Expected: optional SEPARATOR \"<char>\" and HEADERS PRESENT|NONE");
                        suggestions.Add("Example: CSV SEPARATOR \",\" HEADERS PRESENT");
                        break;

                    case TokenType.REGEX:
                        suggestions.Add("Expected: regex pattern string in quotes");
                        // The \\. in source becomes a single backslash before the dot in the hint
                        // text. This shows the user how to match a literal dot.
                        suggestions.Add("Example: REGEX \"[0-9]+\\.?[0-9]*\"");
                        break;

                    case TokenType.AND_THEN:
                        // AND_THEN chains another transformation onto the previous result. The
                        // four listed keywords are the same ones that have their own cases above.
                        suggestions.Add("Expected: transformation (FILTER, REPLACE, TRIM, SPLIT)");
                        suggestions.Add("Example: AND_THEN TRIM");
                        suggestions.Add("Example: AND_THEN REPLACE \"old\" WITH \"new\" IN RESULT");
                        break;

                    case TokenType.RESULT:
                        // RESULT is a value rather than a prefix, so this case explains its
                        // meaning instead of naming a required next token.
                        suggestions.Add("RESULT refers to the output of a previous transformation in a chain");
                        break;

                    case TokenType.RANDOM:
                        // RANDOM splits into two shapes. Numeric kinds need BETWEEN with bounds,
                        // while the identifier kinds stand alone.
                        suggestions.Add("Expected: INT or DOUBLE followed by BETWEEN min AND max, or UUID/GUID/ULID");
                        suggestions.Add("Example: RANDOM INT BETWEEN 1 AND 100");
                        suggestions.Add("Example: RANDOM UUID");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("RANDOM")));
                        break;

                    case TokenType.BETWEEN:
                        // BETWEEN expects two bounds joined by AND. For example, BETWEEN 1 AND 100
                        // gives a minimum of 1 and a maximum of 100.
                        suggestions.Add("Expected: minimum value followed by AND keyword and maximum value");
                        suggestions.Add("Example: BETWEEN 1 AND 100");
                        break;

                    case TokenType.TIMESTAMP:
                        // The format is always a quoted string, including the named presets.
                        // Anything other than the listed names is treated as a custom format.
                        suggestions.Add("Expected: format string in quotes (ISO, UTC, UNIX, UNIX-MS, or custom format)");
                        suggestions.Add("Example: TIMESTAMP \"ISO\"");
                        suggestions.Add("Example: TIMESTAMP \"UNIX\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("TIMESTAMP")));
                        break;

                    case TokenType.PAYLOAD:
                        // PAYLOAD is already a complete value. The hint explains it and shows AS
                        // casts, including the BYTES form used when publishing.
                        suggestions.Add("PAYLOAD accesses the triggering message content. Use AS for type casting");
                        suggestions.Add("Example: PAYLOAD AS DOUBLE");
                        suggestions.Add("Example: PUBLISH TOPIC \"out\" WITH PAYLOAD AS BYTES");
                        suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/actions/syntax#entities");
                        break;

                    case TokenType.JSON:
                    // JSON and JSON_KEY share one body, so both expect a quoted key path followed
                    // by IN and a source.
                    case TokenType.JSON_KEY:
                        suggestions.Add("Expected: key path string in quotes, followed by IN source");
                        suggestions.Add("Example: GET JSON \"data.temperature\" IN PAYLOAD AS DOUBLE");
                        suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/actions/operations#get-json");
                        break;

                    case TokenType.PROTO_KEY:
                        // The PROTO_KEY examples cover three shapes: a plain field, a nested path
                        // with USING MODEL, and a braced variable used as the source in place of
                        // PAYLOAD.
                        suggestions.Add("Expected: field path string in quotes, followed by IN source");
                        suggestions.Add("Example: GET PROTOBUF \"value\" IN PAYLOAD AS DOUBLE");
                        suggestions.Add("Example: GET PROTOBUF \"nested.field\" IN PAYLOAD AS STRING USING MODEL \"MyModel\"");
                        suggestions.Add("Example: GET PROTOBUF \"value\" IN {base64_var} AS INT USING MODEL \"MyModel\"");
                        break;

                    case TokenType.AS:
                        // AS is followed by one type keyword. The list here is wider than the SET
                        // and INPUT hints and includes OBJECT and BYTES.
                        suggestions.Add("Expected: type keyword (INT, DOUBLE, BOOL, STRING, TIMESTAMP, ARRAY, OBJECT, BYTES)");
                        suggestions.Add("Example: PAYLOAD AS BYTES");
                        suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/actions/syntax#type-casting");
                        break;

                    case TokenType.USER:
                        // USER takes one of two follow-up keywords: IS for an identity check or
                        // HAS for a permission check. Both examples end in ALLOW.
                        suggestions.Add("Expected: IS keyword for identity check, or HAS keyword for permission check");
                        suggestions.Add("Example: IF USER IS \"admin\" THEN ALLOW");
                        suggestions.Add("Example: IF USER HAS \"AllowedModelManagement\" THEN ALLOW");
                        suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/rules/syntax#user-identity-checks");
                        break;

                    case TokenType.CLIENT:
                        // CLIENT supports only IS. The comparison is made against the MQTT client
                        // ID.
                        suggestions.Add("Expected: IS keyword for MQTT client ID check");
                        suggestions.Add("Example: IF CLIENT IS \"sensor-gateway-01\" THEN ALLOW");
                        break;

                    case TokenType.CLIENTID:
                        // CLIENTID is a value, not a prefix. The example uses it directly as a
                        // MESSAGE body.
                        suggestions.Add("CLIENTID accesses the MQTT client ID that triggered the action");
                        suggestions.Add("Example: PUBLISH TOPIC \"audit/log\" MESSAGE CLIENTID");
                        break;
                        
                    case TokenType.ADD:
                        // ADD is read four ways depending on _currentParseType. Route lists config
                        // blocks plus MAPPING, EVENT and TAG. Agent lists tool names. Model lists
                        // field types. Any other parse type gets a generic mix.
                        if (_currentParseType == ParseType.Route)
                        {
                            suggestions.Add("Expected: config type (SQL_CONFIG, MQTT_CONFIG, REST_API_CONFIG, etc.), MAPPING, EVENT, or TAG keyword");
                            suggestions.Add("Example: ADD SQL_CONFIG");
                            suggestions.Add("Example: ADD EVENT MyEvent");
                            suggestions.Add("Example: ADD MAPPING MyMapping");
                            suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/routes/overview#common-configuration-patterns");
                        }
                        else if (_currentParseType == ParseType.Agent)
                        {
                            // The tool names are literal text. A change to the accepted agent
                            // tools is not reflected in this hint unless the string is edited.
                            suggestions.Add("Expected: TOOL \"<tool>\" — one of read_mqtt, write_mqtt, read_lot, create_lot, execute_routes, execute_actions");
                            suggestions.Add("Example: ADD TOOL \"read_mqtt\" WITH TOPICS \"lines/#\"");
                            suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("ADD_TOOL")));
                        }
                        else if (_currentParseType == ParseType.Model)
                        {
                            // In a model, ADD names a field type and then the field name. The
                            // examples bind one field to a topic and fill another with a generated
                            // value.
                            suggestions.Add("Expected: field type (STRING, INT, DOUBLE, BOOL, ARRAY, TIMESTAMP, OBJECT) followed by field name");
                            suggestions.Add("Example: ADD DOUBLE \"temperature\" WITH TOPIC \"sensor/temp\" AS TRIGGER");
                            suggestions.Add("Example: ADD STRING \"id\" WITH VALUE RANDOM UUID");
                            suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/models/schema-definition#field-types");
                        }
                        else
                        {
                            // This fallback covers parse types not matched above. It lists the
                            // three kinds of things ADD can introduce without choosing between
                            // them.
                            suggestions.Add("Expected: configuration type, MAPPING keyword, or field type");
                            suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/actions/operations");
                        }
                        break;

                    case TokenType.MAPPING:
                        // MAPPING needs a name. The example chains WITH settings: a source topic,
                        // a destination topic and a polling interval.
                        suggestions.Add("Expected: mapping name string in quotes");
                        suggestions.Add("Example: ADD MAPPING PollData WITH SOURCE_TOPIC \"in\" WITH DESTINATION_TOPIC \"out\" WITH EVERY 5 SECONDS");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("ADD_MAPPING")));
                        break;

                    case TokenType.EVENT:
                        // EVENT follows the same WITH chain as MAPPING, but ends with a QUERY
                        // setting instead of a polling interval.
                        suggestions.Add("Expected: event name string in quotes");
                        suggestions.Add("Example: ADD EVENT ReadData WITH SOURCE_TOPIC \"in\" WITH DESTINATION_TOPIC \"out\" WITH QUERY \"SELECT *\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("ADD_EVENT")));
                        break;

                    case TokenType.TAG:
                        // TAG needs a name together with both ADDRESS and DATA_TYPE settings. The
                        // example sets both.
                        suggestions.Add("Expected: tag name string in quotes, with ADDRESS and DATA_TYPE settings");
                        suggestions.Add("Example: ADD TAG \"Temperature\" WITH ADDRESS \"40001\" WITH DATA_TYPE \"INT16\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("ADD_TAG")));
                        break;

                    // Every config-block token shares this one body. Each route config gets the
                    // same generic WITH setting hint, and the SERVER and PORT examples are not
                    // specific to the block that was just read.
                    case TokenType.KAFKA_CONFIG:
                    case TokenType.GRPC_CONFIG:
                    case TokenType.REST_API_CONFIG:
                    case TokenType.OPENSEARCH_CONFIG:
                    case TokenType.SOURCE_CONFIG:
                    case TokenType.CLUSTER_CONFIG:
                    case TokenType.DESTINATION_CONFIG:
                    case TokenType.MQTT_CONFIG:
                    case TokenType.SMTP_CONFIG:
                    case TokenType.SPARKPLUG_HOST_CONFIG:
                    case TokenType.SQL_CONFIG:
                    case TokenType.FILE_STORAGE_CONFIG:
                    case TokenType.VIDEO_INPUT_CONFIG:
                    case TokenType.AUDIO_INPUT_CONFIG:
                    case TokenType.BARCODE_CONFIG:
                    case TokenType.VIDEO_OUTPUT_CONFIG:
                    case TokenType.MONGODB_CONFIG:
                    case TokenType.MCP_CONFIG:
                    case TokenType.LLM_CONFIG:
                    case TokenType.MODBUS_CONFIG:
                    case TokenType.MODBUS_SERVER_CONFIG:
                    case TokenType.S7_CONFIG:
                    case TokenType.ETHERNETIP_CONFIG:
                    case TokenType.OPCUA_CONFIG:
                    case TokenType.ALLEN_BRADLEY_CONFIG:
                    case TokenType.ADS_CONFIG:
                    case TokenType.FINS_CONFIG:
                    case TokenType.BACNET_CONFIG:
                    case TokenType.CRATEDB_CONFIG:
                    case TokenType.FEDERATION_CONFIG:
                    case TokenType.SNOWFLAKE_CONFIG:
                        suggestions.Add("Expected: indented block with WITH <setting> <value> entries");
                        suggestions.Add("Example: WITH SERVER \"localhost\"");
                        suggestions.Add("Example: WITH PORT 5432");
                        suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/routes/overview#common-configuration-patterns");
                        break;
                        
                    case TokenType.ON:
                        // ON picks the trigger kind, and the five keywords listed are its accepted
                        // follow-ups. Each example ends with DO, which opens the action body.
                        suggestions.Add("Expected: TOPIC, CHANGE, EVERY, START, or TIMESTAMP keyword");
                        suggestions.Add("Example: ON EVERY 5 SECONDS DO");
                        suggestions.Add("Example: ON TOPIC \"sensor/+\" DO");
                        suggestions.Add("Example: ON CHANGE \"sensor/+\" DO");
                        suggestions.Add("Example: ON START DO");
                        suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/actions/events");
                        break;
                        
                    case TokenType.DO:
                        // After DO, the parser expects an indented statement block rather than
                        // more tokens on the same line.
                        suggestions.Add("Expected: an indented statement block (PUBLISH, SET, KEEP, IF, CALL, etc.)");
                        suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/actions/events");
                        break;
                        
                    case TokenType.EVERY:
                        // EVERY accepts two shapes: a count with a time unit, or a day keyword
                        // followed by AT and a quoted time.
                        suggestions.Add("Expected: number + time unit, OR a day-of-week keyword");
                        suggestions.Add("Example: EVERY 5 SECONDS");
                        suggestions.Add("Example: EVERY 500 MILLISECONDS");
                        suggestions.Add("Example: EVERY MONDAY AT \"08:00:00\"");
                        suggestions.Add("Example: EVERY WEEKDAY AT \"07:30:00\"");
                        suggestions.Add("Example: EVERY WEEKEND AT \"10:00:00\"");
                        suggestions.Add("Days: MONDAY TUESDAY WEDNESDAY THURSDAY FRIDAY SATURDAY SUNDAY WEEKDAY WEEKEND");
                        suggestions.Add("Docs: https://docs.broker-docs.example/lot-language/actions/events#time-based-triggers");
                        break;
                        
                    case TokenType.START:
                        // START takes no argument. DO must come next to open the body.
                        suggestions.Add("Expected: DO keyword to begin the action body");
                        suggestions.Add("Example: ON START DO");
                        break;
                        
                    case TokenType.STORE:
                        // STORE must be followed by IN and a route name. The example shows the
                        // optional TABLE and WHEN parts that may come after it.
                        suggestions.Add("Expected: IN keyword followed by route name string");
                        suggestions.Add("Example: STORE IN \"MyDB\" WITH TABLE \"readings\" WHEN {temp} > 0");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("STORE")));
                        break;
                        
                    case TokenType.FETCH:
                        // FETCH mirrors STORE but uses FROM. Its example adds a LIMIT clause after
                        // the WHEN condition.
                        suggestions.Add("Expected: FROM keyword followed by route name string");
                        suggestions.Add("Example: FETCH FROM \"MyDB\" WITH TABLE \"sensors\" WHEN id EQUALS \"s1\" LIMIT 10");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("FETCH")));
                        break;
                        
                    case TokenType.TABLE:
                        // TABLE is usually reached after WITH, as the example shows. It needs only
                        // a quoted name.
                        suggestions.Add("Expected: table name string in quotes");
                        suggestions.Add("Example: WITH TABLE \"sensor_readings\"");
                        break;
                        
                    case TokenType.WHEN:
                    case TokenType.WHERE:
                        // WHEN and WHERE share one body, so both expect a field, an operator and a
                        // value. Each gets an example of its own.
                        suggestions.Add("Expected: condition expression (field operator value)");
                        suggestions.Add("Example: WHEN {temperature} > 30");
                        suggestions.Add("Example: WHERE id EQUALS \"sensor1\"");
                        break;
                        
                    case TokenType.LIMIT:
                        // LIMIT caps the number of results. For example, LIMIT 10 allows at most
                        // ten results.
                        suggestions.Add("Expected: a number specifying maximum results");
                        suggestions.Add("Example: LIMIT 10");
                        break;
                        
                    case TokenType.COLLAPSED:
                        // COLLAPSED models are bound to one base topic through WITH TOPIC. The
                        // second line explains how their fields are published.
                        suggestions.Add("Expected: WITH TOPIC keyword for the collapsed model's base topic");
                        suggestions.Add("COLLAPSED models publish all fields as a single JSON payload");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("MODEL_COLLAPSED")));
                        break;
                        
                    case TokenType.FROM:
                        // FROM is described here as model inheritance, naming a parent model. The
                        // reference key is MODEL_FROM, distinct from the FETCH FROM usage.
                        suggestions.Add("Expected: parent model name string in quotes (model inheritance)");
                        suggestions.Add("Example: DEFINE MODEL \"Child\" FROM \"Parent\" WITH TOPIC \"child/data\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("MODEL_FROM")));
                        break;
                        
                    case TokenType.COLLECTION:
                        // COLLECTION must be followed by TO TOPIC to bind the collection to a
                        // topic.
                        suggestions.Add("Expected: TO TOPIC keyword for collection binding");
                        suggestions.Add("Example: WITH COLLECTION TO TOPIC \"items\"");
                        break;
                        
                    case TokenType.INPUT:
                        // INPUT takes comma-separated name AS type pairs. The reference line
                        // reuses the CALL_ACTION key.
                        suggestions.Add("Expected: parameter name followed by AS type (STRING, INT, DOUBLE, BOOL, JSON)");
                        suggestions.Add("Example: INPUT temperature AS DOUBLE, name AS STRING");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL_ACTION")));
                        break;
                        
                    case TokenType.OUTPUT:
                        // The example spans three list entries. The indented OUTPUT lines are
                        // separate items, so a caller that prints one entry per line shows them as
                        // a block under RETURN.
                        suggestions.Add("Expected: output parameter name (one per OUTPUT line)");
                        suggestions.Add("Example: RETURN");
                        suggestions.Add("    OUTPUT result");
                        suggestions.Add("    OUTPUT count");
                        break;
                        
                    case TokenType.RETURN:
                        // RETURN has two forms: AS with a braced variable on the same line, or
                        // OUTPUT lines beneath it. The second example is again split across
                        // entries.
                        suggestions.Add("Expected: AS {variable} for return value capture, or OUTPUT keyword");
                        suggestions.Add("Example: RETURN AS {result}");
                        suggestions.Add("Example: RETURN");
                        suggestions.Add("    OUTPUT avg");
                        break;
                        
                    case TokenType.FOR:
                        // FOR depends on _currentParseType. In a rule, it introduces the operation
                        // scope. In every other parse type, it is read as a loop count or a
                        // target.
                        if (_currentParseType == ParseType.Rule)
                        {
                            suggestions.Add("Expected: operation scope - Subscribe, Publish, SubscribeSys, PublishSys, ActionManagementCreation, ModelManagementCreation, ConnectorManagementCreation (or RouteManagementCreation), UserManagementCreation, SystemConfiguration, CommandCall, etc.");
                            suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("RULE_SCOPE")));
                        }
                        else
                        {
                            suggestions.Add("Expected: loop count (N TIMES) or operation target");
                        }
                        break;

                    case TokenType.ALLOW:
                    case TokenType.DENY:
                        // ALLOW and DENY share one body. The hint states the placement rule
                        // instead of naming any following token.
                        suggestions.Add("ALLOW/DENY grants or denies permission. Must be inside a rule's IF block");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("ALLOW_DENY")));
                        break;

                    case TokenType.PRIORITY:
                        // Higher priority numbers are evaluated first. For example, a rule at
                        // PRIORITY 2 is evaluated before one at PRIORITY 1.
                        suggestions.Add("Expected: a number for the rule's priority level (higher = evaluated first)");
                        suggestions.Add("Example: WITH PRIORITY 1");
                        break;

                    case TokenType.DESCRIPTION:
                        // DESCRIPTION accepts only a quoted string.
                        suggestions.Add("Expected: a description string in quotes");
                        suggestions.Add("Example: DESCRIPTION \"Monitors temperature sensors\"");
                        break;

                    case TokenType.EMPTY:
                        // EMPTY, NULL and the boolean literals are complete values. Their cases
                        // explain that nothing else has to follow.
                        suggestions.Add("EMPTY represents an empty/missing value. No additional parameters needed");
                        break;

                    case TokenType.NULL:
                        suggestions.Add("NULL represents a null value. No additional parameters needed");
                        break;

                    case TokenType.TRUE:
                    case TokenType.FALSE:
                        // TRUE and FALSE share this single line.
                        suggestions.Add("Boolean literal. No additional parameters needed");
                        break;
                        
                    case TokenType.STRING:
                        // Check if we're in a GET TOPIC context
                        if (_position > 1)
                        {
                            // The _position > 1 check guarantees that _position-2 is at least 0.
                            // With only one token consumed, both checks are skipped and the
                            // fallback line below is used.
                            var secondLastToken = _tokens[_position-2];
                            if (secondLastToken.Type == TokenType.GET && lastToken.Type == TokenType.TOPIC)
                            {
                                suggestions.Add("Expected: closing parenthesis ')' to complete GET TOPIC expression, or AS keyword for type casting");
                                suggestions.Add("Example: GET TOPIC \"sensor/temp\" AS DOUBLE");
                                break;
                            }
                            else if (secondLastToken.Type == TokenType.LEFT_PAREN)
                            {
                                // For example, with tokens ( then "a" and the cursor after the
                                // string, secondLastToken is LEFT_PAREN. The closing-paren hint is
                                // chosen, and the break skips the fallback.
                                suggestions.Add("Expected: closing parenthesis ')' to complete parenthesized expression");
                                break;
                            }
                        }
                        // This is the general string hint, used when neither earlier check breaks
                        // out of the case.
                        suggestions.Add("Expected: operator, keyword, or end of statement");
                        break;
                        
                    case TokenType.NUMBER:
                        // After a number, a time unit is listed as an option because intervals
                        // such as EVERY 5 SECONDS put the unit right after the count.
                        suggestions.Add("Expected: operator, time unit, or end of expression");
                        break;
                        
                    case TokenType.IDENTIFIER:
                        // After a bare identifier, the parser may expect TO, as in SET statements,
                        // or an operator inside an expression.
                        suggestions.Add("Expected: operator, TO keyword, or end of expression");
                        break;

                    case TokenType.MESSAGE:
                        // MESSAGE takes any value expression. The two examples show a literal
                        // string and a braced variable.
                        suggestions.Add("Expected: value expression (string, variable, PAYLOAD, GET TOPIC, etc.)");
                        suggestions.Add("Example: MESSAGE \"Hello World\"");
                        suggestions.Add("Example: MESSAGE {myVariable}");
                        break;

                    case TokenType.WITH:
                        // WITH appears in settings, parameter lists and value positions. Since
                        // only one token back is checked, the hint stays general.
                        suggestions.Add("Expected: setting name, parameter assignment, or expression");
                        break;

                    case TokenType.IN:
                        // IN is followed by the source to read from. The listed options match the
                        // sources used in the JSON, PROTO_KEY and REPLACE examples.
                        suggestions.Add("Expected: source expression (PAYLOAD, RESULT, route name, or variable)");
                        break;

                    case TokenType.USING:
                        // USING leads to REGEX. The REGEX case then asks for the quoted pattern.
                        suggestions.Add("Expected: REGEX keyword followed by pattern string");
                        suggestions.Add("Example: USING REGEX \"[0-9]+\"");
                        break;

                    case TokenType.RETAIN:
                        // RETAIN is a flag, so this case explains its effect instead of naming a
                        // following token.
                        suggestions.Add("RETAIN makes the published message persistent on the topic");
                        break;
                        
                    case TokenType.QOS0:
                    case TokenType.QOS1:
                    case TokenType.QOS2:
                        // All three QoS tokens share this line, which names every level. The hint
                        // does not single out the level that was actually written.
                        suggestions.Add("QoS level set. QOS0=at most once, QOS1=at least once, QOS2=exactly once");
                        break;

                }
            }
            
            // Reached after any break, and directly when _position is 0. The DEDENT early return
            // is the only other exit from the method.
            return suggestions;
        }
    }
}

/*
 * Builds human-readable hints for a parse error from the token just before the parser's cursor.
 * The hints are either fixed text for that keyword or literal, or text tied to the block being
 * parsed. One private method on the partial parser class reads shared cursor state (_position,
 * _tokens, CurrentToken) and the kind of block being parsed (_currentParseType), so its output
 * reflects wherever parsing stopped when it is called. Each branch appends lines such as what
 * should follow, sample statements, or a reference line built through LOTDocReference. The
 * returned list is empty when there is no previous token or when that token's type has no case
 * below.
 */
using TalroTix.Agents.Definition;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        /// <summary>
        /// Builds a fresh list on each call, so the caller owns it and can add to it or reorder it.
        /// Entries come out in the order they are appended, which is the order they are meant to be
        /// shown. This method assigns none of the parser's fields; it only reads the cursor, the
        /// token list and the parse type.
        /// </summary>
        private System.Collections.Generic.List<string> GetTokenContextSuggestions()
        {
            // Starts empty. If the cursor is at the start, or no case below matches the previous
            // token, this empty list is what the caller receives.
            var suggestions = new System.Collections.Generic.List<string>();

            // With _position at 0 there is no previous token to inspect, so the whole lookup is
            // skipped and an empty list is returned. This guard also keeps the _position - 1 index
            // below from going negative.
            if (_position > 0)
            {
                // Only the token immediately before the cursor chooses the hints (the STRING case
                // alone looks further back). For example, after "DEFINE ACTION" with the cursor on
                // the token that follows, prevToken is the ACTION token and the ACTION case runs.
                var prevToken = _tokens[_position - 1];

                // Checked before the switch and regardless of prevToken. When the current token is
                // a dedent, only the two bracket-closing hints are returned, and no keyword hint
                // below is added. The null-conditional makes a null CurrentToken fail this test
                // instead of throwing.
                if (CurrentToken?.Type == TokenType.DEDENT)
                {
                    suggestions.Add("Missing closing parenthesis ')' to complete the expression");
                    suggestions.Add("Check if all parentheses, braces, and brackets are properly closed");
                    return suggestions;
                }

                // The switch has no default branch, so any token type not listed here, such as
                // LEFT_PAREN, leaves the list empty. Cases that share one body (CALL and INVOKE,
                // JSON and JSON_KEY, WHEN and WHERE, ALLOW and DENY, the config block tokens)
                // yield identical hints.
                switch (prevToken.Type)
                {
                    // After DEFINE one of the block kinds must follow, so the hint names those
                    // keywords and shows a complete definition header to copy.
                    case TokenType.DEFINE:
                        suggestions.Add("Expected: MODEL, ACTION, CONNECTOR (or ROUTE), AGENT, or RULE keyword");
                        suggestions.Add("Example: DEFINE ACTION MyAction");
                        suggestions.Add("Docs: https://docs.example/lot-language/concepts#the-four-building-blocks");
                        break;

                    // MODEL can be followed by a model name or by a field type, so both readings
                    // share one line. The second entry is built from the reference entry keyed
                    // DEFINE_MODEL.
                    case TokenType.MODEL:
                        suggestions.Add("Expected: a bare identifier for the model name, or field type (STRING, INT, DOUBLE, BOOL, ARRAY)");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DEFINE_MODEL")));
                        break;

                    // ACTION, ROUTE and RULE each get the same two-entry shape: a line asking for
                    // a bare name, then a reference line under their own DEFINE_ key.
                    case TokenType.ACTION:
                        suggestions.Add("Expected: a bare identifier for the action name");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DEFINE_ACTION")));
                        break;

                    // The ROUTE hint asks for a connector name, in line with the DEFINE hint,
                    // which lists ROUTE as the alternative spelling of CONNECTOR.
                    case TokenType.ROUTE:
                        suggestions.Add("Expected: a bare identifier for the connector name");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DEFINE_ROUTE")));
                        break;

                    case TokenType.RULE:
                        suggestions.Add("Expected: a bare identifier for the rule name");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DEFINE_RULE")));
                        break;

                    // === PUBLISH ===
                    case TokenType.PUBLISH:
                        // PUBLISH offers both the topic form and the model form as examples, but
                        // its reference line is built only from the PUBLISH_TOPIC entry.
                        suggestions.Add("Expected: TOPIC keyword for topic publishing, or MODEL keyword for model publishing");
                        suggestions.Add("Example: PUBLISH TOPIC \"my/topic\" MESSAGE \"value\"");
                        suggestions.Add("Example: PUBLISH MODEL \"MyModel\" TO \"output\" WITH field1 = value1");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("PUBLISH_TOPIC")));
                        break;

                    // === KEEP ===
                    case TokenType.KEEP:
                        // KEEP has three follow-up forms, and the examples appear in the same
                        // order as the keyword list (TOPIC, ENV, SECRET). The reference line uses
                        // only the KEEP_TOPIC entry.
                        suggestions.Add("Expected: TOPIC keyword for retained publishing, ENV keyword to persist env var, or SECRET keyword to persist secret");
                        suggestions.Add("Example: KEEP TOPIC \"my/topic\" MESSAGE \"value\"");
                        suggestions.Add("Example: KEEP ENV \"VAR_NAME\" WITH expression");
                        suggestions.Add("Example: KEEP SECRET \"SECRET_NAME\" WITH expression");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("KEEP_TOPIC")));
                        break;

                    // === TOPIC ===
                    case TokenType.TOPIC:
                        // TOPIC accepts either a quoted path or the POSITION keyword, so both are
                        // shown. The hint for what comes after POSITION is in the POSITION case.
                        suggestions.Add("Expected: a string in quotes containing the topic path, or POSITION keyword");
                        suggestions.Add("Example: TOPIC \"sensor/temperature\"");
                        suggestions.Add("Example: TOPIC POSITION 2");
                        suggestions.Add("Docs: https://docs.example/lot-language/actions/syntax#entities");
                        break;

                    case TokenType.POSITION:
                        // The hint states that positions count from 1, so POSITION 2 names the
                        // second segment of the path rather than the third.
                        suggestions.Add("Expected: a number indicating the topic segment position (1-based)");
                        suggestions.Add("Example: TOPIC POSITION 2  // extracts second segment from topic path");
                        break;

                    // === SET ===
                    case TokenType.SET:
                        // The first line says the AS type suffix is optional and meant for hoisted
                        // variables. The two examples show it in use, one reading a topic and one
                        // incrementing the variable from its own current value.
                        suggestions.Add("Expected: variable name followed by TO/WITH and value expression; optional AS type for hoisted SET variables");
                        suggestions.Add("Example: SET \"myVar\" WITH GET TOPIC \"sensor/temp\" AS DOUBLE");
                        suggestions.Add("Example: SET \"counter\" WITH {counter} + 1 AS INT");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("SET")));
                        break;

                    // === GET ===
                    case TokenType.GET:
                        // GET lists six sources and gives exactly one example for each, in the
                        // same order as the keyword list, followed by a single fixed reference
                        // line.
                        suggestions.Add("Expected: TOPIC, JSON, PROTOBUF, ENV, SECRET, or MODEL keyword");
                        suggestions.Add("Example: GET TOPIC \"sensor/temp\" AS DOUBLE");
                        suggestions.Add("Example: GET JSON \"data.value\" IN PAYLOAD AS DOUBLE");
                        suggestions.Add("Example: GET PROTOBUF \"field\" IN PAYLOAD AS DOUBLE USING MODEL \"MyModel\"");
                        suggestions.Add("Example: GET ENV \"DB_HOST\"");
                        suggestions.Add("Example: GET SECRET \"DB_PASSWORD\"");
                        suggestions.Add("Example: GET MODEL \"SensorData\" FROM \"MyDB\"");
                        suggestions.Add("Docs: https://docs.example/lot-language/actions/operations#get-topic");
                        break;

                    // === TO ===
                    case TokenType.TO:
                        // TO appears in many statements, so without more context only a broad list
                        // of possible continuations is given, with no example.
                        suggestions.Add("Expected: TYPE, CSV, value, topic, or configuration setting");
                        break;

                    // === TYPE ===
                    case TokenType.TYPE:
                        // The route types are joined in one long string rather than one entry per
                        // type, so they take a single slot in the returned list.
                        suggestions.Add("Expected: route type - POSTGRESQL, MYSQL, MARIADB, SQLSERVER, MONGODB, OPENSEARCH, CRATEDB, SNOWFLAKE, FILE_STORAGE, MQTT_BRIDGE, MQTT_CLUSTER, REST_API, MCP, LLM, AGENT, MODBUS_TCP, MODBUS_SERIAL, SIEMENS_S7, OPCUA, ALLEN_BRADLEY, ADS, ETHERNETIP, FINS, EMAIL, BARCODE");
                        suggestions.Add("Docs: https://docs.example/lot-language/routes/overview#available-route-types");
                        break;

                    // === ENV / SECRET ===
                    case TokenType.ENV:
                        // ENV can follow GET, KEEP and DELETE, so the examples cover all three
                        // verbs while the reference line uses the GET_ENV key. The SECRET case
                        // below mirrors this with GET_SECRET.
                        suggestions.Add("Expected: variable name string in quotes");
                        suggestions.Add("Example: GET ENV \"DB_HOST\"");
                        suggestions.Add("Example: KEEP ENV \"COUNTER\" WITH {count} + 1");
                        suggestions.Add("Example: DELETE ENV \"OLD_VAR\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("GET_ENV")));
                        break;

                    case TokenType.SECRET:
                        suggestions.Add("Expected: secret name string in quotes");
                        suggestions.Add("Example: GET SECRET \"DB_PASSWORD\"");
                        suggestions.Add("Example: KEEP SECRET \"API_KEY\" WITH \"sk-abc123\"");
                        suggestions.Add("Example: DELETE SECRET \"OLD_KEY\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("GET_SECRET")));
                        break;

                    case TokenType.DELETE:
                        // DELETE is described as taking only ENV or SECRET, matching the DELETE
                        // examples already given under the ENV and SECRET cases.
                        suggestions.Add("Expected: ENV or SECRET keyword");
                        suggestions.Add("Example: DELETE ENV \"OLD_VAR\"");
                        suggestions.Add("Example: DELETE SECRET \"OLD_KEY\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DELETE")));
                        break;

                    // === IF ===
                    case TokenType.IF:
                        // The examples end in THEN because the condition after IF is expected to
                        // close with it. Both a variable comparison and a PAYLOAD equality check
                        // are shown.
                        suggestions.Add("Expected: a condition expression (comparison, boolean, or CONTAINS)");
                        suggestions.Add("Example: IF {temp} > 30 THEN");
                        suggestions.Add("Example: IF PAYLOAD EQUALS \"on\" THEN");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("IF_THEN_ELSE")));
                        break;

                    // === THEN / ELSE ===
                    case TokenType.THEN:
                        // THEN and ELSE both open an indented block, and ELSE may instead be
                        // followed by IF to form a chain. ELSE_IF is a token type of its own and
                        // expects a condition and THEN.
                        suggestions.Add("Expected: an indented statement block (PUBLISH, SET, KEEP, CALL, etc.)");
                        suggestions.Add("Docs: https://docs.example/lot-language/actions/operations#control-flow");
                        break;

                    case TokenType.ELSE:
                        suggestions.Add("Expected: an indented statement block, or IF for ELSE IF chains");
                        suggestions.Add("Docs: https://docs.example/lot-language/actions/operations#control-flow");
                        break;

                    case TokenType.ELSE_IF:
                        suggestions.Add("Expected: a condition expression followed by THEN");
                        suggestions.Add("Docs: https://docs.example/lot-language/actions/operations#control-flow");
                        break;

                    // === LOOP / UNTIL ===
                    case TokenType.UNTIL:
                        // UNTIL and LOOP both use the LOOP_UNTIL reference entry. After UNTIL a
                        // condition is expected; after LOOP the indented body comes first and
                        // UNTIL closes it.
                        suggestions.Add("Expected: a condition expression that ends the loop");
                        suggestions.Add("Example: UNTIL {counter} == 10");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("LOOP_UNTIL")));
                        break;

                    case TokenType.LOOP:
                        suggestions.Add("Expected: an indented statement block followed by UNTIL condition");
                        // The doubled backslash in "\\n" puts the two characters backslash and n
                        // into the text instead of a line break. The multi-line example therefore
                        // stays inside one list entry; the SWITCH, CALL, MCP, LLM, AGENT and
                        // PYTHON examples below do the same.
                        suggestions.Add("Example: LOOP\\n    SET i TO {i} + 1\\nUNTIL {i} == 10");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("LOOP_UNTIL")));
                        break;

                    // === SWITCH / CASE / DEFAULT ===
                    case TokenType.SWITCH:
                        // SWITCH expects the value to match on. Its example shows the nested CASE
                        // and DEFAULT clauses, each ending in THEN.
                        suggestions.Add("Expected: an expression to match against CASE values");
                        suggestions.Add("Example: SWITCH {status}\\n    CASE \"on\" THEN ...\\n    DEFAULT THEN ...");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("SWITCH_CASE")));
                        break;

                    case TokenType.CASE:
                        // CASE and DEFAULT add no reference line, only the shape of the clause: a
                        // value then THEN for CASE, and THEN alone for DEFAULT.
                        suggestions.Add("Expected: a value to match, followed by THEN keyword");
                        suggestions.Add("Example: CASE \"active\" THEN");
                        break;

                    case TokenType.DEFAULT:
                        suggestions.Add("Expected: THEN keyword followed by default statement block");
                        break;

                    // === CALL ===
                    case TokenType.CALL:
                    // INVOKE falls through to the CALL body, so both keywords produce the same
                    // list of five target kinds and the same four examples.
                    case TokenType.INVOKE:
                        suggestions.Add("Expected: ACTION, MCP, LLM, AGENT, or PYTHON keyword");
                        suggestions.Add("Example: CALL ACTION \"MyAction\" WITH x = 10 RETURN result");
                        suggestions.Add("Example: CALL MCP \"MyMcp.search\"\\n    WITH (query = \"test\")\\n    RETURN AS {r}");
                        suggestions.Add("Example: CALL LLM \"MyLlm.generate\"\\n    WITH (prompt = \"Hello\")\\n    RETURN AS {answer}");
                        suggestions.Add("Example: CALL PYTHON \"utils.calculate\"\\n    WITH ({value})\\n    RETURN AS {result}");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL")));
                        break;

                    case TokenType.MCP:
                        // The MCP and LLM hints stress that the target is one quoted
                        // "connector.name" string, since no separate TOOL or METHOD keyword exists
                        // to parse. The LLM case also names its three supported methods.
                        suggestions.Add("Expected: \"<connector>.<tool>\" in quotes (there is no TOOL keyword), then WITH and RETURN on indented lines");
                        suggestions.Add("Example: CALL MCP \"MyMcp.search\"\\n    WITH (query = \"test\")\\n    RETURN AS {result}");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL_MCP")));
                        break;

                    case TokenType.LLM:
                        suggestions.Add("Expected: \"<connector>.<method>\" in quotes (there is no METHOD keyword), then WITH and RETURN on indented lines");
                        suggestions.Add("Supported methods: generate, chat, clear_history");
                        suggestions.Add("Example: CALL LLM \"MyLlm.generate\"\\n    WITH (prompt = \"Hello\")\\n    RETURN AS {answer}");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL_LLM")));
                        break;

                    case TokenType.AGENT:
                        // Definition parser consumes AGENT directly (the block keyword).
                        // The CALL parser treats AGENT as a connector token after "CALL".
                        if (_currentParseType == ParseType.Agent)
                        {
                            // Only _currentParseType picks between the two readings. With
                            // ParseType.Agent the agent-definition hints are added; with any other
                            // parse type the CALL AGENT hints in the else branch are added.
                            suggestions.Add("Expected: the agent name, then USES LLM CONNECTOR (or ROUTE) <connector> on the next line");
                            suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DEFINE_AGENT")));
                        }
                        else
                        {
                            // Agent calls accept the execute and clear_history methods. The
                            // example passes PAYLOAD as the task in the indented WITH block and
                            // captures the answer with RETURN AS.
                            suggestions.Add("Expected: \"<agent>.<method>\" in quotes, then an indented WITH (...) block");
                            suggestions.Add("Supported methods: execute, clear_history");
                            suggestions.Add("Example: CALL AGENT \"Planner.execute\"\\n    WITH (task = PAYLOAD)\\n    RETURN AS {result}");
                            suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL_AGENT")));
                        }
                        break;

                    case TokenType.PYTHON:
                        // PYTHON expects a quoted "script.function" string. The example passes a
                        // variable in WITH and captures the function's result with RETURN AS.
                        suggestions.Add("Expected: \"script.function\" string in quotes, then WITH and RETURN on indented lines");
                        suggestions.Add("Example: CALL PYTHON \"utils.calculate\"\\n    WITH ({value})\\n    RETURN AS {result}");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL_PYTHON")));
                        break;

                    // === TRIGGER ===
                    case TokenType.TRIGGER:
                        // The TRIGGER hint gives the order as route name, then TO data, then FOR
                        // event name, and the example follows that order.
                        suggestions.Add("Expected: route name string, then TO <data>, then FOR the event name");
                        suggestions.Add("Example: TRIGGER \"MyDB\" TO PAYLOAD FOR \"ReadSensors\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("TRIGGER")));
                        break;

                    // === TRANSFORMATION OPERATIONS ===
                    case TokenType.FILTER:
                        // FILTER takes a source followed by USING REGEX. The USING and REGEX cases
                        // further down give the hints for those next two tokens.
                        suggestions.Add("Expected: source (PAYLOAD, RESULT, or expression) followed by USING REGEX \"pattern\"");
                        suggestions.Add("Example: FILTER PAYLOAD USING REGEX \"[0-9]+\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("FILTER")));
                        break;

                    case TokenType.REPLACE:
                        // REPLACE arguments come in a fixed order: the find string, then WITH the
                        // replacement, then IN the source.
                        suggestions.Add("Expected: find string, followed by WITH replacement string and IN source");
                        suggestions.Add("Example: REPLACE \"old\" WITH \"new\" IN RESULT");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("REPLACE")));
                        break;

                    case TokenType.TRIM:
                        // TRIM takes no arguments, so its single entry explains that instead of
                        // listing expected tokens.
                        suggestions.Add("TRIM takes no arguments. It removes leading/trailing whitespace from the current value");
                        break;

                    case TokenType.SPLIT:
                        // SPLIT leads to TO CSV, and the CSV case repeats the optional SEPARATOR
                        // and HEADERS settings; per that hint, HEADERS takes PRESENT or NONE.
                        suggestions.Add("Expected: TO CSV keyword, optionally with SEPARATOR and HEADERS");
                        suggestions.Add("Example: SPLIT PAYLOAD TO CSV SEPARATOR \",\" HEADERS PRESENT");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("SPLIT_CSV")));
                        break;

                    case TokenType.CSV:
                        suggestions.Add("Expected: optional SEPARATOR \"<char>\" and HEADERS PRESENT|NONE");
                        suggestions.Add("Example: CSV SEPARATOR \",\" HEADERS PRESENT");
                        break;

                    case TokenType.REGEX:
                        suggestions.Add("Expected: regex pattern string in quotes");
                        // The escaped backslash in this literal leaves a single backslash before
                        // the dot in the pattern the user sees.
                        suggestions.Add("Example: REGEX \"[0-9]+\\.?[0-9]*\"");
                        break;

                    case TokenType.AND_THEN:
                        // AND_THEN chains one more transformation. The REPLACE example reads IN
                        // RESULT, which the RESULT case describes as the previous step's output.
                        suggestions.Add("Expected: transformation (FILTER, REPLACE, TRIM, SPLIT)");
                        suggestions.Add("Example: AND_THEN TRIM");
                        suggestions.Add("Example: AND_THEN REPLACE \"old\" WITH \"new\" IN RESULT");
                        break;

                    case TokenType.RESULT:
                        suggestions.Add("RESULT refers to the output of a previous transformation in a chain");
                        break;

                    // === RANDOM ===
                    case TokenType.RANDOM:
                        // RANDOM has two shapes: INT or DOUBLE with a BETWEEN range, or UUID, GUID
                        // or ULID with nothing after. The BETWEEN case then asks for the minimum,
                        // AND, and the maximum.
                        suggestions.Add("Expected: INT or DOUBLE followed by BETWEEN min AND max, or UUID/GUID/ULID");
                        suggestions.Add("Example: RANDOM INT BETWEEN 1 AND 100");
                        suggestions.Add("Example: RANDOM UUID");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("RANDOM")));
                        break;

                    case TokenType.BETWEEN:
                        suggestions.Add("Expected: minimum value followed by AND keyword and maximum value");
                        suggestions.Add("Example: BETWEEN 1 AND 100");
                        break;

                    // === TIMESTAMP ===
                    case TokenType.TIMESTAMP:
                        // TIMESTAMP takes its format as a quoted string, so even the named formats
                        // ISO, UTC, UNIX and UNIX-MS are written in quotes.
                        suggestions.Add("Expected: format string in quotes (ISO, UTC, UNIX, UNIX-MS, or custom format)");
                        suggestions.Add("Example: TIMESTAMP \"ISO\"");
                        suggestions.Add("Example: TIMESTAMP \"UNIX\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("TIMESTAMP")));
                        break;

                    // === PAYLOAD ===
                    case TokenType.PAYLOAD:
                        // PAYLOAD is complete on its own. The hints show the optional AS cast,
                        // including AS BYTES inside a PUBLISH statement.
                        suggestions.Add("PAYLOAD accesses the triggering message content. Use AS for type casting");
                        suggestions.Add("Example: PAYLOAD AS DOUBLE");
                        suggestions.Add("Example: PUBLISH TOPIC \"out\" WITH PAYLOAD AS BYTES");
                        suggestions.Add("Docs: https://docs.example/lot-language/actions/syntax#entities");
                        break;

                    // === JSON / PROTOBUF ===
                    case TokenType.JSON:
                    // JSON and JSON_KEY share one body. PROTO_KEY has its own case, which adds the
                    // USING MODEL suffix and shows a variable in place of PAYLOAD as the source.
                    case TokenType.JSON_KEY:
                        suggestions.Add("Expected: key path string in quotes, followed by IN source");
                        suggestions.Add("Example: GET JSON \"data.temperature\" IN PAYLOAD AS DOUBLE");
                        suggestions.Add("Docs: https://docs.example/lot-language/actions/operations#get-json");
                        break;

                    case TokenType.PROTO_KEY:
                        suggestions.Add("Expected: field path string in quotes, followed by IN source");
                        suggestions.Add("Example: GET PROTOBUF \"value\" IN PAYLOAD AS DOUBLE");
                        suggestions.Add("Example: GET PROTOBUF \"nested.field\" IN PAYLOAD AS STRING USING MODEL \"MyModel\"");
                        suggestions.Add("Example: GET PROTOBUF \"value\" IN {base64_var} AS INT USING MODEL \"MyModel\"");
                        break;

                    // === AS cast ===
                    case TokenType.AS:
                        // AS expects one of the eight type keywords listed, and the example casts
                        // PAYLOAD to BYTES.
                        suggestions.Add("Expected: type keyword (INT, DOUBLE, BOOL, STRING, TIMESTAMP, ARRAY, OBJECT, BYTES)");
                        suggestions.Add("Example: PAYLOAD AS BYTES");
                        suggestions.Add("Docs: https://docs.example/lot-language/actions/syntax#type-casting");
                        break;

                    // === USER / CLIENT ===
                    case TokenType.USER:
                        // USER and CLIENT are shown in rule conditions: USER takes IS or HAS, and
                        // CLIENT takes only IS. CLIENTID is instead a value that can be published
                        // in a message.
                        suggestions.Add("Expected: IS keyword for identity check, or HAS keyword for permission check");
                        suggestions.Add("Example: IF USER IS \"admin\" THEN ALLOW");
                        suggestions.Add("Example: IF USER HAS \"AllowedModelManagement\" THEN ALLOW");
                        suggestions.Add("Docs: https://docs.example/lot-language/rules/syntax#user-identity-checks");
                        break;

                    case TokenType.CLIENT:
                        suggestions.Add("Expected: IS keyword for MQTT client ID check");
                        suggestions.Add("Example: IF CLIENT IS \"sensor-gateway-01\" THEN ALLOW");
                        break;

                    case TokenType.CLIENTID:
                        suggestions.Add("CLIENTID accesses the MQTT client ID that triggered the action");
                        suggestions.Add("Example: PUBLISH TOPIC \"audit/log\" MESSAGE CLIENTID");
                        break;

                    // === ADD ===
                    case TokenType.ADD:
                        // ADD means different things per block. Route, agent and model definitions
                        // each get their own hints, and any other parse type falls to the combined
                        // hint in the last branch.
                        if (_currentParseType == ParseType.Route)
                        {
                            suggestions.Add("Expected: config type (SQL_CONFIG, MQTT_CONFIG, REST_API_CONFIG, etc.), MAPPING, EVENT, or TAG keyword");
                            suggestions.Add("Example: ADD SQL_CONFIG");
                            suggestions.Add("Example: ADD EVENT MyEvent");
                            suggestions.Add("Example: ADD MAPPING MyMapping");
                            suggestions.Add("Docs: https://docs.example/lot-language/routes/overview#common-configuration-patterns");
                        }
                        else if (_currentParseType == ParseType.Agent)
                        {
                            // The tool names come from AgentToolGrant.PrimaryNames, joined with ",
                            // " each time this line runs, so the hint tracks that list without
                            // edits here.
                            suggestions.Add($"Expected: TOOL \"<tool>\" — one of {string.Join(", ", AgentToolGrant.PrimaryNames)}");
                            suggestions.Add("Example: ADD TOOL \"mqtt_read\" WITH TOPICS \"lines/#\"");
                            suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("ADD_TOOL")));
                        }
                        else if (_currentParseType == ParseType.Model)
                        {
                            // In a model, ADD takes a field type and a quoted field name. The
                            // examples show a field bound to a topic as a trigger and a field
                            // filled from a generated value.
                            suggestions.Add("Expected: field type (STRING, INT, DOUBLE, BOOL, ARRAY, TIMESTAMP, OBJECT) followed by field name");
                            suggestions.Add("Example: ADD DOUBLE \"temperature\" WITH TOPIC \"sensor/temp\" AS TRIGGER");
                            suggestions.Add("Example: ADD STRING \"id\" WITH VALUE RANDOM UUID");
                            suggestions.Add("Docs: https://docs.example/lot-language/models/schema-definition#field-types");
                        }
                        else
                        {
                            suggestions.Add("Expected: configuration type, MAPPING keyword, or field type");
                            suggestions.Add("Docs: https://docs.example/lot-language/actions/operations");
                        }
                        break;

                    // === MAPPING / EVENT / TAG ===
                    case TokenType.MAPPING:
                        // MAPPING, EVENT and TAG follow ADD inside route blocks. Each example
                        // writes the full ADD line with its WITH settings chained on one line.
                        suggestions.Add("Expected: mapping name string in quotes");
                        suggestions.Add("Example: ADD MAPPING PollData WITH SOURCE_TOPIC \"in\" WITH DESTINATION_TOPIC \"out\" WITH EVERY 5 SECONDS");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("ADD_MAPPING")));
                        break;

                    case TokenType.EVENT:
                        suggestions.Add("Expected: event name string in quotes");
                        suggestions.Add("Example: ADD EVENT ReadData WITH SOURCE_TOPIC \"in\" WITH DESTINATION_TOPIC \"out\" WITH QUERY \"SELECT *\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("ADD_EVENT")));
                        break;

                    case TokenType.TAG:
                        suggestions.Add("Expected: tag name string in quotes, with ADDRESS and DATA_TYPE settings");
                        suggestions.Add("Example: ADD TAG \"Temperature\" WITH ADDRESS \"40001\" WITH DATA_TYPE \"INT16\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("ADD_TAG")));
                        break;

                    // === CONFIG blocks (KAFKA_CONFIG, GRPC_CONFIG, etc.) ===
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
                    case TokenType.SNOWPIPE_CONFIG:
                        // Every config block token gets this same generic hint, since each opens
                        // an indented block of WITH setting lines. The sample settings are not
                        // specific to any one block type.
                        suggestions.Add("Expected: indented block with WITH <setting> <value> entries");
                        suggestions.Add("Example: WITH SERVER \"localhost\"");
                        suggestions.Add("Example: WITH PORT 5432");
                        suggestions.Add("Docs: https://docs.example/lot-language/routes/overview#common-configuration-patterns");
                        break;

                    // === ON ===
                    case TokenType.ON:
                        // ON lists eight event keywords, and every example shows the event header
                        // ending with DO.
                        suggestions.Add("Expected: TOPIC, CHANGE, EVERY, START, CONNECT, DISCONNECT, SUBSCRIBE, or TIMESTAMP keyword");
                        suggestions.Add("Example: ON EVERY 5 SECONDS DO");
                        suggestions.Add("Example: ON TOPIC \"sensor/+\" DO");
                        suggestions.Add("Example: ON CHANGE \"sensor/+\" DO");
                        suggestions.Add("Example: ON START DO");
                        suggestions.Add("Docs: https://docs.example/lot-language/actions/events");
                        break;

                    // === DO ===
                    case TokenType.DO:
                        // DO opens the action body, so the hint asks for an indented block of
                        // statements.
                        suggestions.Add("Expected: an indented statement block (PUBLISH, SET, KEEP, IF, CALL, etc.)");
                        suggestions.Add("Docs: https://docs.example/lot-language/actions/events");
                        break;

                    // === EVERY ===
                    case TokenType.EVERY:
                        // EVERY accepts either an interval (a number then a time unit) or a day
                        // keyword followed by AT and a quoted time. The last content line lists
                        // the nine accepted day keywords.
                        suggestions.Add("Expected: number + time unit, OR a day-of-week keyword");
                        suggestions.Add("Example: EVERY 5 SECONDS");
                        suggestions.Add("Example: EVERY 500 MILLISECONDS");
                        suggestions.Add("Example: EVERY MONDAY AT \"08:00:00\"");
                        suggestions.Add("Example: EVERY WEEKDAY AT \"07:30:00\"");
                        suggestions.Add("Example: EVERY WEEKEND AT \"10:00:00\"");
                        suggestions.Add("Days: MONDAY TUESDAY WEDNESDAY THURSDAY FRIDAY SATURDAY SUNDAY WEEKDAY WEEKEND");
                        suggestions.Add("Docs: https://docs.example/lot-language/actions/events#time-based-triggers");
                        break;

                    // === START ===
                    case TokenType.START:
                        // START is described as taking only DO next.
                        suggestions.Add("Expected: DO keyword to begin the action body");
                        suggestions.Add("Example: ON START DO");
                        break;

                    // === STORE / FETCH ===
                    case TokenType.STORE:
                        // STORE needs IN and FETCH needs FROM before the quoted route name. Both
                        // examples add TABLE and WHEN clauses, and the FETCH example also adds
                        // LIMIT.
                        suggestions.Add("Expected: IN keyword followed by route name string");
                        suggestions.Add("Example: STORE IN \"MyDB\" WITH TABLE \"readings\" WHEN {temp} > 0");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("STORE")));
                        break;

                    case TokenType.FETCH:
                        suggestions.Add("Expected: FROM keyword followed by route name string");
                        suggestions.Add("Example: FETCH FROM \"MyDB\" WITH TABLE \"sensors\" WHEN id EQUALS \"s1\" LIMIT 10");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("FETCH")));
                        break;

                    // === TABLE / WHEN / WHERE / LIMIT ===
                    case TokenType.TABLE:
                        // TABLE, WHEN, WHERE and LIMIT cover the clauses seen in the STORE and
                        // FETCH examples: a quoted table name, a condition, and a number capping
                        // the results.
                        suggestions.Add("Expected: table name string in quotes");
                        suggestions.Add("Example: WITH TABLE \"sensor_readings\"");
                        break;

                    case TokenType.WHEN:
                    case TokenType.WHERE:
                        suggestions.Add("Expected: condition expression (field operator value)");
                        suggestions.Add("Example: WHEN {temperature} > 30");
                        suggestions.Add("Example: WHERE id EQUALS \"sensor1\"");
                        break;

                    case TokenType.LIMIT:
                        suggestions.Add("Expected: a number specifying maximum results");
                        suggestions.Add("Example: LIMIT 10");
                        break;

                    // === COLLAPSED ===
                    case TokenType.COLLAPSED:
                        // COLLAPSED expects WITH TOPIC for the model's base topic. The second line
                        // explains that all fields are published as one JSON payload.
                        suggestions.Add("Expected: WITH TOPIC keyword for the collapsed model's base topic");
                        suggestions.Add("COLLAPSED models publish all fields as a single JSON payload");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("MODEL_COLLAPSED")));
                        break;

                    // === FROM (model inheritance) ===
                    case TokenType.FROM:
                        // The parent model is named by a bare identifier, not a quoted string, as
                        // the inheritance example shows.
                        suggestions.Add("Expected: parent model name as a bare identifier (model inheritance)");
                        suggestions.Add("Example: DEFINE MODEL Child FROM Parent WITH TOPIC \"child/data\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("MODEL_FROM")));
                        break;

                    // === COLLECTION ===
                    case TokenType.COLLECTION:
                        // COLLECTION expects TO TOPIC to bind the collection to a topic.
                        suggestions.Add("Expected: TO TOPIC keyword for collection binding");
                        suggestions.Add("Example: WITH COLLECTION TO TOPIC \"items\"");
                        break;

                    // === INPUT / OUTPUT / RETURN ===
                    case TokenType.INPUT:
                        // INPUT takes comma-separated name AS type pairs, and its reference line
                        // uses the CALL_ACTION entry.
                        suggestions.Add("Expected: parameter name followed by AS type (STRING, INT, DOUBLE, BOOL, JSON)");
                        suggestions.Add("Example: INPUT temperature AS DOUBLE, name AS STRING");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL_ACTION")));
                        break;

                    case TokenType.OUTPUT:
                        // OUTPUT and RETURN add their multi-line examples as separate entries,
                        // with the indented lines carrying four leading spaces. A caller that
                        // prints one entry per line shows them as a block.
                        suggestions.Add("Expected: output parameter name (one per OUTPUT line)");
                        suggestions.Add("Example: RETURN");
                        suggestions.Add("    OUTPUT result");
                        suggestions.Add("    OUTPUT count");
                        break;

                    case TokenType.RETURN:
                        suggestions.Add("Expected: AS {variable} for return value capture, or OUTPUT keyword");
                        suggestions.Add("Example: RETURN AS {result}");
                        suggestions.Add("Example: RETURN");
                        suggestions.Add("    OUTPUT avg");
                        break;

                    // === FOR ===
                    case TokenType.FOR:
                        // In a rule, FOR introduces the operation scope, so the scope names and a
                        // reference line are given. Any other parse type gets a single short line
                        // instead.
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

                    // === ALLOW / DENY ===
                    case TokenType.ALLOW:
                    case TokenType.DENY:
                        // ALLOW and DENY share one body and one reference entry.
                        suggestions.Add("ALLOW/DENY grants or denies permission. Must be inside a rule's IF block");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("ALLOW_DENY")));
                        break;

                    // === PRIORITY ===
                    case TokenType.PRIORITY:
                        // The hint states that a higher priority number is evaluated first.
                        suggestions.Add("Expected: a number for the rule's priority level (higher = evaluated first)");
                        suggestions.Add("Example: WITH PRIORITY 1");
                        break;

                    // === DESCRIPTION ===
                    case TokenType.DESCRIPTION:
                        suggestions.Add("Expected: a description string in quotes");
                        suggestions.Add("Example: DESCRIPTION \"Monitors temperature sensors\"");
                        break;

                    // === EMPTY / NULL ===
                    case TokenType.EMPTY:
                        // EMPTY, NULL, TRUE and FALSE are complete values, so their entries only
                        // say that nothing else is needed.
                        suggestions.Add("EMPTY represents an empty/missing value. No additional parameters needed");
                        break;

                    case TokenType.NULL:
                        suggestions.Add("NULL represents a null value. No additional parameters needed");
                        break;

                    // === TRUE / FALSE ===
                    case TokenType.TRUE:
                    case TokenType.FALSE:
                        suggestions.Add("Boolean literal. No additional parameters needed");
                        break;

                    // === Literals ===
                    case TokenType.STRING:
                        // Check if we're inside a GET TOPIC expression
                        if (_position > 1)
                        {
                            // beforePrev is the token two places back, and the _position > 1 test
                            // above keeps this index at 0 or more. For tokens GET, TOPIC,
                            // "sensor/temp" with _position 3, prevToken is the string, beforePrev
                            // is TOPIC, and the token three back is GET.
                            var beforePrev = _tokens[_position - 2];

                            // Pattern: GET TOPIC "string" -> close paren
                            if (_position > 2 && _tokens[_position - 3].Type == TokenType.GET && beforePrev.Type == TokenType.TOPIC)
                            {
                                // The _position > 2 test short-circuits before _position - 3 is
                                // read, so a string that is only the second token can never reach
                                // this branch.
                                suggestions.Add("Expected: closing parenthesis ')' to complete GET TOPIC expression, or AS keyword for type casting");
                                suggestions.Add("Example: GET TOPIC \"sensor/temp\" AS DOUBLE");
                                // Leaving the switch here skips the generic literal line at the
                                // end of this case, so this pattern yields exactly two entries.
                                break;
                            }

                            // Pattern: ( "string" -> close paren
                            if (beforePrev.Type == TokenType.LEFT_PAREN)
                            {
                                suggestions.Add("Expected: closing parenthesis ')' to complete parenthesized expression");
                                // The break leaves a single closing-parenthesis entry for a string
                                // that directly follows "(".
                                break;
                            }
                        }

                        // Reached when the string is the first token or neither pattern matched.
                        // For example, with tokens SET, "myVar" and _position 2, beforePrev is
                        // SET, so this generic line is the only entry.
                        suggestions.Add("Expected: operator, keyword, or end of statement");
                        break;

                    case TokenType.NUMBER:
                        // NUMBER and IDENTIFIER look no further back and get one generic line
                        // each.
                        suggestions.Add("Expected: operator, time unit, or end of expression");
                        break;

                    case TokenType.IDENTIFIER:
                        suggestions.Add("Expected: operator, TO keyword, or end of expression");
                        break;

                    // === MESSAGE ===
                    case TokenType.MESSAGE:
                        // MESSAGE expects any value expression; the examples show a quoted literal
                        // and a variable reference.
                        suggestions.Add("Expected: value expression (string, variable, PAYLOAD, GET TOPIC, etc.)");
                        suggestions.Add("Example: MESSAGE \"Hello World\"");
                        suggestions.Add("Example: MESSAGE {myVariable}");
                        break;

                    // === WITH / IN / USING ===
                    case TokenType.WITH:
                        // WITH and IN are too broad to narrow down here, so each gets one general
                        // line without an example.
                        suggestions.Add("Expected: setting name, parameter assignment, or expression");
                        break;

                    case TokenType.IN:
                        suggestions.Add("Expected: source expression (PAYLOAD, RESULT, route name, or variable)");
                        break;

                    case TokenType.USING:
                        // USING is given only its REGEX continuation here, with a pattern example.
                        suggestions.Add("Expected: REGEX keyword followed by pattern string");
                        suggestions.Add("Example: USING REGEX \"[0-9]+\"");
                        break;

                    // === RETAIN / QoS ===
                    case TokenType.RETAIN:
                        // RETAIN and the QoS levels are modifiers with nothing required after
                        // them. The QoS line spells out what each of the three levels guarantees.
                        suggestions.Add("RETAIN makes the published message persistent on the topic");
                        break;

                    case TokenType.QOS0:
                    case TokenType.QOS1:
                    case TokenType.QOS2:
                        suggestions.Add("QoS level set. QOS0=at most once, QOS1=at least once, QOS2=exactly once");
                        break;
                }
            }

            // Reached after any break and when _position is 0. Only the dedent check returns
            // earlier.
            return suggestions;
        }
    }
}
